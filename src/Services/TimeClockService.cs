/*
 * Clocks staff in and out by employee id, first checking that the employee exists and is active
 * before handing the record to the punch service.
 */
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>PIN kiosk clock wired to local staff punches.</summary>
public sealed class TimeClockService : ITimeClockService
{
    private readonly IEmployeeRepository _employees;
    private readonly IStaffPunchService _punches;

    public TimeClockService(IEmployeeRepository employees, IStaffPunchService punches)
    {
        _employees = employees;
        _punches = punches;
    }

    public async Task<(bool Ok, string Message)> ClockInAsync(int employeeId)
    {
        var emp = await _employees.GetByIdAsync(employeeId);
        if (emp == null || !emp.IsActive)
        {
            return (false, "Staff not found.");
        }

        var ok = await _punches.ClockInAsync(emp);
        // Either way Ok is true; a false from the punch service only changes the message to
        // "Already clocked in."
        return ok ? (true, "Clocked in.") : (true, "Already clocked in.");
    }

    /// <summary>
    /// No employee lookup or active check here; the id goes straight to the punch service.
    /// </summary>
    public async Task ClockOutAsync(int employeeId) =>
        await _punches.ClockOutAsync(employeeId);
}
