using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace dalsaNo.Models;

/// <summary>
/// A retail / case item sold over the counter — the generic "product" of this
/// POS.
/// </summary>
public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>Stock Keeping Unit / POS Internal GTIN code.</summary>
    public string? Sku { get; set; }

    /// <summary>Laser barcode scanner identifier.</summary>
    public string? Barcode { get; set; }
    public string? Description { get; set; }
    public string? CloudId { get; set; }

    /// <summary>Nullable: a product needs no category.</summary>
    public int? CategoryId { get; set; }

    /// <summary>
    /// Catalog type (Retail, Supply, Case goods, Salon, …). Null or empty means
    /// "Retail" in display and search.
    /// </summary>
    public string? ProductType { get; set; }

    /// <summary>Size.</summary>
    public string? Size { get; set; }

    public string? Color { get; set; }

    /// <summary>Manufacturer / label — jewelry, goods, and inventory searches.</summary>
    public string? Brand { get; set; }

    /// <summary>Comma separated searchable aliases (e.g. "v-shape, vshape").</summary>
    public string? SearchAlias { get; set; }

    /// <summary>Selling unit per row — Each, Bottle, Pair, Set, Oz, Pack, Tube, etc.</summary>
    public string? UnitOfMeasure { get; set; }

    /// <summary>Store / retail selling price per unit.</summary>
    public decimal Price { get; set; }

    /// <summary>Contractor / professional price.</summary>
    public decimal WholesalePrice { get; set; }

    /// <summary>Optional strike-through / MSRP for display.</summary>
    public decimal CompareAtPrice { get; set; }

    /// <summary>
    /// Percent off the crossed-out reference price (<see cref="CompareAtPrice"/> when set, else
    /// store Price), e.g. 25 sells at 25% off. Zero means no percentage-based sale.
    /// </summary>
    public decimal DiscountPercent { get; set; }

    /// <summary>Cost of goods — the other half of the margin, so the catalog can answer whether an item actually pays.</summary>
    public decimal Cost { get; set; }

    public decimal Quantity { get; set; }
    public decimal LowStockThreshold { get; set; } = 5m;

    /// <summary>Pieces per case when bought/sold by the case; 1 means loose units.</summary>
    public decimal UnitsPerCase { get; set; } = 1m;

    /// <summary>Suggested reorder quantity; zero means no recommendation.</summary>
    public decimal ReorderQty { get; set; }

    /// <summary>Lowest quantity-break rung (zero = none), paired with <see cref="BreakPrice1"/>.</summary>
    public decimal BreakQty1 { get; set; }
    public decimal BreakPrice1 { get; set; }
    public decimal BreakQty2 { get; set; }
    public decimal BreakPrice2 { get; set; }
    public string? VendorName { get; set; }
    public string? BinLocation { get; set; }
    public string? ImagePath { get; set; }
    public string? ImageUrl { get; set; }
    public bool Taxable { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CreatedAt { get; set; } = DateTime.Now;

    public ProductCategory? Category { get; set; }

    // Not persisted — a bulk import stages one category name per product row
    // before it commits. `[NotMapped]` keeps it off the database row;
    // `[JsonIgnore]` keeps it out of the product's JSON shape.
    [NotMapped]
    [JsonIgnore]
    public string? ImportCategoryName { get; set; }

    /// <summary>Staging only — set when import matches a category row by exact
    /// <see cref="ProductCategory.Id"/> before commit. Same not-persisted/JSON-ignored
    /// story as <see cref="ImportCategoryName"/>.</summary>
    [NotMapped]
    [JsonIgnore]
    public int? ImportCategoryId { get; set; }

    // ---------------------------------------------------------------------
    // Catalog display helpers — every status in the catalog pane is
    // derived from raw fields above; nothing ever stores a "formatted" copy
    // of any of these, so a value can't fall out of sync with the field it
    // displays.
    // ---------------------------------------------------------------------

    /// <summary>True when on-hand stock is at/below <see cref="LowStockThreshold"/> (out of stock included).</summary>
    public bool IsLowStock => Quantity <= LowStockThreshold;

    /// <summary>True when there is no stock left at all — a tier above "low".</summary>
    public bool IsOutOfStock => Quantity <= 0m;

    /// <summary>List / strike price: <see cref="CompareAtPrice"/> when set and not below Price.</summary>
    public decimal CatalogListPrice => CompareAtPrice > 0m && CompareAtPrice >= Price
        ? CompareAtPrice
        : Price;

    /// <summary>What a line actually charges after percent off.</summary>
    public decimal CatalogSalePrice
    {
        get
        {
            var list = CatalogListPrice;
            // Only 0 < percent ≤ 100 applies; out-of-range values fall back to plain Price, e.g.
            // list 40 at 25% gives 30.00, while 150% is ignored.
            if (DiscountPercent is > 0m and <= 100m)
                return Math.Max(0m, Math.Round(list * (1m - DiscountPercent / 100m), 2));

            // With no valid discount the charge is Price, not the list price, so a compare-at
            // price alone shows savings of compare-at minus Price.
            return Price;
        }
    }

    /// <summary>Savings per unit (zero when the item is already at full list price).</summary>
    public decimal CatalogOffEach => Math.Max(0m, CatalogListPrice - CatalogSalePrice);

    /// <summary>True when a strike-through sale is in effect.</summary>
    public bool HasSale => CatalogOffEach > 0m;

    /// <summary>True when <see cref="ImagePath"/> points at a file that's actually there — never trusts the path string alone.</summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath) && File.Exists(ImagePath);

    /// <summary>
    /// Gross margin percent ((<see cref="Price"/> - <see cref="Cost"/>) / <see cref="Price"/>), or 0 when
    /// <see cref="Price"/> is zero (no division by zero) — display-only, never written back to any field.
    /// </summary>
    public decimal MarginPercent =>
        Price <= 0m ? 0m : Math.Round((Price - Cost) / Price * 100m, 1);

    /// <summary>True once any unit cost is on record — gates whether a margin display makes sense at all.</summary>
    public bool HasCost => Cost > 0m;

    /// <summary>"Out"/"Low"/"OK" — which stock color treatment this product's row/grid tile reads.</summary>
    public string StockLabel => IsOutOfStock ? "Out" : IsLowStock ? "Low" : "OK";

    /// <summary>
    /// Blank types read as "Retail", matching how search treats them.
    /// </summary>
    public string TypeLabel => string.IsNullOrWhiteSpace(ProductType) ? "Retail" : ProductType!;

    /// <summary>One compact comma-free string (e.g. "M · Black") used by the catalog row's secondary line — empty when neither Size nor Color is set.</summary>
    public string SizeLabel => string.Join(" · ", new[] { Size, Color }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>Brand · type · size · SKU as one metadata line (omits empty parts).</summary>
    public string InventoryMetaLabel => string.Join(
        " · ",
        new[] { Brand, TypeLabel, SizeLabel, Sku }.Where(v => !string.IsNullOrWhiteSpace(v)));
}
