using System.Globalization;
using System.Text.Json;
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// The store's week (SalonSettings.BusinessHoursJson) and its holiday list (HolidayJson), with the
/// time parsing and formatting shared by the settings, setup and staff screens.
/// </summary>
public sealed class BusinessHoursSchedule
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly string[] TimeFormats =
        ["h:mm tt", "h:mmtt", "hh:mm tt", "h tt", "htt", "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss"];

    public List<BusinessHoursDay> Days { get; set; } = [];
    public List<HolidayHoursOverride> Holidays { get; set; } = [];

    /// <summary>Reads both stored lists; unreadable JSON counts as none.</summary>
    public static BusinessHoursSchedule FromSettings(SalonSettings settings) => new()
    {
        Days = Read<BusinessHoursDay>(settings.BusinessHoursJson),
        Holidays = Read<HolidayHoursOverride>(settings.HolidayJson),
    };

    /// <summary>A blank or unknown day type counts as open; CLOSED_DAY counts as closed.</summary>
    public static string NormalizeType(string? type)
    {
        var t = (type ?? string.Empty).Trim().ToUpperInvariant();
        return t switch
        {
            BusinessDayTypes.Closed or BusinessDayTypes.ClosedDay => BusinessDayTypes.Closed,
            BusinessDayTypes.Holiday => BusinessDayTypes.Holiday,
            BusinessDayTypes.Special => BusinessDayTypes.Special,
            _ => BusinessDayTypes.Open,
        };
    }

    public TimeSpan OpenOn(DayOfWeek day, TimeSpan fallback) =>
        TryParseTime(Days.FirstOrDefault(d => d.Day == (int)day)?.Open, out var t) ? t : fallback;

    public TimeSpan CloseOn(DayOfWeek day, TimeSpan fallback) =>
        TryParseTime(Days.FirstOrDefault(d => d.Day == (int)day)?.Close, out var t) ? t : fallback;

    /// <summary>The holiday list as stored in SalonSettings.HolidayJson, dates first to last.</summary>
    public string ToHolidayJson() =>
        JsonSerializer.Serialize(Holidays.OrderBy(h => h.Date, StringComparer.Ordinal).ToList(), Json);

    /// <summary>Accepts "9:00 AM", "9am", "17:30" and the like; a time must fall inside one day.</summary>
    public static bool TryParseTime(string? text, out TimeSpan time)
    {
        time = default;
        var s = (text ?? string.Empty).Trim().ToUpperInvariant().Replace(".", string.Empty);
        if (s.Length == 0)
            return false;

        if (DateTime.TryParseExact(s, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            time = dt.TimeOfDay;
            return true;
        }

        return false;
    }

    /// <summary>13:30 shows as "1:30 PM".</summary>
    public static string FormatAmPm(TimeSpan time) =>
        DateTime.Today.Add(Clamp(time)).ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>Stored form, 13:30 as "13:30".</summary>
    public static string Format(TimeSpan time) =>
        DateTime.Today.Add(Clamp(time)).ToString("HH:mm", CultureInfo.InvariantCulture);

    private static TimeSpan Clamp(TimeSpan time) =>
        time < TimeSpan.Zero ? TimeSpan.Zero : time >= TimeSpan.FromDays(1) ? new TimeSpan(23, 59, 0) : time;

    private static List<T> Read<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<T>>(json, Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

/// <summary>One weekday of the store's week; Day is (int)DayOfWeek, times as stored by Format.</summary>
public sealed class BusinessHoursDay
{
    public int Day { get; set; }
    public string? DayType { get; set; }
    public string? Open { get; set; }
    public string? Close { get; set; }
}

/// <summary>One dated exception to the week; Date is yyyy-MM-dd.</summary>
public sealed class HolidayHoursOverride
{
    public string Date { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DayType { get; set; } = BusinessDayTypes.Holiday;
    public string? Open { get; set; }
    public string? Close { get; set; }
}
