/*
 * Decides whether this register is the main station for its store, treats the cloud device list as
 * the source of truth and caches the answer in the local device identity. ReadCached builds a
 * decision from stored values. RefreshAsync fetches the device list, turns it into a decision
 * through TryParse and StationRoleRules.Decide, reconciles it with the joined-station flag and
 * saves it. MakeThisMainAsync first registers this PC, freeing an older seat with the same machine
 * name if the store is at its device limit, then posts make-main and refreshes.
 * KeepAsMainAfterLinkAsync chooses after linking whether to keep, claim or give up the main role.
 * Every path overwrites the shared Current under _gate.
 */
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Onboarding;
using System.Globalization;
using System.Text.Json;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// 多收银台角色：以云端为准，通过 POST /make-main 切换主站。
/// </summary>
public sealed class StationRoleService : IStationRoleService
{
    private readonly DeviceIdentityService _devices;
    private readonly CloudSessionStore _session;
    private readonly ISalonSettingsRepository _settings;
    private readonly CloudRegistrationApiClient _api;
    /// <summary>
    /// Serializes writes to Current; reads of Current do not take it.
    /// </summary>
    private readonly object _gate = new();

    public StationRoleService(
        DeviceIdentityService devices,
        CloudSessionStore session,
        ISalonSettingsRepository settings,
        CloudRegistrationApiClient api)
    {
        _devices = devices;
        _session = session;
        _settings = settings;
        _api = api;
        // Seeds Current from locally stored values so a role is available before any network call.
        Current = ReadCached();
    }

    /// <summary>
    /// The last decision from any method; ReadCached, RefreshAsync, MakeThisMainAsync and
    /// KeepAsMainAfterLinkAsync all overwrite it.
    /// </summary>
    public StationRoleRules.Decision Current { get; private set; }

    public StationRoleRules.Decision ReadCached()
    {
        var identity = _devices.Peek();
        // A stored true or false is described with the stored main id and name; a null role,
        // meaning none was ever saved, yields Unknown.
        var decision = identity.ThisStationIsMain is { } cached
            ? StationRoleRules.Describe(cached, identity.MainDeviceId, identity.MainMachineName)
            : StationRoleRules.Unknown();
        lock (_gate)
            Current = decision;
        return decision;
    }

    public async Task<StationRoleRules.Decision> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The cached decision is the result of every early exit, so a missing store id, unusable
        // token, failed request or unparsable body leaves Current at the local value.
        var cached = ReadCached();
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // The salon id wins over the payroll store id; First skips blank values and trims the one
        // it returns.
        var storeId = First(settings.CloudSalonId, settings.CloudPayrollStoreId);
        if (string.IsNullOrWhiteSpace(storeId))
            return cached;

        var identity = _devices.LoadOrCreate(storeId);
        var token = _session.AuthToken;
        if (!CloudJwt.IsUsable(token))
            return cached;

        // This device's id is sent in the query, and TryParse reads the matching thisDeviceIsMain
        // flag from the response.
        var (ok, _, json) = await _api.GetAuthorizedAsync(
            "api/devices?thisDeviceId=" + Uri.EscapeDataString(identity.DeviceId),
            token,
            cancellationToken).ConfigureAwait(false);
        if (!ok || string.IsNullOrWhiteSpace(json))
            return cached;
        if (!TryParse(json, identity.DeviceId, out var decision))
            return cached;

        // A joined station that the cloud calls main is trusted only if it also appears in the
        // devices array; then the joined flag is cleared.
        if (identity.JoinedStation && decision.IsMain && ListsDevice(json, identity.DeviceId))
        {
            _devices.ClearJoinedStation(storeId);
        }
        else if (identity.JoinedStation && decision.IsMain)
        {
            // Otherwise the main claim is downgraded to not main but keeps the reported main id
            // and name, e.g. a joined PC missing from the list with thisDeviceIsMain true is saved
            // as not main.
            decision = StationRoleRules.Describe(false, decision.MainDeviceId, decision.MainName);
        }

        // Persisting the decision makes the next ReadCached, including the one in the constructor,
        // return the same role.
        _devices.SaveStationRole(storeId, decision.IsMain, decision.MainDeviceId, decision.MainName);

        lock (_gate)
            Current = decision;
        return decision;
    }

    public async Task<(bool Ok, string Message, StationRoleRules.Decision Role)> MakeThisMainAsync(
        CancellationToken cancellationToken = default)
    {
        // Each failure below returns Current unchanged with a message the UI can show.
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeId = First(settings.CloudSalonId, settings.CloudPayrollStoreId);
        if (string.IsNullOrWhiteSpace(storeId))
            return (false, "Link this register to the store account first.", Current);

        var identity = _devices.LoadOrCreate(storeId);
        if (string.IsNullOrWhiteSpace(identity.DeviceId))
            return (false, "This PC could not read its register id. Sign in to Cloud account again.", Current);

        var token = _session.AuthToken;
        if (!CloudJwt.IsUsable(token))
            return (false, "Link this register to the store account first.", Current);

        // Registration must succeed before make-main is posted; its failure message comes from
        // RegisterFailure.
        var registered = await RegisterThisPcAsync(token, identity, cancellationToken).ConfigureAwait(false);
        if (!registered.ok)
            return (false, registered.message, Current);

        // Licensed is persisted before the make-main call, so it stays set even if that call
        // fails.
        identity.CloudLicensed = true;
        _devices.Persist(identity);

        var body = JsonSerializer.Serialize(new { deviceId = identity.DeviceId });
        var (ok, status, json) = await _api.PostAuthorizedAsync(
            "api/devices/make-main",
            body,
            token,
            cancellationToken).ConfigureAwait(false);
        if (!ok)
        {
            var detail = ReadError(json);
            // A 404 means the store does not know this device yet; any other failure shows the
            // server's error string, or a generic retry message if there is none.
            var msg = status == 404
                ? "This PC is signed in, but the store account does not have this register yet. Sign in to Cloud account again, then try Make main."
                : string.IsNullOrWhiteSpace(detail)
                    ? "The store server could not move the main register. Try again in a moment."
                    : detail;
            return (false, msg, Current);
        }

        // The joined flag is cleared before refreshing, otherwise RefreshAsync could downgrade the
        // new main role when the device list lags.
        _devices.ClearJoinedStation(storeId);
        var fresh = await RefreshAsync(cancellationToken).ConfigureAwait(false);
        // If the cloud list does not yet show this PC as main, the successful POST is taken as the
        // answer and the role is stored with this PC's id and machine name.
        if (!fresh.IsMain)
        {
            fresh = StationRoleRules.Describe(true, identity.DeviceId, identity.MachineName);
            _devices.SaveStationRole(storeId, true, identity.DeviceId, identity.MachineName);
            lock (_gate)
                Current = fresh;
        }

        return (true, "This PC is now the main register.", fresh);
    }

    /// <summary>
    /// Returns true when this PC ends up as the main register after linking.
    /// </summary>
    public async Task<bool> KeepAsMainAfterLinkAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeId = First(settings.CloudSalonId, settings.CloudPayrollStoreId);
        if (string.IsNullOrWhiteSpace(storeId))
            return false;

        var identity = _devices.LoadOrCreate(storeId);
        var token = _session.AuthToken;
        if (!CloudJwt.IsUsable(token))
            return !_devices.Peek().JoinedStation && _devices.Peek().ThisStationIsMain != false;

        var (ok, _, json) = await _api.GetAuthorizedAsync(
            "api/devices?thisDeviceId=" + Uri.EscapeDataString(identity.DeviceId),
            token,
            cancellationToken).ConfigureAwait(false);
        if (!ok || string.IsNullOrWhiteSpace(json) || !TryParse(json, identity.DeviceId, out var decision))
            return !_devices.Peek().JoinedStation && _devices.Peek().ThisStationIsMain != false;

        var listed = ListsDevice(json, identity.DeviceId);
        // The main is elsewhere only when a non-blank main id differs from this device, compared
        // ignoring case.
        var mainElsewhere = !string.IsNullOrWhiteSpace(decision.MainDeviceId)
            && !string.Equals(decision.MainDeviceId, identity.DeviceId, StringComparison.OrdinalIgnoreCase);

        // Keep the main role when the cloud says main and either this PC is listed or no other
        // device is named main.
        if (decision.IsMain && (listed || !mainElsewhere))
        {
            _devices.ClearJoinedStation(storeId);
            _devices.SaveStationRole(storeId, true, identity.DeviceId, identity.MachineName);
            lock (_gate)
                Current = StationRoleRules.Describe(true, identity.DeviceId, identity.MachineName);
            return true;
        }

        // No other main is named but the cloud does not call this PC main, so it claims the role;
        // the result is true if the call succeeded or the returned role is main.
        if (!mainElsewhere)
        {
            var made = await MakeThisMainAsync(cancellationToken).ConfigureAwait(false);
            return made.Ok || made.Role.IsMain;
        }

        // Another device is main, so this PC becomes a joined station pointing at it.
        _devices.MarkJoinedStation(storeId);
        _devices.SaveStationRole(storeId, false, decision.MainDeviceId, decision.MainName);
        lock (_gate)
            Current = StationRoleRules.Describe(false, decision.MainDeviceId, decision.MainName);
        return false;
    }

    /// <summary>
    /// True only if the devices array holds an entry whose trimmed deviceId equals deviceId
    /// ignoring case; malformed JSON or a missing array gives false.
    /// </summary>
    private static bool ListsDevice(string json, string deviceId)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("devices", out var list) || list.ValueKind != JsonValueKind.Array)
                return false;

            foreach (var item in list.EnumerateArray())
            {
                if (string.Equals(ReadString(item, "deviceId"), deviceId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }
    /// <summary>
    /// Decision is preset to Unknown so a false return leaves it Unknown. Any parseable JSON
    /// returns true, even without a devices array, in which case Decide gets an empty row list.
    /// </summary>
    public static bool TryParse(string json, string thisDeviceId, out StationRoleRules.Decision decision)
    {
        decision = StationRoleRules.Unknown();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            bool? thisIsMain = null;
            // Only a JSON boolean counts; a string or number leaves the flag null.
            if (root.TryGetProperty("thisDeviceIsMain", out var top) &&
                (top.ValueKind is JsonValueKind.True or JsonValueKind.False))
                thisIsMain = top.GetBoolean();

            var rows = new List<StationRoleRules.DeviceRow>();
            if (root.TryGetProperty("devices", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    var id = ReadString(item, "deviceId");
                    // Rows without a usable deviceId are dropped before Decide sees them.
                    if (string.IsNullOrWhiteSpace(id))
                        continue;

                    bool? itemMain = null;
                    // A non-boolean isMain becomes null rather than false.
                    if (item.TryGetProperty("isMain", out var flag) &&
                        (flag.ValueKind is JsonValueKind.True or JsonValueKind.False))
                        itemMain = flag.GetBoolean();

                    rows.Add(new StationRoleRules.DeviceRow(
                        id,
                        ReadString(item, "machineName"),
                        ReadString(item, "status"),
                        ReadDate(item, "firstSeenUtc"),
                        itemMain));
                }
            }

            decision = StationRoleRules.Decide(thisDeviceId, rows, thisIsMain);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the trimmed text of a non-blank JSON string; a missing, non-string or whitespace
    /// value gives null.
    /// </summary>
    private static string? ReadString(JsonElement item, string name) =>
        item.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? (prop.GetString() is { } s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null)
            : null;

    private static DateTime? ReadDate(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var prop))
            return null;
        // Non-string values are parsed from their raw JSON text; RoundtripKind keeps a trailing Z
        // as a UTC kind, and anything unparsable gives null.
        var raw = prop.ValueKind == JsonValueKind.String ? prop.GetString() : prop.ToString();
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }
    /// <summary>
    /// Tries registration once; on a device-limit response it frees a stale seat and retries a
    /// single time.
    /// </summary>
    private async Task<(bool ok, string message)> RegisterThisPcAsync(
        string token,
        DeviceIdentity identity,
        CancellationToken cancellationToken)
    {
        var (ok, status, body) = await _api.RegisterDeviceAsync(token, identity, cancellationToken).ConfigureAwait(false);
        if (ok)
            return (true, string.Empty);

        // The retry happens only when at least one deactivation succeeded.
        if (IsDeviceLimit(status, body) && await ReleasePreviousSeatAsync(token, identity, cancellationToken).ConfigureAwait(false))
        {
            (ok, status, body) = await _api.RegisterDeviceAsync(token, identity, cancellationToken).ConfigureAwait(false);
            if (ok)
                return (true, string.Empty);
        }

        return (false, RegisterFailure(status, body));
    }

    /// <summary>
    /// Deactivates every other active device whose machine name matches this PC's, ignoring case,
    /// and returns true if any deactivation call succeeded; a failed call does not stop the loop.
    /// </summary>
    private async Task<bool> ReleasePreviousSeatAsync(
        string token,
        DeviceIdentity identity,
        CancellationToken cancellationToken)
    {
        var (ok, _, json) = await _api.GetAuthorizedAsync(
            "api/devices?thisDeviceId=" + Uri.EscapeDataString(identity.DeviceId),
            token,
            cancellationToken).ConfigureAwait(false);
        if (!ok || string.IsNullOrWhiteSpace(json))
            return false;

        // A blank stored machine name falls back to the current Windows machine name.
        var name = string.IsNullOrWhiteSpace(identity.MachineName)
            ? Environment.MachineName
            : identity.MachineName.Trim();

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("devices", out var list) || list.ValueKind != JsonValueKind.Array)
                return false;

            var released = false;
            foreach (var item in list.EnumerateArray())
            {
                var id = ReadString(item, "deviceId");
                var machine = ReadString(item, "machineName");
                var status = ReadString(item, "status");
                if (string.IsNullOrWhiteSpace(id)
                    || string.Equals(id, identity.DeviceId, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(machine, name, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
                    continue;

                var (off, _, _) = await _api.PostAuthorizedAsync(
                    "api/devices/" + Uri.EscapeDataString(id) + "/deactivate",
                    "{}",
                    token,
                    cancellationToken).ConfigureAwait(false);
                released |= off;
            }

            return released;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsDeviceLimit(int status, string? body)
    {
        var code = CloudRegistrationApiClient.ReadJsonString(body, "code", "error") ?? string.Empty;
        // Status 403 or 409 counts as the limit whatever the body says; otherwise the text read
        // for code or error must contain device_limit.
        return status is 403 or 409 ||
               code.Contains("device_limit", StringComparison.OrdinalIgnoreCase);
    }

    private static string RegisterFailure(int status, string? body)
    {
        var message = CloudRegistrationApiClient.ReadJsonString(body, "message", "error");
        // Checks run in order: seat limit, server message, status 0 as no connection, then a
        // generic message, e.g. 409 with a message still gives the seat text.
        if (IsDeviceLimit(status, body))
            return "This store is already using every register seat, so this PC was not added and cannot be the main register. Remove an old register, then try again.";
        if (!string.IsNullOrWhiteSpace(message))
            return message!;
        if (status == 0)
            return "No internet. Check the connection, then try again.";
        return "The store account did not save this PC. Sign in to Cloud account again, then try Make main.";
    }

    private static string? ReadError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only a top-level string error field is read; any other shape gives null.
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString();
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or null if all are blank, e.g. (" ", " s1 ")
    /// gives "s1".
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
