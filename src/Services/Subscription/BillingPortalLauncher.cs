/*
 * Opens the subscription page or the SMS purchase page in an in-app browser window, and first
 * tries to pass the page a usable cloud sign-in token. Each public method builds a destination and
 * starts OpenBridgedAsync without awaiting it, so the caller returns at once and never sees a
 * failure in that task. The token comes from the session store while it is still usable. Otherwise
 * a new login is made with the store credentials saved in salon settings, and the new token is
 * written back to the session.
 */
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Onboarding;

namespace dalsaNo.Services.Subscription;

public sealed class BillingPortalLauncher
{
    private readonly CloudSessionStore _session;
    private readonly CloudRegistrationApiClient _api;
    private readonly ISalonSettingsRepository _settings;

    public BillingPortalLauncher(
        CloudSessionStore session,
        CloudRegistrationApiClient api,
        ISalonSettingsRepository settings)
    {
        _session = session;
        _api = api;
        _settings = settings;
    }

    public void Open(string? billingPortalUrl = null)
    {
        var dest = PosWebBridgeLaunchUrls.SubscribePageUrl(
            billingPortalUrl,
            "/pos-system.html#pricing-section");
        // The discard drops the task, so exceptions raised after its first await do not reach the
        // caller.
        _ = OpenBridgedAsync(dest);
    }

    public void OpenSmsPurchase()
    {
        var dest = "https://salonpos.example/sms/purchase";
        _ = OpenBridgedAsync(dest);
    }

    private async Task OpenBridgedAsync(string dest)
    {
        // ConfigureAwait(false) lets the rest run off the UI thread, so all window work below goes
        // through the dispatcher.
        var token = await EnsureUsableTokenAsync().ConfigureAwait(false);

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        await dispatcher.InvokeAsync(() =>
        {
            // If no bridged URL can be built, the plain destination is opened instead, so the page
            // still loads but without sign-in.
            var finalUrl = PosWebBridgeLaunchUrls.TryBuildBridgedUrl(dest, token, out var bridged)
                ? bridged!
                : dest;
            var owner = System.Windows.Application.Current?.MainWindow;
            var win = new dalsaNo.Views.Billing.BillingPortalWindow(finalUrl);
            if (owner is not null)
                win.Owner = owner;
            win.Show();
            win.Activate();

            // The prompt about signing in again is shown only when no usable token was found,
            // after the window has already opened.
            if (string.IsNullOrWhiteSpace(token) && App.KioskConfirm is { } adm)
                _ = adm.AcknowledgeAsync(
                    "Cloud sign-in expired",
                    "This register's website sign-in expired, and a new one could not be created from the saved store account. Open Settings → Cloud account, sign in once with this store, then tap Upgrade again.");
        });
    }

    private async Task<string?> EnsureUsableTokenAsync()
    {
        var existing = _session.AuthToken;
        if (CloudJwt.IsUsable(existing))
            return existing;

        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            var storeId = First(settings.CloudSalonId, settings.CloudPayrollStoreId);
            var username = settings.CloudPayrollUsername?.Trim();
            var passcode = settings.CloudPayrollPasscode?.Trim();
            // Store id, username and passcode are all required; if any is blank, no login is
            // attempted and null is returned.
            if (string.IsNullOrWhiteSpace(storeId)
                || string.IsNullOrWhiteSpace(username)
                || string.IsNullOrWhiteSpace(passcode))
                return null;

            var loginJson = await _api.LoginAsync(
                storeId,
                username,
                passcode,
                settings.CloudPayrollPhone).ConfigureAwait(false);
            var fresh = CloudRegistrationApiClient.ReadJsonString(loginJson, "token", "accessToken");
            if (!CloudJwt.IsUsable(fresh))
                return null;

            _session.SaveAuthToken(fresh);
            return fresh;
        }
        catch
        {
            // Any failure while reading settings, logging in or parsing the token gives null
            // instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed; for example (null, " 42 ") gives "42", and
    /// all-blank input gives null.
    /// </summary>
    private static string? First(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }
}
