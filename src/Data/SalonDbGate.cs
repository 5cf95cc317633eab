using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Data;

public sealed class SalonDbGate
{
    public Task RunAsync(Func<Task> work, CancellationToken cancellationToken = default)
        => RunDeskAsync(work, cancellationToken);

    public Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
        => RunDeskAsync(work, cancellationToken);

    // Background: never preempts desk writes; waits while any desk write is pending.
    public Task RunBackgroundAsync(Func<Task> work, CancellationToken cancellationToken = default)
        => RunBackgroundAsync(async () => { await work().ConfigureAwait(false); return true; }, cancellationToken);

    public async Task<T> RunBackgroundAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
    {
        // Re-entry from inside held work runs inline, because waiting on the one-slot gate again
        // would deadlock.
        if (_held.Value) return await work().ConfigureAwait(false);
        for (;;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            while (SalonSqlite.HasDeskWrite)
                await Task.Delay(40, cancellationToken).ConfigureAwait(false);
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A desk writer may have registered between the poll and the acquire; continue
                // still passes through finally, so the gate is released before polling resumes.
                if (SalonSqlite.HasDeskWrite) continue;
                // AsyncLocal flows into the awaited work, so nested gate calls see true; the
                // finally resets it either way.
                _held.Value = true;
                return await work().ConfigureAwait(false);
            }
            finally
            {
                _held.Value = false;
                _gate.Release();
            }
        }
    }

    async Task RunDeskAsync(Func<Task> work, CancellationToken cancellationToken)
    {
        if (_held.Value)
        {
            await work().ConfigureAwait(false);
            return;
        }
        // The counter is raised before queuing, so background callers see the pending write and
        // stand back while this caller waits.
        SalonSqlite.BeginWrite();
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _held.Value = true;
                await work().ConfigureAwait(false);
            }
            finally
            {
                _held.Value = false;
                _gate.Release();
            }
        }
        finally { SalonSqlite.EndWrite(); }
    }

    async Task<T> RunDeskAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken)
    {
        if (_held.Value) return await work().ConfigureAwait(false);
        SalonSqlite.BeginWrite();
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _held.Value = true;
                return await work().ConfigureAwait(false);
            }
            finally
            {
                _held.Value = false;
                _gate.Release();
            }
        }
        finally { SalonSqlite.EndWrite(); }
    }

    /// <summary>
    /// One slot, shared by desk and background callers.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly AsyncLocal<bool> _held = new();
}
static class SalonSqlite
{
    /// <summary>
    /// Counts desk callers that are waiting or running; it is read and changed only through
    /// Volatile and Interlocked.
    /// </summary>
    static int _writes;
    public static bool HasDeskWrite => Volatile.Read(ref _writes) > 0;
    public static void BeginWrite() => Interlocked.Increment(ref _writes);
    public static void EndWrite() => Interlocked.Decrement(ref _writes);

    /// <summary>
    /// Default Timeout sets the command timeout in seconds.
    /// </summary>
    public static string ConnectionString(string dbPath)
        => $"Data Source={dbPath};Cache=Shared;Mode=ReadWriteCreate;Pooling=True;Default Timeout=8";

    /// <summary>
    /// WAL mode persists in the database file, while busy_timeout (in milliseconds), synchronous
    /// and foreign_keys apply only to the connection that runs them.
    /// </summary>
    public static async Task ApplyAsync(SalonDbContext db, CancellationToken cancellationToken = default)
    {
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync("PRAGMA busy_timeout=8000;", cancellationToken).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync("PRAGMA synchronous=NORMAL;", cancellationToken).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=ON;", cancellationToken).ConfigureAwait(false);
    }

    public static bool IsBusy(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // 5 is SQLITE_BUSY, 6 is SQLITE_LOCKED and 261 is SQLITE_BUSY_RECOVERY; the loop walks
            // the inner exceptions so wrapped errors are found too.
            if (e is SqliteException { SqliteErrorCode: 5 or 6 or 261 }) return true;
            // The message checks catch lock errors from other exception types, and EF Core's error
            // for a second operation on one context.
            string m = e.Message;
            if (m.Contains("database is locked", StringComparison.OrdinalIgnoreCase)
                || m.Contains("database is busy", StringComparison.OrdinalIgnoreCase)
                || m.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
                || m.Contains("second operation was started", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static int Retry(Func<int> save)
    {
        const int tries = 8;
        // Busy failures on attempts 0 to 7 wait 80, 160 … 640 ms, about 2.9 s in all; a busy
        // failure on attempt 8, or any other error, propagates, so save runs at most nine times.
        for (int attempt = 0;; attempt++)
        {
            try { return save(); }
            catch (Exception ex) when (IsBusy(ex) && attempt < tries)
            {
                // This blocks the calling thread.
                Thread.Sleep(80 * (attempt + 1));
            }
        }
    }

    public static async Task<int> RetryAsync(Func<Task<int>> save, CancellationToken cancellationToken)
    {
        const int tries = 8;
        for (int attempt = 0;; attempt++)
        {
            try { return await save().ConfigureAwait(false); }
            catch (Exception ex) when (IsBusy(ex) && attempt < tries)
            {
                // Cancellation during the wait throws out of the loop instead of retrying.
                await Task.Delay(80 * (attempt + 1), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public static async Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken = default)
    {
        const int tries = 8;
        for (int attempt = 0;; attempt++)
        {
            // The token goes to the work itself and to each wait between attempts.
            try { return await work(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (IsBusy(ex) && attempt < tries)
            {
                await Task.Delay(80 * (attempt + 1), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
