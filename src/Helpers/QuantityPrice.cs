using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// Tiered and case pricing — one place that answers "what does this cost per unit, and how many
/// units is the thing in my hand worth?".
/// </summary>
public static class QuantityPrice
{
    /// <summary>
    /// The unit price a basket qualifies for, or null when no break applies.
    /// Takes the steepest qualifying break (highest min qty), so with breaks at 3 and 6
    /// a basket of 6 gets the second price.
    /// </summary>
    public static decimal? BreakUnit(Product product, decimal qty)
    {
        static bool Ok(decimal breakQty, decimal breakPrice, decimal qty)
            => breakQty > 0m && breakPrice > 0m && qty + 0.0001m >= breakQty;

        decimal? price = null;
        decimal bestQty = 0m;
        void Consider(decimal breakQty, decimal breakPrice)
        {
            if (!Ok(breakQty, breakPrice, qty))
                return;

            // The check uses "<" rather than "<=". When both breaks have the same quantity, break
            // 2's price wins.
            if (breakQty < bestQty)
                return;

            bestQty = breakQty;
            price = breakPrice;
        }

        Consider(product.BreakQty1, product.BreakPrice1);
        Consider(product.BreakQty2, product.BreakPrice2);

        return price;
    }

    /// <summary>
    /// How many sellable units a whole-case count puts on the shelf. A units-per-case of zero or
    /// less counts as 1, and a negative case count as 0.
    /// </summary>
    public static decimal CaseUnits(Product product, decimal cases)
    {
        var perCase = product.UnitsPerCase <= 0m ? 1m : product.UnitsPerCase;
        // For example, 2.5 cases at 12 per case gives 30 units. The result is rounded to three
        // decimals.
        return Math.Round(Math.Max(0m, cases) * perCase, 3);
    }
}
