/*
 * Clock-in reports Ok and a Message; clock-out returns nothing.
 */
namespace dalsaNo.Services.Interfaces;

public interface ITimeClockService
{
    Task<(bool Ok, string Message)> ClockInAsync(int employeeId);
    Task ClockOutAsync(int employeeId);
}
