/*
 * A fixed catalog of three salon plans, each with a monthly price, a device count and a staff cap,
 * plus a lookup by tier or plan name.
 */
namespace dalsaNo.Services.Subscription;

public static class SalonPlanCatalog
{
    /// <summary>
    /// Sentinel value stored as MaxStaff for every plan here, since each one also sets
    /// UnlimitedStaff.
    /// </summary>
    public const int UnlimitedThreshold = 999;

    public static readonly SalonPlanDefinition Starter = new(
        Key: "starter",
        MonthlyPriceUsd: 49.95m,
        DevicesAllowed: 1,
        MaxStaff: UnlimitedThreshold,
        UnlimitedStaff: true);

    public static readonly SalonPlanDefinition Growth = new(
        Key: "growth",
        MonthlyPriceUsd: 69.95m,
        DevicesAllowed: 3,
        MaxStaff: UnlimitedThreshold,
        UnlimitedStaff: true);

    public static readonly SalonPlanDefinition Pro = new(
        Key: "pro",
        MonthlyPriceUsd: 89.95m,
        DevicesAllowed: 10,
        MaxStaff: UnlimitedThreshold,
        UnlimitedStaff: true);

    /// <summary>
    /// Matching is trimmed and case-insensitive; null, blank or unknown names fall back to Starter,
    /// so " PRO " gives Pro and "enterprise" gives Starter.
    /// </summary>
    public static SalonPlanDefinition ForTier(string? tierOrPlan) =>
        (tierOrPlan ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "pro" => Pro,
            "growth" => Growth,
            _ => Starter
        };

    /// <summary>Self-register defaults before cloud sync loads plan limits.</summary>
    public static SalonPlanDefinition FallbackForTier(string? tierOrPlan) => ForTier(tierOrPlan);
}

public sealed record SalonPlanDefinition(
    string Key,
    decimal MonthlyPriceUsd,
    int DevicesAllowed,
    int MaxStaff,
    bool UnlimitedStaff);
