/*
 * Plain carriers for catalog sync: products keyed by SyncId, and stock adjustments that refer to a
 * product through ProductSyncId rather than a local key. Neither type has logic.
 */
namespace dalsaNo.Services.StationSync;

public sealed class StationProductDto
{
    public string SyncId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The category is referenced by its sync id and may be null.
    /// </summary>
    public string? CategorySyncId { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public string? Description { get; set; }
    public string? CloudId { get; set; }
    public string? ProductType { get; set; }
    public string? Size { get; set; }
    public string? Color { get; set; }
    public string? Brand { get; set; }
    public string? SearchAlias { get; set; }
    public string? UnitOfMeasure { get; set; }
    public decimal Price { get; set; }
    public decimal CompareAtPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal Cost { get; set; }
    public decimal Quantity { get; set; }
    public decimal LowStockThreshold { get; set; }
    public decimal ReorderQty { get; set; }
    /// <summary>
    /// Two quantity-break tiers are carried as flat pairs of quantity and price.
    /// </summary>
    public decimal BreakQty1 { get; set; }
    public decimal BreakPrice1 { get; set; }
    public decimal BreakQty2 { get; set; }
    public decimal BreakPrice2 { get; set; }
    /// <summary>
    /// UnitsPerCase starts at 1, not 0, when a sender omits it.
    /// </summary>
    public decimal UnitsPerCase { get; set; } = 1m;
    public string? VendorName { get; set; }
    public string? BinLocation { get; set; }
    public bool Taxable { get; set; }
    public bool IsActive { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? CreatedAt { get; set; }

    public string? ImageFileName { get; set; }
    /// <summary>Optional base64 image payload for LAN/cloud transfer.</summary>
    public string? ImageBase64 { get; set; }
    /// <summary>Optional product gallery image URL.</summary>
    public string? ImageUrl { get; set; }
}

public sealed class StationAdjustmentDto
{
    public string SyncId { get; set; } = string.Empty;
    public string ProductSyncId { get; set; } = string.Empty;
    /// <summary>
    /// Reason is carried as a plain int.
    /// </summary>
    public int Reason { get; set; }
    /// <summary>
    /// Both the change and the resulting quantity are sent, so a receiver has the after value
    /// without recomputing it.
    /// </summary>
    public decimal QuantityDelta { get; set; }
    public decimal QuantityAfter { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}
