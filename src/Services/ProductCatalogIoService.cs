/*
 * Moves product data between CSV files, a local catalogue cache, a remote sample catalogue and the
 * store's shelf. Import parses a CSV into cache rows and writes them into the cache. Export writes
 * shelf products under headers that ReadFile accepts. Search falls back to the sample catalogue
 * and caches its hits. Seeding copies the cache into an empty shelf at quantity zero. Image
 * filling downloads pictures for shelf products that have none. Cache and shelf writes take the
 * shared work token and report through InlineProgress, so a stop can say how far they got. Image
 * downloads use their own stop source.
 */
using System.Globalization;
using System.Text;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// The catalogue file (CSV, one product a row, no stock column), the local manufacturer cache it
/// fills, the sample catalogue behind the cache, and the shelf seeded from the cache. Long loads
/// stop through the shared <see cref="CatalogWorkSession"/>; rows already written stay.
/// </summary>
public sealed class ProductCatalogIoService : IProductCatalogIoService
{
    /// <summary>
    /// The export header. ReadFile accepts these same names, so an exported file imports back.
    /// </summary>
    private static readonly string[] Columns =
    [
        "Name", "Sku", "Barcode", "Category", "Type", "Size", "Color", "Brand", "SearchAlias", "Unit",
        "Description", "Price", "CompareAtPrice", "DiscountPercent", "Cost", "Vendor", "ImageUrl",
    ];

    /// <summary>
    /// One shared client for all image downloads, with a 20-second limit per request.
    /// </summary>
    private static readonly HttpClient Images = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ICatalogProductRepository _cache;
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly ISampleCatalogClient _sample;
    private readonly ShelfPhotoAttemptStore _attempts;
    private readonly CatalogWorkSession _work;
    /// <summary>
    /// Replaced at the start of each image run and cancelled by StopImageDownloadsAsync.
    /// </summary>
    private CancellationTokenSource _imageStop = new();

    public ProductCatalogIoService(
        ICatalogProductRepository cache,
        IProductRepository products,
        ICategoryRepository categories,
        ISampleCatalogClient sample,
        ShelfPhotoAttemptStore attempts,
        CatalogWorkSession work)
    {
        _cache = cache;
        _products = products;
        _categories = categories;
        _sample = sample;
        _attempts = attempts;
        _work = work;
    }

    public async Task<CatalogImportResult> ImportFromFileAsync(string path, IProgress<CatalogWorkProgress>? progress = null)
    {
        var result = new CatalogImportResult();
        List<CatalogProduct> rows;
        try
        {
            // Reports 0 while the file is read; parsing has no finer steps.
            progress?.Report(new CatalogWorkProgress(0, 0, 0));
            rows = ReadFile(path, out var skipped);
            result.Skipped = skipped;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.Errors.Add("The catalog file could not be read. " + ex.Message);
            return result;
        }

        result.Total = rows.Count;
        // Reading done is reported as 50 with the row count.
        progress?.Report(new CatalogWorkProgress(50, rows.Count, rows.Count));
        // The cached figure comes from the row count before and after the write, so it counts only
        // rows the cache actually gained.
        var before = await _cache.CountAsync();
        // The inner percent maps by integer math as 51 + p × 49 / 100: 0 gives 51, 50 gives 75,
        // 100 gives 100.
        try
        {
            // The cache write is the second half of the bar (51–100), so the screen can tell
            // reading from writing.
            await _cache.ReplaceAllAsync(
                rows,
                new InlineProgress(p => progress?.Report(new CatalogWorkProgress(51 + p.Percent * 49 / 100, p.Loaded, p.Total))),
                _work.Token);
        }
        catch (OperationCanceledException)
        {
            // A stop keeps the rows already written, and the counts below still run.
            result.Stopped = true;
        }

        // Rows already in the cache (same match key) are kept, so a second run continues a stopped one.
        result.Cached = await _cache.CountAsync() - before;
        result.CacheAdded = result.Cached;
        // A finished run adds rows that the cache did not gain to skipped: 100 read with 60 gained
        // gives 40 more. A stopped run does not, since its unwritten rows were never tried.
        if (!result.Stopped)
            result.Skipped += rows.Count - result.Cached;
        return result;
    }

    public async Task ExportToFileAsync(string path)
    {
        var rows = await _products.GetExportAsync();
        var text = new StringBuilder();
        text.AppendLine(string.Join(",", Columns));
        foreach (var p in rows)
        {
            // The program's reader splits lines before quotes, so a line break in a cell is written as a space.
            text.AppendLine(string.Join(",", new object?[]
            {
                p.Name, p.Sku, p.Barcode, p.Category?.Name, p.ProductType, p.Size, p.Color, p.Brand, p.SearchAlias,
                p.UnitOfMeasure, p.Description, p.Price, p.CompareAtPrice, p.DiscountPercent, p.Cost, p.VendorName, p.ImageUrl,
            }.Select(v => DayBatchBuilder.CsvCell(v is string s ? s.ReplaceLineEndings(" ") : v))));
        }

        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        await File.WriteAllTextAsync(path, text.ToString(), Encoding.UTF8);
    }

    public Task<int> CacheCountAsync() => _cache.CountAsync();

    /// <summary>
    /// The local cache first; with no local hit the sample catalogue is asked (by barcode for a
    /// code, by name otherwise or when the code finds nothing) and its rows are cached and returned
    /// as cache rows, so they can be added like any cache row.
    /// </summary>
    public async Task<IReadOnlyList<CatalogProduct>> SearchCacheAsync(string query, int take = 40)
    {
        // Null becomes empty. The trimmed text is used for both the local and the remote lookup.
        var text = (query ?? string.Empty).Trim();
        var local = await _cache.SearchAsync(text, take);
        // Text shorter than two characters never reaches the sample catalogue. take limits only
        // the local search.
        if (local.Count > 0 || text.Length < 2)
            return local;

        // Text that CatalogBarcode treats as a code is looked up by barcode first, then by name if
        // that finds nothing.
        var remote = CatalogBarcode.IsLookup(text)
            ? await _sample.FindByBarcodeAsync(text)
            : await _sample.FindByNameAsync(text);
        if (remote.Count == 0 && CatalogBarcode.IsLookup(text))
            remote = await _sample.FindByNameAsync(text);
        if (remote.Count == 0)
            return local;

        // Found rows are written into the cache, then read back by match key (ignoring case). The
        // caller thus gets rows with cache ids, which AddCacheItemToStoreAsync takes.
        await _cache.ReplaceAllAsync(remote);
        var keys = remote.Select(r => r.MatchKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (await _cache.ListAllAsync()).Where(c => keys.Contains(c.MatchKey)).ToList();
    }

    public async Task<Product?> AddCacheItemToStoreAsync(int catalogId)
    {
        // An unknown cache id returns null.
        var row = await _cache.GetByIdAsync(catalogId);
        if (row == null)
            return null;

        // An item already on the shelf (same barcode or SKU) is returned as it is.
        var existing = await _products.FindImportMatchAsync(row.Barcode ?? string.Empty, row.Sku ?? string.Empty);
        if (existing != null)
            return existing;

        // Creates the row's category if it is missing, then adds the product at quantity 0, as
        // ToProduct sets.
        var categories = await CategoryIdsAsync([row]);
        return await _products.AddAsync(ToProduct(row, categories));
    }

    public Task<int> ShelfCountAsync() => _products.CountShelfAsync();

    public async Task<ShelfSeedResult> LoadEmptyShelfFromCacheAsync(string? storeCatalogPath = null, IProgress<CatalogWorkProgress>? progress = null)
    {
        // Seeding runs only on an empty shelf; any product already there stops it with a message.
        if (await _products.CountShelfAsync() > 0)
            return new ShelfSeedResult { Message = "This shelf already has products. Reset the shelf first, then load the cache." };

        var cache = await _cache.ListAllAsync();
        if (cache.Count == 0)
            return new ShelfSeedResult { Message = "The cache is empty. Download the cache first, then load the shelf." };

        // The store's own catalogue gives its shop name (kept for search) and its price, matched
        // by barcode or SKU so a name is only kept for that same item.
        var store = new Dictionary<string, CatalogProduct>(StringComparer.OrdinalIgnoreCase);
        // The shop file is optional. A blank path or missing file means no names or prices are
        // taken from it.
        if (!string.IsNullOrWhiteSpace(storeCatalogPath) && File.Exists(storeCatalogPath))
        {
            foreach (var s in ReadFile(storeCatalogPath, out _))
            {
                // The b: and s: prefixes keep a barcode and a SKU with the same text apart. TryAdd
                // keeps the first row for a repeated key.
                if (!string.IsNullOrWhiteSpace(s.Barcode)) store.TryAdd("b:" + s.Barcode.Trim(), s);
                if (!string.IsNullOrWhiteSpace(s.Sku)) store.TryAdd("s:" + s.Sku.Trim(), s);
            }
        }

        var categories = await CategoryIdsAsync(cache);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var products = new List<Product>(cache.Count);
        foreach (var row in cache)
        {
            // Each cache row is keyed by barcode, else SKU, else name. A later row with the same
            // key is dropped and ends up in Skipped; e.g. two rows with barcode 0123 keep only the
            // first.
            var code = !string.IsNullOrWhiteSpace(row.Barcode) ? "b:" + row.Barcode.Trim()
                : !string.IsNullOrWhiteSpace(row.Sku) ? "s:" + row.Sku.Trim()
                : "n:" + row.Name.Trim();
            if (!seen.Add(code))
                continue;
            var product = ToProduct(row, categories);
            // The shop row is found by barcode first, then by SKU. Its name becomes the search
            // alias only when it differs from the cache name, ignoring case. Its price replaces
            // the cache price only when above zero.
            var shop = (!string.IsNullOrWhiteSpace(row.Barcode) && store.TryGetValue("b:" + row.Barcode.Trim(), out var b)) ? b
                : (!string.IsNullOrWhiteSpace(row.Sku) && store.TryGetValue("s:" + row.Sku.Trim(), out var s)) ? s
                : null;
            if (shop != null)
            {
                if (!string.Equals(shop.Name, product.Name, StringComparison.OrdinalIgnoreCase))
                    product.SearchAlias = shop.Name;
                if (shop.Price > 0m)
                    product.Price = shop.Price;
            }
            products.Add(product);
        }

        // Tracks the loaded count from progress, so a stop can report how many products were
        // written.
        var done = 0;
        try
        {
            // All products go in one ranged call with the shared stop token. A stop returns with
            // Ok left false and the partial count.
            await _products.AddRangeAsync(products, new InlineProgress(p =>
            {
                done = p.Loaded;
                progress?.Report(new CatalogWorkProgress(51 + p.Percent * 49 / 100, p.Loaded, p.Total));
            }), _work.Token);
        }
        catch (OperationCanceledException)
        {
            return new ShelfSeedResult
            {
                Added = done,
                Message = $"Stopped. {done:N0} of {products.Count:N0} products are on the shelf.",
            };
        }

        // Skipped counts the cache rows dropped as duplicate keys.
        return new ShelfSeedResult
        {
            Ok = true,
            Added = products.Count,
            Skipped = cache.Count - products.Count,
            Message = $"Loaded {products.Count:N0} products onto the shelf at qty 0. Set prices, then receive stock.",
        };
    }

    /// <summary>
    /// Downloads a picture for every shelf product without one: its own image link, else the
    /// cache's link for its barcode or SKU. Products that failed three times are skipped.
    /// </summary>
    public async Task<int> FillMissingShelfImagesAsync(IProgress<ShelfImageProgress>? progress = null)
    {
        // A new source for each run, so a stop from an earlier run does not cancel this one.
        _imageStop = new CancellationTokenSource();
        var token = _imageStop.Token;
        var needs = await _products.ListMissingImagesAsync();
        var links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Barcode and SKU links share one dictionary, and the first link for a given text wins.
        foreach (var link in await _cache.ListImageLinksAsync())
        {
            if (!string.IsNullOrWhiteSpace(link.Barcode)) links.TryAdd(link.Barcode.Trim(), link.ImageUrl);
            if (!string.IsNullOrWhiteSpace(link.Sku)) links.TryAdd(link.Sku.Trim(), link.ImageUrl);
        }

        var work = new List<(ShelfImageNeed Need, string Url)>();
        foreach (var need in needs)
        {
            // Picks the product's own link, then a cache link by barcode, then by SKU. Products
            // with none stay out of the work list and its totals.
            var url = !string.IsNullOrWhiteSpace(need.ImageUrl) ? need.ImageUrl
                : need.Barcode is { } code && links.TryGetValue(code.Trim(), out var byCode) ? byCode
                : need.Sku is { } sku && links.TryGetValue(sku.Trim(), out var bySku) ? bySku
                : null;
            if (url != null)
                work.Add((need, url));
        }

        // Products the attempt store has paused are counted for progress but not downloaded.
        var paused = work.Count(w => _attempts.IsPaused(w.Need.Id));
        int saved = 0, failed = 0;
        progress?.Report(new ShelfImageProgress(0, 0, work.Count, paused));
        foreach (var (need, url) in work.Where(w => !_attempts.IsPaused(w.Need.Id)))
        {
            // Checked before each download. A stop ends the run between items by throwing
            // OperationCanceledException to the caller.
            token.ThrowIfCancellationRequested();
            try
            {
                var bytes = await Images.GetByteArrayAsync(url, token);
                // The extension comes from the URL path, or .jpg when it has none. A URL that is
                // not absolute throws here and counts as a failure.
                var ext = Path.GetExtension(new Uri(url).AbsolutePath);
                var path = PhotoRoomService.NewImagePath(need.Sku ?? need.Barcode ?? "product", string.IsNullOrWhiteSpace(ext) ? ".jpg" : ext);
                await File.WriteAllBytesAsync(path, bytes, token);
                // Each picture's path is stored before the next download starts, so a stop keeps
                // the ones already saved.
                await _products.SetImagePathsAsync(new Dictionary<int, string?> { [need.Id] = path });
                _attempts.ClearSuccess(need.Id);
                saved++;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only this run's own stop ends the loop. A timeout from the client's 20-second
                // limit leaves the token uncancelled, so it falls to the next catch as a failure.
                throw;
            }
            catch
            {
                // The attempt store counts failures and decides when a product is paused.
                _attempts.RecordFailure(need.Id);
                failed++;
            }

            progress?.Report(new ShelfImageProgress(saved, failed, work.Count, paused));
        }

        return saved;
    }

    public Task StopImageDownloadsAsync()
    {
        _imageStop.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads a catalogue CSV by its header (this file's own columns, and the usual other names
    /// for name, barcode and price). Rows without a name are counted in skipped.
    /// </summary>
    internal static List<CatalogProduct> ReadFile(string path, out int skipped)
    {
        skipped = 0;
        var rows = new List<CatalogProduct>();
        // ParseCsvTable yields each row as a header-to-cell dictionary.
        foreach (var cells in PosDataTransferService.ParseCsvTable(File.ReadAllText(path)))
        {
            // Each field takes the first listed header with a non-blank cell, trimmed.
            var name = Cell(cells, "Name", "ProductName", "Title");
            if (name == null)
            {
                skipped++;
                continue;
            }

            var barcode = Cell(cells, "Barcode", "UPC", "EAN");
            var sku = Cell(cells, "Sku", "ItemCode");
            // MatchKey comes from the file when present; otherwise SampleCatalogClient.MatchKey
            // builds it from barcode, SKU and name.
            rows.Add(new CatalogProduct
            {
                Name = name,
                Sku = sku,
                Barcode = barcode,
                CategoryName = Cell(cells, "Category", "CategoryName"),
                ProductType = Cell(cells, "Type", "ProductType"),
                Size = Cell(cells, "Size"),
                Color = Cell(cells, "Color", "Colour"),
                Brand = Cell(cells, "Brand", "Manufacturer"),
                SearchAlias = Cell(cells, "SearchAlias", "Alias"),
                Unit = Cell(cells, "Unit", "UnitOfMeasure"),
                Description = Cell(cells, "Description"),
                Price = Money(Cell(cells, "Price", "Retail", "RetailPrice")),
                CompareAtPrice = Money(Cell(cells, "CompareAtPrice", "Msrp")),
                DiscountPercent = Money(Cell(cells, "DiscountPercent")),
                Cost = Money(Cell(cells, "Cost")),
                VendorName = Cell(cells, "Vendor", "VendorName"),
                ImageUrl = Cell(cells, "ImageUrl", "Image"),
                ImportedAt = DateTime.UtcNow,
                MatchKey = Cell(cells, "MatchKey") ?? SampleCatalogClient.MatchKey(barcode!, sku!, name),
            });
        }

        return rows;
    }

    private static string? Cell(Dictionary<string, string> cells, params string[] names)
    {
        foreach (var name in names)
        {
            if (cells.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        // Returns null when no listed header has a value, so callers can chain fallbacks with ??.
        return null;
    }

    /// <summary>Invariant numbers; "$12.50" gives 12.50, blank or unreadable gives 0.</summary>
    private static decimal Money(string? text) =>
        decimal.TryParse((text ?? string.Empty).Replace("$", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;

    /// <summary>Category ids by name for these rows; names not yet in the store become aisles.</summary>
    private async Task<Dictionary<string, int>> CategoryIdsAsync(IEnumerable<CatalogProduct> rows)
    {
        // Stored names match ignoring case and surrounding spaces. When two stored names match,
        // the first id is kept.
        var ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in await _categories.GetAllAsync())
            ids.TryAdd(c.Name.Trim(), c.Id);
        // New categories get SortOrder values after the existing count: with 4 categories, the
        // first new one gets 4 and the next gets 5.
        var order = ids.Count;
        // Distinct ignoring case, so "Polish" and "polish" in the rows create one category.
        foreach (var name in rows.Select(r => r.CategoryName?.Trim()).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (ids.ContainsKey(name!))
                continue;
            var created = await _categories.AddAsync(new ProductCategory { Name = name!, SortOrder = order++, IsActive = true });
            ids[name!] = created.Id;
        }

        return ids;
    }

    /// <summary>
    /// Brand becomes its canonical form when BrandCatalog knows one. Unit defaults to "ea". The
    /// category id is null when the name is blank or not in the map.
    /// </summary>
    private static Product ToProduct(CatalogProduct row, IReadOnlyDictionary<string, int> categories) => new()
    {
        Name = row.Name.Trim(),
        Sku = row.Sku,
        Barcode = row.Barcode,
        Description = row.Description,
        ProductType = row.ProductType,
        Size = row.Size,
        Color = row.Color,
        Brand = BrandCatalog.Canonical(row.Brand ?? string.Empty) ?? row.Brand,
        SearchAlias = row.SearchAlias,
        UnitOfMeasure = row.Unit ?? "ea",
        Price = row.Price,
        CompareAtPrice = row.CompareAtPrice,
        DiscountPercent = row.DiscountPercent,
        Cost = row.Cost,
        VendorName = row.VendorName,
        ImageUrl = row.ImageUrl,
        Quantity = 0m,
        CategoryId = row.CategoryName is { } category && categories.TryGetValue(category.Trim(), out var id) ? id : null,
    };

    /// <summary>Reports at once on the writing thread, so a stop still knows how many rows were written.</summary>
    private sealed class InlineProgress(Action<CatalogWorkProgress> report) : IProgress<CatalogWorkProgress>
    {
        public void Report(CatalogWorkProgress value) => report(value);
    }
}
