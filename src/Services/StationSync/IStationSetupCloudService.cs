namespace dalsaNo.Services.StationSync;

/// <summary>
/// LAN-only NOW.
/// Cloud setup will read <c>brametia_cloud_api_base</c> and use Sales Tax Handler
/// for reachability; until then the fallback is the same Wi-Fi PC list as
/// station sync. Callers MUST keep working offline.
/// </summary>
public interface IStationSetupCloudService
{
    /// <summary>
    /// Does nothing unless this PC is the main station. Must not fail when offline.
    /// </summary>
    Task PublishIfMainAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Joins storeId by copying the setup. Returns false when the apply did not happen.
    /// </summary>
    Task<bool> TryApplyAsync(
        string storeId,
        IProgress<StationCopyProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cloud staff/catalog sync on helper boot (cloud base + token) or after a
    /// main LAN catalog copy or when main has no LAN peer. BT market fallback + Wi-Fi peer.
    /// </summary>
    Task PullIfJoinedAsync(bool wifiPeerVisible, CancellationToken cancellationToken = default);
}
