/*
 * Defines the shared vocabulary and data shapes for moving POS data in and out. It provides string
 * keys for file formats and for external-database targets, with normalizers that map user input or
 * file paths onto those keys. A package object holds each exported entity list alongside
 * per-entity counts. Login and table descriptors describe how to reach an external SQL Server or
 * MySQL database and which local table each of its tables should feed. Both Normalize methods fall
 * back to a default key for null or unknown input, so callers always get one of the declared
 * constants back.
 */
using System.Collections.Generic;
using System.Linq;
using dalsaNo.Models;

namespace dalsaNo.Services.DataTransfer;

public static class PosDataFormats
{
    public const string Package = "package";
    public const string Json = "json";
    public const string Csv = "csv";
    public const string Sqlite = "sqlite";

    /// <summary>
    /// Trims and lowercases first, so " JSON " yields "json". Null is treated as package, "db" is
    /// an alias for sqlite, and any unrecognized value falls back to package instead of failing.
    /// </summary>
    public static string Normalize(string value)
    {
        return (value ?? Package).Trim().ToLowerInvariant() switch
        {
            Json => Json,
            Csv => Csv,
            Sqlite or "db" => Sqlite,
            _ => Package
        };
    }

    /// <summary>
    /// Returns a file-dialog filter made of description|pattern pairs. The package case has two
    /// pairs, so either the native extension or a plain zip can be picked. Because input passes
    /// through Normalize, unknown formats get the package filter.
    /// </summary>
    public static string Filter(string format)
    {
        return Normalize(format) switch
        {
            Json => "JSON (*.json)|*.json",
            Csv => "CSV zip (*.zip)|*.zip",
            Sqlite => "SQLite (*.db)|*.db;*.sqlite",
            _ => "brameTia POS package (*.dalsanobak)|*.dalsanobak|Zip archive (*.zip)|*.zip"
        };
    }

    /// <summary>
    /// The csv format maps to ".zip", matching its "CSV zip" filter entry rather than ".csv".
    /// </summary>
    public static string DefaultExtension(string format)
    {
        return Normalize(format) switch
        {
            Json => ".json",
            Csv => ".zip",
            Sqlite => ".db",
            _ => ".dalsanobak"
        };
    }

    /// <summary>
    /// A path that is an existing directory is reported as sqlite before its extension is examined.
    /// The extension is lowercased, so "Data.JSON" detects as json. A ".zip" path detects as
    /// package, not csv, even though csv exports default to ".zip". A path with no extension or an
    /// unlisted one also falls back to package.
    /// </summary>
    public static string Detect(string path)
    {
        if (System.IO.Directory.Exists(path))
        {
            return Sqlite;
        }

        return System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".json" => Json,
            ".csv" => Csv,
            ".db" or ".sqlite" => Sqlite,
            ".dalsanobak" or ".zip" => Package,
            _ => Package
        };
    }
}

/// <summary>Where an external-database import can write.</summary>
public static class PosTransferTargets
{
    public const string Cloud = "cloud";
    public const string SqlServer = "sqlserver";
    public const string MySql = "mysql";
    public const string Sqlite = "sqlite";

    /// <summary>
    /// Null defaults to cloud. "sql" and "mssql" map to sqlserver, "mariadb" maps to mysql, and
    /// "file" and "db" map to sqlite. Any other value becomes cloud.
    /// </summary>
    public static string Normalize(string value)
    {
        return (value ?? Cloud).Trim().ToLowerInvariant() switch
        {
            "sql" or SqlServer or "mssql" => SqlServer,
            MySql or "mariadb" => MySql,
            Sqlite or "file" or "db" => Sqlite,
            _ => Cloud
        };
    }
}

/// <summary>
/// Per-entity row totals. Images has a count here but no matching list in PosDataPackage.
/// </summary>
public sealed class PosDataCounts
{
    public int Settings { get; set; }
    public int Employees { get; set; }
    public int EmployeeDays { get; set; }
    public int Categories { get; set; }
    public int Products { get; set; }
    public int Catalog { get; set; }
    public int Customers { get; set; }
    public int Ledgers { get; set; }
    public int Sales { get; set; }
    public int SaleLines { get; set; }
    public int Adjustments { get; set; }
    public int Promotions { get; set; }
    public int Campaigns { get; set; }
    public int Audits { get; set; }
    public int Images { get; set; }

    /// <summary>
    /// Reports only five of the counts, for example "12 products, 3 customers, 2 staff, 40 tickets,
    /// 5 photos".
    /// </summary>
    public string Summary =>
        $"{Products} products, {Customers} customers, {Employees} staff, {Sales} tickets, {Images} photos";
}

/// <summary>
/// Every list starts empty, and Counts is a separate object. Nothing in this class keeps the counts
/// in step with the list sizes.
/// </summary>
public sealed class PosDataPackage
{
    public string FormatVersion { get; set; } = "1";
    public string App { get; set; } = "dalsaNo";
    /// <summary>
    /// Defaults to the moment the package object is constructed, in UTC.
    /// </summary>
    public System.DateTime ExportedUtc { get; set; } = System.DateTime.UtcNow;
    public string? StoreId { get; set; }
    public string? StoreName { get; set; }
    public PosDataCounts Counts { get; set; } = new();

    public System.Collections.Generic.List<SalonSettings> Settings { get; set; } = new();
    public System.Collections.Generic.List<Employee> Employees { get; set; } = new();
    public System.Collections.Generic.List<EmployeeDailyStatus> EmployeeDays { get; set; } = new();
    public System.Collections.Generic.List<ProductCategory> Categories { get; set; } = new();
    public System.Collections.Generic.List<Product> Products { get; set; } = new();
    public System.Collections.Generic.List<CatalogProduct> Catalog { get; set; } = new();
    public System.Collections.Generic.List<Customer> Customers { get; set; } = new();
    public System.Collections.Generic.List<CustomerLedger> Ledgers { get; set; } = new();
    public System.Collections.Generic.List<SaleOrder> Sales { get; set; } = new();
    public System.Collections.Generic.List<SaleLine> SaleLines { get; set; } = new();
    public System.Collections.Generic.List<InventoryAdjustment> Adjustments { get; set; } = new();
    public System.Collections.Generic.List<Promotion> Promotions { get; set; } = new();
    public System.Collections.Generic.List<Campaign> Campaigns { get; set; } = new();
    public System.Collections.Generic.List<AuditLog> Audits { get; set; } = new();
}

/// <summary>
/// Counts is left null when an operation has no totals to report.
/// </summary>
public sealed record PosTransferResult(bool Ok, string Message, PosDataCounts? Counts = null);

/// <summary>Login used to reach an online brameTia POS database.</summary>
public sealed class PosRemoteLogin
{
    public string StoreId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Passcode { get; set; } = "";
}

/// <summary>How to reach an external SQL Server or MySQL database.</summary>
public sealed class PosSqlLogin
{
    /// <summary>
    /// Holds the raw engine string. IsMySql compares it through PosTransferTargets.Normalize, so
    /// aliases such as "mariadb" are treated as MySQL.
    /// </summary>
    public string Engine { get; set; } = PosTransferTargets.SqlServer;
    public string Server { get; set; } = "";
    public int Port { get; set; }
    public string Database { get; set; } = "dalsaNo";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool UseWindowsAuth { get; set; }

    /// <summary>Optional source tables for an import.</summary>
    public string ProductTable { get; set; } = "";
    public string CustomerTable { get; set; } = "";

    /// <summary>
    /// Any engine that does not normalize to mysql, including "cloud", "sqlite" or an empty string,
    /// is labelled "SQL Server" by EngineLabel.
    /// </summary>
    public bool IsMySql => PosTransferTargets.Normalize(Engine) == PosTransferTargets.MySql;
    public string EngineLabel => IsMySql ? "MySQL" : "SQL Server";
}

/// <summary>A table found on an external database.</summary>
public sealed class PosRemoteTableInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public bool LooksLikeProduct { get; set; }
    public bool LooksLikeCustomer { get; set; }

    /// <summary>Display-only label; overrides Schema.Name when set.</summary>
    public string DisplayOverride { get; set; } = "";
    /// <summary>Pre-guessed destination table key.</summary>
    public string GuessDestination { get; set; } = "";

    /// <summary>
    /// A blank Name marks the skip entry; the shared Skip instance below has an empty Name.
    /// </summary>
    public bool IsSkip => string.IsNullOrWhiteSpace(Name);

    /// <summary>
    /// Precedence is the override first, then "Schema.Name", then the bare Name. The schema prefix
    /// is dropped when the schema is blank or "dbo" in any case. For example, Schema "sales" with
    /// Name "Orders" gives "sales.Orders", while Schema "DBO" gives just "Orders".
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(DisplayOverride)
        ? DisplayOverride
        : !string.IsNullOrWhiteSpace(Schema) && !Schema.Equals("dbo", System.StringComparison.OrdinalIgnoreCase)
            ? Schema + "." + Name
            : Name;

    /// <summary>
    /// One shared instance with settable properties, so changing it changes the skip entry
    /// everywhere it is used.
    /// </summary>
    public static PosRemoteTableInfo Skip { get; } =
        new() { Name = "", DisplayOverride = "(none — skip)" };
}

public sealed record PosRemoteTableListResult(bool Ok, string Message, IReadOnlyList<PosRemoteTableInfo> Tables);
public sealed record PosDatabaseListResult(bool Ok, string Message, IReadOnlyList<string> Databases);

/// <summary>
/// Where the user can map an external table.
/// </summary>
public static class PosLocalTables
{
    /// <summary>
    /// The empty key means "do not import". It is the default destination of PosTableMap and the
    /// first entry in Catalog.
    /// </summary>
    public const string None = "";
    public const string Products = "products";
    public const string Customers = "customers";
    public const string Categories = "categories";
    public const string Employees = "employees";
    public const string Sales = "sales";
    public const string SaleLines = "salelines";
    public const string Promotions = "promotions";

    /// <summary>
    /// Fuzzy match on a table name — handles common SQL Server casing (PosProducts, POS_Products,
    /// dbo.tbl_Customers, etc.).
    /// </summary>
    public static string Guess(string tableName)
    {
        // Keeps only letters and digits and lowercases them, so "POS_Products" becomes
        // "posproducts" and matches Products.
        var n = new string(tableName.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // Each check compares the whole normalized name against its listed forms, with no
        // substring search, and the first list that matches wins. Names that match no list return
        // None.
        if (n is "products" or "product" or "items" or "inventory" or "stock" or "item" or "posproducts") return Products;
        if (n is "customers" or "customer" or "contacts" or "clients" or "members" or "client" or "poscustomers" or "customerinfo" or "customerdata" or "tblcustomerdata") return Customers;
        if (n is "categories" or "category" or "productcategories" or "productcategory" or "poscategories") return Categories;
        if (n is "employees" or "employee" or "staff" or "users" or "posemployees") return Employees;
        if (n is "sales" or "orders" or "tickets" or "invoices" or "possales") return Sales;
        if (n is "salelines" or "orderdetails" or "orderitems" or "invoiceitems" or "possalelines") return SaleLines;
        if (n is "promotions" or "coupons" or "discounts") return Promotions;
        return None;
    }

    /// <summary>Local tables to offer as import targets.</summary>
    public static IReadOnlyList<PosLocalTableInfo> Catalog { get; } = new[]
    {
        new PosLocalTableInfo(None, "(do not import)"),
        new PosLocalTableInfo(Products, "Products"),
        new PosLocalTableInfo(Customers, "Customers"),
        new PosLocalTableInfo(Categories, "Categories"),
        new PosLocalTableInfo(Employees, "Staff"),
        new PosLocalTableInfo(Sales, "Sales tickets"),
        new PosLocalTableInfo(SaleLines, "Sale lines"),
        new PosLocalTableInfo(Promotions, "Promotions")
    };
}

/// <summary>One local table that an external table can be written into.</summary>
public sealed record PosLocalTableInfo(string Key, string Display, int RowCount = 0)
{
    /// <summary>
    /// Appends the row count only when it is positive, so RowCount 25 gives "Products (25)" and
    /// zero gives just "Products".
    /// </summary>
    public string Label => RowCount > 0 ? $"{Display} ({RowCount})" : Display;
}

/// <summary>One external-database table and its chosen local destination.</summary>
public sealed class PosTableMap
{
    /// <summary>
    /// A new map is included by default but has no destination until DestinationKey is set.
    /// </summary>
    public bool Include { get; set; } = true;
    public string SourceDisplay { get; set; } = "";
    public string SourceSchema { get; set; } = "";
    public string SourceName { get; set; } = "";
    /// <summary>
    /// Defaults to the empty key, which Catalog labels "(do not import)".
    /// </summary>
    public string DestinationKey { get; set; } = PosLocalTables.None;
}
