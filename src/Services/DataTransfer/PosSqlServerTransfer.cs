/*
 * Copies POS data between the app and a SQL Server database over ADO.NET. Each public method
 * checks the login, builds a connection string with ConnectionString, opens its own connection,
 * and disposes it before returning; nothing is kept between calls. PushAsync first creates the
 * target database if needed, using a separate connection to master. It then creates any missing
 * mirror tables, empties them, and writes one summary row plus one row per employee, customer,
 * product, sale and sale line through InsertRowAsync. The pull, table-listing and customer-reading
 * methods pass the open connection to PosAdoCatalogTransfer with the SqlServer dialect.
 * WriteCustomersAsync replaces the customer tables with renumbered rows.
 */
using System.Data;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using dalsaNo.Models;

namespace dalsaNo.Services.DataTransfer;

/// <summary>SQL Server push/pull using a SQL login or Windows authentication.</summary>
internal static class PosSqlServerTransfer
{
    /// <summary>
    /// Builds the connection string from the login. When Port is above zero it is appended after a
    /// comma: Server " db01 " with Port 1433 gives DataSource "db01,1433". A port of zero or less
    /// leaves just the trimmed server name. A blank database falls back to "dalsaNo". Encryption is
    /// mandatory and the connect timeout is 20 seconds.
    /// </summary>
    public static string ConnectionString(PosSqlLogin login)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = login.Port > 0 ? $"{login.Server.Trim()},{login.Port}" : login.Server.Trim(),
            InitialCatalog = string.IsNullOrWhiteSpace(login.Database) ? "dalsaNo" : login.Database.Trim(),
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            ConnectTimeout = 20
        };

        // Integrated security is chosen either by the flag or by a blank username. A SQL-login
        // setup with no username therefore turns into Windows authentication here unless the
        // caller rejects it first.
        if (login.UseWindowsAuth || string.IsNullOrWhiteSpace(login.Username))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            builder.Authentication = SqlAuthenticationMethod.SqlPassword;
            builder.UserID = login.Username.Trim();
            // A null password becomes an empty string.
            builder.Password = login.Password ?? string.Empty;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Replaces the whole mirror with one package, in this order: database, connection, tables,
    /// wipe, summary row, then entity rows. Each statement runs on its own with no enclosing
    /// transaction. A failure partway through leaves the tables holding whatever was written before
    /// it.
    /// </summary>
    public static async Task PushAsync(PosSqlLogin login, PosDataPackage package, string? packageFile, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");
        // Rejects the blank-username case that ConnectionString would otherwise quietly switch to
        // integrated security.
        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("SQL Server username is required for SQL login.");

        // Runs before this connection opens, because opening with an InitialCatalog that does not
        // exist yet would fail.
        await EnsureDatabaseAsync(login, cancellationToken).ConfigureAwait(false);
        await using var conn = new SqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Creates tables only when they are missing. Tables that already exist keep their current
        // columns.
        await EnsureTablesAsync(conn, cancellationToken).ConfigureAwait(false);

        // The whole package is serialized and stored in DataJson, which is NOT NULL, so it is
        // written on every push.
        var json = JsonSerializer.Serialize(package, PosDataTransferService.JsonOptions);
        byte[]? bytes = null;
        string? fileName = null;
        // The package file is attached only if it exists and is at most 40 MiB (40 * 1024 * 1024 =
        // 41,943,040 bytes). A missing or larger file leaves both bytes and name null, but the
        // summary row is still inserted.
        if (!string.IsNullOrWhiteSpace(packageFile) && File.Exists(packageFile))
        {
            var info = new FileInfo(packageFile);
            if (info.Length <= 40 * 1024 * 1024)
            {
                bytes = await File.ReadAllBytesAsync(packageFile, cancellationToken).ConfigureAwait(false);
                fileName = info.Name;
            }
        }

        // clear previous mirrored rows
        await using (var wipe = conn.CreateCommand())
        {
            // Every mirror table is emptied before inserting, with sale lines removed before their
            // sales. PosTransfers is cleared as well, so only the latest push's summary row
            // remains.
            wipe.CommandText = """
                DELETE FROM dbo.PosSaleLines;
                DELETE FROM dbo.PosSales;
                DELETE FROM dbo.PosProducts;
                DELETE FROM dbo.PosCustomers;
                DELETE FROM dbo.PosEmployees;
                DELETE FROM dbo.PosTransfers;
                """;
            await wipe.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                INSERT INTO dbo.PosTransfers
                    (StoreId, StoreName, Username, ExportedUtc, ProductCount, CustomerCount, EmployeeCount, SaleCount, PackageFileName, PackageBytes, DataJson)
                VALUES
                    (@storeId, @storeName, @username, @exportedUtc, @products, @customers, @employees, @sales, @fileName, @bytes, @json);
                """;
            cmd.Parameters.AddWithValue("@storeId", (object?)package.StoreId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@storeName", (object?)package.StoreName ?? DBNull.Value);
            // Username is always stored as null.
            cmd.Parameters.AddWithValue("@username", DBNull.Value);
            cmd.Parameters.AddWithValue("@exportedUtc", package.ExportedUtc);
            cmd.Parameters.AddWithValue("@products", package.Counts.Products);
            cmd.Parameters.AddWithValue("@customers", package.Counts.Customers);
            cmd.Parameters.AddWithValue("@employees", package.Counts.Employees);
            cmd.Parameters.AddWithValue("@sales", package.Counts.Sales);
            cmd.Parameters.AddWithValue("@fileName", (object?)fileName ?? DBNull.Value);
            // The type is set explicitly as VARBINARY(MAX) (size -1). A bare DBNull value carries
            // no type, and the column needs a binary parameter when no file was attached.
            cmd.Parameters.Add("@bytes", SqlDbType.VarBinary, -1).Value = (object?)bytes ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@json", json);
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Rows keep the Ids from the package, and Id is the primary key. A duplicate Id stops the
        // push with a key violation, leaving the rows already inserted.
        foreach (var e in package.Employees)
        {
            // Enum values such as Role are stored by name through ToString, not by number.
            await InsertRowAsync(conn, "PosEmployees", new()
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
            await InsertRowAsync(conn, "PosCustomers", new()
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
            await InsertRowAsync(conn, "PosProducts", new()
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

        // PaymentMethod is stored by enum name, the same way as Role.
        foreach (var s in package.Sales)
        {
            await InsertRowAsync(conn, "PosSales", new()
            {
                ["Id"] = s.Id,
                ["OrderNumber"] = s.OrderNumber,
                ["Total"] = s.Total,
                ["PaymentMethod"] = s.PaymentMethod.ToString(),
                ["CreatedAt"] = s.CreatedAt,
                ["SyncId"] = s.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }

        // SaleOrderId is copied as-is and matches PosSales.Id from the same package, since both
        // keep their source Ids.
        foreach (var line in package.SaleLines)
        {
            await InsertRowAsync(conn, "PosSaleLines", new()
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
    /// Picks a source in a fixed order. If a product or customer table is configured, the mapped
    /// catalog is read directly. Otherwise a stored snapshot is tried first, and the catalog is
    /// read only when no snapshot comes back. The result may be null.
    /// </summary>
    public static async Task<PosDataPackage?> PullLatestAsync(PosSqlLogin login, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");
        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("SQL Server username is required for SQL login.");

        await using var conn = new SqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // User table mapping wins when configured.
        if (!string.IsNullOrWhiteSpace(login.ProductTable) || !string.IsNullOrWhiteSpace(login.CustomerTable))
            return await PosAdoCatalogTransfer.ReadCatalogAsync(conn, login, PosDbDialect.SqlServer, cancellationToken).ConfigureAwait(false);

        // A null result means no snapshot was found. Control then falls through to the catalog
        // read below.
        var package = await PosAdoCatalogTransfer.TryReadSnapshotAsync(conn, PosDbDialect.SqlServer, cancellationToken).ConfigureAwait(false);
        if (package != null)
            return package;

        return await PosAdoCatalogTransfer.ReadCatalogAsync(conn, login, PosDbDialect.SqlServer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the user tables of the configured database, for example to let someone choose tables
    /// to map.
    /// </summary>
    public static async Task<IReadOnlyList<PosRemoteTableInfo>> ListTablesAsync(PosSqlLogin login, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");
        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("SQL Server username is required for SQL login.");

        await using var conn = new SqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await PosAdoCatalogTransfer.ListUserTablesAsync(conn, PosDbDialect.SqlServer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads data using the given table maps. Unlike the other methods, only the server name is
    /// checked. A blank username with UseWindowsAuth off therefore connects with integrated
    /// security, as ConnectionString decides.
    /// </summary>
    public static async Task<PosDataPackage?> PullMappedAsync(PosSqlLogin login, IReadOnlyList<PosTableMap> maps, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");

        await using var conn = new SqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await PosAdoCatalogTransfer.ReadMappedAsync(conn, maps, PosDbDialect.SqlServer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Online user databases on the server.</summary>
    public static async Task<IReadOnlyList<string>> ListDatabasesAsync(PosSqlLogin login, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");
        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("SQL Server username is required for SQL login.");

        // Copies only the connection fields and points them at master, so the list can be read
        // even when the configured database does not exist.
        var masterLogin = new PosSqlLogin
        {
            Server = login.Server,
            Port = login.Port,
            Database = "master",
            Username = login.Username,
            Password = login.Password,
            UseWindowsAuth = login.UseWindowsAuth
        };
        await using var conn = new SqlConnection(ConnectionString(masterLogin));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // A state of 0 in sys.databases means ONLINE. The four system databases are excluded, and
        // names come back sorted.
        cmd.CommandText = """
            SELECT name
            FROM sys.databases
            WHERE state = 0
              AND name NOT IN ('master', 'tempdb', 'model', 'msdb')
            ORDER BY name
            """;
        var list = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            list.Add(reader.GetString(0));
        return list;
    }

    private static async Task InsertRowAsync(SqlConnection conn, string table, Dictionary<string, object?> values, CancellationToken cancellationToken)
    {
        var columns = values.Keys.ToList();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT INTO dbo.{table} ({string.Join(",", columns)}) VALUES ({string.Join(",", columns.Select(c => "@" + c))})";
        foreach (var pair in values)
            cmd.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the target database on the server if it is missing, again connecting through master.
    /// The name comes from the login, falling back to "dalsaNo" when blank, and is checked before
    /// any connection is made.
    /// </summary>
    private static async Task EnsureDatabaseAsync(PosSqlLogin login, CancellationToken cancellationToken)
    {
        var dbName = string.IsNullOrWhiteSpace(login.Database) ? "dalsaNo" : login.Database.Trim();
        // Only letters, digits, underscore and hyphen pass: "shop-01" is accepted, while "shop 01"
        // or "a]b" throws. char.IsLetterOrDigit also accepts non-ASCII letters.
        if (dbName.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-'))
            throw new InvalidOperationException("Database name may only contain letters, numbers, hyphen, or underscore.");

        var masterLogin = new PosSqlLogin
        {
            Server = login.Server,
            Port = login.Port,
            Database = "master",
            Username = login.Username,
            Password = login.Password,
            UseWindowsAuth = login.UseWindowsAuth
        };
        await using var conn = new SqlConnection(ConnectionString(masterLogin));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // DB_ID can take the name as a parameter, but CREATE DATABASE cannot. The name is
        // therefore bracket-quoted into dynamic SQL, with any "]" doubled, and run through EXEC.
        cmd.CommandText = $"""
            IF DB_ID(@name) IS NULL
            BEGIN
                DECLARE @sql NVARCHAR(400) = N'CREATE DATABASE [{dbName.Replace("]", "]]")}]';
                EXEC (@sql);
            END
            """;
        cmd.Parameters.AddWithValue("@name", dbName);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates each mirror table only when OBJECT_ID finds no user table of that name, so running
    /// it again is harmless. Money columns keep two decimal places and quantities keep three.
    /// </summary>
    private static async Task EnsureTablesAsync(SqlConnection conn, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        // PosTransfers takes its Id from IDENTITY, while the other tables receive Ids supplied by
        // the push.
        cmd.CommandText = """
            IF OBJECT_ID('dbo.PosTransfers','U') IS NULL
            CREATE TABLE dbo.PosTransfers (
                Id INT IDENTITY PRIMARY KEY,
                StoreId NVARCHAR(80) NULL,
                StoreName NVARCHAR(160) NULL,
                Username NVARCHAR(80) NULL,
                ExportedUtc DATETIME2 NOT NULL,
                ProductCount INT NOT NULL,
                CustomerCount INT NOT NULL,
                EmployeeCount INT NOT NULL,
                SaleCount INT NOT NULL,
                PackageFileName NVARCHAR(260) NULL,
                PackageBytes VARBINARY(MAX) NULL,
                DataJson NVARCHAR(MAX) NOT NULL
            );
            IF OBJECT_ID('dbo.PosEmployees','U') IS NULL
            CREATE TABLE dbo.PosEmployees (
                Id INT NOT NULL PRIMARY KEY,
                FullName NVARCHAR(120) NOT NULL,
                Phone NVARCHAR(32) NULL,
                Role NVARCHAR(40) NULL,
                IsActive BIT NOT NULL,
                SyncId NVARCHAR(64) NULL
            );
            IF OBJECT_ID('dbo.PosCustomers','U') IS NULL
            CREATE TABLE dbo.PosCustomers (
                Id INT NOT NULL PRIMARY KEY,
                FullName NVARCHAR(120) NOT NULL,
                Phone NVARCHAR(32) NULL,
                Email NVARCHAR(120) NULL,
                StoreCredit DECIMAL(18,2) NOT NULL,
                LoyaltyPoints DECIMAL(18,2) NOT NULL,
                SyncId NVARCHAR(64) NULL
            );
            IF OBJECT_ID('dbo.PosProducts','U') IS NULL
            CREATE TABLE dbo.PosProducts (
                Id INT NOT NULL PRIMARY KEY,
                Name NVARCHAR(160) NOT NULL,
                Sku NVARCHAR(64) NULL,
                Barcode NVARCHAR(64) NULL,
                Price DECIMAL(18,2) NOT NULL,
                Cost DECIMAL(18,2) NOT NULL,
                Quantity DECIMAL(18,3) NOT NULL,
                IsActive BIT NOT NULL,
                SyncId NVARCHAR(64) NULL
            );
            IF OBJECT_ID('dbo.PosSales','U') IS NULL
            CREATE TABLE dbo.PosSales (
                Id INT NOT NULL PRIMARY KEY,
                OrderNumber NVARCHAR(32) NOT NULL,
                Total DECIMAL(18,2) NOT NULL,
                PaymentMethod NVARCHAR(40) NULL,
                CreatedAt DATETIME2 NOT NULL,
                SyncId NVARCHAR(64) NULL
            );
            IF OBJECT_ID('dbo.PosSaleLines','U') IS NULL
            CREATE TABLE dbo.PosSaleLines (
                Id INT NOT NULL PRIMARY KEY,
                SaleOrderId INT NOT NULL,
                ProductName NVARCHAR(160) NOT NULL,
                Quantity DECIMAL(18,3) NOT NULL,
                UnitPrice DECIMAL(18,2) NOT NULL,
                LineTotal DECIMAL(18,2) NOT NULL,
                SyncId NVARCHAR(64) NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads customers from the configured CustomerTable, which may be blank, and leaves the choice
    /// of table to PosAdoCatalogTransfer.
    /// </summary>
    public static async Task<List<Customer>> ReadCustomersAsync(PosSqlLogin login, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");
        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("SQL Server username is required for SQL login.");

        await using var conn = new SqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await PosAdoCatalogTransfer.LoadCustomersAsync(conn, PosDbDialect.SqlServer, login.CustomerTable, cancellationToken).ConfigureAwait(false);
    }

    // Read the full customer package, linked purchases included.
    public static async Task<(List<Customer> Customers, List<CustomerHistorySale> Sales)> ReadCustomerPackageAsync(PosSqlLogin login, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");
        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("SQL Server username is required for SQL login.");

        await using var conn = new SqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Customers are loaded first because the history read takes the loaded list as input.
        var customers = await PosAdoCatalogTransfer.LoadCustomersAsync(conn, PosDbDialect.SqlServer, login.CustomerTable, cancellationToken).ConfigureAwait(false);
        var sales = await PosAdoCatalogTransfer.ReadCustomerHistoryAsync(conn, PosDbDialect.SqlServer, customers, cancellationToken).ConfigureAwait(false);
        return (customers, sales);
    }

    /// <summary>
    /// Replaces all rows in PosCustomers and PosCustomerSales with the given customers and optional
    /// sales. It returns the number of customers passed in, not the number of rows or sales
    /// written.
    /// </summary>
    public static async Task<int> WriteCustomersAsync(PosSqlLogin login, IReadOnlyList<Customer> customers, IReadOnlyList<CustomerHistorySale>? sales = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(login.Server))
            throw new InvalidOperationException("SQL Server name is required.");
        if (!login.UseWindowsAuth && string.IsNullOrWhiteSpace(login.Username))
            throw new InvalidOperationException("SQL Server username is required for SQL login.");

        await using var conn = new SqlConnection(ConnectionString(login));
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var ensure = conn.CreateCommand())
        {
            // The schema here is wider than the one EnsureTablesAsync creates. If a push created
            // PosCustomers first, the COL_LENGTH checks add Notes and HouseBalance. HouseBalance
            // is NOT NULL, so its default of 0 fills existing rows. Existing column lengths are
            // not changed.
            ensure.CommandText = """
                IF OBJECT_ID('dbo.PosCustomers','U') IS NULL
                CREATE TABLE dbo.PosCustomers (
                    Id INT NOT NULL PRIMARY KEY,
                    FullName NVARCHAR(160) NOT NULL,
                    Phone NVARCHAR(40) NULL,
                    Email NVARCHAR(160) NULL,
                    Notes NVARCHAR(MAX) NULL,
                    StoreCredit DECIMAL(18,2) NOT NULL,
                    HouseBalance DECIMAL(18,2) NOT NULL CONSTRAINT DF_PosCustomers_House DEFAULT 0,
                    LoyaltyPoints DECIMAL(18,2) NOT NULL,
                    SyncId NVARCHAR(64) NULL
                );
                IF COL_LENGTH('dbo.PosCustomers', 'Notes') IS NULL
                    ALTER TABLE dbo.PosCustomers ADD Notes NVARCHAR(MAX) NULL;
                IF COL_LENGTH('dbo.PosCustomers', 'HouseBalance') IS NULL
                    ALTER TABLE dbo.PosCustomers ADD HouseBalance DECIMAL(18,2) NOT NULL CONSTRAINT DF_PosCustomers_House DEFAULT 0;
                IF OBJECT_ID('dbo.PosCustomerSales','U') IS NULL
                CREATE TABLE dbo.PosCustomerSales (
                    Id INT NOT NULL PRIMARY KEY,
                    CustomerSyncId NVARCHAR(64) NULL,
                    OrderNumber NVARCHAR(32) NOT NULL,
                    CreatedAt DATETIME2 NOT NULL,
                    Total DECIMAL(18,2) NOT NULL,
                    Notes NVARCHAR(400) NULL,
                    Items NVARCHAR(MAX) NULL,
                    SyncId NVARCHAR(64) NULL
                );
                """;
            await ensure.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var wipe = conn.CreateCommand())
        {
            // Sales are deleted before customers, and both tables are emptied even when no sales
            // are passed in.
            wipe.CommandText = "DELETE FROM dbo.PosCustomerSales;\nDELETE FROM dbo.PosCustomers;";
            await wipe.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Ids are renumbered from 1 in list order, so three customers get 1, 2 and 3 whatever
        // their own Ids are. Sales link to customers through CustomerSyncId, not Id.
        var id = 1;
        foreach (var c in customers)
        {
            await InsertRowAsync(conn, "PosCustomers", new Dictionary<string, object?>
            {
                ["Id"] = id++,
                ["FullName"] = c.FullName,
                ["Phone"] = c.Phone,
                ["Email"] = c.Email,
                ["Notes"] = c.Notes,
                ["StoreCredit"] = c.StoreCredit,
                ["HouseBalance"] = c.HouseBalance,
                ["LoyaltyPoints"] = c.LoyaltyPoints,
                ["SyncId"] = c.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }
        var saleId = 1;
        // When sales is null, nothing is inserted into PosCustomerSales, which was already emptied
        // above.
        foreach (var s in sales ?? Array.Empty<CustomerHistorySale>())
        {
            // Flattens each sale's lines into text using the current culture. For example, Name
            // "Tea", Quantity 2.5 and UnitPrice 3 give "Tea x 2.5 @ 3.00", and a quantity of 2
            // prints as "2". Lines are joined with "; ", and a sale with no lines is stored as
            // "Sale".
            var itemsText = string.Join("; ", s.Lines.Select(line => $"{line.Name} x {line.Quantity:0.##} @ {line.UnitPrice:0.00}"));
            await InsertRowAsync(conn, "PosCustomerSales", new Dictionary<string, object?>
            {
                ["Id"] = saleId++,
                ["CustomerSyncId"] = s.CustomerSyncId,
                ["OrderNumber"] = s.OrderNumber,
                ["CreatedAt"] = s.CreatedAt,
                ["Total"] = s.Total,
                ["Notes"] = s.Notes,
                ["Items"] = string.IsNullOrWhiteSpace(itemsText) ? "Sale" : itemsText,
                ["SyncId"] = s.SyncId
            }, cancellationToken).ConfigureAwait(false);
        }
        // Reports how many customers were given, which matches the rows inserted only if every
        // insert succeeded.
        return customers.Count;
    }
}
