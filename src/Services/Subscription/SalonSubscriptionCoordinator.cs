/*
 * Brings the salon's subscription profile up to date, applies it to the workspace, and passes
 * billing-page requests to the launcher. SyncAsync follows one of four paths. The store tester
 * account gets a fixed Pro profile. A blank store id uses the profile on disk, or a new trial if
 * none exists. A successful status call is mapped onto the stored profile and saved. Any other
 * outcome keeps the disk copy. Current exposes whatever profile the workspace holds.
 */
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Onboarding;

namespace dalsaNo.Services.Subscription;

public sealed class SalonSubscriptionCoordinator
{
    private readonly SubscriptionApiClient _api;
    private readonly SubscriptionStateStore _store;
    private readonly WorkspaceSubscriptionAccess _workspace;
    private readonly BillingPortalLauncher _billing;
    public SalonSubscriptionCoordinator(
        SubscriptionApiClient api,
        SubscriptionStateStore store,
        WorkspaceSubscriptionAccess workspace,
        BillingPortalLauncher billing)
    {
        _api = api;
        _store = store;
        _workspace = workspace;
        _billing = billing;
    }

    public SalonSubscriptionProfile Current => _workspace.Profile;

    public async Task<SalonSubscriptionProfile> SyncAsync(
        string? storeId,
        CancellationToken cancellationToken = default)
    {
        var trimmed = (storeId ?? string.Empty).Trim();

        // The tester check runs before the blank check and before the network call, so that store
        // never calls the status API.
        if (StoreTesterAccounts.IsTesterStore(trimmed))
        {
            var tester = StoreTesterAccounts.BuildProProfile();
            _store.Save(tester);
            _workspace.Apply(tester);
            return tester;
        }

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            var offline = _store.Load();
            // A stored profile with no status and no sync time counts as never set up; the 30-day
            // Starter trial is applied to the workspace but not saved to the store.
            if (string.IsNullOrWhiteSpace(offline.Status)
                && offline.LastSyncUtc is null)
            {
                var trialStart = new SalonSubscriptionProfile
                {
                    Status = "trialing",
                    Plan = SalonPlanCatalog.Starter.Key,
                    TrialEndsAtUtc = DateTime.UtcNow.AddDays(30),
                    IsTrialActive = true,
                    DevicesAllowed = SalonPlanCatalog.Starter.DevicesAllowed,
                    MaxStaff = SalonPlanCatalog.Starter.MaxStaff
                };
                _workspace.Apply(trialStart);
                return _workspace.Profile;
            }

            _workspace.Apply(offline);
            return offline;
        }
        try
        {
            var payload = await _api.GetStatusAsync(trimmed, cancellationToken).ConfigureAwait(false);
            var profile = _store.Load();
            // Only a non-empty payload that the mapper reports as applied gets saved; otherwise
            // control falls through to the disk copy below.
            if (!string.IsNullOrWhiteSpace(payload) && SubscriptionPayloadMapper.Apply(profile, payload))
            {
                _store.Save(profile);
                _workspace.Apply(profile);
                return profile;
            }
        }
        catch
        {
            // Keep last known subscription state on disk.
        }

        // Reached after an empty or unmapped payload or an exception; the workspace refreshes for
        // this store id and the disk profile is returned.
        var disk = _store.Load();
        _workspace.Refresh(trimmed);
        return disk;
    }

    public void OpenBillingPortal(string? preferredUrl = null)
    {
        // The URL falls back from the argument, to the workspace profile's portal URL, to the
        // default constant.
        var url = preferredUrl;
        if (string.IsNullOrWhiteSpace(url))
            url = _workspace.Profile.BillingPortalUrl;
        if (string.IsNullOrWhiteSpace(url))
            url = SalonSubscriptionProfile.DefaultBillingPortalUrl;
        _billing.Open(url);
    }

    public void OpenSmsPurchasePortal() => _billing.OpenSmsPurchase();
}
