using dalsaNo.Helpers;

namespace dalsaNo.Models;

/// <summary>
/// How a shop groups its hours when it publishes to the cloud payroll sheet — WHICH period the
/// shop builds its sheet for, and when it flips to the next one.
///
/// Never mix granularity in one sheet: a row must mean one period.
///
/// STORED AS TEXT, NOT AN ENUM: an unknown value normalises to weekly rather than failing.
/// </summary>
public static class CloudPayrollPeriodModes
{
    /// <summary>
    /// Stored text values; renaming one orphans saved settings, which then normalise to Weekly.
    /// </summary>
    public const string Weekly   = "Weekly";
    public const string Biweekly = "Biweekly";
    public const string Monthly  = "Monthly";

    /// <summary>
    /// Trims and matches case-sensitively, so "monthly" in lower case falls back to Weekly.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim() switch
    {
        Biweekly => Biweekly,
        Monthly  => Monthly,
        _        => Weekly
    };

    /// <summary>
    /// The current period window for the given mode, as computed by <see cref="WeekCalendar"/>.
    /// </summary>
    public static (DateTime start, DateTime end) CurrentWindow(string? value, string weekStartsOn) =>
        Normalize(value) switch
        {
            Biweekly => WeekCalendar.CurrentPayPeriod(weekStartsOn, today: null),
            Monthly  => WeekCalendar.CurrentMonth(date: null),
            _        => WeekCalendar.CurrentWeekThroughToday(weekStartsOn, today: null)
        };
}
