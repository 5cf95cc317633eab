using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.ViewModels;

/// <summary>One line of the sell cart.</summary>
public partial class CartLine : ObservableObject
{
    [ObservableProperty] private decimal _quantity = 1m;

    [ObservableProperty] private decimal _unitPrice;

    [ObservableProperty] private decimal _lineDiscount;
    /// <summary>Editable qty field text.</summary>
    [ObservableProperty] private string _quantityInput = "1";
    public Product Product { get; init; } = null!;
    public bool IsManual { get; init; }
    /// <summary>Catalog discount per unit.</summary>
    public decimal CatalogOffEach { get; set; }
    /// <summary>Line discount no longer follows qty math.</summary>
    public bool CatalogDiscountLocked { get; set; }
    /// <summary>Line sells at wholesale price.</summary>
    public bool WholesaleBook { get; set; }
    /// <summary>Staff keyed price over qty tiers/wholesale — qty changes keep it.</summary>
    public bool PriceOverridden { get; set; }
    /// <summary>Retail price already on the cart.</summary>
    public bool KeepTicketPrice { get; set; }
    /// <summary>Qty already deducted from on-hand this cart session.</summary>
    public decimal ReservedQty { get; set; }
    /// <summary>
    /// Rounded to cents: 3 × 1.335 = 4.005 → 4.00 under banker's rounding, the decimal default.
    /// </summary>
    public decimal Gross => Math.Round(Quantity * UnitPrice, 2);
    /// <summary>
    /// Never negative even if the discount outgrows gross.
    /// </summary>
    public decimal LineTotal => Math.Max(0m, Gross - LineDiscount);
    public bool HasLineDiscount => LineDiscount > 0m;
    /// <summary>GIFT card SKU.</summary>
    public bool IsGift => string.Equals(
        (Product.Sku ?? string.Empty).Trim(), "GIFT", StringComparison.OrdinalIgnoreCase);
    public bool HasImage => !IsManual && !IsGift && Product.HasImage;
    public string? ImagePath => HasImage ? Product.ImagePath : null;
    public string DisplayName
    {
        get
        {
            // A blank product name shows as "Open item".
            var name = string.IsNullOrWhiteSpace(Product.Name) ? "Open item" : Product.Name.Trim();
            return IsManual ? SaleLine.MarkManual(name, true) : name;
        }
    }
    /// <summary>SKU text shown under the name.</summary>
    public string SkuLabel => !IsManual
        ? (string.IsNullOrWhiteSpace(Product.Sku) ? Product.Barcode ?? string.Empty : Product.Sku)
        : (!string.IsNullOrWhiteSpace(Product.Sku) && Product.Sku != "OPEN" ? Product.Sku : "OPEN");
    public bool MatchesSearch(string query)
    {
        // Blank or whitespace query matches every line.
        if (string.IsNullOrWhiteSpace(query)) return true;
        var q = query.Trim();
        return Contains(DisplayName, q) || Contains(SkuLabel, q)
            || Contains(Product.Sku, q) || Contains(Product.Barcode, q)
            || Contains(Product.Description, q);
    }
    /// <summary>
    /// Null or blank fields never match; comparison ignores case.
    /// </summary>
    private static bool Contains(string? source, string query) =>
        !string.IsNullOrWhiteSpace(source)
        && source.Contains(query, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Sets the wholesale flag before the early return, so manual, gift or overridden lines still
    /// remember the mode for later quantity changes. Order of pricing: wholesale, then a quantity
    /// break, then catalog list price less the per-unit catalog discount.
    /// </summary>
    public void Reprice(bool wholesale)
    {
        WholesaleBook = wholesale;
        if (IsManual || IsGift || PriceOverridden) return;
        if (wholesale)
        {
            CatalogDiscountLocked = true;
            CatalogOffEach = 0m;
            // Wholesale price of zero or less falls back to catalog list price.
            UnitPrice = Product.WholesalePrice > 0 ? Product.WholesalePrice : Product.CatalogListPrice;
            LineDiscount = 0m;
            return;
        }

        // A null result means no quantity break applies at this quantity, so the catalog path
        // runs.
        if (QuantityPrice.BreakUnit(Product, Quantity) is { } hit)
        {
            CatalogDiscountLocked = true;
            CatalogOffEach = 0m;
            UnitPrice = hit;
            LineDiscount = 0m;
            return;
        }

        // A line with no per-unit discount (new, or coming off wholesale or a break) unlocks and
        // loads the catalog's; a keyed line discount stays locked and a resumed line keeps its own.
        if (CatalogOffEach == 0m)
        {
            CatalogDiscountLocked = false;
            CatalogOffEach = Product.CatalogOffEach;
        }
        UnitPrice = Product.CatalogListPrice;
        ApplyCatalogDiscount();
    }
    /// <summary>
    /// Gross, LineTotal and HasLineDiscount are computed, so callers raise their change
    /// notifications here after Quantity, UnitPrice or LineDiscount moves.
    /// </summary>
    public void NotifyLine()
    {
        OnPropertyChanged(nameof(Gross));
        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(HasLineDiscount));
    }
    public void NotifyShelf()
    {
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(ImagePath));
        OnPropertyChanged(nameof(DisplayName));
    }
    /// <summary>
    /// Quantity drives repricing: each change can move the line across a quantity break, so Reprice
    /// runs again unless the price is fixed by the staff, a manual line or a gift card.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        QuantityInput = FormatQty(value);
        if (PriceOverridden || IsManual || IsGift)
        {
            // Fixed-price lines keep their discount but must not exceed the new, possibly smaller,
            // gross.
            CapLineDiscount();
            NotifyLine();
            return;
        }
        Reprice(WholesaleBook);
        // Reprice raises the totals only when the price or discount moves; the quantity moved.
        NotifyLine();
    }
    /// <summary>
    /// Discount follows quantity: 0.50 off each at qty 3 gives 1.50. Skipped when locked or when
    /// there is no per-unit discount, so a keyed line discount stays as it is.
    /// </summary>
    public void ApplyCatalogDiscount()
    {
        if (CatalogDiscountLocked || CatalogOffEach <= 0m) return;
        LineDiscount = Math.Round(CatalogOffEach * Quantity, 2);
        CapLineDiscount();
    }
    /// <summary>Keep the line discount at or under gross.</summary>
    private void CapLineDiscount()
    {
        // Keeps LineTotal's floor at zero from hiding a discount larger than the line; setting
        // LineDiscount raises its change notification.
        if (LineDiscount > Gross) LineDiscount = Gross;
    }
    /// <summary>
    /// Whole numbers show without decimals (3 → "3"); fractions show up to two places (2.5 → "2.5",
    /// 1.125 → "1.13") in the current culture.
    /// </summary>
    public static string FormatQty(decimal value) =>
        value == decimal.Truncate(value)
            ? value.ToString("0", CultureInfo.CurrentCulture)
            : value.ToString("0.##", CultureInfo.CurrentCulture);
    /// <summary>
    /// A lower price can leave the existing discount above gross, so it is capped before totals
    /// refresh.
    /// </summary>
    partial void OnUnitPriceChanged(decimal value)
    {
        CapLineDiscount();
        NotifyLine();
    }
    partial void OnLineDiscountChanged(decimal value)
    {
        NotifyLine();
    }
}
