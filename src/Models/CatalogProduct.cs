namespace dalsaNo.Models;

/// <summary>
/// A product the shop SELLS but doesn't stock.
///
/// Sits between <see cref="Product"/> (which has stock, batches and a till behind it) and
/// <see cref="VendorItemCode"/> (which only has cost history — there is no sell price there).
/// A shop can catalog everything it sells before deciding what to actually stock.
/// </summary>
public class CatalogProduct
{
    public int Id { get; set; }

    /// <summary>Free text exactly as it appears in the spreadsheet. Null = uncategorised.</summary>
    public string? CategoryName { get; set; }

    /// <summary>Null for rows with a blank SKU column.</summary>
    public string? Sku { get; set; }
    /// <summary>
    /// DetailLabel shows the barcode in preference to the SKU and falls back to the SKU only when
    /// the barcode is null.
    /// </summary>
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ProductType { get; set; }

    public string? Size { get; set; }
    public string? Color { get; set; }
    public string? Brand { get; set; }

    /// <summary>
    /// How the SHOP searches for this item — and nothing else.
    ///
    /// Kept apart from <see cref="Name"/> on purpose: the receipt prints the imported name, and
    /// that name is what the owner checks a shipment against.
    /// </summary>
    public string? SearchAlias { get; set; }

    public string? Unit { get; set; }

    /// <summary>
    /// The stock that came in with the sheet.
    ///
    /// Deliberately NOT the same thing as <see cref="Product.Quantity"/>:
    /// a catalog row has no batch, no till behind it, and was never counted.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }

    /// <summary>
    /// Stored as imported alongside DiscountPercent; nothing here derives one from the other.
    /// </summary>
    public decimal CompareAtPrice { get; set; }

    /// <summary>
    /// The discount as imported. The desk displays this as-is and never recomputes it.
    /// </summary>
    public decimal DiscountPercent { get; set; }

    /// <summary>
    /// The cost the sheet said, replaced wholesale on the next import.
    /// <c>0</c> when there is no cost to read.
    /// </summary>
    public decimal Cost { get; set; }

    /// <summary>
    /// The supplier of the goods on the sheet. A NAME, not <see cref="CategoryName"/> — where an
    /// item sits in the shop and who supplied it are never blurred into one.
    /// </summary>
    public string? VendorName { get; set; }

    /// <summary>The picture for the row. Blank until one has been cached.</summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// UTC; refreshed per import, so it tells when the row last came from a sheet, not when it was
    /// first seen.
    /// </summary>
    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Free text from the sheet; not part of DetailLabel or any match.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Empty when the sheet had no source-ref column at all. Used for round-trip matching.
    /// </summary>
    public string? MatchKey { get; set; } = string.Empty;

    #region Computed (not stored)

    /// <summary>Brand · size · colour · category · barcode (or SKU), skipping the blanks.</summary>
    public string DetailLabel =>
        string.Join(" · ", new[] { Brand, Size, Color, CategoryName, Barcode ?? Sku }
            .Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>True when the shop has its own search name that differs from the imported name.</summary>
    public bool HasShopAlias =>
        !string.IsNullOrWhiteSpace(SearchAlias)
        && !string.Equals(SearchAlias, Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty rather than null when there is no distinct alias, so a binding can show it without a
    /// null check.
    /// </summary>
    public string ShopAliasLabel => HasShopAlias ? "Shop: " + SearchAlias : string.Empty;

    #endregion
}
