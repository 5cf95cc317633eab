namespace dalsaNo.Services;

/// <summary>
/// Register L1 backup: one point-in-time SQLite snapshot of the MAIN database
/// per calendar day (numbered .001, .002, ... in backups/register/; zipped
/// copies held aside for offline-store merge), plus a startup watchdog that
/// heals a corrupt or schema-partial brametia.db from the newest snapshot
/// before DI opens it. A mini register is skipped under every entry point.
/// </summary>
public interface IRegisterBackupService
{
    /// <summary>
    /// Started once from the InitializeAsync phase right after MigrateAsync
    /// (a step added to SqliteMigrator.MigrateAsync itself would be lost by
    /// the schema-baseline rewrite). First backup of the day is immediate,
    /// then it recurs after the owner's push hour.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the schedule. BackupNowAsync can still be called on its own.
    /// </summary>
    void Stop();

    /// <summary>Manual trigger (word "backup" at the Desk): verified snapshot now, outside the night schedule.</summary>
    Task<(bool ok, string message)> BackupNowAsync(CancellationToken cancellationToken = default);
}
