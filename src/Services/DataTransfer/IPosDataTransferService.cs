/*
 * Moves the whole POS data set in several ways: build a package in memory, export, preview or
 * import a file, restore from the latest backup in a folder, and copy to or from SQLite, SQL
 * Server and a cloud store. Most operations answer with PosTransferResult. Import-style calls take
 * a replace flag on each call, and every method accepts an optional cancellation token.
 */
namespace dalsaNo.Services.DataTransfer;

public interface IPosDataTransferService
{
    Task<PosDataPackage> BuildPackageAsync(CancellationToken cancellationToken = default);
    Task<PosTransferResult> ExportAsync(string format, string path, CancellationToken cancellationToken = default);
    Task<PosTransferResult> PreviewAsync(string path, CancellationToken cancellationToken = default);
    Task<PosTransferResult> ImportAsync(string path, bool replace, CancellationToken cancellationToken = default);
    Task<PosTransferResult> RestoreLatestFolderAsync(string backupFolder, CancellationToken cancellationToken = default);
    Task<PosTransferResult> TransferToSqliteAsync(string destDbPath, CancellationToken cancellationToken = default);
    Task<PosTransferResult> TransferToSqlServerAsync(PosSqlLogin login, CancellationToken cancellationToken = default);
    Task<PosTransferResult> PullFromSqlServerAsync(PosSqlLogin login, bool replace, CancellationToken cancellationToken = default);
    /// <summary>
    /// These discovery calls return their own list result types instead of PosTransferResult, and
    /// ListLocalTablesAsync returns a plain list.
    /// </summary>
    Task<PosRemoteTableListResult> ListRemoteTablesAsync(PosSqlLogin login, CancellationToken cancellationToken = default);
    Task<PosDatabaseListResult> ListRemoteDatabasesAsync(PosSqlLogin login, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PosLocalTableInfo>> ListLocalTablesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes explicit table maps as well as the login, unlike PullFromSqlServerAsync, which takes
    /// only the login and the replace flag.
    /// </summary>
    Task<PosTransferResult> ImportMappedAsync(PosSqlLogin login, IReadOnlyList<PosTableMap> maps, bool replace, CancellationToken cancellationToken = default);
    Task<PosTransferResult> PushToCloudStoreAsync(PosRemoteLogin login, CancellationToken cancellationToken = default);
    Task<PosTransferResult> PullFromCloudStoreAsync(PosRemoteLogin login, bool replace, CancellationToken cancellationToken = default);
}

/// <summary>
/// Only SQL Server and MySQL are listed. Because the enum is internal, it cannot appear in the
/// public interface signatures above.
/// </summary>
internal enum PosDbDialect { SqlServer, MySql }
