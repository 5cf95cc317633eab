/*
 * Builds audit text for catalog edits: Snapshot takes a detached copy of a product's editable
 * fields before editing, Diff compares that copy with the edited product and returns one row per
 * changed field, and Summarize joins those rows into a single History line. Created gives the
 * matching line for a new product. The class holds no state, so these calls can run in any order;
 * CatalogActions is a fixed list of action names.
 */
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>Field-by-field receipts for audit entries — so History says what changed, not just "Updated".</summary>
public static class ProductAudit
{
    /// <summary>Audit action names the catalog writes.</summary>
    public static readonly string[] CatalogActions =
    {
        "ProductCreated", "ProductUpdated", "ProductDeleted", "ProductHidden", "ProductRestored",
        "StockAdjusted", "StockReturned", "StockExchanged", "CatalogImported", "CatalogExported",
        "CategoryCreated", "CategoryUpdated", "CategoryDeleted"
    };

    /// <summary>Copy of the fields we may write — detached from the editor's live instance.</summary>
    public static Product Snapshot(Product product) => new()
    {
        Id = product.Id,
        Name = product.Name,
        Sku = product.Sku,
        Barcode = product.Barcode,
        VendorName = product.VendorName,
        BinLocation = product.BinLocation,
        ProductType = product.ProductType,
        Size = product.Size,
        Color = product.Color,
        Brand = product.Brand,
        SearchAlias = product.SearchAlias,
        UnitOfMeasure = product.UnitOfMeasure,
        Description = product.Description,
        Price = product.Price,
        WholesalePrice = product.WholesalePrice,
        CompareAtPrice = product.CompareAtPrice,
        DiscountPercent = product.DiscountPercent,
        Cost = product.Cost,
        Quantity = product.Quantity,
        LowStockThreshold = product.LowStockThreshold,
        ReorderQty = product.ReorderQty,
        UnitsPerCase = product.UnitsPerCase,
        BreakQty1 = product.BreakQty1,
        BreakPrice1 = product.BreakPrice1,
        BreakQty2 = product.BreakQty2,
        BreakPrice2 = product.BreakPrice2,
        CategoryId = product.CategoryId,
        Taxable = product.Taxable,
        IsActive = product.IsActive,
    };

    /// <summary>Human line for a freshly created product — never empty, even template defaults.</summary>
    public static string Created(Product product)
    {
        // A null, empty or whitespace SKU reads as "no SKU", so the line never shows an empty
        // slot.
        var sku = string.IsNullOrWhiteSpace(product.Sku) ? "no SKU" : product.Sku;
        // Price and cost use the current culture's currency format, and quantity uses "0.##", so 3
        // shows as "3", 2.5 as "2.5" and 1.256 as "1.26".
        return $"{product.Name} · {sku} · {product.Price:C} · cost {product.Cost:C} · qty {product.Quantity:0.##}";
    }

    /// <summary>Field name, before, after — only fields that moved.</summary>
    public static IReadOnlyList<(string Field, string Before, string After)> Diff(Product before, Product after)
    {
        // Rows follow the order of the Add calls below, not the order of the model's properties.
        var rows = new List<(string, string, string)>();
        // Blank values become "—" and others are trimmed before an ordinal comparison, so null
        // versus "" or " Red" versus "Red" adds no row, but "red" versus "Red" does.
        void Add(string field, string b, string a)
        {
            var bt = string.IsNullOrWhiteSpace(b) ? "—" : b.Trim();
            var at = string.IsNullOrWhiteSpace(a) ? "—" : a.Trim();
            if (!string.Equals(bt, at, StringComparison.Ordinal))
                rows.Add((field, bt, at));
        }

        // Numbers are compared after formatting, so a change the currency format rounds away, such
        // as 1.001 to 1.004 in a two-decimal currency, adds no row.
        static string Money(decimal v) => v.ToString("C");
        // Quantities keep at most two decimals, so 2.001 and 2.004 both read "2" and count as
        // unchanged.
        static string Qty(decimal v) => v.ToString("0.##");
        static string Yes(bool v) => v ? "yes" : "no";

        Add("Name", before.Name, after.Name);
        Add("SKU", before.Sku, after.Sku);
        Add("Barcode", before.Barcode, after.Barcode);
        Add("Price", Money(before.Price), Money(after.Price));
        Add("Wholesale", Money(before.WholesalePrice), Money(after.WholesalePrice));
        Add("Cost", Money(before.Cost), Money(after.Cost));
        Add("Qty", Qty(before.Quantity), Qty(after.Quantity));
        Add("Low at", Qty(before.LowStockThreshold), Qty(after.LowStockThreshold));
        Add("Reorder", Qty(before.ReorderQty), Qty(after.ReorderQty));
        Add("Per case", Qty(before.UnitsPerCase), Qty(after.UnitsPerCase));
        Add("Break 1 qty", Qty(before.BreakQty1), Qty(after.BreakQty1));
        Add("Break 1 price", Money(before.BreakPrice1), Money(after.BreakPrice1));
        Add("Break 2 qty", Qty(before.BreakQty2), Qty(after.BreakQty2));
        Add("Break 2 price", Money(before.BreakPrice2), Money(after.BreakPrice2));
        Add("Compare-at", Money(before.CompareAtPrice), Money(after.CompareAtPrice));
        Add("% off", $"{before.DiscountPercent:0.##}", $"{after.DiscountPercent:0.##}");
        Add("Active", Yes(before.IsActive), Yes(after.IsActive));
        Add("Taxable", Yes(before.Taxable), Yes(after.Taxable));
        Add("Vendor", before.VendorName, after.VendorName);
        Add("Bin", before.BinLocation, after.BinLocation);
        Add("Type", before.ProductType, after.ProductType);
        Add("Brand", before.Brand, after.Brand);
        Add("Shop name", before.SearchAlias, after.SearchAlias);
        Add("Size", before.Size, after.Size);
        Add("Color", before.Color, after.Color);
        Add("Unit", before.UnitOfMeasure, after.UnitOfMeasure);
        // The category is compared as its raw id text, with a null id read as "none".
        Add("Category", before.CategoryId?.ToString() ?? "none", after.CategoryId?.ToString() ?? "none");
        // Both descriptions are clipped before comparing, so an edit made only after the 80th
        // character adds no row.
        Add("Description", Clip(before.Description), Clip(after.Description));

        // The list is empty when nothing moved, and Summarize turns that into "No field changes".
        return rows;
    }

    /// <summary>One line for History/ticket — joins every changed field.</summary>
    public static string Summarize(IReadOnlyList<(string Field, string Before, string After)> diffs)
        => diffs.Count == 0
            ? "No field changes"
            : string.Join(" · ", diffs.Select(d => $"{d.Field} {d.Before} → {d.After}"));

    /// <summary>
    /// Null becomes empty and the text is trimmed. Anything over 80 characters is cut to 80 and
    /// gets "…". An empty result later shows as "—" through Add.
    /// </summary>
    private static string Clip(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length <= 80 ? text : text[..80] + "…";
    }
}
