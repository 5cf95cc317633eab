using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Cloud catalog publishing stub.
/// </summary>
public sealed class CatalogSyncService : ICatalogSyncService
{
    /// <summary>
    /// Completes without sending anything to the cloud.
    /// </summary>
    public Task PublishToCloudAsync() => Task.CompletedTask;
}
