using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface IPurchaseOrderRepository
{
    Task<IReadOnlyList<PurchaseOrder>> GetRecentAsync(int take = 40);

    /// <summary>
    /// Opens a new order for the vendor name.
    /// </summary>
    Task<PurchaseOrder> StartAsync(string vendorName);

    /// <summary>Reorder drafts for low-stock items, optionally for one brand.</summary>
    Task<IReadOnlyList<PurchaseOrder>> CreateReorderDraftsAsync(string? brand = null);

    /// <summary>
    /// Failures return Ok false and a message instead of throwing.
    /// </summary>
    Task<(bool Ok, string Message)> AddProductAsync(int orderId, int productId, decimal qty);

    /// <summary>Receives the open order into stock.</summary>
    Task<(bool Ok, string Message)> ReceiveOpenAsync(int orderId, int? employeeId);
}
