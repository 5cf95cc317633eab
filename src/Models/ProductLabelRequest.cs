/*
 * Holds the fields for one product label. ResolveCode picks the code to print: the trimmed
 * barcode, else the trimmed SKU, else the fixed text NOCODE.
 */
namespace dalsaNo.Models;

/// <summary>What was just created on the Products window — drives the label print.</summary>
public sealed class ProductLabelRequest
{
    public string StoreName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; }
    public string Barcode { get; set; }
    public decimal Price { get; set; }
    public string Size { get; set; }

    /// <summary>
    /// A whitespace-only barcode counts as absent, so "  " falls through to the SKU.
    /// </summary>
    public string ResolveCode()
    {
        var barcode = (Barcode ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(barcode)) return barcode;
        var sku = (Sku ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(sku)) return sku;
        return "NOCODE";
    }
}
