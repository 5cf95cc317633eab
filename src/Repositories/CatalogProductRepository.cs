/*
 * Stores and queries catalog products through the EF Core context, and every public operation runs
 * inside the gate's RunAsync. Reads are no-tracking queries, and search either matches lookup keys
 * exactly or does case-insensitive substring matching. ReplaceAllAsync deletes nothing: it ensures
 * the indexes exist, loads the stored MatchKeys, and inserts only rows with unseen keys. It writes
 * them with raw parameterized SQL in 400-row transactions and reports progress. UpsertAsync loads
 * every product tracked, finds each incoming row by MatchKey or by a reliable barcode or SKU, and
 * merges in the non-blank fields. If saving fails, it detaches every tracked catalog entry before
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace dalsaNo.Repositories;

public class CatalogProductRepository : ICatalogProductRepository
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;

    public CatalogProductRepository(SalonDbContext db, SalonDbGate gate)
    {
        _db = db;
        _gate = gate;
    }

    public Task<int> CountAsync() =>
        _gate.RunAsync(() => _db.CatalogProducts.AsNoTracking().CountAsync());

    public Task<CatalogProduct?> GetByIdAsync(int id) =>
        _gate.RunAsync(() => _db.CatalogProducts.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id));

    public Task<IReadOnlyList<CatalogProduct>> ListAllAsync() =>
        _gate.RunAsync<IReadOnlyList<CatalogProduct>>(async () =>
            await _db.CatalogProducts.AsNoTracking().OrderBy(p => p.Name).ToListAsync());

    public Task<IReadOnlyList<CatalogImageLink>> ListImageLinksAsync() =>
        _gate.RunAsync<IReadOnlyList<CatalogImageLink>>(async () =>
            await _db.CatalogProducts.AsNoTracking()
                .Where(p => p.ImageUrl != null && p.ImageUrl != "")
                .Select(p => new CatalogImageLink(p.Barcode, p.Sku, p.ImageUrl))
                .ToListAsync());

    public Task<IReadOnlyList<CatalogProduct>> SearchAsync(string query, int take = 40) =>
        _gate.RunAsync<IReadOnlyList<CatalogProduct>>(async () =>
        {
            // A non-positive take falls back to 40, then the result is clamped to 1..80. For
            // example, take 0 gives 40, take 5 gives 5 and take 200 gives 80.
            var limit = Math.Clamp(take <= 0 ? 40 : take, 1, 80);
            // A null or whitespace query adds no filter, so the first `limit` products by name are
            // returned.
            var keyword = (query ?? string.Empty).Trim();

            var q = _db.CatalogProducts.AsNoTracking().AsQueryable();
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // In the lookup branch, barcode and SKU must equal one of the generated keys
                // exactly, while name, alias and brand still match by substring. Category is not
                // searched here.
                if (CatalogBarcode.IsLookup(keyword))
                {
                    var keys = CatalogBarcode.Keys(keyword).ToArray();
                    // Both the column and the keyword are lowercased, so matching does not depend
                    // on the database collation.
                    var lower = keyword.ToLower();
                    q = q.Where(p =>
                        (p.Barcode != null && keys.Contains(p.Barcode)) ||
                        (p.Sku != null && keys.Contains(p.Sku)) ||
                        p.Name.ToLower().Contains(lower) ||
                        (p.SearchAlias != null && p.SearchAlias.ToLower().Contains(lower)) ||
                        (p.Brand != null && p.Brand.ToLower().Contains(lower)));
                }
                else
                {
                    var lower = keyword.ToLower();
                    q = q.Where(p =>
                        p.Name.ToLower().Contains(lower) ||
                        (p.SearchAlias != null && p.SearchAlias.ToLower().Contains(lower)) ||
                        (p.Sku != null && p.Sku.ToLower().Contains(lower)) ||
                        (p.Barcode != null && p.Barcode.ToLower().Contains(lower)) ||
                        (p.Brand != null && p.Brand.ToLower().Contains(lower)) ||
                        (p.CategoryName != null && p.CategoryName.ToLower().Contains(lower)));
                }
            }

            // Ordering comes before Take, so with many matches only the alphabetically first
            // `limit` rows come back.
            return await q.OrderBy(p => p.Name).Take(limit).ToListAsync();
        });

    public Task ReplaceAllAsync(
        IReadOnlyList<CatalogProduct> rows,
        IProgress<CatalogWorkProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        _gate.RunAsync(() => ReplaceCatalogAsync(rows, progress, cancellationToken));

    private async Task ReplaceCatalogAsync(
        IReadOnlyList<CatalogProduct> rows,
        IProgress<CatalogWorkProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The first report is 0% with 0 done, sent before any database work.
        progress?.Report(new CatalogWorkProgress(0, 0, rows.Count));
        // The raw commands below use the context's own connection, opened here if it is closed.
        // This lets the reader and the insert command share the EF transaction started later.
        var connection = _db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(cancellationToken);

        // IF NOT EXISTS makes these statements repeatable. The unique MatchKey index, combined
        // with INSERT OR IGNORE, means a key that already exists is skipped silently instead of
        // failing the batch.
        await _db.Database.ExecuteSqlRawAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_CatalogProducts_MatchKey\" ON \"CatalogProducts\" (\"MatchKey\")", cancellationToken);
        await _db.Database.ExecuteSqlRawAsync(
            "CREATE INDEX IF NOT EXISTS \"IX_CatalogProducts_Barcode\" ON \"CatalogProducts\" (\"Barcode\")", cancellationToken);
        await _db.Database.ExecuteSqlRawAsync(
            "CREATE INDEX IF NOT EXISTS \"IX_CatalogProducts_Sku\" ON \"CatalogProducts\" (\"Sku\")", cancellationToken);
        await _db.Database.ExecuteSqlRawAsync(
            "CREATE INDEX IF NOT EXISTS \"IX_CatalogProducts_Name\" ON \"CatalogProducts\" (\"Name\")", cancellationToken);

        // Because the set ignores case, it drops keys already stored and also keys repeated within
        // rows.
        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT \"MatchKey\" FROM \"CatalogProducts\" ";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!reader.IsDBNull(0)) existingKeys.Add(reader.GetString(0));
            }
        }

        var toInsert = new List<CatalogProduct>(rows.Count);
        var at = 0;
        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rows with a blank MatchKey are neither inserted nor counted in done.
            if (string.IsNullOrWhiteSpace(row.MatchKey)) continue;
            // A duplicate counts as done without being inserted. For example, with "A" stored and
            // rows A, a, B, the count `at` becomes 2 and only B is inserted.
            if (!existingKeys.Add(row.MatchKey)) { at++; continue; }
            toInsert.Add(row);
        }
        var total = rows.Count;
        var done = at;
        progress?.Report(new CatalogWorkProgress(Percent(done, total), done, total));

        // If nothing is new, the method ends after the progress report above.
        if (toInsert.Count == 0) return;

        // Each batch of up to 400 rows is committed in its own transaction before the next one
        // starts. Cancelling between batches leaves the earlier batches stored.
        for (var offset = 0; offset < toInsert.Count; offset += 400)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var take = Math.Min(400, toInsert.Count - offset);
            await using var tx = await _db.Database.BeginTransactionAsync(cancellationToken);
            await using var insert = connection.CreateCommand();
            // The command must be enlisted in the EF transaction explicitly; creating it on the
            // same connection does not do this.
            insert.Transaction = tx.GetDbTransaction();
            insert.CommandText = """
INSERT OR IGNORE INTO "CatalogProducts" (
  "Name", "Sku", "Barcode", "CategoryName", "ProductType", "Size", "Color", "Brand",
  "SearchAlias", "Unit", "Description", "Price", "Quantity", "CompareAtPrice",
  "DiscountPercent", "Cost", "VendorName", "ImageUrl", "ImportedAt", "MatchKey")
VALUES (
  @name, @sku, @barcode, @category, @type, @size, @color, @brand,
  @alias, @unit, @description, @price, @qty, @compare,
  @discount, @cost, @vendor, @image, @imported, @key)
""";
            // The parameters are created once per batch and reused for each row by reassigning
            // their values.
            var pName = AddParam(insert, "@name");
            var pSku = AddParam(insert, "@sku");
            var pBarcode = AddParam(insert, "@barcode");
            var pCategory = AddParam(insert, "@category");
            var pType = AddParam(insert, "@type");
            var pSize = AddParam(insert, "@size");
            var pColor = AddParam(insert, "@color");
            var pBrand = AddParam(insert, "@brand");
            var pAlias = AddParam(insert, "@alias");
            var pUnit = AddParam(insert, "@unit");
            var pDescription = AddParam(insert, "@description");
            var pPrice = AddParam(insert, "@price");
            var pQty = AddParam(insert, "@qty");
            var pCompare = AddParam(insert, "@compare");
            var pDiscount = AddParam(insert, "@discount");
            var pCost = AddParam(insert, "@cost");
            var pVendor = AddParam(insert, "@vendor");
            var pImage = AddParam(insert, "@image");
            var pImported = AddParam(insert, "@imported");
            var pKey = AddParam(insert, "@key");

            for (var i = 0; i < take; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var row = toInsert[offset + i];
                pName.Value = row.Name;
                pSku.Value = Db(row.Sku);
                pBarcode.Value = Db(row.Barcode);
                pCategory.Value = Db(row.CategoryName);
                pType.Value = Db(row.ProductType);
                pSize.Value = Db(row.Size);
                pColor.Value = Db(row.Color);
                pBrand.Value = Db(row.Brand);
                pAlias.Value = Db(row.SearchAlias);
                pUnit.Value = Db(row.Unit);
                pDescription.Value = Db(row.Description);
                // The decimal amounts are sent as double.
                pPrice.Value = (double)row.Price;
                pQty.Value = (double)row.Quantity;
                pCompare.Value = (double)row.CompareAtPrice;
                pDiscount.Value = (double)row.DiscountPercent;
                pCost.Value = (double)row.Cost;
                pVendor.Value = Db(row.VendorName);
                pImage.Value = Db(row.ImageUrl);
                // ImportedAt is stored as invariant-culture text with seven fractional digits.
                pImported.Value = row.ImportedAt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                pKey.Value = row.MatchKey;
                insert.ExecuteNonQuery();
            }
            await tx.CommitAsync(cancellationToken);
            // done grows by the full batch size, including any rows that INSERT OR IGNORE skipped.
            done += take;
            progress?.Report(new CatalogWorkProgress(Percent(done, total), done, total));
        }
    }

    /// <summary>
    /// Returns a whole percent, for example 250 of 1000 gives 25. The long cast keeps written*100
    /// from overflowing, the result is capped at 100, and a total of 0 reports 100.
    /// </summary>
    private static int Percent(int written, int total) =>
        total > 0 ? (int)Math.Min(100, (long)written * 100 / total) : 100;

    private static DbParameter AddParam(DbCommand cmd, string name)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        cmd.Parameters.Add(p);
        return p;
    }

    /// <summary>
    /// Null or empty values become DBNull, while a whitespace-only string is written as is.
    /// </summary>
    private static object Db(string? value) => string.IsNullOrEmpty(value) ? DBNull.Value : value;

    /// <summary>Upsert theo MatchKey; trả về (số dòng cập nhật, số thêm mới).</summary>
    public Task<(int updated, int added)> UpsertAsync(IReadOnlyList<CatalogProduct> rows) =>
        _gate.RunAsync(async () =>
        {
            // The products are loaded tracked, so changes that ApplyCache makes to found entities
            // are saved by SaveChangesAsync.
            var existing = await _db.CatalogProducts.ToListAsync();
            // ToDictionary throws if two stored rows share a MatchKey that differs only by case.
            var byKey = existing.ToDictionary(p => p.MatchKey, StringComparer.OrdinalIgnoreCase);
            var updated = 0;
            var added = 0;
            foreach (var row in rows)
            {
                // A MatchKey hit wins; otherwise a barcode or SKU match is tried.
                var found = byKey.TryGetValue(row.MatchKey, out var hit) ? hit : TryFindCache(existing, row);
                if (found is not null)
                {
                    ApplyCache(found, row);
                    updated++;
                    continue;
                }
                _db.CatalogProducts.Add(row);
                // New rows are added to both lookups, so a later incoming row with the same key or
                // code updates this row instead of adding it twice. Such a row counts as updated.
                existing.Add(row);
                byKey[row.MatchKey] = row;
                added++;
            }
            try
            {
                await _db.SaveChangesAsync();
            }
            catch
            {
                // Failed pending changes are detached so later calls on this context do not
                // resubmit them.
                DetachCatalog();
                throw;
            }
            return (updated, added);
        });

    private static CatalogProduct? TryFindCache(List<CatalogProduct> existing, CatalogProduct incoming)
    {
        // The barcode is tried before the SKU. In both cases, a candidate whose brand conflicts
        // with the incoming brand is rejected.
        if (ReliableCode(incoming.Barcode))
        {
            var product = existing.FirstOrDefault(p =>
                p.Barcode is not null &&
                p.Barcode.Equals(incoming.Barcode, StringComparison.OrdinalIgnoreCase) &&
                !BrandsDiffer(p, incoming));
            if (product is not null) return product;
        }
        return ReliableCode(incoming.Sku)
            ? existing.FirstOrDefault(p =>
                p.Sku is not null &&
                p.Sku.Equals(incoming.Sku, StringComparison.OrdinalIgnoreCase) &&
                !BrandsDiffer(p, incoming))
            : null;
    }

    private static bool ReliableCode(string? code)
    {
        var value = (code ?? string.Empty).Trim();
        // A code counts as reliable if it has at least 8 characters, or at least 5 with a letter.
        // So "12345" is not reliable, while "AB123" and "12345678" are.
        return value.Length >= 8 || (value.Length >= 5 && value.Any(char.IsLetter));
    }

    private static bool BrandsDiffer(CatalogProduct left, CatalogProduct right)
    {
        var a = (left.Brand ?? string.Empty).Trim();
        var b = (right.Brand ?? string.Empty).Trim();
        // Brands differ only when both are non-blank, so a missing brand is compatible with any
        // brand.
        return a.Length > 0 && b.Length > 0 && !a.Equals(b, StringComparison.OrdinalIgnoreCase);
    }

    // Chỉ cập nhật khi file có dữ liệu; file thiếu cột giữ nguyên giá trị đã có
    private static void ApplyCache(CatalogProduct row, CatalogProduct incoming)
    {
        // A non-blank incoming alias replaces the old one. Otherwise, when the name is changing
        // and no alias exists, the old name is kept as the alias so it stays searchable.
        if (!string.IsNullOrWhiteSpace(incoming.SearchAlias)) row.SearchAlias = incoming.SearchAlias;
        else if (string.IsNullOrWhiteSpace(row.SearchAlias) && !string.Equals(row.Name, incoming.Name, StringComparison.OrdinalIgnoreCase))
            row.SearchAlias = row.Name;
        // Name is always overwritten, even when the incoming name is blank.
        row.Name = incoming.Name;
        if (!string.IsNullOrWhiteSpace(incoming.Sku)) row.Sku = incoming.Sku;
        if (!string.IsNullOrWhiteSpace(incoming.Barcode)) row.Barcode = incoming.Barcode;
        if (!string.IsNullOrWhiteSpace(incoming.Brand)) row.Brand = incoming.Brand;
        if (!string.IsNullOrWhiteSpace(incoming.Size)) row.Size = incoming.Size;
        if (!string.IsNullOrWhiteSpace(incoming.Color)) row.Color = incoming.Color;
        if (!string.IsNullOrWhiteSpace(incoming.CategoryName)) row.CategoryName = incoming.CategoryName;
        if (!string.IsNullOrWhiteSpace(incoming.ImageUrl)) row.ImageUrl = incoming.ImageUrl;
        // Price changes only when positive.
        if (incoming.Price > 0) row.Price = incoming.Price;
        // Quantity changes when the price is positive or the quantity is nonzero. So price 0 with
        // qty 0 keeps the old quantity, while price 50 with qty 0 sets it to 0.
        if (incoming.Price > 0 || incoming.Quantity != 0) row.Quantity = incoming.Quantity;
        row.ImportedAt = DateTime.UtcNow;
    }

    private void DetachCatalog()
    {
        // The entries are copied with ToList before their state changes, so the tracker is not
        // modified while being enumerated.
        foreach (var entry in _db.ChangeTracker.Entries<CatalogProduct>().ToList())
            entry.State = EntityState.Detached;
    }
}
