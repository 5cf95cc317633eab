namespace dalsaNo.Configuration;

/// <summary>
/// Sideload update manifest settings.
/// </summary>
public sealed class AppUpdateOptions
{
    /// <summary>
    /// Section name the update settings bind from.
    /// </summary>
    public const string SectionName = "AppUpdate";

    /// <summary>URL of the JSON update manifest.</summary>
    public string SideloadUpdateManifestUrl { get; set; } =
        "https://updates.example/downloads/pos-update.json";

    /// <summary>Download page for manual installs.</summary>
    public string FallbackDownloadPageUrl { get; set; } =
        "https://updates.example/salon-management.html";

    /// <summary>Timeout for the startup update check.</summary>
    public int StartupUpdateCheckTimeoutSeconds { get; set; } = 8;
}
