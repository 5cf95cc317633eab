namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Cloud catalog: in-store barcode scans and new items POST to the salon's own online
/// catalog (cached locally), so a sample that scans in Korea is findable in the store as
/// soon as it lands. Offline scans quietly fall back to the in-store queue + nightly push.
/// </summary>
public interface ICatalogSyncService
{
    /// <summary>Push pending cache writes now. Safe to call when offline (no-ops/logs).</summary>
    Task PublishToCloudAsync();
}
