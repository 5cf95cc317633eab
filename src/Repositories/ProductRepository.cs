/*
 * Reads and writes the Product table for the shelf: searching and browsing, list summaries, report
 * slices, brand filter lists, bulk import, image paths and clearing the shelf. Many queries skip
 * the row whose CloudId is the open-item marker, through StoreQuery in LINQ or an
 * IFNULL("CloudId", '') <> $open test in raw SQL. Search rows come from Filter and search totals
 * from ReadFilteredSummaryAsync, which build the same conditions, one as LINQ and one as SQL text
 * through AppendIn and AppendQuery. Three caches live on the instance: brand filter rows, cleared
 * by NoteShelfChanged after writes; stored brand spellings, refilled whenever brand rows are
 * rebuilt; and popular product ids, which expire after ten minutes. Most public members run their
 * work through RunAsync from the base repository.
 */
using System.Globalization;
using System.Text;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace dalsaNo.Repositories;

public class ProductRepository : Repository<Product>, IProductRepository
{
    /// <summary>
    /// CloudId value that marks the open-item row. Many queries exclude it, and ClearShelfAsync
    /// keeps it and repoints sale and purchase lines to it.
    /// </summary>
    private const string OpenItemCloudId = "__OPEN_ITEM__";

    /// <summary>
    /// Distinct non-blank brand spellings as stored, compared ignoring case. It stays null until
    /// BrandSpellingsAsync loads it or ReadBrandBucketsAsync rebuilds it. NoteShelfChanged does not
    /// clear it, so it is only refreshed when the brand rows are rebuilt.
    /// </summary>
    private List<string>? _storedBrands;

    /// <summary>Per-brand Count/LowCount/OnHand; null = rebuild. Invalidated in Add/Update/Delete.</summary>
    private IReadOnlyList<BrandFilterRow>? _brandRowsActive;

    /// <summary>Same but across every row (activeOnly = false).</summary>
    private IReadOnlyList<BrandFilterRow>? _brandRowsAny;

    public ProductRepository(SalonDbContext context, SalonDbGate gate)
        : base(context, gate)
    {
    }

    /// <summary>
    /// Each write override clears the brand rows before handing off to the base method, so the next
    /// ListBrandsAsync call rebuilds them from the table. The popular-id cache is not touched and
    /// expires on its own.
    /// </summary>
    public override Task<Product> AddAsync(Product entity)
    {
        NoteShelfChanged();
        return base.AddAsync(entity);
    }

    public override Task UpdateAsync(Product entity)
    {
        NoteShelfChanged();
        return base.UpdateAsync(entity);
    }

    public override Task DeleteAsync(Product entity)
    {
        NoteShelfChanged();
        return base.DeleteAsync(entity);
    }

    /// <summary>Drops the cached brand buckets so the next read rebuilds them.</summary>
    private void NoteShelfChanged()
    {
        // Only the two brand-row lists are cleared; _storedBrands and the popular ids keep their
        // values.
        _brandRowsActive = null;
        _brandRowsAny = null;
    }

    /// <summary>
    /// Active shelf rows with their category loaded, ordered by name and capped at 400. The rows
    /// are untracked, so editing them and saving changes nothing.
    /// </summary>
    public Task<IReadOnlyList<Product>> GetActiveAsync()
        => RunAsync<IReadOnlyList<Product>>(async () =>
            await StoreQuery(activeOnly: true)
                .Include(p => p.Category)
                .OrderBy(p => p.Name)
                .Take(400)
                .ToListAsync());

    /// <param name="brand">Filter to products of one brand; null/empty = all,
    /// matched after canonicalizing so every spelling of a brand returns the
    /// same products (brand names are free-typed otherwise).</param>
    /// <param name="unbrandedOnly">Only products with no brand at all. Takes
    /// precedence over <paramref name="brand"/>.</param>
    /// <param name="hideOutOfStock">Only products with stock on hand.</param>
    /// <param name="matchNameWithCode">A query that reads as a code still
    /// matches names, not only an exact barcode or SKU.</param>
    public Task<IReadOnlyList<Product>> SearchAsync(string? query, int? categoryId = null, bool activeOnly = true,
        bool lowStockOnly = false, int take = 200, ProductBrowseSort sort = ProductBrowseSort.Name, string? brand = null,
        bool unbrandedOnly = false, bool hideOutOfStock = false, bool matchNameWithCode = false)
        => RunAsync<IReadOnlyList<Product>>(async () =>
        {
            // A take of zero or less means 200; any other value is held to 1..400, so take 1000
            // gives 400.
            int limit = take <= 0 ? 200 : Math.Clamp(take, 1, 400);
            string raw = (query ?? string.Empty).Trim();
            // The chosen category plus every descendant, or null when no category is chosen.
            IReadOnlyList<int>? categoryIds = await ExpandCategoryIdsAsync(categoryId);
            // unbrandedOnly wins: the brand is dropped, so brandSpellings is null and Filter
            // applies the no-brand test instead.
            IReadOnlyList<string>? brandSpellings = await BrandSpellingsAsync(unbrandedOnly ? null : brand);
            // When BrandCatalog.KnownName maps the search text to a brand, that brand's stored
            // spellings are also matched exactly against Brand in the text search. When it yields
            // no brand, this is null.
            IReadOnlyList<string>? queryBrandSpellings = await BrandSpellingsAsync(BrandCatalog.KnownName(raw));
            IQueryable<Product> filtered = Filter(
                StoreQuery(activeOnly).Include(p => p.Category),
                query, categoryIds, lowStockOnly, brandSpellings, unbrandedOnly, queryBrandSpellings, matchNameWithCode);
            if (hideOutOfStock)
            {
                // Out-of-stock rows are dropped here, after Filter, so the fresh, popular and fill
                // steps only ever see in-stock rows.
                filtered = filtered.Where(p => p.Quantity > 0);
            }

            // Any non-blank query forces name order, whatever sort was asked for. Popular and
            // recent ordering apply only to plain browsing.
            if (!string.IsNullOrWhiteSpace(raw) || sort == ProductBrowseSort.Name)
            {
                return await filtered.OrderBy(p => p.Name).Take(limit).ToListAsync();
            }

            if (sort == ProductBrowseSort.Popular)
            {
                return await TakePopularAsync(filtered, limit);
            }

            // Every other sort value: most recently updated first, with ties broken by name.
            return await filtered.OrderByDescending(p => p.UpdatedAt).ThenBy(p => p.Name).Take(limit).ToListAsync();
        });

    /// <summary>Popular rail: fresh stock first, then most-sold, then the rest so it fills up.</summary>
    private async Task<IReadOnlyList<Product>> TakePopularAsync(IQueryable<Product> filtered, int limit)
    {
        // Popular ids are ranked over all sales, not over this filter. The Where below keeps only
        // those ids that pass it, so fewer than limit may survive.
        List<int> rankIds = await PopularIdsAsync(limit);
        List<Product> ranked = rankIds.Count == 0
            ? new List<Product>()
            : await filtered.Where(p => rankIds.Contains(p.Id)).ToListAsync();
        Dictionary<int, Product> byId = ranked.ToDictionary(p => p.Id);
        var items = new List<Product>(limit);
        // Fresh means updated in the last 12 hours and in stock, and at most 12 such rows lead the
        // list. Example with limit 20: 5 fresh rows, and 20 popular ids of which 8 pass the filter
        // and 2 are already fresh, give 11 rows; the final query then adds 9 more.
        DateTime freshSince = DateTime.UtcNow.AddHours(-12);
        List<Product> fresh = await filtered
            .Where(p => p.UpdatedAt >= freshSince && p.Quantity > 0)
            .OrderByDescending(p => p.UpdatedAt)
            .Take(12)
            .ToListAsync();
        foreach (Product item in fresh)
        {
            items.Add(item);
            if (items.Count >= limit)
            {
                return items;
            }
        }

        // Walks the ids in sales order so the ranking holds. The filtered rows came back from the
        // database in no set order and are only looked up through byId.
        foreach (int id in rankIds)
        {
            // Skips ids already added from the fresh list.
            if (items.Any(p => p.Id == id))
            {
                continue;
            }

            if (byId.TryGetValue(id, out Product? match))
            {
                items.Add(match);
            }

            if (items.Count >= limit)
            {
                return items;
            }
        }

        if (items.Count >= limit)
        {
            return items;
        }

        // Tops up with the most recently updated rows not already listed. limit - items.Count is
        // positive here, because a full list returned earlier.
        HashSet<int> have = items.Select(p => p.Id).ToHashSet();
        items.AddRange(await filtered.Where(p => !have.Contains(p.Id))
            .OrderByDescending(p => p.UpdatedAt).ThenBy(p => p.Name).Take(limit - items.Count).ToListAsync());
        return items;
    }

    /// <summary>Product ids most-sold over the last 90 days (paid orders).</summary>
    private async Task<List<int>> PopularIdsAsync(int limit)
    {
        // Reuses the last ranking when it was built for the same limit less than ten minutes ago.
        // A call with a different limit rebuilds the ranking and replaces it.
        if (_popularIds is not null && _popularLimit == limit && DateTime.UtcNow - _popularAtUtc < TimeSpan.FromMinutes(10))
        {
            return _popularIds;
        }

        // Ranks products by units sold on Paid and PartialRefund orders from the last 90 days.
        // Quantities are summed as double, and products with equal totals come back in database
        // order.
        DateTime since = DateTime.Now.AddDays(-90);
        var ranked = await Context.SaleLines.AsNoTracking()
            .Where(l => l.SaleOrder != null && l.SaleOrder.CreatedAt >= since
                        && (l.SaleOrder.Status == OrderStatus.Paid || l.SaleOrder.Status == OrderStatus.PartialRefund))
            .GroupBy(l => l.ProductId)
            .Select(g => new { Id = g.Key, Qty = g.Sum(x => (double)x.Quantity) })
            .OrderByDescending(x => x.Qty)
            .Take(limit)
            .ToListAsync();
        _popularIds = ranked.Select(x => x.Id).ToList();
        _popularLimit = limit;
        _popularAtUtc = DateTime.UtcNow;
        return _popularIds;
    }

    /// <summary>
    /// Popular ranking cache: the ids, the limit they were ranked for, and when they were ranked,
    /// in UTC. Writes do not clear it.
    /// </summary>
    private List<int>? _popularIds;
    private int _popularLimit;
    private DateTime _popularAtUtc;

    /// <summary>
    /// Totals for the same filters as SearchAsync, computed in SQL. matchNameWithCode is always
    /// true here, so a code-like query is counted by substring match over names and codes, not only
    /// by exact barcode or SKU.
    /// </summary>
    public Task<ProductListSummary> SummarizeAsync(string? query, int? categoryId = null, bool activeOnly = true,
        bool lowStockOnly = false, string? brand = null, bool unbrandedOnly = false)
        => RunAsync<ProductListSummary>(async () =>
        {
            IReadOnlyList<string>? spellings = await BrandSpellingsAsync(unbrandedOnly ? null : brand);
            IReadOnlyList<string>? queryBrand = await BrandSpellingsAsync(BrandCatalog.KnownName(query));
            return await ReadFilteredSummaryAsync(activeOnly, await ExpandCategoryIdsAsync(categoryId),
                lowStockOnly, spellings, unbrandedOnly, query, queryBrand, matchNameWithCode: true);
        });

    /// <summary>
    /// Only Name and Quantity are filled on the returned rows; see ReadLowStockCoreAsync.
    /// </summary>
    public Task<IReadOnlyList<Product>> GetLowStockAsync(int take = 8)
        => RunAsync<IReadOnlyList<Product>>(
            async () => (await ReadLowStockCoreAsync(take)).Items);

    /// <summary>
    /// take 1 keeps the list query to a single row; only the separate count is used.
    /// </summary>
    public Task<int> CountLowStockAsync()
        => RunAsync<int>(async () => (await ReadLowStockCoreAsync(take: 1)).TotalCount);

    /// <summary>
    /// One call for "Need restock": the first page of rows plus the true total
    /// count. Ordered by stock on hand, lowest first.
    /// </summary>
    public Task<(IReadOnlyList<Product> Items, int Total)> ReadLowStockStripAsync(int take = 8)
        => RunAsync(() => ReadLowStockCoreAsync(take));

    /// <summary>
    /// Value is the sum of Quantity times Cost over active rows. Missing counts active rows whose
    /// Cost is at or below zero. With no rows, SUM yields NULL, which IFNULL or the IsDBNull checks
    /// turn into 0.
    /// </summary>
    public Task<(decimal Value, int Missing)> ReadShelfValueAsync()
        => RunAsync<(decimal ShelfValue, int MissingCost)>(async () =>
        {
            // The raw command uses EF's own connection, which is opened here so the reader can run
            // on it.
            await Context.Database.OpenConnectionAsync();
            await using System.Data.Common.DbCommand cmd = Context.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = """
                              SELECT
                                IFNULL(SUM(CASE WHEN "IsActive" = 1 THEN CAST("Quantity" AS REAL) * CAST("Cost" AS REAL) ELSE 0 END), 0),
                                SUM(CASE WHEN "IsActive" = 1 AND CAST("Cost" AS REAL) <= 0 AND IFNULL("CloudId", '') <> $open THEN 1 ELSE 0 END)
                              FROM "Products"
                              WHERE IFNULL("CloudId", '') <> $open
                              """;
            System.Data.Common.DbParameter p = cmd.CreateParameter();
            p.ParameterName = "$open";
            p.Value = OpenItemCloudId;
            cmd.Parameters.Add(p);

            await using System.Data.Common.DbDataReader reader = await cmd.ExecuteReaderAsync();
            // An aggregate without GROUP BY returns one row, so this branch only covers a reader
            // that returns none.
            if (!await reader.ReadAsync()) return (0m, 0);
            decimal value = reader.IsDBNull(0) ? 0m : Convert.ToDecimal(reader.GetValue(0));
            int missing = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
            return (value, missing);
        });

    /// <summary>
    /// Returns 0 when no open-item row exists, since 0 is the default of int.
    /// </summary>
    public Task<int> OpenItemIdAsync() => RunAsync<int>(() =>
        DbSet.AsNoTracking().Where(p => p.CloudId == OpenItemCloudId)
            .Select(p => p.Id).FirstOrDefaultAsync());

    /// <summary>Current cost per product id, read in slices of 400 ids.</summary>
    public Task<IReadOnlyDictionary<int, decimal>> CostsForAsync(IReadOnlyCollection<int> productIds)
        => RunAsync<IReadOnlyDictionary<int, decimal>>(async () =>
        {
            var costs = new Dictionary<int, decimal>();
            // Ids of zero or less are dropped and duplicates merged. For example, 950 ids are read
            // in slices of 400, 400 and 150, which keeps each IN list bounded. Ids with no row are
            // absent from the result.
            List<int> ids = productIds.Where(id => id > 0).Distinct().ToList();
            for (int i = 0; i < ids.Count; i += 400)
            {
                List<int> slice = ids.Skip(i).Take(400).ToList();
                var rows = await DbSet.AsNoTracking()
                    .Where(p => slice.Contains(p.Id))
                    .Select(p => new { p.Id, p.Cost })
                    .ToListAsync();
                foreach (var row in rows)
                {
                    costs[row.Id] = row.Cost;
                }
            }

            return costs;
        });

    /// <summary>Every shelf item except the open-item row, with only the report columns.</summary>
    public Task<IReadOnlyList<Product>> ListReportShelfAsync() => RunAsync<IReadOnlyList<Product>>(async () => (await Context.Products.AsNoTracking()
        .Where(p => p.CloudId != OpenItemCloudId)
        .Select(p => new Product
        {
            Id = p.Id, Name = p.Name, Sku = p.Sku, Barcode = p.Barcode,
            Quantity = p.Quantity, Cost = p.Cost, Price = p.Price,
            LowStockThreshold = p.LowStockThreshold, IsActive = p.IsActive, CloudId = p.CloudId,
            CreatedAt = p.CreatedAt, UpdatedAt = p.UpdatedAt, Brand = p.Brand
        })
        .ToListAsync())!);

    /// <summary>
    /// Active rows at or below their low-stock threshold, lowest stock first, then by name. The
    /// fourth column is the threshold, and ReadShelfSliceAsync reads it into LowStockThreshold.
    /// </summary>
    public Task<IReadOnlyList<Product>> ReadLowStockReportAsync(int take = 20)
        => RunAsync<IReadOnlyList<Product>>(() => ReadShelfSliceAsync(
            """
            SELECT "Id", "Name", CAST("Quantity" AS REAL), CAST("LowStockThreshold" AS REAL), CAST("Price" AS REAL)
            FROM "Products"
            WHERE IFNULL("CloudId", '') <> $open AND "IsActive" = 1
              AND CAST("Quantity" AS REAL) <= CAST("LowStockThreshold" AS REAL)
            ORDER BY CAST("Quantity" AS REAL), "Name"
            LIMIT $take
            """, take, includeThreshold: true));

    /// <summary>
    /// Active rows with Cost at or below zero, most stock first. Price is selected in both the
    /// third and fourth columns. ReadShelfSliceAsync reads the fourth column into Price when
    /// includeThreshold is false.
    /// </summary>
    public Task<IReadOnlyList<Product>> ReadMissingCostReportAsync(int take = 20)
        => RunAsync<IReadOnlyList<Product>>(() => ReadShelfSliceAsync(
            """
            SELECT "Id", "Name", CAST("Quantity" AS REAL), CAST("Price" AS REAL), CAST("Price" AS REAL)
            FROM "Products"
            WHERE IFNULL("CloudId", '') <> $open AND "IsActive" = 1
              AND CAST("Cost" AS REAL) <= 0
            ORDER BY CAST("Quantity" AS REAL) DESC, "Name"
            LIMIT $take
            """, take, includeThreshold: false));

    /// <summary>
    /// Lists in-stock rows whose baseline (CreatedAt, else UpdatedAt) and last sale both fall on or
    /// before cutoff, with the oldest activity first. Only orders in status 1 created within the
    /// last three years count as sales, and a row with none falls back to its baseline. Example:
    /// created 200 days ago, last sold 150 days ago, cutoff 90 days ago: listed, with its last
    /// activity 150 days ago.
    /// </summary>
    public Task<IReadOnlyList<Product>> ReadAgingReportAsync(DateTime cutoff, int take = 20)
        => RunAsync<IReadOnlyList<Product>>(async () =>
        {
            // take is held to 1..40, so 0 gives 1 and 100 gives 40.
            int limit = Math.Clamp(take, 1, 40);
            // Dates are passed as yyyy-MM-dd text and compared against substr(..., 1, 10) of the
            // stored values. The test is therefore by calendar day, and stored text must begin
            // with that pattern to compare correctly.
            string since = DateTime.Today.AddYears(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string cut = cutoff.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            await Context.Database.OpenConnectionAsync();
            await using System.Data.Common.DbCommand cmd = Context.Database.GetDbConnection().CreateCommand();
            // The order conditions sit in the LEFT JOIN's ON clause rather than in WHERE. Products
            // with no qualifying sale therefore still appear, with a NULL last-sale date, instead
            // of being dropped.
            cmd.CommandText = """
                              SELECT p."Id",
                                     p."Name",
                                     CAST(p."Quantity" AS REAL),
                                     IFNULL(p."CreatedAt", p."UpdatedAt"),
                                     MAX(IFNULL(o."PaidAt", o."CreatedAt"))
                              FROM "Products" p
                              LEFT JOIN "SaleLines" l ON l."ProductId" = p."Id"
                              LEFT JOIN "SaleOrders" o ON o."Id" = l."SaleOrderId"
                                  AND o."Status" = 1
                                  AND IFNULL(o."CreatedAt", '') >= $since
                              WHERE IFNULL(p."CloudId", '') <> $open
                                AND CAST(p."Quantity" AS REAL) > 0
                              GROUP BY p."Id", p."Name", p."Quantity", IFNULL(p."CreatedAt", p."UpdatedAt")
                              HAVING substr(IFNULL(p."CreatedAt", p."UpdatedAt"), 1, 10) <= $cut
                                 AND substr(IFNULL(MAX(IFNULL(o."PaidAt", o."CreatedAt")), IFNULL(p."CreatedAt", p."UpdatedAt")), 1, 10) <= $cut
                              ORDER BY IFNULL(MAX(IFNULL(o."PaidAt", o."CreatedAt")), IFNULL(p."CreatedAt", p."UpdatedAt"))
                              LIMIT $take
                              """;
            System.Data.Common.DbParameter pOpen = cmd.CreateParameter();
            pOpen.ParameterName = "$open";
            pOpen.Value = OpenItemCloudId;
            cmd.Parameters.Add(pOpen);
            System.Data.Common.DbParameter pSince = cmd.CreateParameter();
            pSince.ParameterName = "$since";
            pSince.Value = since;
            cmd.Parameters.Add(pSince);
            System.Data.Common.DbParameter pCut = cmd.CreateParameter();
            pCut.ParameterName = "$cut";
            pCut.Value = cut;
            cmd.Parameters.Add(pCut);
            System.Data.Common.DbParameter pTake = cmd.CreateParameter();
            pTake.ParameterName = "$take";
            pTake.Value = limit;
            cmd.Parameters.Add(pTake);

            var rows = new List<Product>();
            await using System.Data.Common.DbDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The returned rows reuse Product fields: CreatedAt carries the baseline date and
                // UpdatedAt the last sale date, both trimmed to the day. An unreadable baseline
                // falls back to today, and an unreadable sale date falls back to the baseline.
                DateTime baseline = ReadReportDate(reader, 3) ?? DateTime.Today;
                DateTime lastSold = ReadReportDate(reader, 4) ?? baseline;
                rows.Add(new Product
                {
                    Id = reader.GetInt32(0),
                    Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    Quantity = reader.IsDBNull(2) ? 0 : Convert.ToDecimal(reader.GetValue(2)),
                    CreatedAt = baseline.Date,
                    UpdatedAt = lastSold.Date
                });
            }

            return rows;
        });

    /// <summary>
    /// Runs one report query with $open and a clamped $take, and maps each row into a partial
    /// Product. Columns 0 to 2 are Id, Name and Quantity. Column 3 goes to LowStockThreshold or to
    /// Price, depending on includeThreshold.
    /// </summary>
    private async Task<IReadOnlyList<Product>> ReadShelfSliceAsync(string sql, int take, bool includeThreshold)
    {
        int limit = Math.Clamp(take, 1, 40);
        await Context.Database.OpenConnectionAsync();
        await using System.Data.Common.DbCommand cmd = Context.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = sql;
        System.Data.Common.DbParameter pOpen = cmd.CreateParameter();
        pOpen.ParameterName = "$open";
        pOpen.Value = OpenItemCloudId;
        cmd.Parameters.Add(pOpen);
        System.Data.Common.DbParameter pTake = cmd.CreateParameter();
        pTake.ParameterName = "$take";
        pTake.Value = limit;
        cmd.Parameters.Add(pTake);

        var items = new List<Product>();
        await using System.Data.Common.DbDataReader reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var item = new Product
            {
                Id = reader.GetInt32(0),
                Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                Quantity = reader.IsDBNull(2) ? 0 : Convert.ToDecimal(reader.GetValue(2))
            };
            if (includeThreshold)
            {
                item.LowStockThreshold = reader.IsDBNull(3) ? 0 : Convert.ToDecimal(reader.GetValue(3));
            }
            else
            {
                item.Price = reader.IsDBNull(3) ? 0 : Convert.ToDecimal(reader.GetValue(3));
            }

            items.Add(item);
        }

        return items;
    }

    /// <summary>Reads DATE/DATETIME cells the provider stores as text.</summary>
    private static DateTime? ReadReportDate(System.Data.Common.DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        object value = reader.GetValue(ordinal);
        if (value is DateTime direct)
        {
            return direct;
        }

        // Text values are parsed with the current culture. Text that does not parse yields null,
        // and each caller chooses its own fallback.
        return DateTime.TryParse(Convert.ToString(value), out DateTime parsed) ? parsed : null;
    }

    /// <summary>
    /// Runs two commands on one connection, both with the same low-stock condition: an unlimited
    /// COUNT for the true total, and a list capped at take, held to 1..40. List rows carry only
    /// Name and Quantity, so Id stays at its default.
    /// </summary>
    private async Task<(IReadOnlyList<Product> Items, int TotalCount)> ReadLowStockCoreAsync(int take)
    {
        int limit = Math.Clamp(take, 1, 40);
        await Context.Database.OpenConnectionAsync();
        await using System.Data.Common.DbCommand countCmd = Context.Database.GetDbConnection().CreateCommand();
        countCmd.CommandText = """
                               SELECT COUNT(*)
                               FROM "Products"
                               WHERE IFNULL("CloudId", '') <> $open AND "IsActive" = 1
                                 AND CAST("Quantity" AS REAL) <= CAST("LowStockThreshold" AS REAL)
                               """;
        System.Data.Common.DbParameter pOpen = countCmd.CreateParameter();
        pOpen.ParameterName = "$open";
        pOpen.Value = OpenItemCloudId;
        countCmd.Parameters.Add(pOpen);
        // ExecuteScalarAsync can return null, and ?? 0 makes Convert.ToInt32 yield 0 in that case.
        int count = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        await using System.Data.Common.DbCommand listCmd = Context.Database.GetDbConnection().CreateCommand();
        listCmd.CommandText = """
                              SELECT "Name", CAST("Quantity" AS REAL)
                              FROM "Products"
                              WHERE IFNULL("CloudId", '') <> $open AND "IsActive" = 1
                                AND CAST("Quantity" AS REAL) <= CAST("LowStockThreshold" AS REAL)
                              ORDER BY CAST("Quantity" AS REAL), "Name"
                              LIMIT $take
                              """;
        System.Data.Common.DbParameter pOpen2 = listCmd.CreateParameter();
        pOpen2.ParameterName = "$open";
        pOpen2.Value = OpenItemCloudId;
        listCmd.Parameters.Add(pOpen2);
        System.Data.Common.DbParameter pTake = listCmd.CreateParameter();
        pTake.ParameterName = "$take";
        pTake.Value = limit;
        listCmd.Parameters.Add(pTake);

        var items = new List<Product>();
        await using System.Data.Common.DbDataReader reader = await listCmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            items.Add(new Product
            {
                Name = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                Quantity = reader.IsDBNull(1) ? 0 : Convert.ToDecimal(reader.GetValue(1))
            });
        }

        return ((IReadOnlyList<Product>)items, count);
    }

    /// <summary>One save: find, edit, move on. A missing row does no save and leaves the cache alone.</summary>
    public Task<Product?> SaveEditorAsync(int id, Action<Product> edit)
        => RunAsync<Product?>(async () =>
        {
            // FindAsync returns a tracked entity, so whatever edit changes is written by the
            // SaveChangesAsync below.
            Product? row = await DbSet.FindAsync(id).AsTask().ConfigureAwait(false);
            if (row is null)
            {
                return null;
            }

            edit(row);
            // UpdatedAt is set after edit, so any value the callback assigns is overwritten. It
            // also makes the row count as fresh for the Popular rail.
            row.UpdatedAt = DateTime.UtcNow;
            await Context.SaveChangesAsync().ConfigureAwait(false);
            // Brand rows are cleared only after the save succeeds; a save that throws leaves them
            // as they were.
            NoteShelfChanged();
            return row;
        });

    /// <summary>Untracked product query that never includes the open-item row.</summary>
    private IQueryable<Product> StoreQuery(bool activeOnly)
    {
        // EF Core compares CloudId with C# null semantics, so rows with a null CloudId pass this
        // test, which matches the IFNULL form used in the raw SQL.
        IQueryable<Product> q = DbSet.AsNoTracking().Where(p => p.CloudId != OpenItemCloudId);
        if (activeOnly)
        {
            q = q.Where(p => p.IsActive);
        }

        return q;
    }

    /// <summary>
    /// Returns the cached brand rows for the requested scope straight away. Otherwise it builds
    /// them inside RunAsync and caches them. The second check inside the body reuses rows that
    /// another call built after the first check.
    /// </summary>
    public Task<IReadOnlyList<BrandFilterRow>> ListBrandsAsync(bool activeOnly = true)
    {
        IReadOnlyList<BrandFilterRow>? cached = activeOnly ? _brandRowsActive : _brandRowsAny;
        if (cached is not null)
        {
            return Task.FromResult(cached);
        }

        return RunAsync<IReadOnlyList<BrandFilterRow>>(async () =>
        {
            IReadOnlyList<BrandFilterRow>? inner = activeOnly ? _brandRowsActive : _brandRowsAny;
            if (inner is not null)
            {
                return inner;
            }

            // Buckets are per stored spelling, and merging happens here through
            // BrandCatalog.Canonical. Spellings that map to one name become a single row with
            // summed Count, LowCount and OnHand. Example: buckets of 10 and 3 whose spellings
            // canonicalize alike give one row with Count 13.
            List<(string? Brand, int Total, int Low, decimal OnHand)> buckets = await ReadBrandBucketsAsync(activeOnly);
            var byBrand = new Dictionary<string, (int Count, int LowCount, decimal OnHand)>(StringComparer.OrdinalIgnoreCase);
            int noBrandCount = 0, noBrandLow = 0;
            decimal noBrandValue = 0m;
            int total = 0, totalLow = 0;
            decimal totalValue = 0m;
            foreach ((string? brand, int bucketTotal, int bucketLow, decimal bucketValue) in buckets)
            {
                total += bucketTotal;
                totalLow += bucketLow;
                totalValue += bucketValue;
                // Buckets whose canonical form is empty feed the No brand row instead of a named
                // brand.
                string canon = BrandCatalog.Canonical(brand);
                if (string.IsNullOrEmpty(canon))
                {
                    noBrandCount += bucketTotal;
                    noBrandLow += bucketLow;
                    noBrandValue += bucketValue;
                    continue;
                }

                if (byBrand.TryGetValue(canon, out (int Count, int LowCount, decimal OnHand)
                        agg))
                {
                    byBrand[canon] = (agg.Count + bucketTotal, agg.LowCount + bucketLow, agg.OnHand + bucketValue);
                }
                else
                {
                    byBrand[canon] = (bucketTotal, bucketLow, bucketValue);
                }
            }

            // Row order is All first, then No brand when it has any rows, then brands
            // alphabetically ignoring case. OnHand sums units of Quantity, not money.
            var rows = new List<BrandFilterRow>(byBrand.Count + 2)
            {
                new() { Id = "all", Name = "All", Count = total, LowCount = totalLow, OnHand = totalValue }
            };
            if (noBrandCount > 0)
            {
                rows.Add(new BrandFilterRow { Id = "none", Name = "No brand", Count = noBrandCount, LowCount = noBrandLow, OnHand = noBrandValue });
            }

            rows.AddRange(byBrand
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new BrandFilterRow
                {
                    Id = pair.Key, Name = pair.Key, Count = pair.Value.Count, LowCount = pair.Value.LowCount, OnHand = pair.Value.OnHand
                }));
            IReadOnlyList<BrandFilterRow> built = rows;
            if (activeOnly)
            {
                _brandRowsActive = built;
            }
            else
            {
                _brandRowsAny = built;
            }

            return built;
        });
    }

    /// <summary>Fills in missing brands, then drops the cached brand rows.</summary>
    public Task<int> FillMissingBrandsAsync() => RunAsync(async () =>
    {
        int filled = await BrandFill.ApplyAsync(Context);
        NoteShelfChanged();
        return filled;
    });

    /// <summary>One pass over every stored brand spelling with its count,
    /// low-stock count and units on hand; also refreshes the cached
    /// spellings.</summary>
    private async Task<List<(string? Brand, int Total, int Low, decimal OnHand)>> ReadBrandBucketsAsync(bool activeOnly)
    {
        // Only this fixed clause is interpolated into the SQL text; the open marker is bound as a
        // parameter.
        string activeSql = activeOnly ? " AND \"IsActive\" = 1" : string.Empty;
        await Context.Database.OpenConnectionAsync();
        try
        {
            await using System.Data.Common.DbCommand cmd = Context.Database.GetDbConnection().CreateCommand();
            // One row per raw stored spelling, with NULL and empty Brand sharing the '' bucket.
            // The last column is the summed Quantity.
            cmd.CommandText = $"""
                               SELECT IFNULL("Brand", ''),
                                      COUNT(*),
                                      SUM(CASE WHEN CAST("Quantity" AS REAL) <= CAST("LowStockThreshold" AS REAL) THEN 1 ELSE 0 END),
                                      IFNULL(SUM(CAST("Quantity" AS REAL)), 0)
                               FROM "Products"
                               WHERE IFNULL("CloudId", '') <> $open{activeSql}
                               GROUP BY IFNULL("Brand", '')
                               """;
            System.Data.Common.DbParameter openParam = cmd.CreateParameter();
            openParam.ParameterName = "$open";
            openParam.Value = OpenItemCloudId;
            cmd.Parameters.Add(openParam);

            var rows = new List<(string? Brand, int Total, int Low, decimal OnHand)>();
            await using System.Data.Common.DbDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add((reader.IsDBNull(0) ? null : reader.GetString(0), Convert.ToInt32(reader.GetValue(1)), Convert.ToInt32(reader.GetValue(2)), Convert.ToDecimal(reader.GetValue(3))));
            }

            // The stored spellings are refreshed from these buckets. After an active-only build,
            // they hold only spellings used by active rows.
            _storedBrands = rows
                .Select(row => row.Brand)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()!;
            return rows;
        }
        finally
        {
            // The connection is closed even when the query throws.
            await Context.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// SQL twin of Filter for the summary. It returns the row count, the low-stock count, the
    /// out-of-stock count (Quantity at or below zero) and the stock value as Quantity times Cost.
    /// Conditions and their parameters are collected side by side, then bound by name.
    /// </summary>
    private async Task<ProductListSummary> ReadFilteredSummaryAsync(bool activeOnly, IReadOnlyList<int>? categoryIds,
        bool lowStockOnly, IReadOnlyList<string>? brandSpellings, bool unbrandedOnly, string? query,
        IReadOnlyList<string>? queryBrandSpellings, bool matchNameWithCode)
    {
        var sql = new StringBuilder("""
                                    SELECT COUNT(*),
                                           IFNULL(SUM(CASE WHEN CAST("Quantity" AS REAL) <= CAST("LowStockThreshold" AS REAL) THEN 1 ELSE 0 END), 0),
                                           IFNULL(SUM(CASE WHEN CAST("Quantity" AS REAL) <= 0 THEN 1 ELSE 0 END), 0),
                                           IFNULL(SUM(CAST("Quantity" AS REAL) * CAST("Cost" AS REAL)), 0)
                                    FROM "Products"
                                    WHERE IFNULL("CloudId", '') <> $open
                                    """);
        var parameters = new List<(string Name, object Value)> { ("$open", OpenItemCloudId) };
        if (activeOnly)
        {
            sql.Append(" AND \"IsActive\" = 1");
        }

        // Category ids bind as $c0, $c1 and so on, and brand spellings as $b0 onward. The prefixes
        // keep these names apart from $open, $code, $like and the $qb names.
        AppendIn(sql, parameters, "CategoryId", categoryIds?.Select(id => (object)id).ToList(), "c");
        if (unbrandedOnly)
        {
            sql.Append(" AND (\"Brand\" IS NULL OR \"Brand\" = '')");
        }
        else
        {
            AppendIn(sql, parameters, "Brand", brandSpellings?.Cast<object>().ToList(), "b");
        }

        if (lowStockOnly)
        {
            sql.Append(" AND CAST(\"Quantity\" AS REAL) <= CAST(\"LowStockThreshold\" AS REAL)");
        }

        AppendQuery(sql, parameters, query, queryBrandSpellings, matchNameWithCode);
        await Context.Database.OpenConnectionAsync();
        try
        {
            await using System.Data.Common.DbCommand cmd = Context.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = sql.ToString();
            foreach ((string name, object value) in parameters)
            {
                System.Data.Common.DbParameter param = cmd.CreateParameter();
                param.ParameterName = name;
                param.Value = value;
                cmd.Parameters.Add(param);
            }

            await using System.Data.Common.DbDataReader reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return new ProductListSummary(0, 0, 0, 0m);
            }

            return new ProductListSummary(
                Convert.ToInt32(reader.GetValue(0)),
                Convert.ToInt32(reader.GetValue(1)),
                Convert.ToInt32(reader.GetValue(2)),
                Convert.ToDecimal(reader.GetValue(3)));
        }
        finally
        {
            await Context.Database.CloseConnectionAsync();
        }
    }

    private static void AppendIn(StringBuilder sql, List<(string Name, object Value)> parameters, string column,
        IReadOnlyList<object>? values, string prefix)
    {
        // A null or empty list adds no clause, so it means no filter rather than matching nothing.
        // Example: ids 3 and 7 add AND "CategoryId" IN ($c0, $c1).
        if (values is null || values.Count <= 0)
        {
            return;
        }

        var names = new string[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            names[i] = "$" + prefix + i.ToString();
            parameters.Add((names[i], values[i]));
        }

        sql.Append(" AND \"").Append(column).Append("\" IN (").Append(string.Join(", ", names)).Append(')');
    }

    private static void AppendQuery(StringBuilder sql, List<(string Name, object Value)> parameters, string? query,
        IReadOnlyList<string>? queryBrandSpellings, bool matchNameWithCode)
    {
        string raw = (query ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return;
        }

        // Same code rule as in Filter: a code-like query matches exact barcode or SKU only, unless
        // matchNameWithCode asks for the text search.
        if (LooksLikeCode(raw) && !matchNameWithCode)
        {
            sql.Append(" AND (\"Barcode\" = $code OR \"Sku\" = $code)");
            parameters.Add(("$code", raw));
            return;
        }

        // % and _ are removed from the text so that typed characters cannot act as LIKE wildcards;
        // for example, 50% becomes %50%. COLLATE NOCASE makes each match ignore ASCII case.
        string like = "%" + raw.Replace("%", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal) + "%";
        parameters.Add(("$like", like));
        sql.Append(" AND (\r\n    \"Name\" LIKE $like COLLATE NOCASE")
            .Append("\r\n    OR IFNULL(\"SearchAlias\", '') LIKE $like COLLATE NOCASE")
            .Append("\r\n    OR IFNULL(\"Sku\", '') LIKE $like COLLATE NOCASE")
            .Append("\r\n    OR IFNULL(\"Barcode\", '') LIKE $like COLLATE NOCASE")
            .Append("\r\n    OR IFNULL(\"Brand\", '') LIKE $like COLLATE NOCASE")
            .Append("\r\n    OR IFNULL(\"VendorName\", '') LIKE $like COLLATE NOCASE");
        // Brand spellings from the query are ORed inside the same parentheses, which the final
        // Append closes.
        if (queryBrandSpellings is not null && queryBrandSpellings.Count > 0)
        {
            var names = new string[queryBrandSpellings.Count];
            for (int i = 0; i < queryBrandSpellings.Count; i++)
            {
                names[i] = "$qb" + i.ToString();
                parameters.Add((names[i], queryBrandSpellings[i]));
            }

            sql.Append(" OR \"Brand\" IN (").Append(string.Join(", ", names)).Append(')');
        }

        sql.Append(')');
    }

    /// <summary>Every distinct stored spelling that canonicalizes to
    /// <paramref name="brand"/>, so a filter by "RedKen" also matches "Redken"
    /// and vice versa. Null when it filters nothing. The (usually handful of)
    /// stored spellings are cached, so repeated filter changes skip the
    /// full-table DISTINCT; the cache is refreshed whenever the brand rows
    /// are rebuilt.</summary>
    private async Task<IReadOnlyList<string>?> BrandSpellingsAsync(string? brand)
    {
        // A null or blank canonical form means no brand filter, so null is returned.
        string name = BrandCatalog.Canonical(brand);
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Loaded once from the table when empty; ReadBrandBucketsAsync replaces it on every
        // brand-row rebuild.
        _storedBrands ??= await DbSet.AsNoTracking()
            .Where(p => p.CloudId != OpenItemCloudId && p.Brand != null && p.Brand != "")
            .Select(p => p.Brand!)
            .Distinct()
            .ToListAsync();
        List<string> spellings = _storedBrands
            .Where(b => BrandCatalog.Same(b, name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The canonical name is always in the list, so a brand with no stored spelling yet still
        // yields a filter that matches that exact name.
        if (!spellings.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            spellings.Add(name);
        }

        return spellings;
    }

    /// <summary>
    /// LINQ form of the shared search filter. Every condition is ANDed onto q, and null or empty
    /// lists add nothing.
    /// </summary>
    private static IQueryable<Product> Filter(IQueryable<Product> q, string? query, IReadOnlyList<int>? categoryIds,
        bool lowStockOnly, IReadOnlyList<string>? brandSpellings = null, bool unbrandedOnly = false,
        IReadOnlyList<string>? queryBrandSpellings = null, bool matchNameWithCode = false)
    {
        if (categoryIds is not null && categoryIds.Count > 0)
        {
            q = q.Where(p => p.CategoryId != null && categoryIds.Contains(p.CategoryId.Value));
        }

        if (unbrandedOnly)
        {
            q = q.Where(p => p.Brand == null || p.Brand == "");
        }
        else if (brandSpellings is not null && brandSpellings.Count > 0)
        {
            // Contains on the list becomes an IN test, which is an exact match on each stored
            // spelling.
            q = q.Where(p => p.Brand != null && brandSpellings.Contains(p.Brand));
        }

        if (lowStockOnly)
        {
            q = q.Where(p => p.Quantity <= p.LowStockThreshold);
        }

        string raw = (query ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return q;
        }

        // A query that looks like a code matches only an exact barcode or SKU,
        // so typing a code never lands on products whose names merely contain it.
        if (LooksLikeCode(raw) && !matchNameWithCode)
        {
            return q.Where(p => (p.Barcode != null && p.Barcode == raw)
                                || (p.Sku != null && p.Sku == raw));
        }

        // The text search is a lowercase substring match on name, alias, SKU, barcode, brand and
        // vendor. A brand spelling taken from the query also matches Brand exactly.
        string t = raw.ToLower();
        bool includeQueryBrandSpellings = queryBrandSpellings is not null && queryBrandSpellings.Count > 0;
        return q.Where(p => p.Name.ToLower().Contains(t)
                            || (p.SearchAlias != null && p.SearchAlias.ToLower().Contains(t))
                            || (p.Sku != null && p.Sku.ToLower().Contains(t))
                            || (p.Barcode != null && p.Barcode.ToLower().Contains(t))
                            || (p.Brand != null && (p.Brand.ToLower().Contains(t)
                                || (includeQueryBrandSpellings && queryBrandSpellings!.Contains(p.Brand))))
                            || (p.VendorName != null && p.VendorName.ToLower().Contains(t)));
    }

    /// <summary>
    /// Expands a category to itself and all its descendants by repeated passes over every category
    /// row, until a pass adds nothing. Example: 3 with child 7 and grandchild 9 adds 7 on the first
    /// pass, and adds 9 on the same or the next pass depending on row order. HashSet.Add refuses
    /// repeats, so a parent cycle still ends.
    /// </summary>
    private async Task<IReadOnlyList<int>?> ExpandCategoryIdsAsync(int? categoryId)
    {
        if (categoryId is null or <= 0)
        {
            return null;
        }

        var rows = await Context.ProductCategories.AsNoTracking()
            .Select(c => new { c.Id, c.ParentId })
            .ToListAsync();
        var included = new HashSet<int> { categoryId.Value };
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var row in rows)
            {
                if (row.ParentId is int parent && included.Contains(parent) && included.Add(row.Id))
                {
                    grew = true;
                }
            }
        }

        return included.ToList();
    }

    /// <summary>
    /// A code is 8 to 14 letters or digits and nothing else: 012345678905 qualifies, while shampoo
    /// (7 letters) and any text with a space do not.
    /// </summary>
    private static bool LooksLikeCode(string text)
        => text.Length is >= 8 and <= 14 && text.All(char.IsLetterOrDigit);

    /// <summary>
    /// Exact barcode or SKU match on a tracked query. Blank input returns null without querying.
    /// With activeOnly false, inactive rows are matched too.
    /// </summary>
    public Task<Product?> GetByBarcodeAsync(string barcode, bool activeOnly = true)
        => RunAsync<Product?>(() =>
        {
            string code = (barcode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                return Task.FromResult<Product?>(null);
            }

            IQueryable<Product> q = DbSet.AsQueryable();
            if (activeOnly)
            {
                q = q.Where(p => p.IsActive);
            }

            return q.FirstOrDefaultAsync(p => (p.Barcode != null && p.Barcode == code)
                                              || (p.Sku != null && p.Sku == code));
        });

    /// <summary>
    /// Adds delta to the tracked row and saves; a negative delta removes stock. An unknown id does
    /// nothing and leaves the caches alone.
    /// </summary>
    public Task AdjustQuantityAsync(int productId, decimal delta) => RunAsync(async () =>
    {
        Product? p = await DbSet.FirstOrDefaultAsync(x => x.Id == productId);
        if (p is null)
        {
            return;
        }

        p.Quantity += delta;
        p.UpdatedAt = DateTime.UtcNow;
        await Context.SaveChangesAsync();
        NoteShelfChanged();
    });

    /// <summary>
    /// Keyset paging by Id: pass the last Id of the previous page as afterId. take is held to
    /// 1..100.
    /// </summary>
    public Task<IReadOnlyList<Product>> ListWithPhotosAsync(int afterId, int take)
        => RunAsync<IReadOnlyList<Product>>(async () =>
        {
            int limit = Math.Clamp(take, 1, 100);
            return await StoreQuery(activeOnly: true)
                .Where(p => p.Id > afterId
                            && p.ImagePath != null
                            && p.ImagePath != string.Empty)
                .OrderBy(p => p.Id)
                .Take(limit)
                .ToListAsync();
        });

    /// <summary>Every shelf item, active or not, with its category, ordered by name.</summary>
    public Task<IReadOnlyList<Product>> GetExportAsync() => RunAsync<IReadOnlyList<Product>>(async () => await DbSet
        .AsNoTracking()
        .Include(p => p.Category)
        .Where(p => p.CloudId != OpenItemCloudId)
        .OrderBy(p => p.Name)
        .ToListAsync());

    /// <summary>
    /// Category names of active products with stock on hand, ordered by how
    /// many such products each category holds.
    /// </summary>
    public Task<IReadOnlyList<string>> TopStockedCategoryNamesAsync(int take = 8)
        => RunAsync<IReadOnlyList<string>>(async () =>
        {
            // Names are grouped in memory by trimmed text, ignoring case. OrderByDescending is
            // stable, so categories with equal counts keep the order in which they were first
            // seen.
            int limit = Math.Clamp(take, 1, 20);
            List<string> names = await Context.Products
                .AsNoTracking()
                .Where(p => p.IsActive && p.Quantity > 0 && p.CategoryId != null)
                .Select(p => p.Category!.Name)
                .ToListAsync()
                .ConfigureAwait(false);
            return names.Where(name => !string.IsNullOrWhiteSpace(name))
                .GroupBy(name => name.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .Take(limit)
                .Select(group => group.Key)
                .ToList();
        });

    /// <summary>
    /// Counts every row, inactive ones included, except the open-item row.
    /// </summary>
    public Task<int> CountShelfAsync() => RunAsync(() => StoreQuery(activeOnly: false).CountAsync());

    /// <summary>
    /// Inserts in slices of 400, saving each slice and detaching its rows so the change tracker
    /// does not grow with the import. Cancellation is checked before each slice, so slices already
    /// saved stay saved.
    /// </summary>
    public Task AddRangeAsync(
        IReadOnlyList<Product> rows,
        IProgress<CatalogWorkProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => RunAsync(async () =>
        {
            for (int i = 0; i < rows.Count; i += 400)
            {
                cancellationToken.ThrowIfCancellationRequested();
                List<Product> slice = rows.Skip(i).Take(400).ToList();
                await DbSet.AddRangeAsync(slice);
                await Context.SaveChangesAsync();
                foreach (Product row in slice)
                {
                    Context.Entry(row).State = EntityState.Detached;
                }

                // Progress is reported after each slice; for example, 1000 rows report 40, 80 and
                // 100 percent. The 100L arithmetic keeps done * 100 from overflowing int.
                int done = Math.Min(rows.Count, i + slice.Count);
                progress?.Report(new CatalogWorkProgress(
                    rows.Count == 0 ? 100 : (int)Math.Min(100L, done * 100L / rows.Count),
                    done,
                    rows.Count));
            }

            // An empty list never enters the loop, so completion is reported here instead.
            if (rows.Count == 0)
            {
                progress?.Report(new CatalogWorkProgress(100, 0, 0));
            }

            NoteShelfChanged();
        });

    /// <summary>
    /// Deletes every product except the open-item row inside one transaction and returns the number
    /// of products deleted. Without an open-item row, sale and purchase lines are not updated, and
    /// every product and adjustment is deleted.
    /// </summary>
    public Task<int> ClearShelfAsync() => RunAsync<int>(async () =>
    {
        // Looked up before the transaction starts; this id is the target of the line updates
        // below.
        int? itemId = await Context.Products.AsNoTracking()
            .Where(p => p.CloudId == OpenItemCloudId)
            .Select(p => (int?)p.Id)
            .FirstOrDefaultAsync();
        await using IDbContextTransaction? tx = await Context.Database.BeginTransactionAsync();
        try
        {
            if (itemId is int keep)
            {
                // Point sale and purchase lines at the open-item row so their history survives the delete.
                await Context.Database.ExecuteSqlRawAsync(
                    "UPDATE \"SaleLines\" SET \"ProductId\" = {0} WHERE \"ProductId\" <> {0}",
                    keep);
                await Context.Database.ExecuteSqlRawAsync(
                    "UPDATE \"PurchaseOrderLines\" SET \"ProductId\" = {0} WHERE \"ProductId\" <> {0}",
                    keep);
                // Inventory adjustments for other products are deleted outright rather than
                // repointed.
                await Context.Database.ExecuteSqlRawAsync(
                    "DELETE FROM \"InventoryAdjustments\" WHERE \"ProductId\" <> {0}",
                    keep);
            }
            else
            {
                await Context.Database.ExecuteSqlRawAsync("DELETE FROM \"InventoryAdjustments\" ");
            }

            int removed = itemId is int only
                ? await Context.Database.ExecuteSqlRawAsync("DELETE FROM \"Products\" WHERE \"Id\" <> {0}", only)
                : await Context.Database.ExecuteSqlRawAsync("DELETE FROM \"Products\" ");
            await tx.CommitAsync();
            // Raw SQL bypassed the change tracker, so tracked Product entities are detached.
            // Without this they could be saved back, and later loads would not re-read them from
            // the database.
            foreach (Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<Product> e in Context.ChangeTracker.Entries<Product>().ToList())
            {
                e.State = EntityState.Detached;
            }

            NoteShelfChanged();
            return removed;
        }
        catch
        {
            // Any failure undoes the repointing and the deletes together, then rethrows.
            await tx.RollbackAsync();
            throw;
        }
    });

    /// <summary>
    /// Non-open rows with no local image path, returned with their Id, SKU, barcode and ImageUrl.
    /// </summary>
    public Task<IReadOnlyList<ShelfImageNeed>> ListMissingImagesAsync() => RunAsync<IReadOnlyList<ShelfImageNeed>>(async () => await DbSet.AsNoTracking()
        .Where(p => p.CloudId != OpenItemCloudId && (p.ImagePath == null || p.ImagePath == string.Empty))
        .Select(p => new ShelfImageNeed(p.Id, p.Sku, p.Barcode, p.ImageUrl))
        .ToListAsync());

    /// <summary>
    /// Counts rows with no local image path but a non-empty ImageUrl; rows missing both are not
    /// counted.
    /// </summary>
    public Task<int> CountPendingShelfImagesAsync() => RunAsync(() => DbSet.AsNoTracking().CountAsync(p =>
        p.CloudId != OpenItemCloudId
        && (p.ImagePath == null || p.ImagePath == string.Empty)
        && p.ImageUrl != null
        && p.ImageUrl != string.Empty));

    /// <summary>
    /// Writes new local image paths on tracked rows, 400 ids per slice, then detaches the rows.
    /// Blank paths are skipped, and ids with no row are ignored.
    /// </summary>
    public Task SetImagePathsAsync(IReadOnlyDictionary<int, string> paths) => RunAsync(async () =>
    {
        if (paths.Count == 0)
        {
            return;
        }

        List<int> ids = paths.Keys.ToList();
        for (int i = 0; i < ids.Count; i += 400)
        {
            List<int> slice = ids.Skip(i).Take(400).ToList();
            List<Product> rows = await DbSet.Where(p => slice.Contains(p.Id)).ToListAsync();
            foreach (Product p in rows)
            {
                if (paths.TryGetValue(p.Id, out string? path) && !string.IsNullOrWhiteSpace(path))
                {
                    // Receives the current path and the new one before the field changes.
                    PhotoRoomService.DeleteReplacedImage(p.ImagePath, path);
                    p.ImagePath = path;
                }
            }

            await Context.SaveChangesAsync();
            foreach (Product p in rows)
            {
                Context.Entry(p).State = EntityState.Detached;
            }
        }
    });

    /// <summary>
    /// Import match by exact barcode or exact SKU, each ignored when blank, excluding the open-item
    /// row. With both blank nothing can match, so null is returned. A matched entity comes back
    /// tracked.
    /// </summary>
    public Task<Product?> FindImportMatchAsync(string? barcode, string? sku)
        => RunAsync<Product?>(() =>
        {
            string code = (barcode ?? string.Empty).Trim();
            string skuCode = (sku ?? string.Empty).Trim();
            return DbSet.FirstOrDefaultAsync(p => p.CloudId != OpenItemCloudId
                                                  && ((code.Length > 0 && p.Barcode != null && p.Barcode == code)
                                                      || (skuCode.Length > 0 && p.Sku != null && p.Sku == skuCode)));
        });
}
