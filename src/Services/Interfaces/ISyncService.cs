/*
 * Background sync with online state, last sync time in UTC, status text and a change event.
 */
namespace dalsaNo.Services.Interfaces;

public interface ISyncService
{
    bool IsOnline { get; }
    DateTime? LastSyncUtc { get; }
    string StatusMessage { get; }

    event EventHandler SyncStatusChanged;

    Task SyncNowAsync(CancellationToken cancellationToken = default);
    void Start();
    void Stop();
}
