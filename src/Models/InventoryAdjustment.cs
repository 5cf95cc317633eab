namespace dalsaNo.Models;

/// <summary>
/// One stock movement that isn't a sale or a purchase — a count correction,
/// shrinkage, breakage, or a recount after stocktake. Lets the shop
/// explain every change to a product's on-hand quantity instead of editing the
/// product's quantity field directly and losing the reason.
///
/// <see cref="ProductSyncId"/> identifies the product across synced copies;
/// <see cref="ProductId"/> is the local key.
///
/// <see cref="Employee"/> is who posted the adjustment.
/// </summary>
public class InventoryAdjustment
{
    public int Id { get; set; }
    public int ProductId { get; set; }

    /// <summary>Positive to add stock, negative to remove it.</summary>
    public decimal QuantityDelta { get; set; }
    /// <summary>
    /// On-hand quantity right after this movement, kept so the history reads without replaying
    /// every delta.
    /// </summary>
    public decimal QuantityAfter { get; set; }
    /// <summary>
    /// Defaults to a plain adjustment when no reason is given.
    /// </summary>
    public InventoryReason Reason { get; set; } = InventoryReason.Adjustment;
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Nullable, so rows without it can only be matched through the local ProductId.
    /// </summary>
    public string? ProductSyncId { get; set; }

    /// <summary>Employee who posted this correction, if any.</summary>
    public int? EmployeeId { get; set; }

    /// <summary>
    /// Required navigation; the null-forgiving default assumes EF Core loads or sets it.
    /// </summary>
    public Product Product { get; set; } = null!;
    public Employee? Employee { get; set; }
}
