/*
 * Start opens a TCP listener and a UDP socket on Port and runs three background loops (accept,
 * beacon, hear), all ended by one cancellation token in Stop. Beacons, snapshots and nudges all
 * pass through Remember into _peers, which is keyed by device id and port and filtered by the
 * 30-second freshness window whenever it is read. SyncNowAsync and NudgeAfterJoinAsync walk the
 * fresh peers and call SyncWithAsync, which _syncLock runs one at a time. ServeAsync parses each
 * incoming connection and RouteAsync answers it. _storeId is reloaded from settings by HelloAsync
 * and SyncWithAsync and is used to filter beacons and to count seats.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using dalsaNo.Data;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Subscription;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// The registers' LAN sync: each register serves its store snapshot over a small HTTP endpoint on
/// <see cref="Port"/> and announces itself by a UDP beacon on the same port number. A sync pulls
/// every peer's snapshot and merges it (newer stamp wins, rows by SyncId). Phones doing a shelf
/// walk read the shelf and post counts to the same endpoint.
/// </summary>
public sealed class StationLanSyncService : IStationLanSyncService, IDisposable
{
    /// <summary>
    /// One number serves both the TCP endpoint and the UDP beacon socket.
    /// </summary>
    public const int DefaultPort = 47615;

    /// <summary>
    /// camelCase is used when writing, and reading ignores case, so either casing parses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// With beacons every 5 seconds, a peer stops counting after about six missed beacons; entries
    /// are filtered out on read, not removed.
    /// </summary>
    private static readonly TimeSpan PeerLifetime = TimeSpan.FromSeconds(30);

    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;
    private readonly ISalonSettingsRepository _settings;
    private readonly DeviceIdentityService _devices;
    private readonly WorkspaceSubscriptionAccess _access;
    /// <summary>
    /// One client is shared by snapshot fetches and nudges; a request slower than 60 seconds ends
    /// as TaskCanceledException, which SyncWithAsync reports as false.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Guards _peers, which the UDP loop, HTTP handler tasks and the UI-facing properties all
    /// touch.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keys look like "deviceId@port", compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, PeerState> _peers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows one SyncWithAsync at a time, so a nudge-triggered sync and a manual sync wait for
    /// each other.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Used when the device identity has no id; it is new in each process run.
    /// </summary>
    private readonly string _fallbackDeviceId = Guid.NewGuid().ToString("N");
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private UdpClient? _beacon;
    /// <summary>
    /// The store id last read from settings; empty means this register is not linked to a store.
    /// </summary>
    private string _storeId = string.Empty;

    public StationLanSyncService(
        SalonDbContext db,
        SalonDbGate gate,
        ISalonSettingsRepository settings,
        DeviceIdentityService devices,
        WorkspaceSubscriptionAccess access,
        int port = DefaultPort)
    {
        _db = db;
        _gate = gate;
        _settings = settings;
        _devices = devices;
        _access = access;
        Port = port;
        StatusText = "Station sync is off.";
    }

    private sealed class PeerState
    {
        public required StationPeerInfo Info { get; init; }
        public required string Host { get; set; }
        public string StoreId { get; set; } = string.Empty;
        public int Port { get; set; }
        public DateTime SeenUtc { get; set; }
    }

    /// <summary>What a register says about itself in a beacon, a hello or a nudge.</summary>
    private sealed class StationHello
    {
        public string StoreId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Port { get; set; }
        public bool Ready { get; set; }
        public int ProductCount { get; set; }
    }

    public int Port { get; }
    public bool IsListening => _listener != null;
    public string StatusText { get; private set; }
    public string ThisStationName => string.IsNullOrWhiteSpace(_devices.Peek().MachineName) ? Environment.MachineName : _devices.Peek().MachineName;
    public string ThisDeviceId => string.IsNullOrWhiteSpace(_devices.Peek().DeviceId) ? _fallbackDeviceId : _devices.Peek().DeviceId;
    /// <summary>
    /// Never below 1, even if the profile reports 0.
    /// </summary>
    public int DevicesAllowed => Math.Max(1, _access.Profile.DevicesAllowed);

    /// <summary>
    /// This register plus the other registers of this store heard in the last half minute; registers
    /// not linked to a store count each other, since they sync with each other.
    /// </summary>
    public int DevicesUsed
    {
        get
        {
            // Only peers whose recorded store id equals the current _storeId count; with two fresh
            // peers of this store the result is 3.
            lock (_lock)
                return 1 + _peers.Values.Count(p => DateTime.UtcNow - p.SeenUtc < PeerLifetime
                    && string.Equals(p.StoreId, _storeId, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Recomputed on each read from the live peer count, so it can change as beacons arrive or
    /// expire.
    /// </summary>
    public bool CanOperate => StationCheckoutSeats.Allows(
        allowsMutation: true,
        trialPhase: _access.Profile.IsTrialActive,
        cloudLicensed: _devices.Peek().CloudLicensed,
        devicesUsed: DevicesUsed,
        devicesAllowed: DevicesAllowed);

    public IReadOnlyList<StationPeerInfo> Peers
    {
        get
        {
            // The list is copied under the lock, so callers can enumerate it without holding
            // _lock.
            lock (_lock)
                return _peers.Values.Where(p => DateTime.UtcNow - p.SeenUtc < PeerLifetime)
                    .Select(p => p.Info).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public bool ThisStationCopyReady { get; private set; }
    public int ThisStationProductCount { get; private set; }

    public event EventHandler? Changed;
    public event EventHandler? ShelfCountApplied;

    /// <summary>Where the beacon goes: the local network's broadcast address, or this machine (tests).</summary>
    public IPAddress BeaconAddress { get; set; } = IPAddress.Broadcast;

    public void Start()
    {
        // A non-null _cts marks the service as running, so a second Start does nothing.
        if (_cts != null)
            return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            // Listens on all interfaces so other registers and phones on the LAN can connect.
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            _ = Task.Run(() => AcceptLoopAsync(_listener, token), token);
            StatusText = "Listening for other registers on this Wi-Fi.";
        }
        catch (SocketException ex)
        {
            // A port that cannot be bound leaves IsListening false, but the beacon is still tried
            // below.
            _listener = null;
            StatusText = "Station sync could not open port " + Port + ": " + ex.Message;
        }

        try
        {
            _beacon = new UdpClient();
            // ReuseAddress lets another process on this machine bind the same UDP port; the same
            // socket both sends and receives beacons.
            _beacon.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Binding to Port means this socket also hears its own broadcast; Remember drops it.
            _beacon.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            _beacon.EnableBroadcast = true;
            _ = Task.Run(() => BeaconLoopAsync(_beacon, token), token);
            _ = Task.Run(() => HearLoopAsync(_beacon, token), token);
        }
        catch (SocketException)
        {
            // Without the beacon there is no discovery, but the TCP endpoint keeps serving.
            _beacon?.Dispose();
            _beacon = null;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        // Cancelling ends the beacon loop; stopping the listener and disposing the socket make the
        // accept and hear loops leave through their exception handlers.
        _cts?.Cancel();
        _cts = null;
        _listener?.Stop();
        _listener = null;
        _beacon?.Dispose();
        _beacon = null;
        StatusText = "Station sync is off.";
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        Stop();
        // The HttpClient is disposed only here, so the service cannot sync after Dispose.
        _http.Dispose();
    }

    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        // The setting is checked here; SyncWithAsync and NudgeAfterJoinAsync do not check it
        // themselves.
        if (!(await _settings.GetAsync().ConfigureAwait(false)).StationLanSyncEnabled)
        {
            StatusText = "Sync with the other registers is off in Settings.";
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        List<PeerState> peers;
        lock (_lock)
            peers = _peers.Values.Where(p => DateTime.UtcNow - p.SeenUtc < PeerLifetime).ToList();
        if (peers.Count == 0)
        {
            StatusText = "No other register on this Wi-Fi right now.";
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        int copied = 0;
        foreach (var peer in peers)
        {
            // Peers are synced one after another; for example, one unreachable peer out of two
            // gives "Synced with 1 of 2 registers".
            if (await SyncWithAsync(peer.Host, peer.Port, null, cancellationToken).ConfigureAwait(false))
                copied++;
        }
        StatusText = $"Synced with {copied} of {peers.Count} registers at {DateTime.Now:t}.";
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Pulls the snapshot of the register at host:port and merges it into this one; the register
    /// is remembered as a peer. False when it cannot be reached, belongs to another store, or this
    /// register is busy with a sign-in.
    /// </summary>
    public async Task<bool> SyncWithAsync(
        string host,
        int port,
        IProgress<StationCopyProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool takeNewerShelf = false)
    {
        // The wait is outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            // Rereading the store id here picks up a store linked since the last beacon.
            _storeId = settings.CloudSalonId?.Trim() ?? string.Empty;
            progress?.Report(new StationCopyProgress(5, "Reading the other register", host));
            // The serving register answers 403 for a different store id; that non-success status
            // returns false.
            var url = $"http://{host}:{port}/station/snapshot?store={Uri.EscapeDataString(_storeId)}";
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return false;
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var snapshot = JsonSerializer.Deserialize<StationSnapshot>(body, Json);
            // The reply's store id is checked as well, in case the other side answered anyway.
            if (snapshot == null || !SameRegisterStore(_storeId, snapshot.StoreId))
                return false;

            // A successful fetch refreshes the peer's SeenUtc and product count even if none of
            // its beacons were heard.
            Remember(new StationHello
            {
                StoreId = snapshot.StoreId, DeviceId = snapshot.DeviceId, Name = snapshot.Name,
                Port = port, Ready = true, ProductCount = snapshot.Products.Count
            }, host);
            // All database work in this class goes through _gate.RunBackgroundAsync, including
            // this merge.
            var applied = await _gate.RunBackgroundAsync(
                () => StationSnapshotMapper.ApplyAsync(_db, snapshot, progress, takeNewerShelf),
                cancellationToken).ConfigureAwait(false);
            // Raised for any applied snapshot, not only for shelf counts, so listeners refresh
            // after a sync too.
            if (applied)
                ShelfCountApplied?.Invoke(this, EventArgs.Empty);
            return applied;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            return false;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task NudgeAfterJoinAsync(IProgress<StationCopyProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(new StationCopyProgress(2, "Asking the desk PC to sync...", "Looking for the main register on this Wi-Fi."));
        // The store id was just linked: take it now and give the main register's beacon (every 5 s)
        // time to be heard under it.
        await HelloAsync().ConfigureAwait(false);
        List<PeerState> peers = new();
        // Up to 16 checks with 500 ms between them, about 7.5 seconds, which is longer than the
        // 5-second beacon interval.
        for (var wait = 0; wait < 16 && peers.Count == 0; wait++)
        {
            if (wait > 0)
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            lock (_lock)
                peers = _peers.Values.Where(p => DateTime.UtcNow - p.SeenUtc < PeerLifetime && SameRegisterStore(_storeId, p.StoreId)).ToList();
        }
        foreach (var peer in peers)
        {
            // takeNewerShelf is true only on this path; a peer that fails is skipped and the next
            // one is tried.
            if (!await SyncWithAsync(peer.Host, peer.Port, progress, cancellationToken, takeNewerShelf: true).ConfigureAwait(false))
                continue;
            // Counting the products after the merge marks this register ready; every later hello
            // carries Ready and the count.
            var count = await _gate.RunBackgroundAsync(() => _db.Products.CountAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            NoteStationReady(count);
            try
            {
                // A new hello is built so the nudge carries the ready state just set; the
                // receiving register then pulls from this one.
                var hello = JsonSerializer.Serialize(await HelloAsync().ConfigureAwait(false), Json);
                using var content = new StringContent(hello, Encoding.UTF8, "application/json");
                // The response is not read; a failed nudge does not change the outcome.
                using var _ = await _http.PostAsync($"http://{peer.Host}:{peer.Port}/station/nudge", content, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
            }
            progress?.Report(new StationCopyProgress(100, "Copy finished", "Store, staff, and products came from " + peer.Info.Name + "."));
            // The first peer that syncs ends the search.
            return;
        }
        // Reached when no peer was heard or none of them synced.
        progress?.Report(new StationCopyProgress(100, "Main register not found", "Open the main register on the same Wi-Fi; the copy continues from there."));
    }

    public void NoteStationReady(int productCount)
    {
        ThisStationCopyReady = true;
        ThisStationProductCount = productCount;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool EnsureCanOperate(string title)
    {
        if (CanOperate)
            return true;
        // For example: "Checkout: 3 registers are in use and this store allows 2."
        StatusText = $"{title}: {DevicesUsed} registers are in use and this store allows {DevicesAllowed}.";
        Changed?.Invoke(this, EventArgs.Empty);
        return false;
    }

    /// <summary>
    /// Registers sync only within one store: both linked to the same store id, or both not linked.
    /// (A blank id never matches a linked one, so an unlinked PC cannot copy a store and check out
    /// beside it outside the seat count.)
    /// </summary>
    private static bool SameRegisterStore(string? mine, string? theirs) =>
        string.Equals((mine ?? string.Empty).Trim(), (theirs ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looser than SameRegisterStore: a blank id on either side matches. It is used only for the
    /// /shelf POST endpoints.
    /// </summary>
    private static bool SameStore(string mine, string theirs) =>
        string.IsNullOrWhiteSpace(mine) || string.IsNullOrWhiteSpace(theirs)
        || string.Equals(mine.Trim(), theirs.Trim(), StringComparison.OrdinalIgnoreCase);

    private async Task<StationHello> HelloAsync()
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // Every hello rereads the store id, so the 5-second beacon loop keeps _storeId in step
        // with settings.
        _storeId = settings.CloudSalonId?.Trim() ?? string.Empty;
        return new StationHello
        {
            StoreId = _storeId, DeviceId = ThisDeviceId, Name = ThisStationName, Port = Port,
            Ready = ThisStationCopyReady, ProductCount = ThisStationProductCount
        };
    }

    private void Remember(StationHello hello, string host)
    {
        // Hellos without a device id, and this register's own beacon (same id and port), are
        // dropped; the same device on another port counts as a separate peer.
        if (string.IsNullOrWhiteSpace(hello.DeviceId) || hello.DeviceId == ThisDeviceId && hello.Port == Port)
            return;
        // For example "abc@47615".
        var key = hello.DeviceId + "@" + hello.Port;
        lock (_lock)
        {
            if (!_peers.TryGetValue(key, out var peer))
                _peers[key] = peer = new PeerState { Info = new StationPeerInfo { DeviceId = hello.DeviceId }, Host = host };
            peer.Host = host;
            peer.StoreId = hello.StoreId?.Trim() ?? string.Empty;
            peer.Port = hello.Port;
            peer.SeenUtc = DateTime.UtcNow;
            // A blank name falls back to the host address.
            peer.Info.Name = string.IsNullOrWhiteSpace(hello.Name) ? host : hello.Name;
            peer.Info.Ready = hello.Ready;
            peer.Info.ProductCount = hello.ProductCount;
        }
        // Over the seat limit: the shell notice and the upgrade offer show this text.
        if (!CanOperate)
            StatusText = $"{DevicesUsed} registers are in use and this store allows {DevicesAllowed}.";
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task BeaconLoopAsync(UdpClient udp, CancellationToken token)
    {
        // The target is fixed when the loop starts, so changing BeaconAddress later takes effect
        // only after a restart.
        var target = new IPEndPoint(BeaconAddress, Port);
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The beacon is the StationHello serialized as UTF-8 JSON.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(await HelloAsync().ConfigureAwait(false), Json);
                await udp.SendAsync(bytes, target, token).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // No network right now: try again later.
                try { await Task.Delay(TimeSpan.FromSeconds(15), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private async Task HearLoopAsync(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var packet = await udp.ReceiveAsync(token).ConfigureAwait(false);
                var hello = JsonSerializer.Deserialize<StationHello>(packet.Buffer, Json);
                // _storeId is read here without the lock; beacons from other stores are ignored,
                // so unlinked registers hear only other unlinked ones.
                if (hello != null && SameRegisterStore(_storeId, hello.StoreId))
                    Remember(hello, packet.RemoteEndPoint.Address.ToString());
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception)
            {
                // A stray or malformed packet is ignored.
            }
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Any exception, including cancellation or the listener being stopped, ends the
                // loop.
                client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }
            // Each connection runs on its own task, so a slow client does not hold up the next
            // accept.
            _ = Task.Run(() => ServeAsync(client, token), token);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var first = new byte[4096];
                // The bytes already read are passed to LanHttpReader along with their count and
                // the stream.
                var count = await stream.ReadAsync(first, token).ConfigureAwait(false);
                var request = await LanHttpReader.ReadAsync(stream, first, count, token).ConfigureAwait(false);
                if (request == null)
                {
                    await WriteAsync(stream, 400, "{}", token).ConfigureAwait(false);
                    return;
                }
                // The caller's IP is used to remember and call back a nudging register.
                var remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
                var (status, body) = await RouteAsync(request, remote, token).ConfigureAwait(false);
                // Each connection carries one request; the response says Connection: close.
                await WriteAsync(stream, status, body, token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A dropped connection only ends this request.
            }
        }
    }

    private async Task<(int Status, string Body)> RouteAsync(LanHttpMessage request, string remote, CancellationToken token)
    {
        // The query is dropped, a trailing slash removed and the path lowercased:
        // "/Station/Snapshot/?store=x" becomes "/station/snapshot".
        var path = request.Target.Split('?')[0].TrimEnd('/').ToLowerInvariant();
        var query = request.Target.Contains('?') ? request.Target[(request.Target.IndexOf('?') + 1)..] : string.Empty;
        // Building the hello for every request also reloads _storeId from settings.
        var hello = await HelloAsync().ConfigureAwait(false);

        switch (request.Method.ToUpperInvariant(), path)
        {
            case ("GET", "/station/hello"):
                return (200, JsonSerializer.Serialize(hello, Json));

            case ("GET", "/station/snapshot"):
            {
                // "store=abc%20d" gives "abc d"; a missing parameter gives null, which matches
                // only an unlinked register.
                var asked = query.Split('&').Select(part => part.Split('=', 2))
                    .Where(kv => kv.Length == 2 && kv[0] == "store").Select(kv => Uri.UnescapeDataString(kv[1])).FirstOrDefault();
                if (!SameRegisterStore(hello.StoreId, asked))
                    return (403, "{\"error\":\"another store\"}");
                var snapshot = await _gate.RunBackgroundAsync(
                    () => StationSnapshotMapper.BuildAsync(_db, hello.StoreId, hello.DeviceId, hello.Name), token).ConfigureAwait(false);
                return (200, JsonSerializer.Serialize(snapshot, Json));
            }

            case ("POST", "/station/nudge"):
            {
                // A nudge body is the caller's StationHello.
                var caller = JsonSerializer.Deserialize<StationHello>(request.Body, Json);
                if (caller == null || !SameRegisterStore(hello.StoreId, caller.StoreId))
                    return (403, "{\"error\":\"another store\"}");
                Remember(caller, remote);
                // With "Sync with the other registers" off in Settings, a nudge merges nothing.
                if ((await _settings.GetAsync().ConfigureAwait(false)).StationLanSyncEnabled)
                    _ = Task.Run(() => SyncWithAsync(remote, caller.Port), CancellationToken.None);
                return (200, "{\"ok\":true}");
            }

            case ("GET", "/shelf"):
            {
                // Only active products are listed.
                var items = await _gate.RunBackgroundAsync(async () =>
                    (await _db.Products.AsNoTracking().Where(p => p.IsActive).ToListAsync(token).ConfigureAwait(false))
                        .Select(StationShelf.ToItem).ToList(), token).ConfigureAwait(false);
                return (200, JsonSerializer.Serialize(new ShelfListDto { RegisterName = hello.Name, StoreId = hello.StoreId, Items = items }, Json));
            }

            case ("POST", "/shelf/count"):
            {
                var count = JsonSerializer.Deserialize<ShelfCountRequest>(request.Body, Json);
                // A store mismatch here returns 400 rather than the 403 used for registers.
                if (count == null || !SameStore(hello.StoreId, count.StoreId ?? string.Empty))
                    return (400, "{\"error\":\"bad count\"}");
                try
                {
                    var item = await _gate.RunBackgroundAsync(async () =>
                    {
                        // All products are loaded and matched in memory by SyncId, CloudId,
                        // barcode or SKU.
                        var products = await _db.Products.ToListAsync(token).ConfigureAwait(false);
                        var product = StationShelf.Find(products, count.SyncId, count.CloudId, count.Barcode, count.Sku);
                        if (product == null)
                            return null;
                        // The adjustment from StationShelf.Apply is saved by the same
                        // SaveChangesAsync as any change to the tracked product.
                        _db.InventoryAdjustments.Add(StationShelf.Apply(product, count));
                        await _db.SaveChangesAsync(token).ConfigureAwait(false);
                        return StationShelf.ToItem(product);
                    }, token).ConfigureAwait(false);
                    if (item == null)
                        return (404, "{\"error\":\"product not found\"}");
                    ShelfCountApplied?.Invoke(this, EventArgs.Empty);
                    return (200, JsonSerializer.Serialize(item, Json));
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException from the count becomes a 400 carrying its
                    // message.
                    return (400, JsonSerializer.Serialize(new { error = ex.Message }, Json));
                }
            }

            case ("POST", "/shelf/product"):
            {
                var product = JsonSerializer.Deserialize<ShelfProductRequest>(request.Body, Json);
                if (product == null || !SameStore(hello.StoreId, product.StoreId ?? string.Empty))
                    return (400, "{\"error\":\"bad product\"}");
                var item = await _gate.RunBackgroundAsync(async () =>
                {
                    var products = await _db.Products.ToListAsync(token).ConfigureAwait(false);
                    // Only a newly created product needs Add; an existing one is already tracked.
                    var saved = StationShelf.Upsert(products, product, out var created);
                    if (created)
                        _db.Products.Add(saved);
                    await _db.SaveChangesAsync(token).ConfigureAwait(false);
                    return StationShelf.ToItem(saved);
                }, token).ConfigureAwait(false);
                ShelfCountApplied?.Invoke(this, EventArgs.Empty);
                return (200, JsonSerializer.Serialize(item, Json));
            }

            default:
                // Any other method or path gets 404.
                return (404, "{\"error\":\"not found\"}");
        }
    }

    private static async Task WriteAsync(NetworkStream stream, int status, string body, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        // Only 200, 400, 403 and 404 are produced by RouteAsync and ServeAsync; anything else
        // would also be labeled Not Found.
        var reason = status switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", _ => "Not Found" };
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, token).ConfigureAwait(false);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
}
