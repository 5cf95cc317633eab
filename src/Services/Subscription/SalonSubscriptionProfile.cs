/*
 * A mutable snapshot of a salon's subscription, stored on disk and applied to the workspace,
 * starting with Starter plan limits and the default billing URL.
 */
namespace dalsaNo.Services.Subscription;

public sealed class SalonSubscriptionProfile
{
    public const string DefaultBillingPortalUrl = "https://salonpos.example";

    public string Status { get; set; } = string.Empty;
    public string Plan { get; set; } = SalonPlanCatalog.Starter.Key;
    private string _tier = string.Empty;
    public string Tier
    {
        // Tier reads back as Plan until a non-blank tier is set; setting null stores an empty
        // string, so the getter returns Plan again.
        get => string.IsNullOrWhiteSpace(_tier) ? Plan : _tier;
        set => _tier = value ?? string.Empty;
    }
    public int DevicesAllowed { get; set; } = SalonPlanCatalog.Starter.DevicesAllowed;
    public int MaxStaff { get; set; } = SalonPlanCatalog.Starter.MaxStaff;
    /// <summary>
    /// default(DateTime) means no trial date here, and the access rules treat it that way.
    /// </summary>
    public DateTime TrialEndsAtUtc { get; set; }
    public DateTime? CurrentPeriodEndUtc { get; set; }
    public DateTime? GraceEndsAtUtc { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public bool IsPaused { get; set; }
    public bool IsTrialActive { get; set; }
    public bool IsPackageAcknowledged { get; set; }
    public bool UnlimitedStaff { get; set; }
    public string? SubscriptionId { get; set; }
    public string BillingPortalUrl { get; set; } = DefaultBillingPortalUrl;
}
