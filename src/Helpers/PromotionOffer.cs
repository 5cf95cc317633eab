using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>One sellable line, reduced to what a promo needs to know — so this stays pure.</summary>
public readonly record struct PromoLine(decimal Qty, decimal Unit, string? Brand = null, int? CategoryId = null);

/// <summary>
/// What a <see cref="Promotion"/> is worth on a given basket.
/// Kept out of the model on purpose: the credited amount has to match what was actually
/// taken off the receipt.
/// </summary>
public static class PromotionOffer
{
    /// <summary>True when the promo is restricted to a brand or a category.</summary>
    public static bool HasScope(Promotion promo)
        => !string.IsNullOrWhiteSpace(promo.ScopeBrand) || promo.ScopeCategoryId is > 0;

    /// <summary>Whether one line falls inside this promo's scope. No scope = everything.</summary>
    public static bool Matches(Promotion promo, PromoLine line)
    {
        if (!string.IsNullOrWhiteSpace(promo.ScopeBrand)
            && !string.Equals((line.Brand ?? string.Empty).Trim(), promo.ScopeBrand.Trim(),
                StringComparison.OrdinalIgnoreCase))
            return false;

        // A category scope only applies when it is positive. Null or zero means "any category".
        if (promo.ScopeCategoryId is > 0 && line.CategoryId != promo.ScopeCategoryId)
            return false;

        return true;
    }

    /// <summary>
    /// Discount to give on <paramref name="subtotal"/>.
    /// When lines are given, only lines inside the promo's scope count.
    /// It never goes negative and never exceeds the basis it was computed on.
    /// </summary>
    public static decimal Compute(Promotion promo, decimal subtotal, IReadOnlyList<PromoLine>? lines = null)
    {
        if (promo == null)
            return 0m;

        // Basis = the subtotal, or the matching lines when line detail is given.
        var basis = Basis(promo, subtotal, lines);
        // An empty or all-out-of-scope basket gives no discount before the kind is even looked at.
        if (basis <= 0m)
            return 0m;

        // Under the threshold the promo simply does not fire.
        if (promo.MinSubtotal > basis)
            return 0m;

        // This stays null when no lines are passed. The buy-X-get-Y branch then returns 0.
        var candidates = lines?.Where(l => Matches(promo, l)).ToList();

        decimal discount;
        switch (promo.Kind)
        {
            case PromotionKind.AmountOff:
                // A flat amount is capped by the basis below. For example, 10 off a 6.00 basis
                // gives 6.00.
                discount = Math.Max(0m, promo.BonusAmount);
                break;

            case PromotionKind.BuyXGetY:
                // The customer gets the cheapest qualifying units free.
                // With no line detail this quotes nothing rather than guessing.
                discount = Bogo(promo, candidates);
                break;

            case PromotionKind.FreeShipping:
                // Shipping isn't priced on lines — nothing here to strip, so no till discount.
                discount = 0m;
                break;

            default:
                // Percent kind, and also any kind not listed. For example, 15% of 40.00 gives
                // 6.00. A negative percent gives 0.
                discount = basis * (Math.Max(0m, promo.DiscountPercent) / 100m);
                break;
        }

        // The result is clamped to the range 0 to basis, then rounded to cents.
        discount = Math.Round(Math.Min(basis, Math.Max(0m, discount)), 2);

        // The max-discount cap is applied after rounding and only when positive. Zero means no
        // cap.
        if (promo.MaxDiscount > 0m)
            discount = Math.Min(discount, promo.MaxDiscount);

        return discount;
    }

    /// <summary>Human line when a scoped promo did not fire.</summary>
    public static string? MissReason(Promotion promo, IReadOnlyList<PromoLine> lines)
    {
        if (!HasScope(promo))
            return null;

        // Lines with zero quantity don't count as present, even if their brand or category
        // matches.
        var any = lines.Any(l => l.Qty > 0m && Matches(promo, l));
        return any ? null : "No " + promo.ScopeLabel + " items on this ticket.";
    }

    /// <summary>One line describing what this rule is worth on a sample basket.</summary>
    public static string Preview(Promotion promo, decimal sampleBasket = 50m)
    {
        // No lines are passed here, so a buy-X-get-Y rule would quote 0. That case takes its own
        // wording below.
        var quoted = Compute(promo, sampleBasket, null);
        var scope = promo.ScopeLabel;
        if (promo.Kind == PromotionKind.BuyXGetY)
            return scope + ". " + promo.OfferLabel + " on matching items — cheapest qualifying item(s) free.";

        if (quoted <= 0m && promo.MinSubtotal > sampleBasket)
            return scope + ". Needs " + promo.MinSubtotal.ToString("C") + " of matching items.";

        return scope + ". On " + sampleBasket.ToString("C") + " of matching items this takes " + quoted.ToString("C") + " off.";
    }

    /// <summary>
    /// The given subtotal when no lines are passed, otherwise the total of the lines inside the
    /// promo's scope.
    /// </summary>
    private static decimal Basis(Promotion promo, decimal subtotal, IReadOnlyList<PromoLine>? lines)
    {
        if (lines == null)
            return subtotal;

        // Negative quantities and prices count as zero. The total is rounded to cents.
        return Math.Round(lines.Where(l => Matches(promo, l))
            .Sum(l => Math.Max(0m, l.Qty) * Math.Max(0m, l.Unit)), 2);
    }

    private static decimal Bogo(Promotion promo, IReadOnlyList<PromoLine>? lines)
    {
        // A buy or get quantity of zero or less counts as 1, so the default is buy 1 get 1.
        var buy = promo.BuyQty <= 0m ? 1m : promo.BuyQty;
        var get = promo.GetQty <= 0m ? 1m : promo.GetQty;
        if (lines == null || lines.Count == 0)
            return 0m;

        // One entry per unit so a line of two counts twice — Buy 1 get 1 on a line of 2 is a real customer case.
        var units = new List<decimal>();
        foreach (var l in lines)
        {
            // Only whole units count. A line of 2.5 contributes 2 units, and a fractional line
            // under 1 contributes none.
            var whole = (int)Math.Floor(l.Qty);
            for (var i = 0; i < whole; i++)
                units.Add(Math.Max(0m, l.Unit));
        }

        if (units.Count < buy + get)
            return 0m;

        // Every full "buy + get" set yields "get" free units.
        var sets = (int)Math.Floor(units.Count / Math.Max(1m, Math.Floor(buy + get)));
        var free = (int)Math.Floor(sets * get);
        if (free <= 0)
            return 0m;

        // The free units are the cheapest ones across all matching lines, not per line.
        return units.OrderBy(p => p).Take(free).Sum();
    }
}
