using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// Loyalty points: 1 pt per $1 spent (VIP ×1.5), and 100 pts = $1 off or $1 store credit.
/// </summary>
public static class LoyaltyRules
{
    public const decimal PointsPerDollar = 1m;
    public const decimal VipMultiplier = 1.5m;
    public const decimal PointsPerDollarRedeemed = 100m;

    /// <summary>Points earned on a paid total; nothing on a zero or negative total.</summary>
    public static decimal Earn(decimal total, CustomerTier tier)
    {
        if (total <= 0m) return 0m;
        var rate = tier == CustomerTier.Vip ? PointsPerDollar * VipMultiplier : PointsPerDollar;
        return Math.Floor(total * rate);
    }

    /// <summary>Whole dollars a points balance can be turned into; under 100 pts gives 0.</summary>
    public static decimal ToMoney(decimal points) =>
        points <= 0m ? 0m : Math.Floor(points / PointsPerDollarRedeemed);

    /// <summary>Points that pay for the money, rounded up to a whole point.</summary>
    public static decimal ToPoints(decimal money) =>
        money <= 0m ? 0m : Math.Ceiling(money * PointsPerDollarRedeemed);
}
