using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Repositories.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Services;

/// <summary>
/// Copies the register database into the backup folder (Settings, else Documents\dalsaNoBackups):
/// one SQLite snapshot per run, numbered within the day, checked after it is written.
/// </summary>
public sealed class RegisterBackupService : IRegisterBackupService
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;
    private readonly ISalonSettingsRepository _settings;
    private Timer? _timer;

    public RegisterBackupService(SalonDbContext db, SalonDbGate gate, ISalonSettingsRepository settings)
    {
        _db = db;
        _gate = gate;
        _settings = settings;
    }

    /// <summary>Backs up once a day: at start when today has no backup yet, then checks every hour.</summary>
    public void Start()
    {
        _timer ??= new Timer(_ => _ = DailyAsync(), null, TimeSpan.Zero, TimeSpan.FromHours(1));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private async Task DailyAsync()
    {
        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            if (settings.BackupEnabled && settings.BackupLastUtc?.ToLocalTime().Date != DateTime.Today)
                await BackupNowAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Daily backup");
        }
    }

    public async Task<(bool ok, string message)> BackupNowAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var folder = string.IsNullOrWhiteSpace(settings.BackupFolder) ? PosPaths.DefaultBackupFolder : settings.BackupFolder.Trim();
        (bool ok, string message) result;
        try
        {
            Directory.CreateDirectory(folder);
            var stem = $"dalsaNo-{DateTime.Now:yyyyMMdd}";
            var n = 1;
            while (File.Exists(Path.Combine(folder, $"{stem}.{n:000}.db"))) n++;
            var target = Path.Combine(folder, $"{stem}.{n:000}.db");
            // VACUUM INTO writes a consistent copy of the open database, WAL included.
            await _gate.RunBackgroundAsync(
                () => _db.Database.ExecuteSqlRawAsync("VACUUM INTO {0}", new object[] { target }, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            await using (var check = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            {
                await check.OpenAsync(cancellationToken).ConfigureAwait(false);
                await using var cmd = check.CreateCommand();
                cmd.CommandText = "PRAGMA quick_check";
                var verdict = Convert.ToString(await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                if (!string.Equals(verdict, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Backup check failed: " + verdict);
            }

            result = (true, "Backup saved: " + target);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Register backup");
            result = (false, ex.Message);
        }

        // Only a good copy counts as today's backup, so the daily check tries again after a failure.
        if (result.ok) settings.BackupLastUtc = DateTime.UtcNow;
        settings.BackupLastStatus = result.message;
        await _settings.UpdateAsync(settings).ConfigureAwait(false);
        return result;
    }
}
