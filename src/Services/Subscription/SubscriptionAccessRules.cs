namespace dalsaNo.Services.Subscription;

/// <summary>
/// Local port of backend <c>SubscriptionAccessPolicy</c> so offline readback,
/// sync mapping, and UI gating cannot disagree.
/// </summary>
public static class SubscriptionAccessRules
{
    /// <summary>Backend <c>RENEWAL_SYNC_LAG_DAYS</c> — paid access window after period end while renewal data syncs.</summary>
    public const int RenewalSyncLagDays = 14;

    /// <summary>
    /// Inclusive at the exact TrialEndsAtUtc instant. The default value means no trial.
    /// </summary>
    public static bool IsWithinTrialPeriod(SalonSubscriptionProfile subscription) =>
        subscription.TrialEndsAtUtc != default && DateTime.UtcNow <= subscription.TrialEndsAtUtc;

    public static bool HasCurrentPaidPeriod(SalonSubscriptionProfile subscription)
    {
        // Needs a period end strictly in the future; otherwise the sync-lag window may still grant
        // access.
        if (subscription.CurrentPeriodEndUtc is { } end && end > DateTime.UtcNow)
            return true;
        return IsAutoRenewPaidAccessDuringSyncLag(subscription);
    }

    /// <summary>
    /// Auto-renew salons must keep working after the prior Stripe period ended while cloud has not
    /// returned a new <c>currentPeriodEnd</c> yet. Only applies when Status is already active/pastdue.
    /// </summary>
    public static bool IsAutoRenewPaidAccessDuringSyncLag(SalonSubscriptionProfile subscription)
    {
        // The window is (end, end + 14 days]. A period ending on the 1st at 10:00 keeps access
        // until the 15th at 10:00, but not at the end instant itself.
        if (subscription.IsPaused)
            return false;

        var normalized = NormalizeStatus(subscription.Status);
        if (normalized is not ("active" or "pastdue"))
            return false;

        if (IsWithinTrialPeriod(subscription))
            return false;

        if (subscription.CurrentPeriodEndUtc is not { } end)
            return false;

        var sinceEnd = DateTime.UtcNow - end;
        return sinceEnd > TimeSpan.Zero && sinceEnd <= TimeSpan.FromDays(RenewalSyncLagDays);
    }

    public static bool HasActivePaidSubscription(SalonSubscriptionProfile subscription) =>
        NormalizeStatus(subscription.Status) == "active" && HasCurrentPaidPeriod(subscription);

    public static bool IsPaymentGraceActive(SalonSubscriptionProfile subscription)
    {
        // Needs a future GraceEndsAtUtc, and it never applies while a trial is running.
        if (subscription.GraceEndsAtUtc is not { } graceEnd || graceEnd <= DateTime.UtcNow)
            return false;

        if (IsWithinTrialPeriod(subscription))
            return false;

        return true;
    }

    public static string NormalizeStatus(string? raw)
    {
        // Case and whitespace are ignored. Unlisted values pass through lowercased, so callers
        // compare against lowercase names.
        var normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "past_due" => "pastdue",
            "past-due" => "pastdue",
            "unpaid" => "pastdue",
            "incomplete_expired" => "canceled",
            "cancelled" => "canceled",
            _ => normalized
        };
    }
}
