namespace dalsaNo.Services;

/// <summary>
/// Cloud link for the store POS: software gate, admin push, and pull of
/// manufacturer labels / online catalog. Never writes products.quantity.
/// </summary>
public interface IStoreCloudSyncService
{
    /// <summary>
    /// One sync pass. Products.quantity is left untouched.
    /// </summary>
    Task SyncOnceAsync(CancellationToken cancellationToken = default);
}
