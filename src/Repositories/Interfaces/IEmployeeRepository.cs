using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface IEmployeeRepository : IRepository<Employee>
{
    /// <summary>
    /// Returns one employee; staff can share a passcode hash, so use the list version to find them
    /// all.
    /// </summary>
    Task<Employee?> GetByPasscodeHashAsync(string passcodeHash);

    /// <summary>All active staff with this passcode hash.</summary>
    Task<IReadOnlyList<Employee>> GetActiveByPasscodeHashAsync(string passcodeHash);

    Task<Employee?> GetByLoginQrTokenAsync(string token);

    Task<IReadOnlyList<Employee>> GetActiveAsync();

    Task<IReadOnlyList<Employee>> SearchActiveAsync(string query);

    Task<EmployeeDailyStatus?> GetDailyStatusAsync(int employeeId, DateTime date);
    /// <summary>
    /// Range end is exclusive: from Monday to next Monday covers seven days.
    /// </summary>
    Task<IReadOnlyList<EmployeeDailyStatus>> GetDailyStatusesInRangeAsync(DateTime from, DateTime toExclusive);

    Task<EmployeeDailyStatus> UpsertDailyStatusAsync(EmployeeDailyStatus status);

    /// <summary>Closes any still-open shifts for this staff member on days before <paramref name="day"/>.</summary>
    Task CloseOpenShiftsBeforeAsync(int employeeId, DateTime day, TimeSpan? storeClose = null);

    /// <summary>Closes every open shift for a calendar day.</summary>
    Task<int> CloseOpenShiftsOnAsync(DateTime day, TimeSpan closeTime);

    /// <summary>
    /// Sets the break total for that day, not adds to it.
    /// </summary>
    Task SetBreakMinutesAsync(int employeeId, DateTime day, int minutes);

    /// <summary>Removes a staff member.</summary>
    Task DeleteStaffAsync(int employeeId);
}
