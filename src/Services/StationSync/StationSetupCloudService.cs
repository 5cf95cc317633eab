/*
 * Copies store setup between registers through the cloud. PublishIfMainAsync, on a main register,
 * builds a snapshot of the local database, strips sales, adjustments, ledgers, campaigns and
 * product images, and posts it. PullIfJoinedAsync, on a joined register, calls TryApplyAsync at a
 * limited rate, which downloads the snapshot and applies it to the local database through the db
 * gate. Publish and pull share one semaphore and skip rather than wait when it is held, and
 * timestamp fields rate-limit uploads and pulls.
 */
using System.Net.Http;
using System.Text.Json;
using dalsaNo.Data;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Services.StationSync;

public sealed class StationSetupCloudService : IStationSetupCloudService
{
    /// <summary>
    /// The same camelCase, case-insensitive options are used to serialize on upload and deserialize
    /// on download.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;
    private readonly ISalonSettingsRepository _settings;
    private readonly DeviceIdentityService _devices;
    private readonly CloudSessionStore _session;
    private readonly CloudRegistrationApiClient _api;
    private readonly IStationLanSyncService _stations;
    private readonly IProductCatalogIoService _catalog;
    /// <summary>
    /// Lets only one publish or pull run at a time; TryApplyAsync called directly does not take it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Time of the last accepted upload.
    /// </summary>
    private DateTime _lastSuccessUtc = DateTime.MinValue;
    /// <summary>
    /// Settings UpdatedAt at the last accepted upload, used to detect changes.
    /// </summary>
    private DateTime _uploadedSettingsStamp = DateTime.MinValue;
    /// <summary>
    /// Time of the last pull attempt, successful or not.
    /// </summary>
    private DateTime _lastPullAttemptUtc = DateTime.MinValue;

    public StationSetupCloudService(
        SalonDbContext db,
        SalonDbGate gate,
        ISalonSettingsRepository settings,
        DeviceIdentityService devices,
        CloudSessionStore session,
        CloudRegistrationApiClient api,
        IStationLanSyncService stations,
        IProductCatalogIoService catalog)
    {
        _db = db;
        _gate = gate;
        _settings = settings;
        _devices = devices;
        _session = session;
        _api = api;
        _stations = stations;
        _catalog = catalog;
    }

    public async Task PublishIfMainAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout returns false at once when the semaphore is held; the method then returns
        // before the try block, so it releases nothing.
        if (!await _lock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return;
        try
        {
            var identity = _devices.Peek();
            // A null role counts as main; only a joined PC or an explicit false skips.
            if (identity.JoinedStation || identity.ThisStationIsMain == false)
                return;

            var settings = await _settings.GetAsync().ConfigureAwait(false);
            var storeId = settings.CloudSalonId?.Trim();
            // A placeholder store name is never uploaded.
            if (string.IsNullOrWhiteSpace(storeId) || StationJoinMerge.IsFactoryStoreName(settings.SalonName))
                return;

            var token = _session.AuthToken;
            if (string.IsNullOrWhiteSpace(token))
                return;

            // Skips when the last success was under ten minutes ago and settings are unchanged,
            // e.g. five minutes after an upload with the same stamp skips, twelve minutes later
            // uploads.
            if (DateTime.UtcNow - _lastSuccessUtc < TimeSpan.FromMinutes(10)
                && settings.UpdatedAt == _uploadedSettingsStamp)
                return;

            StationSnapshot? snapshot = null;
            await _gate.RunBackgroundAsync(async () =>
            {
                var s = await StationSnapshotMapper.BuildAsync(
                    _db,
                    storeId,
                    identity.DeviceId,
                    identity.MachineName).ConfigureAwait(false);
                snapshot = s;
                /* 上传前去掉营业明细与商品图片 */
                s.Sales.Clear();
                s.Adjustments.Clear();
                s.Ledgers.Clear();
                s.Campaigns.Clear();
                foreach (var product in s.Products)
                {
                    product.ImageBase64 = null;
                    product.ImageFileName = null;
                }
            }, cancellationToken).ConfigureAwait(false);

            // A null snapshot or placeholder name after the build also prevents an upload.
            if (snapshot?.Settings == null || StationJoinMerge.IsFactoryStoreName(snapshot.Settings.SalonName))
                return;

            var body = JsonSerializer.Serialize(snapshot, Json);
            var (ok, _, _) = await _api.PostAuthorizedAsync(
                "api/station-setup/" + Uri.EscapeDataString(storeId),
                body,
                token,
                cancellationToken).ConfigureAwait(false);
            if (!ok)
                return;

            // Stamps update only after a successful post, so a failed post retries on the next
            // call.
            _lastSuccessUtc = DateTime.UtcNow;
            _uploadedSettingsStamp = settings.UpdatedAt;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; every other exception is swallowed, and finally releases
            // the semaphore in both cases.
            throw;
        }
        catch
        {
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task PullIfJoinedAsync(bool wifiPeerVisible, CancellationToken cancellationToken = default)
    {
        if (!await _lock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return;
        try
        {
            var identity = _devices.Peek();
            // Runs for a joined PC or an explicit false role, never when the role is true, e.g.
            // joined with a null role pulls, not joined with a null role skips.
            if ((!identity.JoinedStation && identity.ThisStationIsMain != false) || identity.ThisStationIsMain == true)
                return;

            var settings = await _settings.GetAsync().ConfigureAwait(false);
            var storeId = settings.CloudSalonId?.Trim();
            if (string.IsNullOrWhiteSpace(storeId))
                return;

            var placeholder = StationJoinMerge.IsFactoryStoreName(settings.SalonName);
            // With a real store name the cloud pull is skipped while a Wi-Fi peer is visible; a
            // placeholder store pulls regardless.
            if (!placeholder && wifiPeerVisible)
                return;

            var now = DateTime.UtcNow;
            // A placeholder store retries every 90 seconds, otherwise every ten minutes; the
            // attempt time is set before the call, so failures wait too.
            var interval = placeholder ? TimeSpan.FromSeconds(90) : TimeSpan.FromMinutes(10);
            if (now - _lastPullAttemptUtc < interval)
                return;
            _lastPullAttemptUtc = now;

            await TryApplyAsync(storeId, null, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns true only when the snapshot was applied; every failure reports a final progress
    /// step, at 100 except for a sign-in pause at 40.
    /// </summary>
    public async Task<bool> TryApplyAsync(
        string storeId,
        IProgress<StationCopyProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new StationCopyProgress(
            6,
            "Main register is not on this Wi-Fi",
            "Loading the last saved copy from the cloud."));

        var token = _session.AuthToken;
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(token))
        {
            progress?.Report(new StationCopyProgress(
                100,
                "Waiting for a saved copy",
                "Sign in on the main register once while it is online, then link this PC again."));
            return false;
        }

        var (ok, status, json) = await _api.GetAuthorizedAsync(
            "api/station-setup/" + Uri.EscapeDataString(storeId.Trim()),
            token,
            cancellationToken).ConfigureAwait(false);
        // A 404 means no copy was ever saved; other failures report a generic retry message.
        if (!ok || string.IsNullOrWhiteSpace(json))
        {
            progress?.Report(new StationCopyProgress(
                100,
                "Waiting for a saved copy",
                status == 404
                    ? "The main register has not saved this store to the cloud yet. Open it once while it is online."
                    : "The cloud copy did not answer. This PC keeps trying on Wi-Fi when the main register is open."));
            return false;
        }

        StationSnapshot? snapshot;
        try
        {
            snapshot = JsonSerializer.Deserialize<StationSnapshot>(json, Json);
        }
        catch (JsonException)
        {
            snapshot = null;
        }

        // Malformed JSON, missing settings and a placeholder name are all treated as no saved copy
        // yet.
        if (snapshot?.Settings == null || StationJoinMerge.IsFactoryStoreName(snapshot.Settings.SalonName))
        {
            progress?.Report(new StationCopyProgress(
                100,
                "Waiting for a saved copy",
                "The saved copy does not have the store name yet."));
            return false;
        }

        var scaled = new Progress<StationCopyProgress>(step =>
        {
            // Maps the apply step's 0 to 100 into 8 to 99, e.g. 50 becomes 8 + 45 = 53 and 100
            // becomes 98.
            var percent = Math.Clamp(8 + (int)Math.Round(step.Percent * 0.9), 8, 99);
            progress?.Report(step with { Percent = percent });
        });

        var ready = await _gate.RunBackgroundAsync(
            () => StationSnapshotMapper.ApplyAsync(_db, snapshot, scaled, takeNewerShelf: true),
            cancellationToken).ConfigureAwait(false);
        // A false result from ApplyAsync is reported as a pause until the register is signed in.
        if (!ready)
        {
            progress?.Report(new StationCopyProgress(
                40,
                "Copy paused",
                "This register is signing in. The store copy continues after the passcode."));
            return false;
        }

        // After applying, the product count is reported and the image fill is started without
        // being awaited.
        _stations.NoteStationReady(snapshot.Products.Count);
        _catalog.FillMissingShelfImagesAsync(null);
        progress?.Report(new StationCopyProgress(
            100,
            "Copy finished",
            "Store, staff, and products came from the last cloud save. The receipt printer stays on this PC. Stock updates when the main register is on this Wi-Fi."));
        return true;
    }
}
