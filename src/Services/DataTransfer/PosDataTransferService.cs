/*
 * Moves a whole register's data into and out of the local SQLite store. It snapshots every table
 * into a PosDataPackage, writes that package as JSON, a CSV zip, a raw database copy or a bundled
 * zip, and reads any of those back. Imports and pulls end in ApplyPackageAsync, which either wipes
 * and reloads every table or upserts catalog, staff, customer, promotion and settings rows by
 * matching keys. SQL Server, MySQL and cloud transfers reuse the same package and zip writer,
 * while the engine-specific moves are handed to the other transfer classes. Work on the shared
 * context runs through the SalonDbGate, and most public methods turn exceptions into a failed
 * PosTransferResult instead of throwing.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Services.DataTransfer;

public sealed class PosDataTransferService : IPosDataTransferService
{
    /// <summary>
    /// Shared by every JSON write and read here, so exports and imports stay symmetric.
    /// IgnoreCycles stops loops through navigation properties, null members are left out of the
    /// output, and property names match case-insensitively when reading.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The register's own context. Every read, replace and merge in this class goes through this
    /// one instance, and its change tracker is cleared around bulk writes.
    /// </summary>
    private readonly SalonDbContext _db;
    /// <summary>
    /// Wraps the work that touches _db. ApplyPackageAsync calls it again, so some paths enter it
    /// twice.
    /// </summary>
    private readonly SalonDbGate _gate;
    /// <summary>
    /// Used only for the login call and for BaseUrl, which anchors the upload and download
    /// endpoints.
    /// </summary>
    private readonly CloudRegistrationApiClient _cloud;
    private readonly IAuditService _audit;

    public PosDataTransferService(
        SalonDbContext db,
        SalonDbGate gate,
        CloudRegistrationApiClient cloud,
        IAuditService audit)
    {
        _db = db;
        _gate = gate;
        _cloud = cloud;
        _audit = audit;
    }

    /// <summary>
    /// Snapshot of the live register taken inside the gate. TransferToSqlServerAsync and
    /// PushToCloudStoreAsync use it before they write their zip.
    /// </summary>
    public Task<PosDataPackage> BuildPackageAsync(CancellationToken cancellationToken = default)
        => _gate.RunAsync(() => ReadPackageAsync(_db, cancellationToken), cancellationToken);

    /// <summary>
    /// The package is always read first, even for the sqlite format, so the result message can
    /// report row counts whatever the output. Any exception is logged and comes back as a failed
    /// result.
    /// </summary>
    public async Task<PosTransferResult> ExportAsync(string format, string path, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _gate.RunAsync(async () =>
            {
                var package = await ReadPackageAsync(_db, cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // "json" and "csv" write only the package data, "sqlite" writes a raw copy of the
                // database file, and any other normalized kind falls through to the bundled zip
                // with data.json, dalsaNo.db and images.
                var kind = PosDataFormats.Normalize(format);
                if (kind == "json")
                {
                    await File.WriteAllTextAsync(path, JsonSerializer.Serialize(package, JsonOptions), cancellationToken).ConfigureAwait(false);
                }
                else if (kind == "csv")
                {
                    await WriteCsvZipAsync(package, path, cancellationToken).ConfigureAwait(false);
                }
                else if (kind == "sqlite")
                {
                    await CopyLiveDatabaseAsync(path, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await WritePackageZipAsync(package, path, cancellationToken).ConfigureAwait(false);
                }

                // The audit entry is written only after the file has been written. A failure
                // earlier skips it and lands in the catch.
                await _audit.LogAsync("DataExported", $"{kind} → {path}").ConfigureAwait(false);
                return new PosTransferResult(true, $"Exported {package.Counts.Summary} to {path}", package.Counts);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS export");
            return new PosTransferResult(false, "Export failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Reads the file exactly as an import would, but applies nothing. For a zip that holds a
    /// ProductImages folder, LoadFromPathAsync extracts those images into the register's image
    /// folder during this preview too.
    /// </summary>
    public async Task<PosTransferResult> PreviewAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var package = await LoadFromPathAsync(path, cancellationToken).ConfigureAwait(false);
            return new PosTransferResult(true, "Ready to import: " + package.Counts.Summary, package.Counts);
        }
        catch (Exception ex)
        {
            return new PosTransferResult(false, "Could not read file: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Parsing the file happens outside the gate. Only applying the rows, copying images and
    /// auditing run inside it, so a file that cannot be parsed fails before any register data is
    /// touched.
    /// </summary>
    public async Task<PosTransferResult> ImportAsync(string path, bool replace, CancellationToken cancellationToken = default)
    {
        PosDataPackage package;
        try
        {
            package = await LoadFromPathAsync(path, cancellationToken).ConfigureAwait(false);
            return await _gate.RunAsync(async () =>
            {
                await ApplyPackageAsync(package, replace, cancellationToken).ConfigureAwait(false);
                // Runs after the rows are applied, so images found beside the file or inside the
                // backup folder overwrite same-named local images.
                CopySidecarImages(path);
                await _audit.LogAsync(replace ? "DataReplaced" : "DataMerged", path).ConfigureAwait(false);
                return new PosTransferResult(true, (replace ? "Replaced" : "Merged") + " register with " + package.Counts.Summary, package.Counts);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS import");
            return new PosTransferResult(false, "Import failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// A blank folder argument falls back to the default backup folder. The chosen candidate is
    /// always imported with replace on, so the live register is wiped and reloaded from it.
    /// </summary>
    public async Task<PosTransferResult> RestoreLatestFolderAsync(string backupFolder, CancellationToken cancellationToken = default)
    {
        var root = string.IsNullOrWhiteSpace(backupFolder) ? PosPaths.DefaultBackupFolder : backupFolder.Trim();
        if (!Directory.Exists(root))
        {
            return new PosTransferResult(false, "Backup folder was not found.", null);
        }

        // The newest folder that holds a dalsaNo.db is chosen by the folder's last write time,
        // not the database file's time. It is then imported with replace on.
        // RegisterBackupService writes its snapshots as dalsaNo-yyyyMMdd.NNN.db files straight into
        // the folder, so those count as backups too.
        var folder = Directory.GetDirectories(root)
            .Select(p => (FileSystemInfo)new DirectoryInfo(p))
            .Where(d => File.Exists(Path.Combine(d.FullName, "dalsaNo.db")))
            .Concat(new DirectoryInfo(root).GetFiles("dalsaNo-*.db"))
            .OrderByDescending(d => d.LastWriteTimeUtc)
            .FirstOrDefault();
        // No candidate means either no subfolder holds dalsaNo.db or no dalsaNo-*.db file sits
        // directly in the root.
        if (folder == null)
        {
            return new PosTransferResult(false, "No register backup folders were found.", null);
        }

        // A folder goes through LoadFromPathAsync's folder branch. A single snapshot file is
        // routed by its detected format.
        return await ImportAsync(folder.FullName, replace: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the live database file and the product images to a new location, leaving the register
    /// untouched. The package is built afterwards only to report counts.
    /// </summary>
    public async Task<PosTransferResult> TransferToSqliteAsync(string destDbPath, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _gate.RunAsync(async () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destDbPath)!);
                await CopyLiveDatabaseAsync(destDbPath, cancellationToken).ConfigureAwait(false);
                // The images land in a ProductImages folder beside the copied database, which is
                // the layout CopySidecarImages and the folder restore expect.
                var imageDest = Path.Combine(Path.GetDirectoryName(destDbPath)!, "ProductImages");
                CopyImageFolder(PosPaths.ProductImages, imageDest);
                var package = await ReadPackageAsync(_db, cancellationToken).ConfigureAwait(false);
                return new PosTransferResult(true, $"Copied register database to {destDbPath}", package.Counts);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS sqlite transfer");
            return new PosTransferResult(false, "SQLite transfer failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Builds the package in the gate, writes a .dalsanobak zip to the temp folder, and passes both
    /// the package and the zip path to the MySQL or SQL Server pusher.
    /// </summary>
    public async Task<PosTransferResult> TransferToSqlServerAsync(PosSqlLogin login, CancellationToken cancellationToken = default)
    {
        try
        {
            var engine = login.IsMySql ? "MySQL" : "SQL Server";
            var package = await BuildPackageAsync(cancellationToken).ConfigureAwait(false);
            // The name has second resolution from local time. For example, 14:05:09 on a given day
            // gives dalsaNo-sql-yyyyMMdd-140509.dalsanobak, with that day's date in the first
            // part.
            var temp = Path.Combine(Path.GetTempPath(), $"dalsaNo-sql-{DateTime.Now:yyyyMMdd-HHmmss}.dalsanobak");
            await WritePackageZipAsync(package, temp, cancellationToken).ConfigureAwait(false);
            if (login.IsMySql)
            {
                await PosMySqlTransfer.PushAsync(login, package, temp, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await PosSqlServerTransfer.PushAsync(login, package, temp, cancellationToken).ConfigureAwait(false);
            }

            // The temp zip is removed only after the push returns. An exception jumps to the catch
            // without reaching this line.
            TryDelete(temp);
            await _audit.LogAsync("DataTransferredSql", $"{engine} {login.Server}/{login.Database}").ConfigureAwait(false);
            return new PosTransferResult(true,
                $"Transferred {package.Counts.Summary} to {engine} {login.Server} / {login.Database} (PosProducts, PosCustomers, and a full snapshot).",
                package.Counts);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS SQL transfer");
            return new PosTransferResult(false, (login.IsMySql ? "MySQL" : "SQL Server") + " transfer failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Pulls a package from the remote engine and applies it. For SQL Server it takes the latest
    /// stored snapshot, and for MySQL whatever PosMySqlTransfer.PullAsync returns.
    /// </summary>
    public async Task<PosTransferResult> PullFromSqlServerAsync(PosSqlLogin login, bool replace, CancellationToken cancellationToken = default)
    {
        PosDataPackage package;
        var engine = login.IsMySql ? "MySQL" : "SQL Server";
        try
        {
            package = login.IsMySql
                ? await PosMySqlTransfer.PullAsync(login, cancellationToken).ConfigureAwait(false)
                : await PosSqlServerTransfer.PullLatestAsync(login, cancellationToken).ConfigureAwait(false);

            // A null package, or one with no products, customers, sales or settings, counts as
            // nothing to import. In that case the register is left as it was and a failure is
            // returned.
            if (package == null || (package.Products.Count == 0 && package.Customers.Count == 0 &&
                                    package.Sales.Count == 0 && package.Settings.Count == 0))
            {
                return new PosTransferResult(false,
                    engine + " has no POS snapshot and no product/customer tables we could map. Type the table names, or transfer from a register first.",
                    null);
            }

            var catalogOnly = PosAdoCatalogTransfer.IsCatalogOnly(package);
            // Replace is honoured only when the package is more than a catalog. A catalog-only
            // pull always merges, so existing tickets and other tables are not wiped by a
            // products-and-customers import.
            var useReplace = replace && !catalogOnly;
            await _gate.RunAsync(async () =>
            {
                await ApplyPackageAsync(package, useReplace, cancellationToken).ConfigureAwait(false);
                await _audit.LogAsync(useReplace ? "DataPulledSqlReplace" : "DataPulledSqlMerge",
                    $"{engine} {login.Server}/{login.Database}").ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            // The message tells the user which of the three outcomes happened: catalog merge, full
            // replace or full merge.
            var mode = catalogOnly ? "Imported products/customers (tickets unchanged)" : (useReplace ? "Replaced" : "Merged");
            return new PosTransferResult(true,
                $"{mode} from {engine} {login.Server} / {login.Database}: {package.Counts.Summary}",
                package.Counts);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS SQL pull");
            return new PosTransferResult(false, (login.IsMySql ? "MySQL" : "SQL Server") + " pull failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Zero tables still returns the empty list, but with success false, so a caller can tell
    /// "connected with nothing there" apart from the connection errors caught below.
    /// </summary>
    public async Task<PosRemoteTableListResult> ListRemoteTablesAsync(PosSqlLogin login, CancellationToken cancellationToken = default)
    {
        try
        {
            var engine = login.IsMySql ? "MySQL" : "SQL Server";
            IReadOnlyList<PosRemoteTableInfo> tables = login.IsMySql
                ? await PosMySqlTransfer.ListTablesAsync(login, cancellationToken).ConfigureAwait(false)
                : await PosSqlServerTransfer.ListTablesAsync(login, cancellationToken).ConfigureAwait(false);

            if (tables.Count == 0)
            {
                return new PosRemoteTableListResult(false, $"{engine} connected, but no user tables were found.", tables);
            }

            return new PosRemoteTableListResult(true, $"Connected to {engine}. {tables.Count} tables.", tables);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS list remote tables");
            return new PosRemoteTableListResult(false, "Could not list tables: " + ex.Message, Array.Empty<PosRemoteTableInfo>());
        }
    }

    /// <summary>
    /// Same pattern as the table list: an empty result is a failure with a message, and an
    /// exception yields an empty array instead of null.
    /// </summary>
    public async Task<PosDatabaseListResult> ListRemoteDatabasesAsync(PosSqlLogin login, CancellationToken cancellationToken = default)
    {
        try
        {
            var engine = login.IsMySql ? "MySQL" : "SQL Server";
            IReadOnlyList<string> dbs = login.IsMySql
                ? await PosMySqlTransfer.ListDatabasesAsync(login, cancellationToken).ConfigureAwait(false)
                : await PosSqlServerTransfer.ListDatabasesAsync(login, cancellationToken).ConfigureAwait(false);

            if (dbs.Count == 0)
            {
                return new PosDatabaseListResult(false, $"{engine} connected, but no user databases were found.", dbs);
            }

            return new PosDatabaseListResult(true, $"Connected to {engine}. {dbs.Count} databases. Select one, then open import/export.", dbs);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS list remote databases");
            return new PosDatabaseListResult(false, "Could not list databases: " + ex.Message, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Gives row counts for each local table a mapped import can fill. All seven counts run one
    /// after another on the same context, inside a single gate call.
    /// </summary>
    public Task<IReadOnlyList<PosLocalTableInfo>> ListLocalTablesAsync(CancellationToken cancellationToken = default)
        => _gate.RunAsync<IReadOnlyList<PosLocalTableInfo>>(async () =>
        {
            var products = await _db.Products.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);
            var customers = await _db.Customers.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);
            var categories = await _db.ProductCategories.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);
            var employees = await _db.Employees.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);
            var sales = await _db.SaleOrders.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);
            var lines = await _db.SaleLines.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);
            var promos = await _db.Promotions.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);

            // The first entry has an empty key. ImportMappedAsync skips any map whose
            // DestinationKey is blank, so choosing it leaves that source table out.
            return new List<PosLocalTableInfo>
            {
                new("", "(do not import)", 0),
                new("products", "Products", products),
                new("customers", "Customers", customers),
                new("categories", "Categories", categories),
                new("employees", "Staff", employees),
                new("sales", "Sales tickets", sales),
                new("salelines", "Sale lines", lines),
                new("promotions", "Promotions", promos)
            };
        }, cancellationToken);

    /// <summary>
    /// Imports from user-chosen source tables. Only maps marked Include with a destination key are
    /// sent to the engine-specific PullMappedAsync.
    /// </summary>
    public async Task<PosTransferResult> ImportMappedAsync(PosSqlLogin login,
        IReadOnlyList<PosTableMap> maps, bool replace, CancellationToken cancellationToken = default)
    {
        PosDataPackage package;
        try
        {
            var active = maps.Where(m => m.Include && !string.IsNullOrWhiteSpace(m.DestinationKey)).ToList();
            if (active.Count == 0)
            {
                return new PosTransferResult(false, "Map at least one source table to a table on this register.", null);
            }

            package = login.IsMySql
                ? await PosMySqlTransfer.PullMappedAsync(login, active, cancellationToken).ConfigureAwait(false)
                : await PosSqlServerTransfer.PullMappedAsync(login, active, cancellationToken).ConfigureAwait(false);

            // Settings are not in this emptiness check, so a mapping that yields only settings
            // rows is reported as unreadable.
            if (package.Products.Count == 0 && package.Customers.Count == 0 && package.Categories.Count == 0 &&
                package.Employees.Count == 0 && package.Promotions.Count == 0 && package.Sales.Count == 0)
            {
                return new PosTransferResult(false, "The mapped tables had no rows we could read. Check column names (Name, SKU, Phone).", null);
            }

            // The package is treated as catalog-only either by PosAdoCatalogTransfer's test or
            // when no sales and no sale lines came back. For example, replace=true with 40
            // products and 0 sales becomes a merge, so the register's tickets survive.
            var catalogOnly = PosAdoCatalogTransfer.IsCatalogOnly(package)
                              || (package.Sales.Count == 0 && package.SaleLines.Count == 0);
            if (catalogOnly)
            {
                package.Sales.Clear();
                package.SaleLines.Clear();
            }

            var useReplace = replace && !catalogOnly;
            await _gate.RunAsync(async () =>
            {
                await ApplyPackageAsync(package, useReplace, cancellationToken).ConfigureAwait(false);
                await _audit.LogAsync("DataImportedMapped", $"{login.EngineLabel} {login.Database}").ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            var mode = useReplace ? "Replaced" : "Merged";
            return new PosTransferResult(true,
                $"{mode} from {login.EngineLabel} / {login.Database}: {package.Counts.Summary}",
                package.Counts);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS mapped import");
            return new PosTransferResult(false, "Import failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Logs in first and stops on an empty token. Only then does it build and store the package
    /// locally, so a bad login writes no file.
    /// </summary>
    public async Task<PosTransferResult> PushToCloudStoreAsync(PosRemoteLogin login, CancellationToken cancellationToken = default)
    {
        try
        {
            var token = await LoginCloudAsync(login, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                return new PosTransferResult(false, "Cloud login failed. Check store ID, username, phone, and passcode.", null);
            }

            var package = await BuildPackageAsync(cancellationToken).ConfigureAwait(false);
            package.StoreId = login.StoreId.Trim();
            // Each store ID gets its own subfolder of the transfer folder. PullFromCloudStoreAsync
            // looks in the same folder when no cloud download is available.
            var folder = Path.Combine(PosPaths.DefaultTransferFolder, Sanitize(login.StoreId));
            Directory.CreateDirectory(folder);
            var name = $"dalsaNo-transfer-{DateTime.Now:yyyyMMdd-HHmmss}.dalsanobak";
            var path = Path.Combine(folder, name);
            await WritePackageZipAsync(package, path, cancellationToken).ConfigureAwait(false);

            // A failed upload does not fail the push. The local file is kept and the result stays
            // successful, with only the note changed.
            var uploaded = await TryUploadCloudAsync(token, login, path, cancellationToken).ConfigureAwait(false);
            await _audit.LogAsync("DataPushedCloud", login.StoreId).ConfigureAwait(false);
            var note = uploaded
                ? " Uploaded to the cloud store."
                : " Saved locally; cloud upload was not available.";
            return new PosTransferResult(true,
                $"Packed {package.Counts.Summary} for {login.StoreId} at {path}.{note}",
                package.Counts);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS cloud push");
            return new PosTransferResult(false, "Cloud push failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Prefers a fresh cloud download. If that gives nothing, it imports the newest .dalsanobak
    /// file already in the store's local transfer folder.
    /// </summary>
    public async Task<PosTransferResult> PullFromCloudStoreAsync(PosRemoteLogin login, bool replace, CancellationToken cancellationToken = default)
    {
        try
        {
            var token = await LoginCloudAsync(login, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                return new PosTransferResult(false, "Cloud login failed. Check store ID, username, phone, and passcode.", null);
            }

            var downloaded = await TryDownloadCloudAsync(token, login, cancellationToken).ConfigureAwait(false);
            if (downloaded != null)
            {
                // ImportAsync reports its own success or failure, so its result is returned
                // unchanged.
                return await ImportAsync(downloaded, replace, cancellationToken).ConfigureAwait(false);
            }

            var folder = Path.Combine(PosPaths.DefaultTransferFolder, Sanitize(login.StoreId));
            if (!Directory.Exists(folder))
            {
                return new PosTransferResult(false, "No cloud package and no local transfer file for that store ID.", null);
            }

            // This folder holds both packages made by PushToCloudStoreAsync and earlier cloud-pull
            // files, and the most recently written one wins.
            var latest = Directory.GetFiles(folder, "*.dalsanobak")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latest == null)
            {
                return new PosTransferResult(false, "No transfer package was found for that store ID.", null);
            }

            return await ImportAsync(latest.FullName, replace, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS cloud pull");
            return new PosTransferResult(false, "Cloud pull failed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Blank store ID, username or passcode throws before any network call, and the callers' catch
    /// turns that into a failed result. Phone is passed along but is not required.
    /// </summary>
    private async Task<string> LoginCloudAsync(PosRemoteLogin login, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.StoreId) || string.IsNullOrWhiteSpace(login.Username) ||
            string.IsNullOrWhiteSpace(login.Passcode))
        {
            throw new InvalidOperationException("Store ID, username, and passcode are required.");
        }

        var response = await _cloud.LoginAsync(login.StoreId, login.Username, login.Passcode, login.Phone, cancellationToken).ConfigureAwait(false);
        // The first non-empty value under any of the listed JSON property names is taken as the
        // token.
        var token = CloudRegistrationApiClient.ReadJsonString(response, "token", "accessToken", "jwt", "idToken");
        if (!string.IsNullOrWhiteSpace(token))
        {
            return token;
        }

        if (!string.IsNullOrWhiteSpace(response))
        {
            var trimmed = response.Trim();
            // If no JSON field held a token, a bare response with exactly two dots is taken as a
            // three-segment JWT. For example, "aaa.bbb.ccc" is returned without its surrounding
            // quotes.
            if (trimmed.Count(ch => ch == '.') == 2)
            {
                return trimmed.Trim('"');
            }
        }

        // An empty string means no token was found. Both callers check for a blank token and
        // report a login failure.
        return token ?? string.Empty;
    }

    /// <summary>
    /// Posts the package as multipart form data with storeId and productType fields. It returns
    /// true on the first 2xx response and false after any error, which is logged and not rethrown.
    /// </summary>
    private async Task<bool> TryUploadCloudAsync(string token, PosRemoteLogin login, string path, CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var baseUri = new Uri(_cloud.BaseUrl.TrimEnd('/') + "/");

            // The two endpoint paths are tried in this order, and the second runs only when the
            // first answers with a non-success status.
            foreach (var relative in new[] { "api/pos-backup/upload", "api/backup/upload" })
            {
                // The file stream and the content are created anew for each attempt, because a
                // request consumes its content and the second POST needs a fresh stream.
                await using var stream = File.OpenRead(path);
                using var content = new MultipartFormDataContent();
                var file = new StreamContent(stream);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(file, "file", Path.GetFileName(path));
                content.Add(new StringContent(login.StoreId.Trim()), "storeId");
                content.Add(new StringContent("pos"), "productType");

                using var response = await http.PostAsync(new Uri(baseUri, relative), content, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS cloud upload");
        }

        return false;
    }

    /// <summary>
    /// Returns the path of the downloaded file, or null when the server answers with a non-success
    /// status or any exception occurs, so the caller can fall back to local files.
    /// </summary>
    private async Task<string?> TryDownloadCloudAsync(string token, PosRemoteLogin login, CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var baseUri = new Uri(_cloud.BaseUrl.TrimEnd('/') + "/");
            // The store ID is trimmed and escaped for the query string. For example, "Main St" is
            // sent as Main%20St.
            var query = $"api/pos-backup/latest?storeId={Uri.EscapeDataString(login.StoreId.Trim())}";

            using var response = await http.GetAsync(new Uri(baseUri, query), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var folder = Path.Combine(PosPaths.DefaultTransferFolder, Sanitize(login.StoreId));
            Directory.CreateDirectory(folder);
            // The download is named cloud-pull-<local time>.dalsanobak, so later local fallbacks
            // can pick it up as the newest package.
            var dest = Path.Combine(folder, $"cloud-pull-{DateTime.Now:yyyyMMdd-HHmmss}.dalsanobak");
            await using var fs = File.Create(dest);
            await response.Content.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
            return dest;
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "POS cloud download");
            return null;
        }
    }

    /// <summary>
    /// Loads every table of the given context with no tracking into a new package. Callers pass
    /// either the live _db or a second context opened on another file.
    /// </summary>
    private static async Task<PosDataPackage> ReadPackageAsync(SalonDbContext db, CancellationToken cancellationToken)
    {
        // Each table is read in full, one query at a time, so memory use grows with the register's
        // size.
        var package = new PosDataPackage();
        package.Settings = await db.SalonSettings.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Employees = await db.Employees.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.EmployeeDays = await db.EmployeeDailyStatuses.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Categories = await db.ProductCategories.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Products = await db.Products.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Catalog = await db.CatalogProducts.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Customers = await db.Customers.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Ledgers = await db.CustomerLedgers.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Sales = await db.SaleOrders.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.SaleLines = await db.SaleLines.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Adjustments = await db.InventoryAdjustments.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Promotions = await db.Promotions.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Campaigns = await db.Campaigns.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        package.Audits = await db.AuditLogs.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Navigation properties are cleared so each list holds only its own rows, both for
        // serialization and for a later AddRange.
        StripNavigations(package);
        // Store name and ID come from the first settings row only. An empty settings table leaves
        // both null.
        var settings = package.Settings.FirstOrDefault();
        package.StoreName = settings?.SalonName;
        package.StoreId = settings?.CloudSalonId;
        package.Counts = Count(package);
        // The image count comes from the local product image folder, not from the package, even
        // when the package was read from another database.
        if (Directory.Exists(PosPaths.ProductImages))
        {
            package.Counts.Images = Directory.GetFiles(PosPaths.ProductImages).Length;
        }

        return package;
    }

    /// <summary>
    /// Tries sources in a fixed order: a folder with dalsaNo.db, then a detected json or sqlite
    /// file, then a zip holding data.json or manifest.json, then a zip holding dalsaNo.db, and last
    /// a zip of CSV files. Anything else throws.
    /// </summary>
    private async Task<PosDataPackage> LoadFromPathAsync(string path, CancellationToken cancellationToken)
    {
        if (Directory.Exists(path))
        {
            var dbPath = Path.Combine(path, "dalsaNo.db");
            if (!File.Exists(dbPath))
            {
                throw new InvalidOperationException("Folder does not contain dalsaNo.db.");
            }

            // A backup folder is read through its dalsaNo.db only. Its images are copied later by
            // CopySidecarImages.
            return await ReadForeignSqliteAsync(dbPath, cancellationToken).ConfigureAwait(false);
        }

        // PosDataFormats.Detect decides by path. Any kind other than json or sqlite is opened as a
        // zip below.
        var kind = PosDataFormats.Detect(path);
        if (kind == "json")
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<PosDataPackage>(json, JsonOptions) ?? throw new InvalidOperationException("JSON package was empty.");
        }

        if (kind == "sqlite")
        {
            return await ReadForeignSqliteAsync(path, cancellationToken).ConfigureAwait(false);
        }

        using var zip = ZipFile.OpenRead(path);
        // data.json takes priority over manifest.json, and either one over a bundled database, so
        // a package from WritePackageZipAsync is always read from its JSON.
        var dataEntry = zip.GetEntry("data.json") ?? zip.GetEntry("manifest.json");
        if (dataEntry != null)
        {
            await using var stream = dataEntry.Open();
            using var reader = new StreamReader(stream);
            var json = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            // Images are written into the register's image folder while loading, before the caller
            // decides whether to apply the package.
            ExtractZipImages(zip);
            return JsonSerializer.Deserialize<PosDataPackage>(json, JsonOptions) ?? throw new InvalidOperationException("Package JSON was empty.");
        }

        // The match is on the entry's file name, so dalsaNo.db is found at any depth in the zip.
        var sqliteEntry = zip.Entries.FirstOrDefault(e => e.Name.Equals("dalsaNo.db", StringComparison.OrdinalIgnoreCase));
        if (sqliteEntry != null)
        {
            // Each import extracts to its own GUID-named temp file, so concurrent imports never
            // share a file. The file is deleted once it has been read.
            var tempDb = Path.Combine(Path.GetTempPath(), "dalsaNo-import-" + Guid.NewGuid().ToString("N") + ".db");
            sqliteEntry.ExtractToFile(tempDb, overwrite: true);
            ExtractZipImages(zip);
            var imported = await ReadForeignSqliteAsync(tempDb, cancellationToken).ConfigureAwait(false);
            TryDelete(tempDb);
            return imported;
        }

        // Reached only when the zip has neither JSON nor a database. Any .csv entry is enough to
        // try the CSV path.
        if (zip.Entries.Any(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
        {
            return await ReadCsvZipAsync(zip, cancellationToken).ConfigureAwait(false);
        }

        throw new InvalidOperationException("Package does not contain data.json, dalsaNo.db, or CSV tables.");
    }

    /// <summary>
    /// Opens a second SalonDbContext on another SQLite file, so the same ReadPackageAsync queries
    /// run against it. The context is disposed before returning, and this read does not go through
    /// the gate.
    /// </summary>
    private async Task<PosDataPackage> ReadForeignSqliteAsync(string dbPath, CancellationToken cancellationToken)
    {
        var options = new DbContextOptionsBuilder<SalonDbContext>()
            .UseSqlite(SalonSqlite.ConnectionString(dbPath))
            .Options;
        await using var other = new SalonDbContext(options);
        return await ReadPackageAsync(other, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears navigations and rewrites image paths before anything is written. Then it either
    /// replaces every table or merges, inside the gate.
    /// </summary>
    private Task ApplyPackageAsync(PosDataPackage package, bool replace, CancellationToken cancellationToken)
        => _gate.RunAsync(async () =>
        {
            StripNavigations(package);
            RemapImagePaths(package);
            if (replace)
            {
                await ReplaceAllAsync(package, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await MergeAllAsync(package, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken);

    /// <summary>
    /// Wipes every register table and inserts the package rows with their original Ids, using three
    /// saves inside one transaction.
    /// </summary>
    private async Task ReplaceAllAsync(PosDataPackage package, CancellationToken cancellationToken)
    {
        // Clearing the tracker first keeps entities tracked from earlier work from clashing with
        // incoming rows that share their Ids.
        _db.ChangeTracker.Clear();
        await _db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=OFF;", cancellationToken).ConfigureAwait(false);
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Passing a DbSet to RemoveRange loads every row of that table so it can be tracked for
        // deletion.
        _db.SaleLines.RemoveRange(_db.SaleLines);
        _db.SaleOrders.RemoveRange(_db.SaleOrders);
        _db.CustomerLedgers.RemoveRange(_db.CustomerLedgers);
        _db.InventoryAdjustments.RemoveRange(_db.InventoryAdjustments);
        _db.EmployeeDailyStatuses.RemoveRange(_db.EmployeeDailyStatuses);
        _db.AuditLogs.RemoveRange(_db.AuditLogs);
        _db.Campaigns.RemoveRange(_db.Campaigns);
        _db.Promotions.RemoveRange(_db.Promotions);
        _db.CatalogProducts.RemoveRange(_db.CatalogProducts);
        _db.Products.RemoveRange(_db.Products);
        _db.ProductCategories.RemoveRange(_db.ProductCategories);
        _db.Customers.RemoveRange(_db.Customers);
        _db.Employees.RemoveRange(_db.Employees);
        _db.SalonSettings.RemoveRange(_db.SalonSettings);
        // The first save writes every delete before any insert. Incoming rows keep their original
        // Id values, so adding them while the old rows are still present would collide on primary
        // keys.
        await SalonSqlite.RetryAsync(() => _db.SaveChangesAsync(cancellationToken), cancellationToken).ConfigureAwait(false);

        // Settings, staff and categories are saved before products and the rest.
        // AssignProductCategoryIds can then read the saved categories from the local cache.
        _db.SalonSettings.AddRange(package.Settings);
        _db.Employees.AddRange(package.Employees);
        _db.ProductCategories.AddRange(package.Categories);
        await SalonSqlite.RetryAsync(() => _db.SaveChangesAsync(cancellationToken), cancellationToken).ConfigureAwait(false);

        // Runs after the categories are saved, so it can rebind products that carry an import
        // category Id or name to the categories just written.
        AssignProductCategoryIds(package);
        _db.Products.AddRange(package.Products);
        _db.Customers.AddRange(package.Customers);
        _db.CatalogProducts.AddRange(package.Catalog);
        _db.Promotions.AddRange(package.Promotions);
        _db.Campaigns.AddRange(package.Campaigns);
        _db.InventoryAdjustments.AddRange(package.Adjustments);
        _db.EmployeeDailyStatuses.AddRange(package.EmployeeDays);
        _db.AuditLogs.AddRange(package.Audits);
        _db.SaleOrders.AddRange(package.Sales);
        _db.SaleLines.AddRange(package.SaleLines);
        _db.CustomerLedgers.AddRange(package.Ledgers);
        await SalonSqlite.RetryAsync(() => _db.SaveChangesAsync(cancellationToken), cancellationToken).ConfigureAwait(false);

        // Commit and re-enabling foreign keys run only after all three saves succeed. An exception
        // leaves the transaction uncommitted when it is disposed.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await _db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=ON;", cancellationToken).ConfigureAwait(false);
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Upserts categories, staff, products, customers, catalog items, promotions, campaigns and the
    /// settings row. Sales, sale lines, ledgers, adjustments, daily statuses and audit rows in the
    /// package are not written by a merge.
    /// </summary>
    private async Task MergeAllAsync(PosDataPackage package, CancellationToken cancellationToken)
    {
        _db.ChangeTracker.Clear();

        // Each category's source Id is captured before UpsertAsync overwrites Id, with 0 for new
        // rows or the matched local Id.
        var sourceCategoryIds = package.Categories.Select(c => (Category: c, SourceId: c.Id)).ToList();
        await UpsertAsync(_db.ProductCategories, package.Categories,
            (a, b) => Same(a.SyncId, b.SyncId) || Same(a.Name, b.Name), cancellationToken).ConfigureAwait(false);
        await SalonSqlite.RetryAsync(() => _db.SaveChangesAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        // After the save, each category object holds its local Id. For example, source 7 matched
        // to local 3 gives 7→3, and a new source 12 that was saved as 15 gives 12→15.
        var categoryIdMap = new Dictionary<int, int>();
        foreach (var (category, sourceId) in sourceCategoryIds)
        {
            categoryIdMap[sourceId] = category.Id;
        }

        foreach (var product in package.Products)
        {
            // Products whose category is not in the package keep their CategoryId as it came in.
            if (product.CategoryId is int sourceCategoryId && categoryIdMap.TryGetValue(sourceCategoryId, out var localCategoryId))
            {
                product.CategoryId = localCategoryId;
            }
        }

        // Runs after the Id remap. When a product carries import category hints, their result
        // overrides the value set above.
        AssignProductCategoryIds(package);

        // Staff match on SyncId, or on both full name and phone. The name alone is not enough.
        await UpsertAsync(_db.Employees, package.Employees,
            (a, b) => Same(a.SyncId, b.SyncId) || (Same(a.FullName, b.FullName) && Same(a.Phone, b.Phone)), cancellationToken).ConfigureAwait(false);
        // Products match on SyncId, then barcode, then SKU, and the first existing row that
        // satisfies any of them is updated.
        await UpsertAsync(_db.Products, package.Products,
            (a, b) => Same(a.SyncId, b.SyncId) || Same(a.Barcode, b.Barcode) || Same(a.Sku, b.Sku), cancellationToken).ConfigureAwait(false);
        await UpsertAsync(_db.Customers, package.Customers,
            (a, b) => Same(a.SyncId, b.SyncId) || Same(a.Phone, b.Phone), cancellationToken).ConfigureAwait(false);
        // Catalog items match only on MatchKey, so items with a blank key are always added as new
        // rows.
        await UpsertAsync(_db.CatalogProducts, package.Catalog,
            (a, b) => Same(a.MatchKey, b.MatchKey), cancellationToken).ConfigureAwait(false);
        await UpsertAsync(_db.Promotions, package.Promotions,
            (a, b) => Same(a.SyncId, b.SyncId) || Same(a.Code, b.Code), cancellationToken).ConfigureAwait(false);
        await UpsertAsync(_db.Campaigns, package.Campaigns,
            (a, b) => Same(a.SyncId, b.SyncId) || Same(a.Name, b.Name), cancellationToken).ConfigureAwait(false);

        // Only the first incoming settings row is used. If the register has no settings yet, it is
        // added as is.
        var incomingSettings = package.Settings.FirstOrDefault();
        if (incomingSettings != null)
        {
            var existing = await _db.SalonSettings.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            if (existing == null)
            {
                _db.SalonSettings.Add(incomingSettings);
            }
            else
            {
                // The local row keeps its own Id and backup folder, and every other settings value
                // is copied over from the package.
                incomingSettings.Id = existing.Id;
                incomingSettings.BackupFolder = existing.BackupFolder;
                _db.Entry(existing).CurrentValues.SetValues(incomingSettings);
            }
        }

        await SalonSqlite.RetryAsync(() => _db.SaveChangesAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Loads the whole existing table once, then either adds each incoming row as new or copies its
    /// values onto the first existing row it matches. Rows added during this call are not in that
    /// list, so two incoming rows that match each other are both added.
    /// </summary>
    private async Task UpsertAsync<T>(DbSet<T> set, List<T> incoming, Func<T, T, bool> match, CancellationToken cancellationToken)
        where T : class
    {
        var existing = await set.ToListAsync(cancellationToken).ConfigureAwait(false);
        var idProp = typeof(T).GetProperty("Id");
        foreach (var row in incoming)
        {
            var target = existing.FirstOrDefault(e => match(e, row));
            if (target == null)
            {
                // A zero Id lets the database assign a new key, instead of inserting the source
                // register's Id.
                idProp?.SetValue(row, 0);
                set.Add(row);

                continue;
            }

            var id = idProp?.GetValue(target);
            if (idProp != null && id != null)
            {
                // The row takes the target's Id first, so SetValues does not try to change the
                // tracked entity's key.
                idProp.SetValue(row, id);
            }

            // SetValues copies the incoming row's scalar values onto the tracked target, and the
            // following SaveChanges writes them as an update.
            _db.Entry(target).CurrentValues.SetValues(row);
        }
    }

    /// <summary>
    /// Rebinds products that carry import category hints (an Id and/or a name from a mapped SQL
    /// source) to local category Ids. Products without hints keep their CategoryId.
    /// </summary>
    private void AssignProductCategoryIds(PosDataPackage package)
    {
        if (package.Products.Count == 0)
        {
            return;
        }

        // Uses the categories already tracked by _db when there are any, which after a save have
        // their real Ids. Otherwise it falls back to the package's own list.
        var categories = _db.ProductCategories.Local.Count > 0
            ? _db.ProductCategories.Local.ToList()
            : package.Categories;
        var bySourceId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Categories with Id 0 are not saved yet and are skipped. A later category with the same
        // SyncId or normalized name overwrites an earlier one in the lookups.
        foreach (var category in categories.Where(c => c.Id > 0))
        {
            if (!string.IsNullOrWhiteSpace(category.SyncId))
            {
                bySourceId[category.SyncId] = category.Id;
            }

            var normalized = NormalizeImportName(category.Name);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                byName[normalized] = category.Id;
            }
        }

        foreach (var product in package.Products)
        {
            int? mapped = null;
            // The Id hint looks for a category whose SyncId is "sqlcat-" plus the number. For
            // example, ImportCategoryId 5 matches SyncId "sqlcat-5" in any letter case.
            if (product.ImportCategoryId is > 0 &&
                bySourceId.TryGetValue("sqlcat-" + product.ImportCategoryId.Value.ToString(CultureInfo.InvariantCulture), out var byId))
            {
                mapped = byId;
            }

            if (mapped == null && !string.IsNullOrWhiteSpace(product.ImportCategoryName) &&
                byName.TryGetValue(NormalizeImportName(product.ImportCategoryName), out var byNameId))
            {
                mapped = byNameId;
            }

            if (mapped != null)
            {
                product.CategoryId = mapped.Value;
            }
            else if (product.ImportCategoryId != null || !string.IsNullOrWhiteSpace(product.ImportCategoryName))
            {
                // A product whose hints match no category is left without one, rather than keeping
                // a CategoryId from the source system.
                product.CategoryId = null;
            }
        }
    }

    /// <summary>
    /// Keeps only letters and digits and lower-cases them. For example, "Hair-Care &amp; Nails" and
    /// "haircarenails" both become "haircarenails".
    /// </summary>
    private static string NormalizeImportName(string? value)
        => new(((value ?? string.Empty).Where(char.IsLetterOrDigit)).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Builds the zip at path plus ".tmp" and moves it into place only after the archive is closed.
    /// An exception while building leaves any existing file at the path as it was.
    /// </summary>
    private async Task WritePackageZipAsync(PosDataPackage package, string path, CancellationToken cancellationToken)
    {
        var temp = path + ".tmp";
        TryDelete(temp);
        using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            var json = JsonSerializer.Serialize(package, JsonOptions);
            // data.json is written first. LoadFromPathAsync prefers it over the bundled
            // dalsaNo.db copy.
            var entry = zip.CreateEntry("data.json", CompressionLevel.SmallestSize);
            await using (var stream = entry.Open())
            await using (var writer = new StreamWriter(stream))
            {
                await writer.WriteAsync(json).ConfigureAwait(false);
            }

            // The database copy goes to its own temp file because CreateEntryFromFile needs a file
            // on disk. That file is removed right after it is added.
            var dbTemp = Path.Combine(Path.GetTempPath(), "dalsaNo-pack-" + Guid.NewGuid().ToString("N") + ".db");
            // The dalsaNo.db entry is a full SQLite backup taken at the same moment, so the
            // package can still be read through the database path.
            await CopyLiveDatabaseAsync(dbTemp, cancellationToken).ConfigureAwait(false);
            zip.CreateEntryFromFile(dbTemp, "dalsaNo.db", CompressionLevel.SmallestSize);
            TryDelete(dbTemp);

            // Images are stored under a ProductImages/ prefix, which is the prefix
            // ExtractZipImages looks for when the package is read back.
            if (Directory.Exists(PosPaths.ProductImages))
            {
                foreach (var file in Directory.EnumerateFiles(PosPaths.ProductImages))
                {
                    zip.CreateEntryFromFile(file, "ProductImages/" + Path.GetFileName(file), CompressionLevel.Fastest);
                }
            }
        }

        // File.Move here does not overwrite, so an existing file at the target is deleted first.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(temp, path);
    }

    /// <summary>
    /// Writes one CSV per table into a zip. Each file holds only the columns listed here, which are
    /// the same columns ReadCsvZipAsync reads back.
    /// </summary>
    private static async Task WriteCsvZipAsync(PosDataPackage package, string path, CancellationToken cancellationToken)
    {
        var temp = path + ".tmp";
        TryDelete(temp);
        using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            // Each table is a header row followed by one line per record. Empty tables still get a
            // file with just the header.
            WriteCsv(zip, "settings.csv", new[] { CsvLine("Id", "SalonName", "Phone", "Address", "CloudSalonId", "TaxRatePercent") }
                .Concat(package.Settings.Select(s => CsvLine(s.Id, s.SalonName, s.Phone, s.Address, s.CloudSalonId, s.TaxRatePercent))));
            WriteCsv(zip, "employees.csv", new[] { CsvLine("Id", "FullName", "Phone", "Role", "IsActive", "SyncId") }
                .Concat(package.Employees.Select(e => CsvLine(e.Id, e.FullName, e.Phone, e.Role, e.IsActive, e.SyncId))));
            WriteCsv(zip, "categories.csv", new[] { CsvLine("Id", "Name", "IsActive", "SyncId") }
                .Concat(package.Categories.Select(c => CsvLine(c.Id, c.Name, c.IsActive, c.SyncId))));
            // CategoryId is written as the source register's Id. On a merge import, categories
            // from the same zip are used to remap it.
            WriteCsv(zip, "products.csv", new[] { CsvLine("Id", "Name", "Sku", "Barcode", "Price", "Cost", "Quantity", "CategoryId", "IsActive", "SyncId") }
                .Concat(package.Products.Select(p => CsvLine(p.Id, p.Name, p.Sku, p.Barcode, p.Price, p.Cost, p.Quantity, p.CategoryId, p.IsActive, p.SyncId))));
            WriteCsv(zip, "customers.csv", new[] { CsvLine("Id", "FullName", "Phone", "Email", "StoreCredit", "LoyaltyPoints", "SyncId") }
                .Concat(package.Customers.Select(c => CsvLine(c.Id, c.FullName, c.Phone, c.Email, c.StoreCredit, c.LoyaltyPoints, c.SyncId))));
            WriteCsv(zip, "sales.csv", new[] { CsvLine("Id", "OrderNumber", "Total", "PaymentMethod", "CreatedAt", "SyncId") }
                .Concat(package.Sales.Select(s => CsvLine(s.Id, s.OrderNumber, s.Total, s.PaymentMethod, s.CreatedAt, s.SyncId))));
            WriteCsv(zip, "sale-lines.csv", new[] { CsvLine("Id", "SaleOrderId", "ProductName", "Sku", "Quantity", "UnitPrice", "LineTotal") }
                .Concat(package.SaleLines.Select(l => CsvLine(l.Id, l.SaleOrderId, l.ProductName, l.Sku, l.Quantity, l.UnitPrice, l.LineTotal))));
            WriteCsv(zip, "promotions.csv", new[] { CsvLine("Id", "Name", "Code", "Kind", "DiscountPercent", "IsActive", "SyncId") }
                .Concat(package.Promotions.Select(p => CsvLine(p.Id, p.Name, p.Code, p.Kind, p.DiscountPercent, p.IsActive, p.SyncId))));
        }

        await Task.Yield();
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(temp, path);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Each entry is written as UTF-8, one row per line.
    /// </summary>
    private static void WriteCsv(ZipArchive zip, string name, IEnumerable<string> rows)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Fastest);
        using var stream = entry.Open();
        using var writer = new StreamWriter(stream, Encoding.UTF8);
        foreach (var row in rows)
        {
            writer.WriteLine(row);
        }
    }

    /// <summary>
    /// Cells are escaped one by one and joined with commas. Null cells become empty fields.
    /// </summary>
    private static string CsvLine(params object?[] cells) => string.Join(",", cells.Select(CsvEscape));

    /// <summary>
    /// Formats with the invariant culture, so decimals use a dot. A value with a quote, comma or
    /// line feed is wrapped in quotes with inner quotes doubled. For example, He said "hi", ok
    /// becomes "He said ""hi"", ok".
    /// </summary>
    private static string CsvEscape(object? value)
    {
        if (value == null)
        {
            return "";
        }

        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (text.Contains('"') || text.Contains(',') || text.Contains('\n'))
        {
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        return text;
    }

    /// <summary>
    /// Parses every .csv entry into rows keyed by column name, then builds typed records table by
    /// table. Missing columns fall back to defaults, and a missing SyncId gets a fresh GUID.
    /// </summary>
    private static async Task<PosDataPackage> ReadCsvZipAsync(ZipArchive zip, CancellationToken cancellationToken)
    {
        var tables = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries.Where(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
        {
            await using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            // Tables are keyed by file name without extension, case-insensitively. Two entries
            // with the same name in different zip folders leave only the last one read.
            tables[Path.GetFileNameWithoutExtension(entry.Name)] = ParseCsvTable(text);
        }

        var pkg = new PosDataPackage();
        // A zip without a given CSV simply yields an empty list for that table.
        foreach (var row in Table(tables, "settings"))
        {
            pkg.Settings.Add(new SalonSettings
            {
                Id = IntCell(row, "Id"),
                SalonName = Cell(row, "SalonName", "Name") ?? "brameTia POS",
                Phone = Cell(row, "Phone"),
                Address = Cell(row, "Address"),
                CloudSalonId = Cell(row, "CloudSalonId"),
                TaxRatePercent = DecCell(row, "TaxRatePercent")
            });
        }

        foreach (var row in Table(tables, "employees"))
        {
            // An unknown or blank role becomes Receptionist, and a missing IsActive means active.
            pkg.Employees.Add(new Employee
            {
                Id = IntCell(row, "Id"),
                FullName = Cell(row, "FullName") ?? "Staff",
                Phone = Cell(row, "Phone"),
                Role = Enum.TryParse<EmployeeRole>(Cell(row, "Role"), true, out var role) ? role : EmployeeRole.Receptionist,
                IsActive = BoolCell(row, "IsActive", true),
                SyncId = Cell(row, "SyncId") ?? Guid.NewGuid().ToString("N")
            });
        }

        foreach (var row in Table(tables, "categories"))
        {
            pkg.Categories.Add(new ProductCategory
            {
                Id = IntCell(row, "Id"),
                Name = Cell(row, "Name") ?? "Category",
                IsActive = BoolCell(row, "IsActive", true),
                SyncId = Cell(row, "SyncId") ?? Guid.NewGuid().ToString("N")
            });
        }

        foreach (var row in Table(tables, "products"))
        {
            // A CategoryId of 0 or less, or one that cannot be parsed, leaves the product with no
            // category.
            var categoryId = IntCell(row, "CategoryId");
            pkg.Products.Add(new Product
            {
                Id = IntCell(row, "Id"),
                Name = Cell(row, "Name") ?? "Product",
                Sku = Cell(row, "Sku"),
                Barcode = Cell(row, "Barcode"),
                Price = DecCell(row, "Price"),
                Cost = DecCell(row, "Cost"),
                Quantity = DecCell(row, "Quantity"),
                CategoryId = categoryId > 0 ? categoryId : null,
                IsActive = BoolCell(row, "IsActive", true),
                SyncId = Cell(row, "SyncId") ?? Guid.NewGuid().ToString("N")
            });
        }

        foreach (var row in Table(tables, "customers"))
        {
            pkg.Customers.Add(new Customer
            {
                Id = IntCell(row, "Id"),
                FullName = Cell(row, "FullName") ?? "Customer",
                Phone = Cell(row, "Phone"),
                Email = Cell(row, "Email"),
                StoreCredit = DecCell(row, "StoreCredit"),
                LoyaltyPoints = DecCell(row, "LoyaltyPoints"),
                SyncId = Cell(row, "SyncId") ?? Guid.NewGuid().ToString("N")
            });
        }

        foreach (var row in Table(tables, "sales"))
        {
            // Missing order numbers get the first 8 characters of a new GUID. An unparsable
            // payment method becomes Cash, and an unparsable date becomes the current local time.
            pkg.Sales.Add(new SaleOrder
            {
                Id = IntCell(row, "Id"),
                OrderNumber = Cell(row, "OrderNumber") ?? Guid.NewGuid().ToString("N")[..8],
                Total = DecCell(row, "Total"),
                PaymentMethod = Enum.TryParse<PaymentMethod>(Cell(row, "PaymentMethod"), true, out var pm) ? pm : PaymentMethod.Cash,
                CreatedAt = DateTime.TryParse(Cell(row, "CreatedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTime.Now,
                SyncId = Cell(row, "SyncId") ?? Guid.NewGuid().ToString("N")
            });
        }

        // The sale lines file is found under either name, with or without the hyphen.
        foreach (var row in Table(tables, "sale-lines", "salelines"))
        {
            // Quantity defaults to 1 rather than 0 when the cell is missing or unparsable.
            pkg.SaleLines.Add(new SaleLine
            {
                Id = IntCell(row, "Id"),
                SaleOrderId = IntCell(row, "SaleOrderId"),
                ProductName = Cell(row, "ProductName") ?? "Item",
                Sku = Cell(row, "Sku"),
                Quantity = DecCell(row, "Quantity", 1),
                UnitPrice = DecCell(row, "UnitPrice"),
                LineTotal = DecCell(row, "LineTotal")
            });
        }

        foreach (var row in Table(tables, "promotions"))
        {
            pkg.Promotions.Add(new Promotion
            {
                Id = IntCell(row, "Id"),
                Name = Cell(row, "Name") ?? "Promo",
                Code = Cell(row, "Code"),
                Kind = Enum.TryParse<PromotionKind>(Cell(row, "Kind"), true, out var kind) ? kind : PromotionKind.PercentOff,
                DiscountPercent = DecCell(row, "DiscountPercent"),
                IsActive = BoolCell(row, "IsActive", true),
                SyncId = Cell(row, "SyncId") ?? Guid.NewGuid().ToString("N")
            });
        }

        // Counts reflect the parsed rows only. Images is not set here.
        pkg.Counts = Count(pkg);
        return pkg;
    }

    /// <summary>
    /// Returns the rows of the first listed name that exists, or an empty sequence when none does.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> Table(Dictionary<string, List<Dictionary<string, string>>> tables, params string[] names)
    {
        foreach (var name in names)
        {
            if (tables.TryGetValue(name, out var rows))
            {
                return rows;
            }
        }

        return Array.Empty<Dictionary<string, string>>();
    }

    /// <summary>
    /// Splits text into lines, drops blank ones and splits each line into cells. Each row is then a
    /// case-insensitive dictionary from column name to text.
    /// </summary>
    internal static List<Dictionary<string, string>> ParseCsvTable(string text)
    {
        var lines = new List<List<string>>();
        // Both CRLF and LF line endings are accepted, and the split happens before any quote
        // handling.
        foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            lines.Add(SplitCsvLine(line));
        }

        if (lines.Count == 0)
        {
            return new List<Dictionary<string, string>>();
        }

        // Blank header cells are named by position. For example, a blank third header becomes
        // "C2".
        var header = lines[0].Select((h, i) => string.IsNullOrWhiteSpace(h) ? "C" + i : h.Trim()).ToList();
        // The first line counts as a header only if it contains a known column name. For example,
        // "Id,Name" is a header, while "42,Shampoo" is data and the columns become C0 and C1.
        var hasHeader = header.Any(h => h.Equals("Id", StringComparison.OrdinalIgnoreCase) ||
                                        h.Equals("Name", StringComparison.OrdinalIgnoreCase) ||
                                        h.Equals("FullName", StringComparison.OrdinalIgnoreCase) ||
                                        h.Equals("SalonName", StringComparison.OrdinalIgnoreCase) ||
                                        h.Equals("OrderNumber", StringComparison.OrdinalIgnoreCase) ||
                                        h.Equals("ProductName", StringComparison.OrdinalIgnoreCase) ||
                                        h.Equals("Title", StringComparison.OrdinalIgnoreCase));
        var start = hasHeader ? 1 : 0;
        if (!hasHeader)
        {
            header = header.Select((_, i) => "C" + i).ToList();
        }

        var rows = new List<Dictionary<string, string>>();
        for (var i = start; i < lines.Count; i++)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each cell is stored under its header name and under its position key, so Cell can
            // find it either way. Cells past the header width are dropped, and short rows just
            // lack the later keys.
            for (var c = 0; c < header.Count && c < lines[i].Count; c++)
            {
                row[header[c]] = lines[i][c];
                row["C" + c] = lines[i][c];
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Splits one line on commas outside quotes. A doubled quote inside quotes becomes one literal
    /// quote. For example, a,"b,""c""",d gives a, then b,"c", then d.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                // Checking the next character first tells an escaped quote apart from the closing
                // quote.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    inQuotes = false;
                }
                else
                {
                    current.Append(ch);
                }
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ',')
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        cells.Add(current.ToString());
        return cells;
    }

    /// <summary>
    /// Returns the first key whose value is not blank, trimmed. It returns null when none of the
    /// keys has a value.
    /// </summary>
    private static string? Cell(Dictionary<string, string> row, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (row.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Parsed with the invariant culture and plain integer style. For example, "1,000" fails and
    /// yields the fallback.
    /// </summary>
    private static int IntCell(Dictionary<string, string> row, string key, int fallback = 0)
        => int.TryParse(Cell(row, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// NumberStyles.Number allows a sign, a dot and thousands separators. For example, "1,234.50"
    /// parses to 1234.50, while unparsable text yields the fallback.
    /// </summary>
    private static decimal DecCell(Dictionary<string, string> row, string key, decimal fallback = 0)
        => decimal.TryParse(Cell(row, key), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// A blank cell gives the fallback. "true" and "false" parse in any case. Otherwise only "1",
    /// "yes" and "Y" count as true, and any other text is false.
    /// </summary>
    private static bool BoolCell(Dictionary<string, string> row, string key, bool fallback)
    {
        var value = Cell(row, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return bool.TryParse(value, out var b) ? b : value == "1" || value == "yes" || value == "Y";
    }

    /// <summary>
    /// Makes a byte-level SQLite backup of the live register file at destDb using a separate pair
    /// of connections. It throws when the live file does not exist.
    /// </summary>
    private async Task CopyLiveDatabaseAsync(string destDb, CancellationToken cancellationToken)
    {
        // The register this service works on (PosPaths.Database in the app).
        var source = _db.Database.GetDbConnection().DataSource;
        // DataSource is the file path from the context's SQLite connection string.
        if (!File.Exists(source))
        {
            throw new InvalidOperationException("Register database was not found.");
        }

        await using var src = new SqliteConnection(SalonSqlite.ConnectionString(source));
        await src.OpenAsync(cancellationToken).ConfigureAwait(false);
        // ReadWriteCreate creates the destination file when it is missing.
        await using var dst = new SqliteConnection($"Data Source={destDb};Mode=ReadWriteCreate");
        await dst.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The SQLite online backup copies the whole source database into the destination and
        // replaces whatever that file held before.
        src.BackupDatabase(dst);
    }

    /// <summary>
    /// Writes every file under ProductImages/ in the zip into the register's image folder,
    /// overwriting same-named files.
    /// </summary>
    private static void ExtractZipImages(ZipArchive zip)
    {
        // Backslashes are normalized so zips made on Windows match as well. Entries with an empty
        // name are folder entries and are skipped, and files in deeper subfolders are flattened
        // into one folder by name.
        foreach (var entry in zip.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith("ProductImages/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(e.Name)))
        {
            Directory.CreateDirectory(PosPaths.ProductImages);
            entry.ExtractToFile(Path.Combine(PosPaths.ProductImages, entry.Name), overwrite: true);
        }
    }

    /// <summary>
    /// For a folder import it copies folder/ProductImages. For a file import it copies the
    /// ProductImages folder next to the file. For example, D:\Backups\x.dalsanobak copies
    /// D:\Backups\ProductImages.
    /// </summary>
    private static void CopySidecarImages(string path)
    {
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        CopyImageFolder(Path.Combine(folder, "ProductImages"), PosPaths.ProductImages);
    }

    /// <summary>
    /// Copies top-level files only, overwriting same-named ones. A missing source folder does
    /// nothing.
    /// </summary>
    private static void CopyImageFolder(string source, string dest)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            try
            {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
            }
            catch
            {
                // keep register copy
            }
        }
    }

    /// <summary>
    /// Keeps only the file name of each product's image path and places it under the local image
    /// folder, so paths from another machine point at the images copied in here.
    /// </summary>
    private static void RemapImagePaths(PosDataPackage package)
    {
        foreach (var product in package.Products)
        {
            if (string.IsNullOrWhiteSpace(product.ImagePath))
            {
                continue;
            }

            var name = Path.GetFileName(product.ImagePath);
            if (!string.IsNullOrWhiteSpace(name))
            {
                product.ImagePath = Path.Combine(PosPaths.ProductImages, name);
            }
        }
    }

    /// <summary>
    /// Clears references and child lists so each row stands alone. Without this, EF's Add would
    /// also attach the referenced objects, which share Ids with rows in the other lists.
    /// </summary>
    private static void StripNavigations(PosDataPackage package)
    {
        foreach (var emp in package.Employees)
        {
            emp.DailyStatuses = new List<EmployeeDailyStatus>();
        }

        foreach (var cat in package.Categories)
        {
            cat.Products = new List<Product>();
        }

        foreach (var product in package.Products)
        {
            product.Category = null;
        }

        foreach (var sale in package.Sales)
        {
            sale.Customer = null;
            sale.Employee = null;
            sale.Lines = new List<SaleLine>();
        }

        foreach (var line in package.SaleLines)
        {
            line.SaleOrder = null;
            line.Product = null;
        }

        foreach (var adj in package.Adjustments)
        {
            adj.Product = null;
            adj.Employee = null;
        }

        foreach (var day in package.EmployeeDays)
        {
            day.Employee = null;
        }

        foreach (var audit in package.Audits)
        {
            audit.Employee = null;
        }
    }

    /// <summary>
    /// Counts come from the package lists as they are at the time of the call. Images is not set
    /// here.
    /// </summary>
    private static PosDataCounts Count(PosDataPackage package) => new()
    {
        Settings = package.Settings.Count,
        Employees = package.Employees.Count,
        EmployeeDays = package.EmployeeDays.Count,
        Categories = package.Categories.Count,
        Products = package.Products.Count,
        Catalog = package.Catalog.Count,
        Customers = package.Customers.Count,
        Ledgers = package.Ledgers.Count,
        Sales = package.Sales.Count,
        SaleLines = package.SaleLines.Count,
        Adjustments = package.Adjustments.Count,
        Promotions = package.Promotions.Count,
        Campaigns = package.Campaigns.Count,
        Audits = package.Audits.Count
    };

    /// <summary>
    /// Blank or null values never match, even against each other. Other values are trimmed and
    /// compared ignoring case, so " ABC " matches "abc".
    /// </summary>
    private static bool Same(string? a, string? b) => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
                                                      string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces characters that the platform rejects in file names with underscores. For example,
    /// "Store/7" becomes "Store_7", and an ID that is all blank becomes "store".
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "store" : safe;
    }

    /// <summary>
    /// Used for temp files. A missing file is skipped and errors are ignored, so cleanup never
    /// turns a successful transfer into a failure.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best effort
        }
    }
}
