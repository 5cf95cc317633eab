/*
 * Staff punches: clock in by Employee, clock out by id, and set break minutes per day.
 */
using dalsaNo.Models;

namespace dalsaNo.Services;

public interface IStaffPunchService
{
    Task<bool> ClockInAsync(Employee employee);
    Task<(bool ok, string message)> ClockOutAsync(int employeeId);
    Task SetBreakMinutesAsync(int employeeId, DateTime day, int minutes);
}
