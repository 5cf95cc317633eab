/*
 * Describes one store promotion and builds its display text from the stored fields. IsScheduled
 * and IsExpired compare dates against the local day and check usage counts. IsLive needs a
 * promotion that is active, has started and has not expired. StatusLabel and OfferLabel turn these
 * flags, Kind and the scope fields into list text.
 */
namespace dalsaNo.Models;

public class Promotion
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Description { get; set; }
    public PromotionKind Kind { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal BonusAmount { get; set; }
    public decimal MinSubtotal { get; set; }
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime EndDate { get; set; } = DateTime.Today.AddMonths(1);
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Zero or less means no usage cap. IsExpired and UseLabel look at UsedCount against this only
    /// when it is positive.
    /// </summary>
    public int UsageLimit { get; set; }
    public int UsedCount { get; set; }
    public decimal MaxDiscount { get; set; }
    public bool AutoApply { get; set; }
    public bool Stackable { get; set; }
    public decimal BuyQty { get; set; } = 1m;
    public decimal GetQty { get; set; } = 1m;

    // Scope — empty in every field = the whole store.
    public string? ScopeBrand { get; set; }
    public int? ScopeCategoryId { get; set; }
    public string? ScopeCategoryName { get; set; }

    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Compares whole dates, so a promotion starting today is already started.
    /// </summary>
    public bool IsScheduled => IsActive && StartDate.Date > DateTime.Today;
    /// <summary>
    /// Does not check IsActive. For example, UsageLimit 10 with UsedCount 10 is expired, and so is
    /// any promotion whose end date is before today.
    /// </summary>
    public bool IsExpired => (EndDate.Date < DateTime.Today)
        || (UsageLimit > 0 && UsedCount >= UsageLimit);
    public bool IsLive => IsActive && !IsScheduled && !IsExpired;

    /// <summary>
    /// The checks run in priority order, so an inactive promotion reads Off even when it has also
    /// expired.
    /// </summary>
    public string StatusLabel =>
        !IsActive ? "Off"
        : IsScheduled ? "Scheduled"
        : IsExpired ? "Expired"
        : "Live";

    public string KindLabel => Kind switch
    {
        PromotionKind.AmountOff => "$ off",
        PromotionKind.BuyXGetY => "BOGO",
        PromotionKind.FreeShipping => "No extra fee",
        _ => "% off"
    };

    public string OfferLabel
    {
        get
        {
            // Any kind not named in these arms falls to the percent text.
            var offer = Kind switch
            {
                PromotionKind.AmountOff => $"{BonusAmount:C} off",
                PromotionKind.BuyXGetY => $"Buy {BuyQty:0.##} get {GetQty:0.##}",
                PromotionKind.FreeShipping => "No extra fee",
                _ => $"{DiscountPercent:0.##}% off"
            };
            // Suffixes are added in a fixed order: minimum, then scope, then auto. For example,
            // "10% off · min $50.00 · auto" under a US culture.
            if (MinSubtotal > 0m) offer += $" · min {MinSubtotal:C}";
            if (HasScope) offer += $" · {ScopeLabel}";
            if (AutoApply) offer += " · auto";
            return offer;
        }
    }

    /// <summary>
    /// A category name alone does not count. Only a brand or a positive category id narrows the
    /// scope.
    /// </summary>
    public bool HasScope =>
        !string.IsNullOrWhiteSpace(ScopeBrand) || (ScopeCategoryId is > 0);

    public string ScopeLabel
    {
        get
        {
            var brand = string.IsNullOrWhiteSpace(ScopeBrand) ? null : ScopeBrand.Trim();
            var cat = string.IsNullOrWhiteSpace(ScopeCategoryName) ? null : ScopeCategoryName.Trim();
            // A positive id with no stored name reads "Selected category". No brand and no
            // category reads "Whole store".
            return (brand, cat) switch
            {
                (not null, not null) => $"{brand} · {cat}",
                (not null, null) => brand,
                (null, not null) => cat,
                _ when ScopeCategoryId is > 0 => "Selected category",
                _ => "Whole store"
            };
        }
    }

    public string WindowLabel => $"{StartDate:MMM d} – {EndDate:MMM d}";
    public string UseLabel => UsageLimit > 0 ? $"{UsedCount}/{UsageLimit} used" : $"{UsedCount} used";
    public string CodeLabel => !string.IsNullOrWhiteSpace(Code) ? Code! : (AutoApply ? "AUTO" : "No code");
}
