/*
 * One sold item on a sale order, with name, SKU, prices and cost stored on the line itself. A SKU
 * of OPEN, in any letter case and with surrounding spaces, marks a manual line. ReceiptName passes
 * the cleaned name through MarkManual to add the trailing M, then optionally appends the SKU.
 */
namespace dalsaNo.Models;

public class SaleLine
{
    public int Id { get; set; }
    public int SaleOrderId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? Sku { get; set; }
    public string? Brand { get; set; }
    public string? ProductType { get; set; }
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal LineTotal { get; set; }
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    public string? ProductSyncId { get; set; }

    public SaleOrder SaleOrder { get; set; }
    public Product Product { get; set; }

    /// <summary>Ad-hoc cashier line, not a catalog product.</summary>
    public bool IsManual => string.Equals((Sku ?? string.Empty).Trim(), "OPEN",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>Printed line title; manual lines get a trailing M.</summary>
    public string ReceiptName(bool showSku)
    {
        // A blank name becomes Item. Manual lines never show the SKU, because on those lines the
        // SKU is only the OPEN marker.
        var name = MarkManual(string.IsNullOrWhiteSpace(ProductName) ? "Item" : ProductName.Trim(), IsManual);
        if (showSku && !IsManual && !string.IsNullOrWhiteSpace(Sku))
            name = name + "  [" + Sku!.Trim() + "]";
        return name;
    }

    /// <summary>"Shoes L M" / manual label for cart and detail displays.</summary>
    public static string MarkManual(string? name, bool manual)
    {
        // Null or blank input becomes Item before any marking.
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0) n = "Item";
        if (!manual) return n;
        // Running this twice gives the same result: "Shoes M" stays "Shoes M" and is not marked
        // again.
        if (n.EndsWith(" M", StringComparison.OrdinalIgnoreCase)) return n;
        return n + " M";
    }
}
