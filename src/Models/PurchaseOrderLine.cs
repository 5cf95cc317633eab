/*
 * One product on a purchase order, tracking the ordered quantity against the received quantity and
 * the unit cost.
 */
namespace dalsaNo.Models;

public class PurchaseOrderLine
{
    public int Id { get; set; }
    public int PurchaseOrderId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? Sku { get; set; }
    public decimal OrderedQty { get; set; }
    public decimal ReceivedQty { get; set; }
    public decimal UnitCost { get; set; }

    public PurchaseOrder Order { get; set; }

    /// <summary>
    /// Clamped at zero, so ordering 5 and receiving 7 shows 0 open rather than -2.
    /// </summary>
    public decimal OpenQty => Math.Max(0m, OrderedQty - ReceivedQty);
    public string LineLabel =>
        $"{ProductName}  ·  {ReceivedQty:0.##} of {OrderedQty:0.##}  ·  cost {UnitCost:C}";
}
