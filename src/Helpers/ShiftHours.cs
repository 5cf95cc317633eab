using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// Clock-in hours for payroll: a forgotten clock-out stops at store close, extra punches of one
/// day are kept in WorkedMinutes, and overtime is the part of each week past 40 hours.
/// </summary>
public static class ShiftHours
{
    public const decimal WeeklyRegularHours = 40m;

    /// <summary>The clock-out given to a shift left open: store close of the login day, or the end of that day.</summary>
    public static DateTime ForgottenLogout(DateTime login, TimeSpan? storeClose)
    {
        if (storeClose is { } close && login.Date + close > login)
            return login.Date + close;
        return login.Date.AddDays(1).AddTicks(-1);
    }

    /// <summary>The end an open shift is measured to: now, but never past the forgotten-logout time.</summary>
    public static DateTime CapOpen(DateTime login, DateTime asOf, TimeSpan? storeClose)
    {
        var cap = ForgottenLogout(login, storeClose);
        return asOf < cap ? asOf : cap;
    }

    /// <summary>Hours worked on one day row: earlier closed segments plus the current one, less the break.</summary>
    public static decimal Hours(EmployeeDailyStatus row, DateTime asOf, TimeSpan? storeClose)
    {
        decimal minutes = row.WorkedMinutes;
        if (row.LoginTime is { } login)
        {
            var end = row.LogoutTime ?? CapOpen(login, asOf, storeClose);
            if (end > login) minutes += (decimal)(end - login).TotalMinutes;
        }
        minutes = Math.Max(0m, minutes - Math.Max(0, row.BreakMinutes));
        return Math.Round(minutes / 60m, 2);
    }

    /// <summary>Adds a finished login/logout segment to WorkedMinutes before the row takes a new punch.</summary>
    public static void FoldClosedSegment(EmployeeDailyStatus row)
    {
        if (row.LoginTime is { } login && row.LogoutTime is { } logout && logout > login)
            row.WorkedMinutes += (int)Math.Round((logout - login).TotalMinutes);
        row.LoginTime = null;
        row.LogoutTime = null;
    }

    /// <summary>Regular and overtime hours: each week (from weekStartsOn) is regular up to 40 hours.</summary>
    public static (decimal Regular, decimal Overtime) SplitWeeks(IEnumerable<(DateTime Date, decimal Hours)> days, string? weekStartsOn)
    {
        decimal regular = 0m, overtime = 0m;
        foreach (var week in days.GroupBy(d => WeekCalendar.StartOfWeek(d.Date, weekStartsOn).Date))
        {
            var total = week.Sum(d => d.Hours);
            regular += Math.Min(total, WeeklyRegularHours);
            overtime += Math.Max(0m, total - WeeklyRegularHours);
        }
        return (regular, overtime);
    }
}
