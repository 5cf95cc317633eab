using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// When a counted stock unit leaves the shelf. Register open rings and gift lines have no catalog row.
/// </summary>
public static class StockInventory
{
    /// <summary>
    /// A product counts against stock only with a positive id, a non-open cloud id and a SKU that
    /// is neither GIFT nor OPEN; a null product never counts.
    /// </summary>
    public static bool Tracks(Product? product)
    {
        if (product is null || product.Id <= 0) return false;
        if (string.Equals(product.CloudId, "__OPEN_ITEM__", StringComparison.OrdinalIgnoreCase)) return false;
        if (IsGiftSku(product.Sku)) return false;
        return !IsOpenSku(product.Sku);
    }

    public static bool Tracks(SaleLine? line)
    {
        // Zero or negative quantities and manual lines never move stock, whatever their SKU.
        if (line is null || line.Quantity <= 0 || line.IsManual) return false;
        return !IsOpenSku(line.Sku) && !IsGiftSku(line.Sku);
    }

    private static bool IsGiftSku(string? sku)
        => string.Equals((sku ?? string.Empty).Trim(), "GIFT", StringComparison.OrdinalIgnoreCase);

    private static bool IsOpenSku(string? sku)
        => string.Equals((sku ?? string.Empty).Trim(), "OPEN", StringComparison.OrdinalIgnoreCase);
}
