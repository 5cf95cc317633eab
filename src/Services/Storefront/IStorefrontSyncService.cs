/*
 * Declares a storefront sync contract: Start and Stop calls, an inventory-change notification, an
 * event carrying waiting pickup orders as a read-only list, and async order operations that accept
 * an optional cancellation token. Every operation except the open-order query reports its outcome
 * as an Ok flag paired with a message.
 */
using dalsaNo.Services.Storefront;

namespace dalsaNo.Services.Storefront;

public interface IStorefrontSyncService
{
    event Action<IReadOnlyList<StorefrontPickupOrder>> WaitingPickupOrdersChanged;
    void Start();
    void Stop();
    void NotifyInventoryChanged();
    Task<(bool Ok, string Message)> PublishNowAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StorefrontPickupOrder>> GetOpenPickupOrdersAsync(CancellationToken cancellationToken = default);
    Task<(bool Ok, string Message)> MarkPickupReadyAsync(string orderNumber, CancellationToken cancellationToken = default);
    Task<(bool Ok, string Message)> MarkOnlinePaidAsync(string orderNumber, CancellationToken cancellationToken = default);
    /// <summary>
    /// Minutes is a plain int, and the interface sets no range for it.
    /// </summary>
    Task<(bool Ok, string Message)> HoldOnlineOrderAsync(string orderNumber, int minutes, CancellationToken cancellationToken = default);
    Task<(bool Ok, string Message)> CancelOnlineOrderAsync(string orderNumber, CancellationToken cancellationToken = default);
    Task<(bool Ok, string Message)> CollectOnlineCardAsync(
        string orderNumber,
        decimal amount,
        string readerId,
        string connectAccountId,
        IProgress<string> progress,
        CancellationToken cancellationToken = default);
}
