/*
 * Uploads the shop's labor export for the current pay window to the cloud payroll endpoint. A
 * ten-minute timer triggers at most one successful push per local day, after the nightly time.
 * Callers can also push on demand. Both routes go through PushNowAsync, which allows one push at a
 * time and saves the attempt's time and an "OK"/"Failed" status in the settings row. The timer
 * reads that status back to decide whether today is done. SendAsync picks the store id, gets a
 * bearer token, exports the labor package and sends it.
 */
using System.Net.Http.Json;
using dalsaNo.Configuration;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Onboarding;

namespace dalsaNo.Services.Payroll;

/// <summary>
/// Pushes this shop's labor package (the same figures as the labor sheet) to the cloud payroll:
/// one PUT to {SalonCheckinApi:BaseUrl}/api/payroll/{storeId}. The background loop pushes once a
/// night when the schedule is Nightly; day close pushes through PushNowAsync.
/// </summary>
public sealed class CloudPayrollSyncService : ICloudPayrollSyncService
{
    private readonly IPayrollLaborExportService _labor;
    private readonly ISalonSettingsRepository _settings;
    private readonly CloudRegistrationApiClient _auth;
    private readonly CloudSessionStore _session;
    private readonly SalonCheckinApiOptions _apiOptions;
    /// <summary>
    /// Capacity one. PushNowAsync takes it with a zero timeout, so a second push that overlaps the
    /// first gets a message back instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Timer? _timer;

    public CloudPayrollSyncService(IPayrollLaborExportService labor, ISalonSettingsRepository settings,
        CloudRegistrationApiClient auth, CloudSessionStore session, SalonCheckinApiOptions apiOptions)
    {
        _labor = labor;
        _settings = settings;
        _auth = auth;
        _session = session;
        _apiOptions = apiOptions;
    }

    public void Start()
    {
        // Checked every ten minutes, so a push that failed (shop offline) is tried again later.
        _timer ??= new Timer(_ => _ = NightlyAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Runs from a timer callback whose task is discarded, so every exception is caught and logged
    /// here rather than lost.
    /// </summary>
    private async Task NightlyAsync()
    {
        try
        {
            var s = await _settings.GetAsync().ConfigureAwait(false);
            if (!s.CloudPayrollSyncEnabled
                || CloudPayrollPushSchedules.Normalize(s.CloudPayrollPushSchedule) != CloudPayrollPushSchedules.Nightly)
                return;
            // An empty or unreadable time falls back to 21:30 local.
            var at = TimeSpan.TryParse(s.CloudPayrollNightlyTime, out var t) ? t : new TimeSpan(21, 30, 0);
            // A push counts for today only if its UTC stamp converts to today's local date and its
            // status starts with "OK". A failed push at 21:30 leaves this false, so the 21:40
            // check tries again.
            var pushedToday = s.CloudPayrollLastPushUtc?.ToLocalTime().Date == DateTime.Today
                && s.CloudPayrollLastPushStatus?.StartsWith("OK", StringComparison.Ordinal) == true;
            // Fires on any check from the set time until midnight. After midnight TimeOfDay starts
            // low again, so a shop that was offline all evening next pushes on the following
            // evening.
            if (DateTime.Now.TimeOfDay >= at && !pushedToday)
                await PushNowAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Nightly labor push");
        }
    }

    public async Task<(bool ok, string message)> PushNowAsync(CancellationToken cancellationToken = default)
    {
        if (!await _lock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return (false, "A labor push is already running.");
        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            var result = await SendAsync(settings, cancellationToken).ConfigureAwait(false);
            // The stamp and status are saved for failed pushes too. The nightly check treats only
            // "OK " statuses as done.
            settings.CloudPayrollLastPushUtc = DateTime.UtcNow;
            settings.CloudPayrollLastPushStatus = (result.ok ? "OK " : "Failed ") + result.message;
            await _settings.UpdateAsync(settings).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<(bool ok, string message)> SendAsync(SalonSettings settings, CancellationToken cancellationToken)
    {
        // Uses the first non-blank of the payroll store id, the linked cloud salon id and the id
        // kept in the API options. Trimming happens after the choice, so a whitespace-only value
        // is passed over.
        var storeId = new[] { settings.CloudPayrollStoreId, settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions) }
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim();
        if (storeId is null)
            return (false, "Link the cloud account in Settings → Account first.");
        try
        {
            var token = await TokenAsync(settings, storeId, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
                return (false, "Sign in to the cloud account (or save the payroll login) first.");

            var (from, to) = CloudPayrollPeriodModes.CurrentWindow(settings.CloudPayrollPeriodMode, settings.WeekStartsOn ?? "Sunday");
            var payload = await _labor.ExportAsync(from, to).ConfigureAwait(false);
            // The cloud client's base URL (the setting, else its default): the same server that gave the token.
            var baseUrl = _auth.BaseUrl;
            // Creates a new client for each push. The timeout is the configured seconds, but never
            // under 15. A timeout surfaces as TaskCanceledException and is caught below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(15, _apiOptions.RequestTimeoutSeconds)) };
            // The store id is escaped as one path segment, so a slash or space in it stays inside
            // the segment.
            using var request = new HttpRequestMessage(HttpMethod.Put, baseUrl + "/api/payroll/" + Uri.EscapeDataString(storeId));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(payload);
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The success text counts the exported technicians and shows the window, e.g. "6
            // staff, Mar 3 – Mar 9.". The failure text carries only the numeric status.
            return response.IsSuccessStatusCode
                ? (true, $"{payload.Technicians.Count} staff, {from:MMM d} – {to:MMM d}.")
                : (false, $"Cloud answered {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network and timeout failures become messages. Any other exception passes
            // through PushNowAsync uncaught, so no status is saved for it.
            return (false, "Cloud not reachable: " + ex.Message);
        }
    }

    /// <summary>The signed-in cloud token, else a login with the payroll username and passcode saved in Settings.</summary>
    private async Task<string?> TokenAsync(SalonSettings settings, string storeId, CancellationToken cancellationToken)
    {
        var tok = _session.AuthToken;
        if (CloudJwt.IsUsable(tok))
            return tok!.Trim();
        var user = settings.CloudPayrollUsername?.Trim();
        var pass = settings.CloudPayrollPasscode?.Trim();
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return null;
        // Logs in against the chosen store id. The token is read from "token" or "accessToken" in
        // the reply and saved to the session, so later pushes can reuse it.
        var json = await _auth.LoginAsync(storeId, user, pass, settings.CloudPayrollPhone, cancellationToken).ConfigureAwait(false);
        var found = json is null ? null : CloudRegistrationApiClient.ReadJsonString(json, "token", "accessToken");
        if (!string.IsNullOrWhiteSpace(found))
            _session.SaveAuthToken(found!);
        return found;
    }
}
