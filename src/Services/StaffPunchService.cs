/*
 * Records staff clock-in and clock-out on a per-day status row kept by the employee repository,
 * and logs each successful punch to the audit service. Clock-in first closes shifts left open
 * before today, using the store close time from salon settings, then reopens today's row. A row
 * that is already open rejects the clock-in. Clock-out sets the logout time only on an open row,
 * and break minutes pass straight through to the repository.
 */
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

public sealed class StaffPunchService : IStaffPunchService
{
    private readonly IEmployeeRepository _employees;
    private readonly ISalonSettingsRepository _settings;
    private readonly IAuditService _audit;

    public StaffPunchService(
        IEmployeeRepository employees,
        ISalonSettingsRepository settings,
        IAuditService audit)
    {
        _employees = employees;
        _settings = settings;
        _audit = audit;
    }

    public async Task<bool> ClockInAsync(Employee employee)
    {
        var storeClose = await GetStoreCloseAsync().ConfigureAwait(false);
        // Earlier open shifts are closed before today's row is read, with the close time passed on
        // even when settings hold none.
        await _employees.CloseOpenShiftsBeforeAsync(employee.Id, DateTime.Today, storeClose).ConfigureAwait(false);

        var row = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today).ConfigureAwait(false)
            ?? new EmployeeDailyStatus { EmployeeId = employee.Id, Date = DateTime.Today };
        // An open row, with a login and no logout, rejects the punch with no write and no audit
        // entry.
        if (row.LoginTime is not null && row.LogoutTime is null)
            return false;

        // A finished segment from earlier today goes to ShiftHours.FoldClosedSegment before its
        // login and logout are overwritten.
        if (row.LoginTime is not null && row.LogoutTime is not null)
            ShiftHours.FoldClosedSegment(row);

        // Punch times use local DateTime.Now, while DateTime.Today keys the row by date.
        row.LoginTime = DateTime.Now;
        row.LogoutTime = null;
        await _employees.UpsertDailyStatusAsync(row).ConfigureAwait(false);
        await _audit.LogAsync("ClockIn", "Staff clocked in", employee.Id).ConfigureAwait(false);
        return true;
    }

    public async Task<(bool ok, string message)> ClockOutAsync(int employeeId)
    {
        var row = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today).ConfigureAwait(false);
        // A missing row, a row never logged in and a row already logged out all give the same "Not
        // clocked in." result.
        if (row is null || row.LoginTime is null || row.LogoutTime is not null)
            return (false, "Not clocked in.");

        row.LogoutTime = DateTime.Now;
        await _employees.UpsertDailyStatusAsync(row).ConfigureAwait(false);
        await _audit.LogAsync("ClockOut", "Staff clocked out", employeeId).ConfigureAwait(false);
        return (true, "Clocked out.");
    }

    public Task SetBreakMinutesAsync(int employeeId, DateTime day, int minutes)
        => _employees.SetBreakMinutesAsync(employeeId, day, minutes);

    private async Task<TimeSpan?> GetStoreCloseAsync()
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        return settings.CloseTime;
    }
}
