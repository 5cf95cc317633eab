/*
 * Holds the kiosk camera motion-detection settings and saves the chosen camera into the Kiosk
 * section of the appsettings.json file that SalonCheckinApiOptionsStore locates. SaveCamera
 * updates the in-memory options first and only then reads, patches and rewrites the file. If the
 * file step fails, the options object still shows the new camera and the caller gets no error.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalsaNo.Configuration;

/// <summary>Kiosk camera motion detection settings.</summary>
public sealed class MotionOptions
{
    public bool MotionSimulationEnabled { get; set; }
    public bool MotionDetectionEnabled { get; set; } = true;
    public int MotionCameraIndex { get; set; }
    public string MotionCameraName { get; set; } = "";
    public int MotionSimulationIntervalSeconds { get; set; } = 60;
    public int MotionStartupWarmupSeconds { get; set; }
    public double MotionLevelThreshold { get; set; } = 0.05;
    public int MotionCooldownSeconds { get; set; } = 12;
    public int MotionStableFramesRequired { get; set; }
    public bool MotionDismissOnAbsenceEnabled { get; set; } = true;
    public int MotionAbsenceSeconds { get; set; } = 3;
    public int MotionAbsenceGraceSeconds { get; set; } = 10;
    public double MotionOccupancyThreshold { get; set; } = 0.015;
    public double MotionOccupancyLeaveThreshold { get; set; } = 0.008;
    public double MotionLeavePeakFraction { get; set; } = 0.35;
    public int MotionBaselineSampleCount { get; set; } = 2;
    public bool MotionPreferLowCameraResolution { get; set; } = true;
    public bool MotionArrivalRequireOccupancyDelta { get; set; }
    public int MotionArrivalMotionFrames { get; set; } = 1;
    public bool MotionFastApproachEnabled { get; set; } = true;
    public bool MotionArrivalUseOccupancy { get; set; } = true;
    public double MotionArrivalOccupancyDelta { get; set; } = 0.008;
    public int MotionArrivalOccupancyFrames { get; set; } = 2;
}

/// <summary>Persists camera choice to the Kiosk section of appsettings.json.</summary>
public static class MotionOptionsStore
{
    /// <summary>
    /// Indented output rewrites the whole file's formatting on each save, not just the two changed
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

    public static string AppSettingsPath => SalonCheckinApiOptionsStore.AppSettingsPath;

    public static void SaveCamera(MotionOptions options, int index, string name)
    {
        // Negative indexes clamp to zero, so -3 is saved as 0, and a null name becomes an empty
        // string.
        options.MotionCameraIndex = Math.Max(0, index);
        options.MotionCameraName = (name ?? string.Empty).Trim();
        try
        {
            // A missing file starts from an empty object, and a document of just null becomes one
            // too; an empty or malformed file throws, so nothing is written.
            var node = File.Exists(AppSettingsPath)
                ? JsonNode.Parse(File.ReadAllText(AppSettingsPath)) ?? new JsonObject()
                : new JsonObject();
            // A root that is not an object, such as an array, leaves the file untouched.
            if (node is not JsonObject root) return;
            // A missing Kiosk section, or one that is not an object, is replaced by a fresh
            // object, and other keys in an existing section are kept.
            var kiosk = root["Kiosk"] as JsonObject ?? new JsonObject();
            kiosk["MotionCameraIndex"] = options.MotionCameraIndex;
            kiosk["MotionCameraName"] = options.MotionCameraName;
            root["Kiosk"] = kiosk;
            File.WriteAllText(AppSettingsPath, root.ToJsonString(JsonWrite));
        }
        catch
        {
        }
    }
}
