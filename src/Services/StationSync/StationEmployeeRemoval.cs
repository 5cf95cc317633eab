using System.Text.Json;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// The SyncIds of staff removed on any register, kept in SalonSettings.RemovedEmployeeSyncIdsJson
/// as a JSON array so every register drops the same people.
/// </summary>
public static class StationEmployeeRemoval
{
    /// <summary>A case-insensitive set; blank or unreadable JSON gives an empty set.</summary>
    public static HashSet<string> Parse(string? json)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return ids;
        try
        {
            foreach (var id in JsonSerializer.Deserialize<List<string>>(json) ?? [])
                if (!string.IsNullOrWhiteSpace(id))
                    ids.Add(id.Trim());
        }
        catch (JsonException)
        {
        }
        return ids;
    }

    /// <summary>Null for an empty list, so the column stays empty until someone is removed.</summary>
    public static string? Format(IEnumerable<string> ids)
    {
        var list = ids.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.Ordinal).ToList();
        return list.Count == 0 ? null : JsonSerializer.Serialize(list);
    }
}
