/*
 * Reads a MySQL or SQL Server database by listing its base tables, matching them by normalized
 * name, and mapping each row's columns through lists of candidate column names into products,
 * customers, categories, employees, sales, sale lines, promotions and per-customer sale history.
 * ReadCatalogAsync and ReadMappedAsync both list the tables, read the chosen ones with row-capped
 * SELECT * queries, run EnrichCatalogAsync to attach categories to products, and then fill the
 * package counts. Source ids are stored in SyncId with prefixes such as "sql-", "sqlc-", "sqls-"
 * and "sqlcat-". Later steps parse those prefixes back with ParseSourceId to join customers to
 * attribute rows and orders, and products to category links. Column reads go through ColumnMap and
 * the Str/Int/Dec/Bool helpers, which return null, zero or a fallback when a column is missing or
 * empty.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using dalsaNo.Models;

namespace dalsaNo.Services.DataTransfer;

/// <summary>
/// Reads a real production database through the same MySqlConnector/Microsoft.Data.SqlClient
/// path that ADO.NET tools use. The data is normalized into the POS transfer model instead of
/// attempting a byte copy between non-compatible engines.
/// </summary>
internal static class PosAdoCatalogTransfer
{
    /// <summary>
    /// Candidate product table names, already in NormalizeKey form. ResolveTable tries them in this
    /// order and takes the first exact normalized match. MatchesHint also accepts substrings, so
    /// any table whose name contains "sku" or "item" is flagged as product-like.
    /// </summary>
    private static readonly string[] ProductTableHints =
    {
        "posproducts", "products", "product", "items", "item", "inventory", "inventoryitems",
        "stock", "goods", "merchandise", "sku"
    };

    /// <summary>
    /// Candidate customer table names, in NormalizeKey form. They are used the same way as
    /// ProductTableHints: ordered exact matching in ResolveTable and substring flagging in
    /// MatchesHint.
    /// </summary>
    private static readonly string[] CustomerTableHints =
    {
        "poscustomers", "customers", "customer", "clients", "client", "members", "contacts", "people", "guests"
    };

    /// <summary>
    /// Some systems store POS history in <c>PosCustomerSales</c> while the full invoice graph
    /// lives in Order / OrderItem. Read that history for review before the user applies the
    /// target database.
    /// </summary>
    internal static async Task<List<CustomerHistorySale>> ReadCustomerHistoryAsync(
        DbConnection conn,
        PosDbDialect dialect,
        IReadOnlyList<Customer> customers,
        CancellationToken cancellationToken)
    {
        // Numeric source ids taken from customers whose SyncId has the "sqlc-" prefix; for example
        // "sqlc-17" gives 17. Unprefixed ids, non-numeric suffixes and ids of zero or below are
        // dropped. The set filters order rows by their customer id column.
        var wanted = customers
            .Select(c => ParseSourceId(c.SyncId, "sqlc-"))
            .Where(id => id is > 0)
            .Select(id => id!.Value)
            .ToHashSet();

        // Customers keyed by SyncId, ignoring case. When two customers share a SyncId, the first
        // one is kept. Exported sale rows are checked against these keys.
        var bySync = customers
            .Where(c => !string.IsNullOrWhiteSpace(c.SyncId))
            .GroupBy(c => c.SyncId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // With no customer keys of either kind, no row could be matched, so the database is not
        // queried at all.
        if (wanted.Count == 0 && bySync.Count == 0)
            return [];

        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        var sales = new List<CustomerHistorySale>();

        // Exported history rows are added before order rows. The de-duplication at the end keeps
        // the first occurrence, so an exported row wins over an order with the same customer and
        // number.
        var exportedSales = FindTable(tables, "poscustomersales");
        if (exportedSales is not null)
        {
            sales.AddRange(await ReadExportedSalesAsync(conn, dialect, exportedSales, bySync, cancellationToken).ConfigureAwait(false));
        }

        // Order table candidates are tried in this order. FindTable compares normalized names, so
        // a table named "Order" or "dbo.Order" matches "order".
        var orders = FindTable(tables, "order") ?? FindTable(tables, "orders")
                     ?? FindTable(tables, "possales") ?? FindTable(tables, "sales");
        // Keeps the exported-history table from also being read through the order path.
        if (orders is not null
            && !string.Equals(orders.Name, "PosCustomerSales", StringComparison.OrdinalIgnoreCase))
        {
            sales.AddRange(await ReadStoreOrdersAsync(
                conn, dialect, tables, orders, wanted, cancellationToken).ConfigureAwait(false));
        }

        // De-duplicates by lowercased customer SyncId plus order number, for example
        // "sqlc-5|1001", and keeps the first sale in each group.
        return sales
            .GroupBy(s => (s.CustomerSyncId + "|" + s.OrderNumber).ToLowerInvariant())
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// First parses with the invariant culture but without thousands separators, so "1,5" fails
    /// there and is retried under the current culture, where a comma may be the decimal separator.
    /// Text that neither pass accepts becomes 0.
    /// </summary>
    private static decimal DecText(string text)
    {
        if (!decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)
            && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
            return 0;

        return value;
    }

    /// <summary>
    /// Turns each row of an exported history table into a sale with a single summary line that
    /// carries the whole total.
    /// </summary>
    private static async Task<List<CustomerHistorySale>> ReadExportedSalesAsync(
        DbConnection conn,
        PosDbDialect dialect,
        RemoteTable table,
        Dictionary<string, Customer> bySync,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        // The row cap is 50000, written as LIMIT for MySQL and TOP for SQL Server, because the two
        // dialects place it differently.
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 50000"
            : $"SELECT TOP 50000 * FROM {Quote(dialect, table)}";

        var items = new List<CustomerHistorySale>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // The column lookup is built once per result set and reused for every row.
        var cols = ColumnMap(reader);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Candidate columns are tried in order; the first non-blank value wins.
            var customerSync = Str(reader, cols, "customersyncid", "syncid");
            // "id" is the last fallback, so a table without an order number column still yields a
            // ticket from its key.
            var ticket = Str(reader, cols, "ordernumber", "ticket", "id");
            // Rows without any ticket value are skipped, since the order number feeds both the
            // de-duplication key and the fallback SyncId.
            if (string.IsNullOrWhiteSpace(ticket))
                continue;

            // A row naming a customer outside the requested set is skipped. A row with no customer
            // value is kept and gets an empty CustomerSyncId.
            if (!string.IsNullOrWhiteSpace(customerSync) && !bySync.ContainsKey(customerSync))
                continue;

            // Dec returns 0 when none of these columns is present or parseable.
            var total = Dec(reader, cols, "total", "amount", "ordertotal");
            // OrderNumber is cut to 32 characters, but the fallback SyncId uses the full ticket.
            // Subtotal copies the total because no separate subtotal column is read here.
            items.Add(new CustomerHistorySale
            {
                CustomerSyncId = customerSync ?? string.Empty,
                OrderNumber = ticket.Length > 32 ? ticket[..32] : ticket,
                SyncId = Str(reader, cols, "salesyncid") ?? $"sqls-{ticket}",
                CreatedAt = ParseWhen(Str(reader, cols, "createdat", "orderdate", "date")),
                Total = total,
                Subtotal = total,
                Notes = Str(reader, cols, "notes", "note"),
                Lines =
                [
                    new CustomerHistoryLine
                    {
                        // The "items" column text, when present, becomes the single line's name;
                        // otherwise the line is named "Sale".
                        Name = Str(reader, cols, "items") ?? "Sale",
                        Quantity = 1m,
                        UnitPrice = total,
                        LineTotal = total,
                    },
                ],
            });
        }

        return items;
    }

    /// <summary>
    /// Reads order rows for the wanted customers, skips deleted and cancelled ones, and then
    /// attaches item rows to each order through its numeric id. Orders that get no items receive a
    /// placeholder line.
    /// </summary>
    private static async Task<List<CustomerHistorySale>> ReadStoreOrdersAsync(
        DbConnection conn,
        PosDbDialect dialect,
        IReadOnlyList<RemoteTable> tables,
        RemoteTable orders,
        HashSet<int> customerIds,
        CancellationToken cancellationToken)
    {
        // Product names are loaded before the order reader opens, and the order reader is closed
        // before the item query runs. This keeps only one reader open on the connection at a time.
        var productNames = await ReadProductNamesAsync(conn, dialect, tables, cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, orders)} LIMIT 50000"
            : $"SELECT TOP 50000 * FROM {Quote(dialect, orders)}";

        var list = new List<CustomerHistorySale>();
        // Order id to sale, used to attach item rows. Only orders with a positive id go in here.
        var byLocalId = new Dictionary<int, CustomerHistorySale>();
        // The using block closes the order reader before the item query is executed.
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            var cols = ColumnMap(reader);
            // Without a customer id column no order can be tied to a customer, so nothing is
            // returned.
            if (!cols.ContainsKey("customerid") && !cols.ContainsKey("clientid"))
                return [];

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Soft-deleted rows are skipped; when there is no "deleted" column, Bool returns
                // its false fallback.
                if (Bool(reader, cols, false, "deleted"))
                    continue;
                var status = Str(reader, cols, "orderstatus", "status");
                // Rows are dropped when their orderstatusid is 40 or their status text is
                // cancelled, void or voided, compared ignoring case.
                if (Int(reader, cols, 0, "orderstatusid") == 40
                    || string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "void", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "voided", StringComparison.OrdinalIgnoreCase))
                    continue;

                var customerId = Int(reader, cols, 0, "customerid", "clientid");
                // Only customers from the caller's list are kept. An id of 0 means the column was
                // missing or not an integer.
                if (customerId <= 0 || !customerIds.Contains(customerId))
                    continue;

                var localId = Int(reader, cols, 0, "id", "orderid");
                // The number falls back to the row id; for example, id 812 with no number columns
                // gives "812". If the row has neither, it is skipped.
                var number = Str(reader, cols, "customordernumber", "ordernumber", "invoicenumber")
                             ?? (localId > 0 ? localId.ToString(CultureInfo.InvariantCulture) : null);
                if (string.IsNullOrWhiteSpace(number))
                    continue;

                var total = Dec(reader, cols, "ordertotal", "total", "grandtotal", "amount");
                var subtotal = Dec(reader, cols, "ordersubtotalincltax", "ordersubtotalexcltax", "subtotal");
                var tax = Dec(reader, cols, "ordertax", "tax", "taxtotal");

                // CustomerSyncId is rebuilt with the "sqlc-" prefix so it lines up with customers
                // read by ReadCustomersAsync. Subtotal falls back to the total when it is zero or
                // below.
                var sale = new CustomerHistorySale
                {
                    CustomerSyncId = $"sqlc-{customerId.ToString(CultureInfo.InvariantCulture)}",
                    OrderNumber = number.Length > 32 ? number[..32] : number,
                    SyncId = localId > 0
                        ? $"sqls-{localId.ToString(CultureInfo.InvariantCulture)}"
                        : $"sqls-{number}",
                    CreatedAt = ParseWhen(Str(reader, cols, "createdonutc", "createdat", "orderdate", "paiddateutc")),
                    Subtotal = subtotal > 0 ? subtotal : total,
                    Tax = tax,
                    Total = total,
                    Notes = Str(reader, cols, "ordernote", "notes", "note"),
                };

                list.Add(sale);
                // Orders without a positive id cannot receive item rows, so they stay out of the
                // join map.
                if (localId > 0)
                    byLocalId[localId] = sale;
            }
        }

        // No joinable orders: the list is returned as read, and these sales keep empty line lists.
        if (byLocalId.Count == 0)
            return list;

        // Without an item table, each sale gets one placeholder line equal to its total so that it
        // still has a line.
        var items = FindTable(tables, "orderitem") ?? FindTable(tables, "orderitems");
        if (items is null)
        {
            foreach (var sale in list.Where(s => s.Lines.Count == 0))
                sale.Lines.Add(new CustomerHistoryLine
                {
                    Name = "Sale", Quantity = 1, UnitPrice = sale.Total, LineTotal = sale.Total,
                });
            return list;
        }

        await using var lineCmd = conn.CreateCommand();
        // Item rows are capped at 200000, four times the order cap, because one order usually has
        // several items.
        lineCmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, items)} LIMIT 200000"
            : $"SELECT TOP 200000 * FROM {Quote(dialect, items)}";

        await using var lineReader = await lineCmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var lineCols = ColumnMap(lineReader);
        while (await lineReader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var orderId = Int(lineReader, lineCols, 0, "orderid", "saleorderid");
            // Item rows for orders that were filtered out or not read are ignored.
            if (!byLocalId.TryGetValue(orderId, out var sale))
                continue;

            var productId = Int(lineReader, lineCols, 0, "productid");
            // The line name comes from the item row first, then from the product id lookup, and
            // finally from the literal "Item".
            var name = Str(lineReader, lineCols, "productname", "name", "title")
                       ?? (productNames.TryGetValue(productId, out var productName) ? productName : "Item");
            var qty = Dec(lineReader, lineCols, "quantity", "qty");
            // A missing or non-positive quantity is treated as 1, so the division below never uses
            // zero.
            if (qty <= 0)
                qty = 1;
            var unit = Dec(lineReader, lineCols, "unitpriceincltax", "unitpriceexcltax", "unitprice", "price");
            var line = Dec(lineReader, lineCols, "priceincltax", "priceexcltax", "linetotal", "total");
            // When no line total is stored, it is derived from the unit price; for example, unit
            // 2.50 and quantity 4 give 10.00.
            if (line <= 0)
                line = unit * qty;

            // When no unit price is stored, it is back-computed from the line total; for example,
            // a line of 9 with quantity 3 gives 3.
            sale.Lines.Add(new CustomerHistoryLine
            {
                Name = name,
                Quantity = qty,
                UnitPrice = unit > 0 ? unit : (qty == 0 ? line : line / qty),
                LineTotal = line,
            });
        }

        // Orders that matched no item rows still get a single placeholder line equal to their
        // total.
        foreach (var sale in list.Where(s => s.Lines.Count == 0))
            sale.Lines.Add(new CustomerHistoryLine { Name = "Sale", Quantity = 1, UnitPrice = sale.Total, LineTotal = sale.Total });

        return list;
    }

    /// <summary>
    /// Builds a product id to name map for labelling order items. It is empty when no "product" or
    /// "products" table exists.
    /// </summary>
    private static async Task<Dictionary<int, string>> ReadProductNamesAsync(
        DbConnection conn,
        PosDbDialect dialect,
        IReadOnlyList<RemoteTable> tables,
        CancellationToken cancellationToken)
    {
        var map = new Dictionary<int, string>();
        var product = FindTable(tables, "product") ?? FindTable(tables, "products");
        if (product is null) return map;

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, product)} LIMIT 50000"
            : $"SELECT TOP 50000 * FROM {Quote(dialect, product)}";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Rows without a positive id or a name are skipped; for a repeated id, the last row
            // wins.
            var id = Int(reader, cols, 0, "id", "productid");
            var name = Str(reader, cols, "name", "productname", "title");
            if (id > 0 && !string.IsNullOrWhiteSpace(name))
                map[id] = name;
        }
        return map;
    }

    /// <summary>
    /// Tries the invariant culture first, reading text without an offset as UTC, which .NET then
    /// returns as local time. It then tries the current culture as local time. Null or unparseable
    /// text falls back to the current local time.
    /// </summary>
    private static DateTime ParseWhen(string? text)
    {
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out value))
            return value;
        return DateTime.Now;
    }

    /// <summary>
    /// Returns the most recent JSON snapshot, by highest Id, from a "postransfers" table. Returns
    /// null when the table is absent or the value is empty.
    /// </summary>
    public static async Task<PosDataPackage?> TryReadSnapshotAsync(DbConnection conn, PosDbDialect dialect,
        CancellationToken cancellationToken)
    {
        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        var table = FindTable(tables, "postransfers");
        if (table is null) return null;

        var sql = dialect == PosDbDialect.MySql
            ? $"SELECT DataJson FROM {Quote(dialect, table)} ORDER BY Id DESC LIMIT 1"
            : $"SELECT TOP 1 DataJson FROM {Quote(dialect, table)} ORDER BY Id DESC";

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A non-string scalar, such as DBNull or no row at all, becomes null through the "as" cast
        // and ends in a null result.
        var json = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        if (string.IsNullOrWhiteSpace(json)) return null;
        return System.Text.Json.JsonSerializer.Deserialize<PosDataPackage>(json, PosDataTransferService.JsonOptions);
    }

    /// <summary>
    /// Builds a package from one product table and one customer table. Names from the login take
    /// priority over the hints, and ResolveTable throws when a named table is missing. Categories
    /// are added afterwards by EnrichCatalogAsync.
    /// </summary>
    public static async Task<PosDataPackage> ReadCatalogAsync(DbConnection conn, PosSqlLogin login,
        PosDbDialect dialect, CancellationToken cancellationToken)
    {
        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        var package = new PosDataPackage { App = "dalsaNo", ExportedUtc = DateTime.UtcNow };

        // Either table may resolve to null when no hint matches, and that part of the package is
        // then left as it was created.
        var products = ResolveTable(tables, login.ProductTable, ProductTableHints);
        var customers = ResolveTable(tables, login.CustomerTable, CustomerTableHints);
        if (products is not null)
            package.Products = await ReadProductsAsync(conn, dialect, products, cancellationToken).ConfigureAwait(false);
        if (customers is not null)
            package.Customers = await ReadCustomersAsync(conn, dialect, customers, cancellationToken).ConfigureAwait(false);
        // Runs after products are read, because the enrichment only has work to do when products
        // exist.
        await EnrichCatalogAsync(conn, dialect, package, cancellationToken).ConfigureAwait(false);

        package.Counts = new PosDataCounts
        {
            Products = package.Products.Count,
            Customers = package.Customers.Count,
            Categories = package.Categories.Count,
        };

        package.StoreName = conn.Database;
        return package;
    }

    /// <summary>
    /// Reads every included mapping into the package section named by its DestinationKey. Several
    /// mappings can feed the same section, and their rows are appended. Destination keys not
    /// handled by the switch are ignored.
    /// </summary>
    public static async Task<PosDataPackage> ReadMappedAsync(DbConnection conn,
        IReadOnlyList<PosTableMap> maps, PosDbDialect dialect, CancellationToken cancellationToken)
    {
        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        var package = new PosDataPackage
        {
            App = "dalsaNo", ExportedUtc = DateTime.UtcNow, StoreName = conn.Database,
        };

        // Mappings that are excluded or have a blank destination are skipped.
        foreach (var m in maps.Where(m => m.Include && !string.IsNullOrWhiteSpace(m.DestinationKey)))
        {
            // The display name, which may carry a schema, is tried first and then the bare source
            // name. A mapping whose table no longer exists is skipped.
            var table = FindTable(tables, string.IsNullOrWhiteSpace(m.SourceDisplay) ? m.SourceName : m.SourceDisplay)
                        ?? FindTable(tables, m.SourceName);
            if (table is null) continue;

            // Destination keys are matched exactly, including case.
            switch (m.DestinationKey)
            {
                case "products":
                    package.Products.AddRange(await ReadProductsAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false));
                    break;
                case "customers":
                    package.Customers.AddRange(await ReadCustomersAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false));
                    break;
                case "categories":
                    package.Categories.AddRange(await ReadCategoriesAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false));
                    break;
                case "employees":
                    package.Employees.AddRange(await ReadEmployeesAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false));
                    break;
                case "sales":
                    package.Sales.AddRange(await ReadSalesAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false));
                    break;
                case "salelines":
                    package.SaleLines.AddRange(await ReadSaleLinesAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false));
                    break;
                case "promotions":
                    package.Promotions.AddRange(await ReadPromotionsAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false));
                    break;
            }
        }

        // Category enrichment also runs on mapped reads, after all sections are filled.
        await EnrichCatalogAsync(conn, dialect, package, cancellationToken).ConfigureAwait(false);

        package.Counts = new PosDataCounts
        {
            Products = package.Products.Count, Customers = package.Customers.Count,
            Categories = package.Categories.Count, Employees = package.Employees.Count,
            Sales = package.Sales.Count, SaleLines = package.SaleLines.Count,
            Promotions = package.Promotions.Count,
        };

        return package;
    }

    /// <summary>
    /// Category assignments often live outside the product table.
    /// Pull the category tree and product-category links so product filtering works
    /// against the imported database instead of an empty local-only catalog.
    /// </summary>
    private static async Task EnrichCatalogAsync(DbConnection conn, PosDbDialect dialect,
        PosDataPackage package, CancellationToken cancellationToken)
    {
        // Products are the only thing enriched, so with none the method returns before touching
        // the database, and no categories are added.
        if (package.Products.Count == 0)
            return;

        // The table list is fetched again here rather than passed in by the caller.
        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        var categoryTable = FindTable(tables, "category") ?? FindTable(tables, "categories")
                            ?? FindTable(tables, "productcategories");
        var mapTable = FindTable(tables, "product_category_mapping")
                       ?? FindTable(tables, "productcategorymapping")
                       ?? FindTable(tables, "product_categories");

        // Source category id to its name, parent id and deleted flag. Parent id is 0 when the
        // column is missing.
        var sourceCats = new Dictionary<int, (string Name, int ParentId, bool Deleted)>();
        if (categoryTable is not null)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = dialect == PosDbDialect.MySql
                ? $"SELECT * FROM {Quote(dialect, categoryTable)} LIMIT 25000"
                : $"SELECT TOP 25000 * FROM {Quote(dialect, categoryTable)}";

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var cols = ColumnMap(reader);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var id = Int(reader, cols, 0, "id", "categoryid");
                var name = Str(reader, cols, "name", "category", "categoryname", "title");
                if (id <= 0 || string.IsNullOrWhiteSpace(name))
                    continue;

                // For a repeated category id, the last row read wins.
                sourceCats[id] = (
                    name,
                    Int(reader, cols, 0, "parentcategoryid", "parentid"),
                    Bool(reader, cols, false, "deleted")
                );
            }
        }

        // Product id to the category ids linked to it, kept in the order the link rows were read.
        var maps = new Dictionary<int, List<int>>();
        if (mapTable is not null)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = dialect == PosDbDialect.MySql
                ? $"SELECT * FROM {Quote(dialect, mapTable)} LIMIT 250000"
                : $"SELECT TOP 250000 * FROM {Quote(dialect, mapTable)}";

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var cols = ColumnMap(reader);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var productId = Int(reader, cols, 0, "productid", "itemid");
                var categoryId = Int(reader, cols, 0, "categoryid");
                if (productId <= 0 || categoryId <= 0)
                    continue;
                if (!maps.TryGetValue(productId, out var list))
                {
                    list = [];
                    maps[productId] = list;
                }

                list.Add(categoryId);
            }
        }

        // Every id that is some category's parent. A linked category outside this set is treated
        // as a leaf.
        var parentIds = sourceCats.Values
            .Select(c => c.ParentId)
            .Where(id => id > 0)
            .ToHashSet();

        foreach (var product in package.Products)
        {
            // Only products whose SyncId has the "sql-" prefix can be joined to link rows. Ids
            // taken from a syncid, guid or uuid column usually are not.
            var sourceProductId = ParseSourceId(product.SyncId, "sql-");
            // The category id from the product row is the starting choice and is kept when no link
            // gives a better one.
            int? preferredId = product.ImportCategoryId;
            if (sourceProductId is { } sid && maps.TryGetValue(sid, out var linked) && linked.Count > 0)
            {
                // Linked categories are chosen in this order: the first non-deleted one whose name
                // matches the product's category text, then the last non-deleted leaf, then the
                // last non-deleted one. For example, links [3, 9] where 3 is the parent of 9 and
                // no name matches give 9. FirstOrDefault and LastOrDefault return 0 when nothing
                // fits, which the checks below treat as no choice.
                var byName = linked.FirstOrDefault(id => sourceCats.TryGetValue(id, out var c)
                                                        && !c.Deleted
                                                        && NamesMatch(c.Name, product.ImportCategoryName));
                var leaf = linked.LastOrDefault(id => sourceCats.TryGetValue(id, out var c)
                                                      && !c.Deleted
                                                      && !parentIds.Contains(id));
                var last = linked.LastOrDefault(id => sourceCats.TryGetValue(id, out var c) && !c.Deleted);
                preferredId = byName > 0 ? byName
                    : leaf > 0 ? leaf
                    : last > 0 ? last
                    : preferredId;
            }

            // The choice is applied only if that id exists among the source categories and is not
            // deleted. Otherwise the product keeps the category text read from its own row.
            if (preferredId is { } pid
                && sourceCats.TryGetValue(pid, out var resolved)
                && !resolved.Deleted)
            {
                product.ImportCategoryId = pid;
                product.ImportCategoryName = resolved.Name;
            }

            // Each product's category name ends up in the package category list exactly once,
            // compared by normalized name.
            if (!string.IsNullOrWhiteSpace(product.ImportCategoryName))
                EnsureCategory(package.Categories, product.ImportCategoryName!, product.ImportCategoryId);
        }
    }

    /// <summary>
    /// Adds a category only when none with the same normalized name exists, so "Hot Drinks" and
    /// "hot-drinks" count as one. The SyncId uses the source id when it is positive and a new
    /// random GUID otherwise.
    /// </summary>
    private static void EnsureCategory(List<ProductCategory> categories, string name, int? sourceId)
    {
        if (categories.Any(c => NamesMatch(c.Name, name)))
            return;

        categories.Add(new ProductCategory
        {
            Id = 0,
            Name = name.Trim(),
            IsActive = true,
            SyncId = sourceId is > 0
                ? $"sqlcat-{sourceId.Value.ToString(CultureInfo.InvariantCulture)}"
                : $"sqlcat-{Guid.NewGuid():N}",
        });
    }

    /// <summary>
    /// Blank names never match each other; otherwise the names are compared after NormalizeKey.
    /// </summary>
    private static bool NamesMatch(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        return NormalizeKey(left) == NormalizeKey(right);
    }

    /// <summary>
    /// Strips the prefix, ignoring case, and parses the rest as an invariant integer; for example,
    /// "sqlc-42" with "sqlc-" gives 42. A missing prefix, a non-numeric rest or an int overflow
    /// gives null. "sqlc-…" does not match the prefix "sql-", because its fourth character is 'c'.
    /// </summary>
    private static int? ParseSourceId(string? syncId, string prefix)
    {
        if (string.IsNullOrWhiteSpace(syncId) || !syncId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        return int.TryParse(syncId[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// True when the package holds products or customers but no sales, settings or employees.
    /// </summary>
    public static bool IsCatalogOnly(PosDataPackage package)
        => package.Sales.Count == 0 && package.Settings.Count == 0 && package.Employees.Count == 0
           && (package.Products.Count > 0 || package.Customers.Count > 0);

    /// <summary>
    /// Schema is an empty string when the server reports none; Quote then uses the bare name.
    /// </summary>
    private sealed record RemoteTable(string Schema, string Name);

    /// <summary>
    /// Lists base tables only, so views are excluded. For MySQL the list is limited to the current
    /// database; for SQL Server, system and guest schemas are filtered out.
    /// </summary>
    private static async Task<List<RemoteTable>> ListTablesAsync(DbConnection conn, PosDbDialect dialect,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? """
              SELECT TABLE_SCHEMA, TABLE_NAME
              FROM INFORMATION_SCHEMA.TABLES
              WHERE TABLE_TYPE = 'BASE TABLE' AND TABLE_SCHEMA = DATABASE()
              """
            : """
              SELECT TABLE_SCHEMA, TABLE_NAME
              FROM INFORMATION_SCHEMA.TABLES
              WHERE TABLE_TYPE = 'BASE TABLE'
                AND TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA', 'guest')
              """;

        var list = new List<RemoteTable>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A null schema is stored as an empty string, so later code can concatenate it without
            // null checks.
            var schema = reader.IsDBNull(0) ? "" : reader.GetString(0);
            var name = reader.GetString(1);
            list.Add(new RemoteTable(schema, name));
        }

        return list;
    }

    /// <summary>Tables in the remote DB, flagged when they look like catalog or customer data.</summary>
    public static async Task<IReadOnlyList<PosRemoteTableInfo>> ListUserTablesAsync(DbConnection conn,
        PosDbDialect dialect, CancellationToken cancellationToken)
    {
        // Flags each table by the hint lists, sorts flagged tables first and then orders by
        // display name, ignoring case. System schemas, including the MySQL ones, are dropped.
        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        return tables
            .Where(t => !IsSystemSchema(t.Schema))
            .Select(t => new PosRemoteTableInfo
            {
                Schema = t.Schema,
                Name = t.Name,
                LooksLikeProduct = MatchesHint(t.Name, ProductTableHints),
                LooksLikeCustomer = MatchesHint(t.Name, CustomerTableHints),
                GuessDestination = PosLocalTables.Guess(t.Name),
            })
            .OrderByDescending(t => t.LooksLikeProduct || t.LooksLikeCustomer)
            .ThenBy(t => t.Display, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsSystemSchema(string schema)
        => schema.Equals("sys", StringComparison.OrdinalIgnoreCase)
           || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)
           || schema.Equals("mysql", StringComparison.OrdinalIgnoreCase)
           || schema.Equals("performance_schema", StringComparison.OrdinalIgnoreCase)
           || schema.Equals("guest", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches on the normalized name, either equal to a hint or containing it; for example,
    /// "tblProductsArchive" becomes "tblproductsarchive", which contains "product".
    /// </summary>
    private static bool MatchesHint(string name, string[] hints)
    {
        var key = NormalizeKey(name);
        return hints.Any(h => key == h || key.Contains(h, StringComparison.Ordinal));
    }

    /// <summary>
    /// A name that was asked for must exist, or the method throws. Without a name, hints are tried
    /// in list order and the first hit wins; null means no hint matched.
    /// </summary>
    private static RemoteTable? ResolveTable(IReadOnlyList<RemoteTable> tables, string? requested, string[] hints)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            var match = FindTable(tables, requested);
            return match ?? throw new InvalidOperationException($"Table '{requested.Trim()}' was not found in that database.");
        }

        foreach (var hint in hints)
        {
            var match = FindTable(tables, hint);
            if (match is not null) return match;
        }

        return null;
    }

    /// <summary>
    /// Compares normalized names, so case, spaces, dots and underscores are ignored: "dbo.Customer"
    /// matches either the table name "Customer" or the schema-plus-name "dbocustomer". The first
    /// table in list order that matches is returned.
    /// </summary>
    private static RemoteTable? FindTable(IReadOnlyList<RemoteTable> tables, string requested)
    {
        var key = NormalizeKey(requested);
        return tables.FirstOrDefault(t =>
            NormalizeKey(t.Name) == key
            || NormalizeKey($"{t.Schema}.{t.Name}") == key
            || NormalizeKey(t.Name) == NormalizeKey(key.Contains('.') ? key[(key.LastIndexOf('.') + 1)..] : key));
    }

    /// <summary>
    /// Maps up to 25000 rows to products; rows without any name column value are skipped. SyncId
    /// prefers a syncid, guid or uuid column, then "sql-" plus the source id, then "sql-" plus a
    /// random GUID.
    /// </summary>
    private static async Task<List<Product>> ReadProductsAsync(DbConnection conn, PosDbDialect dialect,
        RemoteTable table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 25000"
            : $"SELECT TOP 25000 * FROM {Quote(dialect, table)}";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        var list = new List<Product>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = Str(reader, cols, "name", "productname", "product_name", "title", "itemname", "item_name", "description");
            if (string.IsNullOrWhiteSpace(name)) continue;

            var sourceId = Int(reader, cols, 0, "id", "productid", "itemid", "product_id");
            var category = Str(reader, cols, "categoryname", "category", "subcategory", "groupcategory", "productcategory");
            // A category id of 0 means none, and it is stored as null so EnrichCatalogAsync can
            // tell it apart.
            var categoryId = Int(reader, cols, 0, "categoryid", "category_id");

            list.Add(new Product
            {
                Id = 0,
                Name = name,
                Sku = Str(reader, cols, "sku", "itemcode", "item_code", "code", "productcode", "product_code", "product_sku"),
                Barcode = Str(reader, cols, "barcode", "upc", "ean", "barcodevalue"),
                Size = Str(reader, cols, "size"),
                Price = Dec(reader, cols, "price", "retail", "saleprice", "unitprice", "sellingprice", "listprice", "product_priceout", "priceout"),
                CompareAtPrice = Dec(reader, cols, "oldprice", "compareatprice", "msrp"),
                Cost = Dec(reader, cols, "cost", "productcost", "wholesale", "unitcost", "purchaseprice", "product_pricein", "pricein"),
                Quantity = Dec(reader, cols, "stockquantity", "quantity", "qty", "onhand", "onhandqty",
                    "unitsinstock", "instock", "currentstock", "qtyonhand", "productqty", "product_qty", "stockqty", "inventoryqty"),
                LowStockThreshold = Dec(reader, cols, "minstockquantity", "lowstockthreshold", "reorderlevel", "product_qtylow", "qtylow"),
                IsActive = Bool(reader, cols, true, "published", "isactive", "active", "enabled", "status"),
                ImportCategoryName = category,
                ImportCategoryId = categoryId > 0 ? categoryId : null,
                SyncId = Str(reader, cols, "syncid", "guid", "uuid") ?? $"sql-{(sourceId > 0 ? sourceId.ToString(CultureInfo.InvariantCulture) : Guid.NewGuid().ToString("N"))}",
            });
        }

        return list;
    }

    /// <summary>
    /// Maps up to 25000 customer rows, skipping deleted rows and rows with no name, phone or email.
    /// It then fills gaps from a genericattribute table. Unlike products, the "sqlc-" source id is
    /// preferred over a syncid column, which lets later joins parse it back.
    /// </summary>
    private static async Task<List<Customer>> ReadCustomersAsync(DbConnection conn, PosDbDialect dialect,
        RemoteTable table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 25000"
            : $"SELECT TOP 25000 * FROM {Quote(dialect, table)}";

        var list = new List<Customer>();
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            var cols = ColumnMap(reader);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (Bool(reader, cols, false, "deleted"))
                    continue;

                var first = Str(reader, cols, "firstname", "first_name", "givenname");
                var last = Str(reader, cols, "lastname", "last_name", "surname", "familyname");
                var email = Str(reader, cols, "email", "emailaddress", "e_mail");
                var username = Str(reader, cols, "username");
                // The name is taken from a name column, or else built from first and last names.
                // If both are blank the username is used.
                var fullName = Str(reader, cols, "fullname", "name", "customername", "customer_name", "company", "displayname")
                               ?? string.Join(" ", new[] { first, last }.Where(v => !string.IsNullOrWhiteSpace(v)));
                if (string.IsNullOrWhiteSpace(fullName))
                    fullName = username;

                var phone = Str(reader, cols, "phone", "mobile", "cellphone", "phonenumber", "tel", "cell", "customer_phone");
                // A row with none of name, phone or email is dropped as unusable.
                if (string.IsNullOrWhiteSpace(fullName) && string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(email))
                    continue;

                var sourceId = Int(reader, cols, 0, "id", "customerid", "clientid");
                var credit = Dec(reader, cols, "totalcredit", "storecredit", "creditbalance", "giftcardbalance", "accountcredit", "credit");
                // The credit-limit column is used only when every store-credit column is missing
                // or zero.
                if (credit == 0)
                    credit = Dec(reader, cols, "customer_creditlimit");
                var debt = Dec(reader, cols, "totaldebit", "housebalance", "houseaccount", "debit", "amountdue", "balancedue");

                // FullName falls back to the email, then the phone, then the literal "Customer".
                // ApplyGenericAttributesAsync later replaces that placeholder and email-like
                // names.
                list.Add(new Customer
                {
                    Id = 0,
                    FullName = !string.IsNullOrWhiteSpace(fullName) ? fullName : email ?? phone ?? "Customer",
                    Phone = phone,
                    Email = email,
                    Notes = Str(reader, cols, "note", "notes", "admincomment"),
                    Address = Str(reader, cols, "address", "address1", "street", "streetaddress"),
                    StoreCredit = credit,
                    HouseBalance = debt,
                    LoyaltyPoints = Dec(reader, cols, "loyaltypoints", "points", "rewardpoints", "lastpoints"),
                    LifetimeSpend = Dec(reader, cols, "lifetimespend", "totalspend", "lastspend"),
                    VisitCount = Int(reader, cols, 0, "visitcount", "totalvisits", "visits"),
                    IsActive = Bool(reader, cols, true, "active", "isactive", "published"),
                    SyncId = sourceId > 0
                        ? $"sqlc-{sourceId.ToString(CultureInfo.InvariantCulture)}"
                        : Str(reader, cols, "syncid", "guid", "uuid", "customerguid") ?? Guid.NewGuid().ToString("N"),
                });
            }
        }

        // Runs after all rows are read because it joins on the "sqlc-" SyncIds set above.
        await ApplyGenericAttributesAsync(conn, dialect, list, cancellationToken).ConfigureAwait(false);

        return list;
    }

    /// <summary>Loads customers from the named table, or from the first table that looks like customer data.</summary>
    internal static async Task<List<Customer>> LoadCustomersAsync(
        DbConnection conn,
        PosDbDialect dialect,
        string tableName,
        CancellationToken cancellationToken)
    {
        // A blank tableName makes ResolveTable fall back to the customer hints; if nothing is
        // found, the method throws with a message naming example tables.
        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        var table = ResolveTable(tables, tableName, CustomerTableHints)
                    ?? throw new InvalidOperationException("No customer table was found. Name one, such as Customer or PosCustomers.");
        return await ReadCustomersAsync(conn, dialect, table, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// nopCommerce stores names/phone in GenericAttribute, not always on the Customer row.
    /// </summary>
    private static async Task ApplyGenericAttributesAsync(
        DbConnection conn,
        PosDbDialect dialect,
        List<Customer> customers,
        CancellationToken cancellationToken)
    {
        // With no customers there is nothing to fill, so the attribute table is not queried.
        if (customers.Count == 0)
            return;

        var tables = await ListTablesAsync(conn, dialect, cancellationToken).ConfigureAwait(false);
        var attrTable = FindTable(tables, "genericattribute");
        if (attrTable is null)
            return;

        await using var cmd = conn.CreateCommand();
        // The Key column name is quoted in each dialect's style so that it is read as a column
        // name.
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT EntityId, `Key`, Value FROM {Quote(dialect, attrTable)} WHERE KeyGroup = 'Customer'"
            : $"SELECT EntityId, [Key], Value FROM {Quote(dialect, attrTable)} WHERE KeyGroup = 'Customer'";

        // Per entity id, gathers the attributes of interest from several key/value rows into one
        // record.
        var names = new Dictionary<int, (string? First, string? Last, string? Phone, string? Note, decimal Credit, decimal Debit)>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = Int(reader, cols, 0, "entityid");
            var key = Str(reader, cols, "key");
            var value = Str(reader, cols, "value");
            if (id <= 0 || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                continue;

            // A missing id yields a default tuple. Tuples are copied by value, so the updated
            // record has to be written back below.
            names.TryGetValue(id, out var row);
            if (key.Equals("FirstName", StringComparison.OrdinalIgnoreCase))
                row.First = value;
            else if (key.Equals("LastName", StringComparison.OrdinalIgnoreCase))
                row.Last = value;
            else if (key.Equals("Phone", StringComparison.OrdinalIgnoreCase))
                row.Phone = value;
            else if (key.Equals("AdminComment", StringComparison.OrdinalIgnoreCase)
                     || key.Equals("Note", StringComparison.OrdinalIgnoreCase)
                     || key.Equals("Notes", StringComparison.OrdinalIgnoreCase))
                row.Note = value;
            else if (key.Equals("StoreCredit", StringComparison.OrdinalIgnoreCase)
                     || key.Equals("Credit", StringComparison.OrdinalIgnoreCase))
                row.Credit = DecText(value);
            else if (key.Equals("Debit", StringComparison.OrdinalIgnoreCase)
                     || key.Equals("HouseBalance", StringComparison.OrdinalIgnoreCase)
                     || key.Equals("Balance", StringComparison.OrdinalIgnoreCase))
                row.Debit = DecText(value);

            // Writes the updated record back to the dictionary; without this step the field
            // changes above would be lost.
            names[id] = row;
        }

        foreach (var customer in customers)
        {
            var sourceId = ParseSourceId(customer.SyncId, "sqlc-");
            if (sourceId is not { } sid || !names.TryGetValue(sid, out var row))
                continue;

            var fullName = string.Join(" ", new[] { row.First, row.Last }.Where(v => !string.IsNullOrWhiteSpace(v)));
            // The joined first and last name replaces the current name only when that name
            // contains '@' or is the "Customer" placeholder.
            if (fullName.Length > 0 && (customer.FullName.Contains('@') || customer.FullName == "Customer"))
                customer.FullName = fullName;
            // Phone and notes are filled only when the customer row left them blank.
            if (string.IsNullOrWhiteSpace(customer.Phone) && !string.IsNullOrWhiteSpace(row.Phone))
                customer.Phone = row.Phone;
            if (string.IsNullOrWhiteSpace(customer.Notes) && !string.IsNullOrWhiteSpace(row.Note))
                customer.Notes = row.Note;
            // Credit and debit are filled only when the row value is zero or below and the
            // attribute value is positive.
            if (customer.StoreCredit <= 0 && row.Credit > 0)
                customer.StoreCredit = row.Credit;
            if (customer.HouseBalance <= 0 && row.Debit > 0)
                customer.HouseBalance = row.Debit;
        }
    }

    /// <summary>
    /// Maps up to 25000 rows to categories, skipping deleted rows and rows without a name. SyncId
    /// falls back to "sqlcat-" plus the source id, or a random GUID.
    /// </summary>
    private static async Task<List<ProductCategory>> ReadCategoriesAsync(DbConnection conn, PosDbDialect dialect,
        RemoteTable table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 25000"
            : $"SELECT TOP 25000 * FROM {Quote(dialect, table)}";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        var list = new List<ProductCategory>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (Bool(reader, cols, false, "deleted"))
                continue;
            var name = Str(reader, cols, "name", "category", "categoryname", "title");
            if (string.IsNullOrWhiteSpace(name)) continue;
            var sourceId = Int(reader, cols, 0, "id", "categoryid");

            list.Add(new ProductCategory
            {
                Id = 0,
                Name = name,
                SortOrder = Int(reader, cols, 0, "displayorder", "sortorder"),
                IsActive = Bool(reader, cols, true, "published", "isactive", "active"),
                SyncId = Str(reader, cols, "syncid", "guid") ?? $"sqlcat-{(sourceId > 0 ? sourceId.ToString(CultureInfo.InvariantCulture) : Guid.NewGuid().ToString("N"))}",
            });
        }

        return list;
    }

    /// <summary>
    /// Maps up to 25000 rows to employees. The role text is parsed as an enum ignoring case, and
    /// unknown or missing roles become Receptionist.
    /// </summary>
    private static async Task<List<Employee>> ReadEmployeesAsync(DbConnection conn, PosDbDialect dialect,
        RemoteTable table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 25000"
            : $"SELECT TOP 25000 * FROM {Quote(dialect, table)}";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        var list = new List<Employee>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var first = Str(reader, cols, "firstname", "first_name");
            var last = Str(reader, cols, "lastname", "last_name");
            var fullName = Str(reader, cols, "fullname", "name", "employeename", "staffname")
                           ?? string.Join(" ", new[] { first, last }.Where(v => !string.IsNullOrWhiteSpace(v)));
            if (string.IsNullOrWhiteSpace(fullName)) continue;
            // The source id only shapes the fallback SyncId; rows without a usable name were
            // already skipped above.
            var sourceId = Int(reader, cols, 0, "id", "employeeid", "staffid");

            list.Add(new Employee
            {
                Id = 0,
                FullName = fullName,
                Phone = Str(reader, cols, "phone", "mobile", "cellphone"),
                Role = Enum.TryParse<EmployeeRole>(Str(reader, cols, "role"), true, out var r) ? r : EmployeeRole.Receptionist,
                IsActive = Bool(reader, cols, true, "isactive", "active"),
                SyncId = Str(reader, cols, "syncid", "guid") ?? $"sqle-{(sourceId > 0 ? sourceId.ToString(CultureInfo.InvariantCulture) : Guid.NewGuid().ToString("N"))}",
            });
        }

        return list;
    }

    /// <summary>
    /// Maps up to 25000 rows to sale orders. Payment method falls back to Cash, and a date that
    /// does not parse under the invariant culture becomes the current local time.
    /// </summary>
    private static async Task<List<SaleOrder>> ReadSalesAsync(DbConnection conn, PosDbDialect dialect,
        RemoteTable table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 25000"
            : $"SELECT TOP 25000 * FROM {Quote(dialect, table)}";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        var list = new List<SaleOrder>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // "id" is the last candidate for the ticket, so a table without a number column still
            // yields rows.
            var ticket = Str(reader, cols, "ordernumber", "ticket", "invoicenumber", "saleid", "id");
            if (string.IsNullOrWhiteSpace(ticket)) continue;
            var sourceId = Int(reader, cols, 0, "id", "saleid", "orderid");

            list.Add(new SaleOrder
            {
                Id = 0,
                OrderNumber = ticket,
                Total = Dec(reader, cols, "total", "amount", "grandtotal"),
                PaymentMethod = Enum.TryParse<PaymentMethod>(Str(reader, cols, "paymentmethod", "payment"), true, out var pm) ? pm : PaymentMethod.Cash,
                CreatedAt = DateTime.TryParse(Str(reader, cols, "createdat", "saledate", "orderdate", "date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt) ? dt : DateTime.Now,
                SyncId = Str(reader, cols, "syncid", "guid") ?? $"sqls-{(sourceId > 0 ? sourceId.ToString(CultureInfo.InvariantCulture) : Guid.NewGuid().ToString("N"))}",
            });
        }

        return list;
    }

    /// <summary>
    /// Maps up to 25000 rows to sale lines. SaleOrderId keeps the source order id as read, and each
    /// line gets a fresh random SyncId on every read.
    /// </summary>
    private static async Task<List<SaleLine>> ReadSaleLinesAsync(DbConnection conn, PosDbDialect dialect,
        RemoteTable table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 25000"
            : $"SELECT TOP 25000 * FROM {Quote(dialect, table)}";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        var list = new List<SaleLine>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = Str(reader, cols, "productname", "name", "item", "description") ?? "Item";
            list.Add(new SaleLine
            {
                Id = 0,
                SaleOrderId = Int(reader, cols, 0, "saleorderid", "orderid", "saleid"),
                ProductName = name,
                Sku = Str(reader, cols, "sku"),
                Quantity = Dec(reader, cols, "quantity", "qty"),
                UnitPrice = Dec(reader, cols, "unitprice", "price"),
                LineTotal = Dec(reader, cols, "linetotal", "total", "amount"),
                SyncId = Guid.NewGuid().ToString("N"),
            });
        }

        return list;
    }

    /// <summary>
    /// Maps up to 25000 rows to promotions. Kind falls back to PercentOff and the name falls back
    /// to "Promo".
    /// </summary>
    private static async Task<List<Promotion>> ReadPromotionsAsync(DbConnection conn, PosDbDialect dialect,
        RemoteTable table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = dialect == PosDbDialect.MySql
            ? $"SELECT * FROM {Quote(dialect, table)} LIMIT 25000"
            : $"SELECT TOP 25000 * FROM {Quote(dialect, table)}";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var cols = ColumnMap(reader);
        var list = new List<Promotion>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = Str(reader, cols, "name", "title", "code") ?? "Promo";
            var sourceId = Int(reader, cols, 0, "id");
            list.Add(new Promotion
            {
                Id = 0,
                Name = name,
                Code = Str(reader, cols, "code", "coupon"),
                Kind = Enum.TryParse<PromotionKind>(Str(reader, cols, "kind", "type"), true, out var k) ? k : PromotionKind.PercentOff,
                DiscountPercent = Dec(reader, cols, "discountpercent", "percent", "discount"),
                IsActive = Bool(reader, cols, true, "isactive", "active"),
                SyncId = Str(reader, cols, "syncid") ?? $"sqlp-{(sourceId > 0 ? sourceId.ToString(CultureInfo.InvariantCulture) : Guid.NewGuid().ToString("N"))}",
            });
        }

        return list;
    }

    /// <summary>
    /// Each column is stored under both its raw name and its normalized name, ignoring case. For
    /// example, "Product_Name" can be found as "product_name" or as "productname". When names
    /// collide, the later column wins.
    /// </summary>
    private static Dictionary<string, int> ColumnMap(IDataRecord reader)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            map[name] = i;
            map[NormalizeKey(name)] = i;
        }

        return map;
    }

    /// <summary>
    /// Returns the first candidate column whose value is non-blank after trimming; missing, null
    /// and blank columns move on to the next candidate.
    /// </summary>
    private static string? Str(IDataRecord row, Dictionary<string, int> cols, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGet(row, cols, name, out var raw) || raw is null or DBNull) continue;
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim();
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }

        return null;
    }

    /// <summary>
    /// Only the first non-blank candidate is parsed. If that value is not an integer, such as
    /// "12.5", the fallback is returned and the later candidates are not tried.
    /// </summary>
    private static int Int(IDataRecord row, Dictionary<string, int> cols, int fallback, params string[] names)
        => int.TryParse(Str(row, cols, names), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// Tries each candidate column. Numeric values convert directly, and strings that fail
    /// conversion are retried with invariant number parsing. A failure moves on to the next column,
    /// and 0 is returned when none works.
    /// </summary>
    private static decimal Dec(IDataRecord row, Dictionary<string, int> cols, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGet(row, cols, name, out var raw) || raw is null or DBNull) continue;
            try { return Convert.ToDecimal(raw, CultureInfo.InvariantCulture); }
            catch
            {
                if (decimal.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }
        }

        return 0m;
    }

    /// <summary>
    /// Accepts true/false text and integers, where any nonzero value is true. The listed lowercase
    /// words mean false, and any other non-blank text, such as "Active", counts as true. A blank or
    /// missing value returns the fallback.
    /// </summary>
    private static bool Bool(IDataRecord row, Dictionary<string, int> cols, bool fallback, params string[] names)
    {
        var text = Str(row, cols, names);
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        if (bool.TryParse(text, out var b)) return b;
        if (int.TryParse(text, out var i)) return i != 0;
        return text is not ("0" or "n" or "no" or "false" or "inactive" or "disabled");
    }

    /// <summary>
    /// Returns true with a null value for a present column holding DBNull, and false only when no
    /// column matches the raw or normalized name.
    /// </summary>
    private static bool TryGet(IDataRecord row, Dictionary<string, int> cols, string name, out object value)
    {
        if (cols.TryGetValue(name, out var i) || cols.TryGetValue(NormalizeKey(name), out i))
        {
            value = row.IsDBNull(i) ? null! : row.GetValue(i);
            return true;
        }

        value = null!;
        return false;
    }

    /// <summary>
    /// MySQL uses backticks on the bare name and leaves out the schema; SQL Server uses brackets,
    /// with the schema in front when one exists.
    /// </summary>
    private static string Quote(PosDbDialect dialect, RemoteTable table)
    {
        if (dialect == PosDbDialect.MySql)
            return $"`{SafeIdent(table.Name)}`";
        return string.IsNullOrWhiteSpace(table.Schema)
            ? $"[{SafeIdent(table.Name)}]"
            : $"[{SafeIdent(table.Schema)}].[{SafeIdent(table.Name)}]";
    }

    /// <summary>
    /// Trims whitespace and surrounding brackets or backticks, then allows only letters, digits,
    /// underscores and hyphens; anything else throws. For example, "[Order]" gives "Order", while
    /// "my table" throws because of the space.
    /// </summary>
    internal static string SafeIdent(string value)
    {
        var trimmed = value.Trim().Trim('[', ']', '`');
        if (trimmed.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-'))
            throw new InvalidOperationException($"'{value}' is not a safe table name.");
        return trimmed;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased; for example, "Product_Category_Mapping" gives
    /// "productcategorymapping".
    /// </summary>
    private static string NormalizeKey(string value)
        => new(value.Trim().Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
