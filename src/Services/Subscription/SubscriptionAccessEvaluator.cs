/*
 * Decides how much of the app a salon may use from its subscription profile: full, read-only or
 * denied, with staff-add and marketing gates built on top. CanAccessApp checks, in order, the
 * pause flag, lifecycle blocks, an active trial with no later paid period, and finally the
 * normalized status. Paid statuses also need a sync that the sync policy does not call stale. A
 * profile that fails full access but has ever had a trial date, a sync or a status drops to
 * read-only. The time checks read DateTime.UtcNow, so results change as dates pass.
 */
namespace dalsaNo.Services.Subscription;

public static class SubscriptionAccessEvaluator
{
    /// <summary>
    /// True once the profile shows any sign of setup: a trial date, a sync time or a non-blank
    /// status.
    /// </summary>
    public static bool CanViewAppReadOnly(SalonSubscriptionProfile subscription) =>
        subscription.TrialEndsAtUtc != default ||
        subscription.LastSyncUtc is not null ||
        !string.IsNullOrWhiteSpace(subscription.Status);

    public static FeatureAccessMode GetAppAccessMode(SalonSubscriptionProfile subscription)
    {
        if (CanAccessApp(subscription))
            return FeatureAccessMode.Full;
        if (CanViewAppReadOnly(subscription))
            return FeatureAccessMode.ReadOnly;
        return FeatureAccessMode.Denied;
    }

    public static bool CanUseMarketingPromotions(SalonSubscriptionProfile subscription)
    {
        // Plan takes priority over Tier when it is present; only growth or pro, in any case, allow
        // promotions.
        var plan = (string.IsNullOrWhiteSpace(subscription.Plan) ? subscription.Tier : subscription.Plan)
            .Trim()
            .ToLowerInvariant();
        return plan is "growth" or "pro";
    }

    public static bool CanAccessApp(SalonSubscriptionProfile subscription)
    {
        if (subscription.IsPaused)
            return false;

        if (IsBlockedBySubscriptionLifecycle(subscription))
            return false;

        // An unexpired trial grants access before the status is read, unless the paid period ends
        // after the trial; in that case the status decides.
        if (SubscriptionAccessRules.IsWithinTrialPeriod(subscription) &&
            !HasDistinctPaidPeriodBeyondTrial(subscription))
            return true;

        var normalizedStatus = SubscriptionAccessRules.NormalizeStatus(subscription.Status);

        // Any status not listed here, including blank, denies access.
        return normalizedStatus switch
        {
            "trialing" => SubscriptionAccessRules.IsWithinTrialPeriod(subscription),
            "active" => HasPaidAccessFromServer(subscription),
            "grace" => CanAccessDuringPaymentGrace(subscription),
            "pastdue" => HasPaidAccessFromServer(subscription),
            _ => false
        };
    }

    /// <summary>
    /// Staff limit is plan-based. Blocks new staff when at or over the limit.
    /// </summary>
    public static (bool AllowAdd, string? Reason) CanAddStaff(
        SalonSubscriptionProfile subscription,
        int currentCount)
    {
        // Read-only and denied salons get different messages, and only full access moves on to the
        // staff-cap check.
        var mode = GetAppAccessMode(subscription);
        if (mode == FeatureAccessMode.ReadOnly)
            return (
                false,
                "Subscription is inactive. Renew at salonpos.example to add staff. Existing records stay view-only.");
        if (mode != FeatureAccessMode.Full)
            return (false, "Complete salon subscription setup to add staff.");

        if (!subscription.UnlimitedStaff)
        {
            var max = GetStaffLimit(subscription);
            // At the cap the add is refused: with MaxStaff 5 and 5 current staff, 5 >= 5 blocks
            // the sixth.
            if (currentCount >= max)
                return (
                    false,
                    $"Your {DisplayPlan(subscription)} plan allows up to {max} staff. Upgrade at salonpos.example to add more.");
        }

        return (true, null);
    }

    public static int GetStaffLimit(SalonSubscriptionProfile subscription)
    {
        // A positive MaxStaff is used as is; zero or negative falls back to the catalog plan for
        // the tier, whose MaxStaff is the unlimited sentinel.
        if (subscription.UnlimitedStaff)
            return int.MaxValue;
        return subscription.MaxStaff > 0
            ? subscription.MaxStaff
            : SalonPlanCatalog.FallbackForTier(subscription.Tier).MaxStaff;
    }

    /// <summary>
    /// Grace access needs all four: a running grace window, no active trial, a current paid period
    /// and a sync that is not stale.
    /// </summary>
    public static bool CanAccessDuringPaymentGrace(SalonSubscriptionProfile subscription)
    {
        if (!SubscriptionAccessRules.IsPaymentGraceActive(subscription))
            return false;

        if (SubscriptionAccessRules.IsWithinTrialPeriod(subscription))
            return false;

        if (!SubscriptionAccessRules.HasCurrentPaidPeriod(subscription))
            return false;

        // Grace never overrides a stale cloud sync.
        if (SubscriptionSyncPolicy.IsSyncStale(subscription.LastSyncUtc, DateTime.UtcNow))
            return false;

        return true;
    }

    private static bool HasPaidAccessFromServer(SalonSubscriptionProfile subscription)
    {
        // Paid tiers only unlock after a successful cloud read.
        if (SubscriptionSyncPolicy.IsSyncStale(subscription.LastSyncUtc, DateTime.UtcNow))
            return false;

        // After the staleness check, any one of three paths grants paid access: an active paid
        // subscription, an active or past-due status with a current period, or the
        // package-acknowledged flag.
        if (SubscriptionAccessRules.HasActivePaidSubscription(subscription))
            return true;

        var normalized = SubscriptionAccessRules.NormalizeStatus(subscription.Status);
        if ((normalized == "active" || normalized == "pastdue") &&
            SubscriptionAccessRules.HasCurrentPaidPeriod(subscription))
        {
            return true;
        }

        // Manual admin acknowledgement can unlock expired trials; not inferred statuses.
        return subscription.IsPackageAcknowledged;
    }

    /// <summary>
    /// Expired, canceled and blocked statuses always block; a grace status or a running grace
    /// window never blocks; past-due blocks only when there is no current paid period.
    /// </summary>
    public static bool IsBlockedBySubscriptionLifecycle(SalonSubscriptionProfile subscription)
    {
        var normalized = SubscriptionAccessRules.NormalizeStatus(subscription.Status);
        if (normalized == "expired" ||
            normalized == "canceled" ||
            normalized == "blocked")
        {
            return true;
        }

        if (normalized == "grace")
            return false;
        if (SubscriptionAccessRules.IsPaymentGraceActive(subscription))
            return false;

        return normalized == "pastdue" &&
               !SubscriptionAccessRules.IsPaymentGraceActive(subscription) &&
               !SubscriptionAccessRules.HasCurrentPaidPeriod(subscription);
    }

    private static bool HasDistinctPaidPeriodBeyondTrial(SalonSubscriptionProfile subscription)
    {
        // Both dates must be set, and the paid period must end after the trial, for the status to
        // decide instead of the trial.
        if (subscription.CurrentPeriodEndUtc is { } paidEnd &&
            subscription.TrialEndsAtUtc != default &&
            paidEnd > subscription.TrialEndsAtUtc)
            return true;

        return false;
    }

    private static string DisplayPlan(SalonSubscriptionProfile subscription)
    {
        // Capitalizes the first letter, so "GROWTH" shows as "Growth"; a blank plan shows as
        // lower-case "starter".
        var raw = string.IsNullOrWhiteSpace(subscription.Plan) ? subscription.Tier : subscription.Plan;
        if (string.IsNullOrWhiteSpace(raw))
            return "starter";
        return char.ToUpperInvariant(raw[0]) + raw[1..].ToLowerInvariant();
    }
}
