namespace dalsaNo.Helpers;

/// <summary>
/// The cashier discount cap (Settings → CashierDiscountCapPercent): past it a manager PIN is needed.
/// </summary>
public static class DiscountCap
{
    /// <summary>The discount as a percent of the base, 0 when the base is nothing.</summary>
    public static decimal PercentOf(decimal discount, decimal baseAmount) =>
        baseAmount <= 0m ? (discount > 0m ? 100m : 0m) : Math.Round(Math.Max(0m, discount) / baseAmount * 100m, 2);

    /// <summary>
    /// A cap of zero or less means every discount needs a manager; otherwise only a discount over
    /// the cap does.
    /// </summary>
    public static bool NeedsManager(decimal capPercent, decimal percent) =>
        capPercent <= 0m ? percent > 0m : percent > capPercent + 0.001m;
}
