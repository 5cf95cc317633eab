/*
 * Holds one paid ticket in a customer's history as plain data: CustomerHistorySale carries the
 * sale's identity, contact details and totals, and owns a list of CustomerHistoryLine rows for its
 * items.
 */
namespace dalsaNo.Models;

/// <summary>
/// One paid ticket in a customer's history — the sale's totals and its lines.
/// </summary>
public sealed class CustomerHistorySale
{
    public string CustomerSyncId { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public string SyncId { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Starts as an empty list, so code reading a sale with no lines needs no null check.
    /// </summary>
    public List<CustomerHistoryLine> Lines { get; set; } = [];
}

public sealed class CustomerHistoryLine
{
    public string Name { get; set; } = "Item";
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}
