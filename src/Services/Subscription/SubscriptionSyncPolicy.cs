/*
 * Cached state is stale when it was never synced or was synced more than seven days before utcNow;
 * exactly seven days still counts as fresh.
 */
namespace dalsaNo.Services.Subscription;

/// <summary>Offline grace for stale cached state (7 days).</summary>
public static class SubscriptionSyncPolicy
{
    public const int OfflineGraceDays = 7;

    public static bool IsSyncStale(DateTime? lastSyncUtc, DateTime utcNow)
    {
        return !lastSyncUtc.HasValue || utcNow - lastSyncUtc.Value > TimeSpan.FromDays(OfflineGraceDays);
    }
}
