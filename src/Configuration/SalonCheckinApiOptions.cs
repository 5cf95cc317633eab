/*
 * Binds the SalonCheckinApi settings and reads or saves the salon id in the appsettings.json
 * beside the executable. ReadSalonId prefers the bound in-memory value and reads the file only
 * when that is blank. SaveSalonId sets the in-memory value first, then patches the section in the
 * file. It adds BaseUrl and RequestTimeoutSeconds only where the file lacks them, so values
 * already there are never overwritten.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalsaNo.Configuration;

/// <summary>SalonCheckinApi section of appsettings.json.</summary>
public sealed class SalonCheckinApiOptions
{
    public const string SectionName = "SalonCheckinApi";

    /// <summary>Salon management site origin.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Salon UUID.</summary>
    public string SalonId { get; set; } = "";

    /// <summary>HTTP timeout for clock calls.</summary>
    public int RequestTimeoutSeconds { get; set; } = 15;

    /// <summary>SMS wallet site origin (balance, send, credit purchase); blank uses SmsStoreWalletClient.DefaultWebsiteBaseUrl.</summary>
    public string SmsWalletBaseUrl { get; set; } = "";

    /// <summary>PhotoRoom background-removal endpoint; blank uses PhotoRoom's own.</summary>
    public string PhotoRoomSegmentUrl { get; set; } = "";
}

/// <summary>Reads/saves Salon ID in appsettings.json.</summary>
public static class SalonCheckinApiOptionsStore
{
    private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

    /// <summary>
    /// Based on AppContext.BaseDirectory rather than the working directory, and shared by
    /// MotionOptionsStore, so both stores edit the same file.
    /// </summary>
    public static string AppSettingsPath { get; } =
        Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static string ReadSalonId(SalonCheckinApiOptions options)
    {
        // Whitespace-only counts as unset; "  abc " returns "abc".
        if (!string.IsNullOrWhiteSpace(options.SalonId))
            return options.SalonId.Trim();
        // Empty string when neither the options nor the file hold a usable id.
        return ReadFileSalonId() ?? string.Empty;
    }

    public static void SaveSalonId(SalonCheckinApiOptions options, string salonId)
    {
        var salon = (salonId ?? string.Empty).Trim();
        options.SalonId = salon;
        try
        {
            // An empty or malformed file throws here; the catch below then drops the save without
            // telling the caller.
            var root = File.Exists(AppSettingsPath)
                ? JsonNode.Parse(File.ReadAllText(AppSettingsPath)) ?? new JsonObject()
                : new JsonObject();
            if (root is not JsonObject rootObj) return;

            var api = rootObj[SalonCheckinApiOptions.SectionName] as JsonObject ?? new JsonObject();
            api["SalonId"] = salon;
            // The indexer gives null both for a missing key and for a JSON null, so either case is
            // seeded from the options.
            if (api["BaseUrl"] == null) api["BaseUrl"] = options.BaseUrl ?? "";
            if (api["RequestTimeoutSeconds"] == null) api["RequestTimeoutSeconds"] = options.RequestTimeoutSeconds;
            rootObj[SalonCheckinApiOptions.SectionName] = api;
            File.WriteAllText(AppSettingsPath, rootObj.ToJsonString(JsonWrite));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null for a missing file, section or key, a blank value, or any read or parse error.
    /// </summary>
    private static string? ReadFileSalonId()
    {
        try
        {
            if (!File.Exists(AppSettingsPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(AppSettingsPath));
            if (!doc.RootElement.TryGetProperty(SalonCheckinApiOptions.SectionName, out var api)) return null;
            if (!api.TryGetProperty("SalonId", out var sid)) return null;
            // GetString throws for a non-string value such as a number, which the catch turns into
            // null.
            var value = sid.GetString()?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }
}
