namespace dalsaNo.Helpers;

/// <summary>
/// Retail week and pay-period bounds. Sales week and pay week use the same calendar anchor;
/// the default is Sunday.
/// </summary>
public static class WeekCalendar
{
    public const string Sunday = "Sunday";
    public const string Monday = "Monday";

    /// <summary>
    /// Any value other than Monday, null included, falls back to Sunday.
    /// </summary>
    public static string Normalize(string? weekStartsOn)
        => string.Equals(weekStartsOn, Monday, StringComparison.OrdinalIgnoreCase)
            ? Monday
            : Sunday;

    public static DayOfWeek ToDayOfWeek(string? weekStartsOn)
        => Normalize(weekStartsOn) == Monday ? DayOfWeek.Monday : DayOfWeek.Sunday;

    /// <summary>First day of the retail week that contains <paramref name="date"/>.</summary>
    public static DateTime StartOfWeek(DateTime date, string? weekStartsOn)
    {
        var start = ToDayOfWeek(weekStartsOn);
        var day = date.Date;
        // Adding 7 before the modulo keeps the offset in 0 to 6; a Sunday with a Monday start
        // gives (0-1+7)%7=6 days back.
        var offset = ((int)day.DayOfWeek - (int)start + 7) % 7;
        return day.AddDays(-offset);
    }

    public static DateTime EndOfWeek(DateTime date, string? weekStartsOn)
        => StartOfWeek(date, weekStartsOn).AddDays(6);

    /// <summary>Current retail week through today.</summary>
    public static (DateTime From, DateTime To) CurrentWeekThroughToday(string? weekStartsOn, DateTime? today = null)
    {
        var day = (today ?? DateTime.Today).Date;
        return (StartOfWeek(day, weekStartsOn), day);
    }

    public static (DateTime From, DateTime To) CurrentMonth(DateTime? date = null)
    {
        var day = (date ?? DateTime.Today).Date;
        var from = new DateTime(day.Year, day.Month, 1);
        var to = from.AddMonths(1).AddDays(-1);
        // Month and week ranges end at today, never in the future.
        if (to > day)
        {
            to = day;
        }

        return (from, to);
    }

    /// <summary>
    /// 14-day pay period containing today. Anchors are retail-week starts counted from
    /// 2020-01-05, so every store lands on the same two-week boundary.
    /// </summary>
    public static (DateTime From, DateTime To) CurrentPayPeriod(string? weekStartsOn, DateTime? today = null)
    {
        var day = (today ?? DateTime.Today).Date;
        var week = StartOfWeek(day, weekStartsOn);
        // The anchor is moved to the configured week start, so Monday stores use the Monday on or
        // before that date.
        var anchor = StartOfWeek(new DateTime(2020, 1, 5), weekStartsOn);
        var weekIndex = (int)((week - anchor).TotalDays / 7);
        const int fortnight = 2;
        // Floor division for weeks before the anchor: week -1 gives pair -1, not 0, so earlier
        // dates still fall on two-week boundaries.
        var pair = weekIndex >= 0
            ? weekIndex / fortnight
            : (weekIndex - (fortnight - 1)) / fortnight;
        var from = anchor.AddDays(pair * fortnight * 7);
        // A full period is 14 days inclusive, from start through start plus 13.
        var to = from.AddDays(fortnight * 7 - 1);
        if (to > day)
        {
            to = day;
        }

        return (from, to);
    }
}
