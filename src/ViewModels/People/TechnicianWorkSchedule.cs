using System.Text.Json;

namespace dalsaNo.ViewModels;

/// <summary>One weekday of a staff member's week; Day is (int)DayOfWeek, times as BusinessHoursSchedule.Format.</summary>
public sealed class TechnicianWorkDay
{
    public int Day { get; set; }
    public bool Working { get; set; } = true;
    public string Open { get; set; } = string.Empty;
    public string Close { get; set; } = string.Empty;
}

/// <summary>The week stored in Employee.WorkScheduleJson.</summary>
public static class TechnicianWorkSchedule
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Always seven days, Sunday to Saturday. A day missing from the stored JSON (or no JSON, or
    /// unreadable JSON) is a working day with the store's hours.
    /// </summary>
    public static IReadOnlyList<TechnicianWorkDay> Parse(string? json, TimeSpan fallbackOpen, TimeSpan fallbackClose)
    {
        List<TechnicianWorkDay> stored = [];
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                stored = JsonSerializer.Deserialize<List<TechnicianWorkDay>>(json, Json) ?? [];
            }
            catch (JsonException)
            {
                stored = [];
            }
        }

        return Enum.GetValues<DayOfWeek>()
            .Select(d => stored.LastOrDefault(s => s.Day == (int)d) ?? new TechnicianWorkDay
            {
                Day = (int)d,
                Working = true,
                Open = Helpers.BusinessHoursSchedule.Format(fallbackOpen),
                Close = Helpers.BusinessHoursSchedule.Format(fallbackClose)
            })
            .ToList();
    }

    public static string? ToJson(IEnumerable<TechnicianWorkDay> days)
    {
        var list = days.OrderBy(d => d.Day).ToList();
        return list.Count == 0 ? null : JsonSerializer.Serialize(list, Json);
    }
}
