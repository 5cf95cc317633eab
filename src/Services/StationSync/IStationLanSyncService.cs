namespace dalsaNo.Services.StationSync;

/// <summary>
/// UDP LAN pull: "who is ahead" - catalog by LatestProductUpdate, sales by
/// LatestOrderCreated (max wins), staff by LatestEmployeeUpdated. Carries
/// the DEVICE LICENSE box (limit 2): the count rides the existing beacon
/// and a PC beyond the limit shows the unlicensed screen - no phone-home is
/// the privacy line for this box (count + hostname only).
/// </summary>
public interface IStationLanSyncService
{
    /// <summary>
    /// True while the UDP listener is running.
    /// </summary>
    bool IsListening { get; }

    /// <summary>Register work allowed only after DEVICE LICENSE box says go.</summary>
    bool CanOperate { get; }

    /// <summary>
    /// StatusText and ThisStationName are shown on the device setup screen.
    /// </summary>
    string StatusText { get; }
    string ThisStationName { get; }

    /// <summary>SHA-256 store key - never a serial.</summary>
    string ThisDeviceId { get; }

    /// <summary>
    /// DevicesAllowed is the license limit. A PC beyond it cannot operate, so CanOperate becomes
    /// false.
    /// </summary>
    int DevicesAllowed { get; }
    int DevicesUsed { get; }

    /// <summary>Right now: other SalonPOS stations heard on your local network.</summary>
    IReadOnlyList<StationPeerInfo> Peers { get; }

    /// <summary>Device setup: copy finished on THIS PC this session.</summary>
    bool ThisStationCopyReady { get; }

    /// <summary>Device setup: catalog rows this station holds (quantities not included).</summary>
    int ThisStationProductCount { get; }

    /// <summary>
    /// Raised when peers, the license count or the copy state change.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Device setup: peer deleted all catalog offers and recopied - raise the same mini shelf/desk reload path as a copy apply.</summary>
    event EventHandler? ShelfCountApplied;

    /// <summary>
    /// Starts the beacon and listener.
    /// </summary>
    void Start();
    /// <summary>
    /// Stops them, so Peers stops updating.
    /// </summary>
    void Stop();

    /// <summary>
    /// A single pull pass in which the station furthest ahead on each stamp wins.
    /// </summary>
    Task SyncNowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Post-join: tell the peer we copied. Pass the same progress/cancel as
    /// join so this says "Asking the desk PC to sync..." (fail-open Skip button).
    /// </summary>
    Task NudgeAfterJoinAsync(IProgress<StationCopyProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records that this station's copy is done, with productCount catalog rows.
    /// </summary>
    void NoteStationReady(int productCount);

    /// <summary>
    /// Returns false when the license limit blocks register work. title labels the message shown.
    /// </summary>
    bool EnsureCanOperate(string title);
}
