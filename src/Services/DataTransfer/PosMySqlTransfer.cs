/*
 * Copies point-of-sale data between the app and a MySQL or MariaDB server. A push checks the
 * login, creates the database if it is missing, creates the six tables if they are missing, and
 * empties them. It then writes one PosTransfers summary row and inserts the employees, customers,
 * products, sales and sale lines one row at a time. The pull, table-listing and mapped-pull calls
 * open a connection and hand the reading to PosAdoCatalogTransfer with the MySQL dialect. Each
 * public method opens and disposes its own connection, so nothing carries over between calls.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using dalsaNo.Models;
using MySqlConnector;

namespace dalsaNo.Services.DataTransfer;

/// <summary>MySQL / MariaDB upload and download.</summary>
internal static class PosMySqlTransfer
{
    /// <summary>
    /// The database argument takes priority over the login. Passing an empty string gives a
    /// connection with no default database. When the argument is null, the login's database is
    /// used, or dalsaNo when that is blank. A port of zero or below falls back to 3306.
    /// </summary>
    public static string ConnectionString(PosSqlLogin login, string? database = null)
    {
        // Port 0 or -5 becomes 3306 and 3307 stays 3307; a null password is sent as an empty one.
        // Preferred SSL mode uses TLS when the server offers it. ConnectionTimeout (20) and
        // DefaultCommandTimeout (60) are in seconds.
        return new MySqlConnectionStringBuilder
        {
            Server = login.Server.Trim(),
            Port = (uint)(login.Port > 0 ? login.Port : 3306),
            Database = database ?? (string.IsNullOrWhiteSpace(login.Database)
                ? "dalsaNo"
                : login.Database.Trim()),
            UserID = login.Username.Trim(),
            Password = login.Password ?? string.Empty,
            SslMode = MySqlSslMode.Preferred,
            ConnectionTimeout = 20,
            AllowPublicKeyRetrieval = true,
            DefaultCommandTimeout = 60
        }.ConnectionString;
    }

    /// <summary>
    /// Replaces the server's contents with the package instead of merging into them. The steps run
    /// in a fixed order: database, tables, wipe, summary row, then the entity rows.
    /// </summary>
    public static async Task PushAsync(PosSqlLogin login, PosDataPackage package, string? packageFile,
        CancellationToken cancellationToken)
    {
        // Both checks run before any network work, so a blank host or user fails fast with a
        // readable message.
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("MySQL host is required.");
        if (string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("MySQL username is required.");

        // Runs first because the connection below names the database as its default and would fail
        // to open if it did not exist. EnsureDatabaseAsync and ConnectionString(login) apply the
        // same blank-name rule, so both target the same database.
        await EnsureDatabaseAsync(login, cancellationToken).ConfigureAwait(false);
        await using var conn = new MySqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Tables must exist before the DELETE statements below, which would fail on a missing
        // table.
        await EnsureTablesAsync(conn, cancellationToken).ConfigureAwait(false);

        // The whole package is stored as JSON in DataJson, which is NOT NULL, so this value is
        // always sent.
        var json = JsonSerializer.Serialize(package, PosDataTransferService.JsonOptions);
        byte[]? bytes = null;
        string? fileName = null;
        // The raw package file is attached only when a path is given, the file exists and it is at
        // most 40 MiB (41,943,040 bytes). A 50 MB file is skipped while the push still proceeds,
        // and its name and bytes columns get NULL.
        if (!string.IsNullOrWhiteSpace(packageFile) && File.Exists(packageFile))
        {
            var info = new FileInfo(packageFile);
            if (info.Length <= 40L * 1024 * 1024)
            {
                bytes = await File.ReadAllBytesAsync(packageFile, cancellationToken).ConfigureAwait(false);
                fileName = info.Name;
            }
        }

        // Every row inserted below carries an explicit primary-key Id taken from the package.
        // Leftover rows with the same Id would cause duplicate-key errors, so all six tables are
        // emptied first. Sale lines are deleted before sales.
        await using (var wipe = conn.CreateCommand())
        {
            wipe.CommandText = """
                DELETE FROM PosSaleLines;
                DELETE FROM PosSales;
                DELETE FROM PosProducts;
                DELETE FROM PosCustomers;
                DELETE FROM PosEmployees;
                DELETE FROM PosTransfers;
                """;
            await wipe.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var cmd = conn.CreateCommand())
        {
            // The PosTransfers table was just emptied, so after a push it holds only this single
            // summary row. Its Id comes from AUTO_INCREMENT.
            cmd.CommandText = """
                INSERT INTO PosTransfers
                    (StoreId, StoreName, Username, ExportedUtc, ProductCount, CustomerCount, EmployeeCount, SaleCount, PackageFileName, PackageBytes, DataJson)
                VALUES
                    (@storeId, @storeName, @username, @exportedUtc, @products, @customers, @employees, @sales, @fileName, @bytes, @json);
                """;
            cmd.Parameters.AddWithValue("@storeId", package.StoreId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@storeName", package.StoreName ?? (object)DBNull.Value);
            // The Username column is always written as NULL here.
            cmd.Parameters.AddWithValue("@username", DBNull.Value);
            cmd.Parameters.AddWithValue("@exportedUtc", package.ExportedUtc);
            // The counts come from package.Counts rather than being counted from the lists
            // inserted below.
            cmd.Parameters.AddWithValue("@products", package.Counts.Products);
            cmd.Parameters.AddWithValue("@customers", package.Counts.Customers);
            cmd.Parameters.AddWithValue("@employees", package.Counts.Employees);
            cmd.Parameters.AddWithValue("@sales", package.Counts.Sales);
            cmd.Parameters.AddWithValue("@fileName", fileName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@bytes", bytes ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@json", json);
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Each row gets its own INSERT command. If the server rejects a row, for example a null
        // FullName in a NOT NULL column, the exception ends the push partway through the inserts.
        foreach (var e in package.Employees)
        {
            await InsertRowAsync(conn, "PosEmployees", new Dictionary<string, object?>
            {
                ["Id"] = e.Id,
                ["FullName"] = e.FullName,
                ["Phone"] = e.Phone,
                ["Role"] = e.Role.ToString(),
                ["IsActive"] = e.IsActive,
                ["SyncId"] = e.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }

        foreach (var c in package.Customers)
        {
            await InsertRowAsync(conn, "PosCustomers", new Dictionary<string, object?>
            {
                ["Id"] = c.Id,
                ["FullName"] = c.FullName,
                ["Phone"] = c.Phone,
                ["Email"] = c.Email,
                ["StoreCredit"] = c.StoreCredit,
                ["LoyaltyPoints"] = c.LoyaltyPoints,
                ["SyncId"] = c.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }

        foreach (var p in package.Products)
        {
            await InsertRowAsync(conn, "PosProducts", new Dictionary<string, object?>
            {
                ["Id"] = p.Id,
                ["Name"] = p.Name,
                ["Sku"] = p.Sku,
                ["Barcode"] = p.Barcode,
                ["Price"] = p.Price,
                ["Cost"] = p.Cost,
                ["Quantity"] = p.Quantity,
                ["IsActive"] = p.IsActive,
                ["SyncId"] = p.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }

        foreach (var s in package.Sales)
        {
            await InsertRowAsync(conn, "PosSales", new Dictionary<string, object?>
            {
                ["Id"] = s.Id,
                ["OrderNumber"] = s.OrderNumber,
                ["Total"] = s.Total,
                ["PaymentMethod"] = s.PaymentMethod.ToString(),
                ["CreatedAt"] = s.CreatedAt,
                ["SyncId"] = s.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }

        foreach (var line in package.SaleLines)
        {
            await InsertRowAsync(conn, "PosSaleLines", new Dictionary<string, object?>
            {
                ["Id"] = line.Id,
                ["SaleOrderId"] = line.SaleOrderId,
                ["ProductName"] = line.ProductName,
                ["Quantity"] = line.Quantity,
                ["UnitPrice"] = line.UnitPrice,
                ["LineTotal"] = line.LineTotal,
                ["SyncId"] = line.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the package back. When a product or customer table name is configured, those tables
    /// are read as a catalog. Otherwise a stored snapshot is tried first. This method does not
    /// create the database, so it must already exist.
    /// </summary>
    public static async Task<PosDataPackage> PullAsync(PosSqlLogin login, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("MySQL host is required.");
        if (string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("MySQL username is required.");

        await using var conn = new MySqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(login.ProductTable)
            || !string.IsNullOrWhiteSpace(login.CustomerTable))
        {
            return await PosAdoCatalogTransfer.ReadCatalogAsync(
                    conn, login, PosDbDialect.MySql, cancellationToken)
                .ConfigureAwait(false);
        }

        // A null result means no snapshot was found, and the code falls back to reading the
        // catalog with the login's settings.
        var snapshot = await PosAdoCatalogTransfer.TryReadSnapshotAsync(
                conn, PosDbDialect.MySql, cancellationToken)
            .ConfigureAwait(false);

        return snapshot ?? await PosAdoCatalogTransfer.ReadCatalogAsync(
            conn, login, PosDbDialect.MySql, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the tables in the login's database by delegating the query to PosAdoCatalogTransfer
    /// with the MySQL dialect.
    /// </summary>
    public static async Task<IReadOnlyList<PosRemoteTableInfo>> ListTablesAsync(
        PosSqlLogin login, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("MySQL host is required.");
        if (string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("MySQL username is required.");

        await using var conn = new MySqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await PosAdoCatalogTransfer.ListUserTablesAsync(
            conn, PosDbDialect.MySql, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads rows according to the caller's table maps. The column and table mapping logic lives in
    /// PosAdoCatalogTransfer.ReadMappedAsync.
    /// </summary>
    public static async Task<PosDataPackage> PullMappedAsync(PosSqlLogin login,
        IReadOnlyList<PosTableMap> maps, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("MySQL host is required.");

        await using var conn = new MySqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await PosAdoCatalogTransfer.ReadMappedAsync(
                conn, maps, PosDbDialect.MySql, cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<IReadOnlyList<string>> ListDatabasesAsync(PosSqlLogin login,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("MySQL host is required.");
        if (string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("MySQL username is required.");

        // The empty database argument opens a connection with no default database. This lets the
        // listing work even when the configured database does not exist yet.
        await using var conn = new MySqlConnection(ConnectionString(login, database: string.Empty));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SHOW DATABASES";
        // System schemas are filtered out case-insensitively, so "MySQL" and "mysql" are both
        // skipped.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "information_schema", "mysql", "performance_schema", "sys"
        };
        var list = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // SHOW DATABASES returns a single column holding the schema name.
            var name = reader.GetString(0);
            if (!skip.Contains(name))
                list.Add(name);
        }

        return list;
    }

    private static async Task InsertRowAsync(MySqlConnection conn, string table,
        Dictionary<string, object?> values, CancellationToken cancellationToken)
    {
        var cols = values.Keys.ToList();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"INSERT INTO `{PosAdoCatalogTransfer.SafeIdent(table)}` ({string.Join(",", cols.Select(c => "`" + c + "`"))}) " +
            $"VALUES ({string.Join(",", cols.Select(c => "@" + c))})";
        foreach (var (key, value) in values)
        {
            // Null values become DBNull so the parameter sends SQL NULL.
            cmd.Parameters.AddWithValue("@" + key, value ?? DBNull.Value);
        }

        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureDatabaseAsync(PosSqlLogin login, CancellationToken cancellationToken)
    {
        var dbName = string.IsNullOrWhiteSpace(login.Database)
            ? "dalsaNo"
            : login.Database.Trim();
        PosAdoCatalogTransfer.SafeIdent(dbName);

        // The target database may not exist yet, so this connection opens without a default
        // database.
        await using var conn = new MySqlConnection(ConnectionString(login, database: string.Empty));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // IF NOT EXISTS makes repeated pushes leave an existing database and its data in place
        // until the wipe step.
        cmd.CommandText = "CREATE DATABASE IF NOT EXISTS `" + PosAdoCatalogTransfer.SafeIdent(dbName) + "`";
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// IF NOT EXISTS also means tables that already exist keep their current columns and sizes. A
    /// change to these definitions does not alter a table that was created earlier.
    /// </summary>
    private static async Task EnsureTablesAsync(MySqlConnection conn, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        // Only PosTransfers generates its own Id; the other tables take Id from the package. Money
        // columns keep two decimals, while quantities keep three, so 1.250 units is stored
        // exactly. TINYINT(1) holds the boolean flags.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS PosTransfers (
                Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                StoreId VARCHAR(80) NULL,
                StoreName VARCHAR(160) NULL,
                Username VARCHAR(80) NULL,
                ExportedUtc DATETIME NOT NULL,
                ProductCount INT NOT NULL,
                CustomerCount INT NOT NULL,
                EmployeeCount INT NOT NULL,
                SaleCount INT NOT NULL,
                PackageFileName VARCHAR(260) NULL,
                PackageBytes LONGBLOB NULL,
                DataJson LONGTEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS PosEmployees (
                Id INT NOT NULL PRIMARY KEY,
                FullName VARCHAR(120) NOT NULL,
                Phone VARCHAR(32) NULL,
                Role VARCHAR(40) NULL,
                IsActive TINYINT(1) NOT NULL,
                SyncId VARCHAR(64) NULL
            );
            CREATE TABLE IF NOT EXISTS PosCustomers (
                Id INT NOT NULL PRIMARY KEY,
                FullName VARCHAR(120) NOT NULL,
                Phone VARCHAR(32) NULL,
                Email VARCHAR(120) NULL,
                StoreCredit DECIMAL(18,2) NOT NULL,
                LoyaltyPoints DECIMAL(18,2) NOT NULL,
                SyncId VARCHAR(64) NULL
            );
            CREATE TABLE IF NOT EXISTS PosProducts (
                Id INT NOT NULL PRIMARY KEY,
                Name VARCHAR(160) NOT NULL,
                Sku VARCHAR(64) NULL,
                Barcode VARCHAR(64) NULL,
                Price DECIMAL(18,2) NOT NULL,
                Cost DECIMAL(18,2) NOT NULL,
                Quantity DECIMAL(18,3) NOT NULL,
                IsActive TINYINT(1) NOT NULL,
                SyncId VARCHAR(64) NULL
            );
            CREATE TABLE IF NOT EXISTS PosSales (
                Id INT NOT NULL PRIMARY KEY,
                OrderNumber VARCHAR(32) NOT NULL,
                Total DECIMAL(18,2) NOT NULL,
                PaymentMethod VARCHAR(40) NULL,
                CreatedAt DATETIME NOT NULL,
                SyncId VARCHAR(64) NULL
            );
            CREATE TABLE IF NOT EXISTS PosSaleLines (
                Id INT NOT NULL PRIMARY KEY,
                SaleOrderId INT NOT NULL,
                ProductName VARCHAR(160) NOT NULL,
                Quantity DECIMAL(18,3) NOT NULL,
                UnitPrice DECIMAL(18,2) NOT NULL,
                LineTotal DECIMAL(18,2) NOT NULL,
                SyncId VARCHAR(64) NULL
            );
            """;
        // All six CREATE statements are sent in one command, so each table is checked or created
        // on this single call.
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
