/*
 * Holds the current subscription profile and the access mode derived from it. AllowsMutation,
 * AllowsView and IsReadOnly all read Mode, which changes only in Apply. The parameterless
 * instance, including Bootstrap, starts with an empty profile and Full mode and has no store to
 * refresh from. The store-backed constructor loads the saved profile at once.
 */
using dalsaNo.Services.StationSync;

namespace dalsaNo.Services.Subscription;

/// <summary>Store-wide subscription snapshot (POS API + cached file). Not device-specific.</summary>
public sealed class WorkspaceSubscriptionAccess
{
    public static readonly WorkspaceSubscriptionAccess Bootstrap = new();

    private readonly SubscriptionStateStore? _store;
    private SalonSubscriptionProfile _profile = new();

    public WorkspaceSubscriptionAccess()
    {
    }

    public WorkspaceSubscriptionAccess(SubscriptionStateStore store)
    {
        _store = store;
        Refresh();
    }

    public SalonSubscriptionProfile Profile => _profile;

    public FeatureAccessMode Mode { get; private set; } = FeatureAccessMode.Full;

    public string StatusBannerText { get; private set; } = string.Empty;

    public bool AllowsMutation => Mode == FeatureAccessMode.Full;

    public bool AllowsView => Mode != FeatureAccessMode.Denied;

    public bool IsReadOnly => Mode == FeatureAccessMode.ReadOnly;

    public void Refresh(string? storeId = null)
    {
        // A tester store id replaces the profile with the one from
        // StoreTesterAccounts.BuildProProfile, even when no store is attached. Otherwise an
        // instance without a store keeps its current state.
        if (StoreTesterAccounts.IsTesterStore(storeId))
        {
            Apply(StoreTesterAccounts.BuildProProfile());
            return;
        }

        if (_store is null)
        {
            return;
        }

        Apply(_store.Load());
    }

    public void Apply(SalonSubscriptionProfile? profile)
    {
        _profile = profile ?? new SalonSubscriptionProfile();
        Mode = SubscriptionAccessEvaluator.GetAppAccessMode(_profile);
        StatusBannerText = string.Empty;
    }

    public (bool Allowed, string? Message) CanAddStaff(int currentCount)
    {
        return SubscriptionAccessEvaluator.CanAddStaff(_profile, currentCount);
    }
}
