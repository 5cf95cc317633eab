/*
 * Plain carriers for sale sync: a sale header keyed by SyncId with its lines nested in Lines, and
 * customer and employee linked by sync id.
 */
namespace dalsaNo.Services.StationSync;

public sealed class StationSaleDto
{
    public string SyncId { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public string? CustomerSyncId { get; set; }
    public string? EmployeeSyncId { get; set; }
    /// <summary>
    /// Status and PaymentMethod are carried as plain ints.
    /// </summary>
    public int Status { get; set; }
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal Total { get; set; }
    public decimal Tendered { get; set; }
    public decimal ChangeDue { get; set; }
    public int PaymentMethod { get; set; }
    public string? PromotionCode { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public string? OriginStationId { get; set; }
    /// <summary>
    /// Lines starts as an empty list rather than null.
    /// </summary>
    public List<StationSaleLineDto> Lines { get; set; } = new();
}

public sealed class StationSaleLineDto
{
    public string SyncId { get; set; } = string.Empty;
    /// <summary>
    /// ProductSyncId may be null, while ProductName and Sku are carried on the line itself.
    /// </summary>
    public string? ProductSyncId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? Sku { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal LineTotal { get; set; }
    public string? Brand { get; set; }
    public string? ProductType { get; set; }
}
