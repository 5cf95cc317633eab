namespace dalsaNo.Services.AppUpdates;

/// <summary>
/// How this app instance was installed. Drives which update path is correct.
/// </summary>
public enum AppDistributionKind
{
    /// <summary>Running from source / debug; does not auto-update.</summary>
    Unpackaged,

    /// <summary>Microsoft Store MSIX — updates via Store (<see cref="Windows.Services.Store.StoreContext"/>).</summary>
    MicrosoftStore,

    /// <summary>Sideload / enterprise MSIX — updates via manifest + Windows.Management.Deployment PackageManager.</summary>
    SideloadMsix,
}
