using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// "Sync now" and the background sync: the registers on this Wi-Fi first, then the cloud copy of
/// the store setup (the main register saves it, a joined register takes it when no main register
/// is in reach), then the store's own cloud sync pass, which runs only for a register linked to
/// the cloud (a store id and a sign-in token).
/// </summary>
public sealed class StationSyncService : ISyncService
{
    private readonly IStationLanSyncService _stations;
    private readonly IStationSetupCloudService _setupCloud;
    private readonly IStoreCloudSyncService _storeCloud;
    private CancellationTokenSource? _cts;

    public StationSyncService(IStationLanSyncService stations, IStationSetupCloudService setupCloud, IStoreCloudSyncService storeCloud)
    {
        _stations = stations;
        _setupCloud = setupCloud;
        _storeCloud = storeCloud;
    }

    public bool IsOnline { get; private set; }
    public DateTime? LastSyncUtc { get; private set; }
    public string StatusMessage { get; private set; } = "Not synced yet.";

    public event EventHandler SyncStatusChanged = delegate { };

    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _stations.SyncNowAsync(cancellationToken).ConfigureAwait(false);
            var peerVisible = _stations.Peers.Count > 0;
            await _setupCloud.PublishIfMainAsync(cancellationToken).ConfigureAwait(false);
            await _setupCloud.PullIfJoinedAsync(peerVisible, cancellationToken).ConfigureAwait(false);
            await _storeCloud.SyncOnceAsync(cancellationToken).ConfigureAwait(false);
            IsOnline = peerVisible || _stations.IsListening;
            LastSyncUtc = DateTime.UtcNow;
            StatusMessage = _stations.StatusText;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            IsOnline = false;
            StatusMessage = "Sync failed: " + ex.Message;
        }
        SyncStatusChanged(this, EventArgs.Empty);
    }

    /// <summary>Syncs every two minutes until Stop.</summary>
    public void Start()
    {
        if (_cts != null)
            return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(2), token).ConfigureAwait(false);
                    await SyncNowAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }, token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }
}
