namespace dalsaNo.Services.AppUpdates;

/// <summary>What the update check found. DownloadUrl is where a newer build can be installed from.</summary>
public sealed record AppUpdateCheckResult(bool UpdateAvailable, string? LatestVersion, string? DownloadUrl, string Message)
{
    public static AppUpdateCheckResult None(string message) => new(false, null, null, message);
}
