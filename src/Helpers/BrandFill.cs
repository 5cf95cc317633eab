using System.IO;
using System.Text.Json;
using dalsaNo.Data;
using dalsaNo.Models;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Helpers;

/// <summary>Fills in product brands from the supplier export and the local catalog.</summary>
public static class BrandFill
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Guards the one-time load so concurrent first callers share a single read of the export.
    /// </summary>
    private static readonly object FileGate = new();

    private static IReadOnlyList<string>? _fileBrands;
    private static List<EnrichmentRow>? _fileRows;

    /// <summary>
    /// All distinct brands named in the supplier export, alphabetical.
    /// </summary>
    public static IReadOnlyList<string> FileBrands()
    {
        EnsureFileLoaded();
        // Stays empty, never null, when no export file was found or it failed to parse.
        return _fileBrands ?? Array.Empty<string>();
    }

    /// <summary>
    /// Resolves each product's brand from the export and local catalog codes and names first,
    /// then from the product itself, and saves the products whose brand changed.
    /// Returns the number of products updated.
    /// </summary>
    public static async Task<int> ApplyAsync(SalonDbContext db, CancellationToken cancellationToken = default)
    {
        // Must run before the loop below, which dereferences _fileRows and relies on it having
        // been set here.
        EnsureFileLoaded();
        var catalog = await db.CatalogProducts.AsNoTracking()
            .Select(p => new { p.Barcode, p.Sku, p.Brand, p.Name })
            .ToListAsync(cancellationToken);
        var (byCode, byName) = (new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        // Export rows go in first, and TryAdd keeps the first brand per key, so the export
        // outranks the local catalog on any shared code or name.
        foreach (var row in _fileRows!)
        {
            AddCode(row.Barcode, row.Brand, row.Name, byCode);
            AddCode(row.Sku, row.Brand, row.Name, byCode);
            AddCode(row.PosSku, row.Brand, row.Name, byCode);
            AddTitle(row.PosName, row.Brand, row.Name, byName);
            AddTitle(row.SearchAlias, row.Brand, row.Name, byName);
            AddTitle(row.Name, row.Brand, row.Name, byName);
            AddTitle(row.PrincessName, row.Brand, row.Name, byName);
        }

        foreach (var row in catalog)
        {
            AddCode(row.Barcode, row.Brand, row.Name, byCode);
            AddCode(row.Sku, row.Brand, row.Name, byCode);
            AddTitle(row.Name, row.Brand, row.Name, byName);
        }

        // Open-item placeholder rows are skipped so they never get a brand.
        var products = await db.Products.Where(p => p.CloudId != "__OPEN_ITEM__").ToListAsync(cancellationToken);
        var fixedCount = 0;
        foreach (var item in products)
        {
            string? brand = null;
            // Lookup order is barcode, then SKU, then exact trimmed name, then search alias; codes
            // are tried before names because a code is more specific.
            if (TryGet(byCode, item.Barcode, out var hit) ||
                TryGet(byCode, item.Sku, out hit) ||
                byName.TryGetValue((item.Name ?? string.Empty).Trim(), out hit) ||
                (!string.IsNullOrWhiteSpace(item.SearchAlias) && byName.TryGetValue(item.SearchAlias.Trim(), out hit)))
            {
                brand = hit;
            }

            // No export coverage, but the name still tells us the brand - covers every item
            // added to the store since the export was made.
            brand ??= BrandCatalog.FromProduct(item.Name, item.Sku, item.SearchAlias, item.VendorName)
                      ?? (string.IsNullOrWhiteSpace(item.Brand) ? null : BrandCatalog.Canonical(item.Brand));
            // Drops the distributor's own name even when it came from the product's stored brand.
            brand = CleanBrand(brand, item.Name);
            // Skips unchanged products, so UpdatedAt only moves on a real change and a rerun
            // reports zero.
            if (string.IsNullOrWhiteSpace(brand) || string.Equals(item.Brand, brand, StringComparison.Ordinal)) continue;
            item.Brand = brand;
            item.UpdatedAt = DateTime.UtcNow;
            fixedCount++;
        }

        // Nothing is saved when no brand changed.
        if (fixedCount > 0) await db.SaveChangesAsync(cancellationToken);
        return fixedCount;
    }

    private static bool TryGet(Dictionary<string, string> map, string? code, out string brand)
    {
        // Left empty on a miss; callers only read it when this returns true.
        brand = string.Empty;
        foreach (var key in CodeKeys(code))
        {
            if (map.TryGetValue(key, out brand!)) return true;
        }
        return false;
    }

    private static IEnumerable<string> CodeKeys(string? code)
    {
        var trimmed = (code ?? string.Empty).Trim();
        if (trimmed.Length == 0) yield break;
        yield return trimmed;
        // A code written with spaces, dashes or other symbols is also keyed by its digits alone.
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        // The digits-only key needs eight or more digits, so short mixed codes such as "AB-12" do
        // not collide on bare digits; a code already all digits is not added twice.
        if (digits.Length >= 8 && !digits.Equals(trimmed, StringComparison.Ordinal))
        {
            yield return digits;
        }
    }

    /// <summary>
    /// The distributor's own name is never a brand for an item. For rows that declared it,
    /// the brand is re-resolved from the product name.
    /// </summary>
    private static string? CleanBrand(string? brand, string? name)
    {
        // Canonicalise first so distributor names are caught whatever their spelling or case.
        var canon = BrandCatalog.Canonical(brand);
        if (IsDistributor(canon))
        {
            canon = BrandCatalog.FromProduct(name);
        }
        // Null when the product name also resolves only to a distributor, so no row keys a
        // distributor brand.
        return IsDistributor(canon) ? null : canon;
    }

    private static bool IsDistributor(string? brand) =>
        string.Equals(brand, "Princess", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(brand, "SylaLix", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the export once and keeps its rows and brand list for the life of the process.
    /// </summary>
    private static List<EnrichmentRow> EnsureFileLoaded()
    {
        lock (FileGate)
        {
            // Once loaded, even an empty list is kept, so a missing file is not looked for again
            // until the process restarts.
            if (_fileRows != null) return _fileRows;

            _fileRows = LoadFileBrands();
            _fileBrands = _fileRows
                .Select(r => CleanBrand(r.Brand, r.Name))
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(b => b, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return _fileRows;
        }
    }

    private static List<EnrichmentRow> LoadFileBrands()
    {
        var path = FindFile();
        // A missing export yields no rows; products then fall back to their own names and brands.
        if (path is null) return new List<EnrichmentRow>();
        try
        {
            // Keep a copy under the POS data folder so computers where the app is
            // installed away from the Data\Import folder can still enrich the catalog.
            CacheLocalCopy(path);

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<EnrichmentRow>>(json, Json) ?? new List<EnrichmentRow>();
        }
        catch
        {
            // An unreadable or malformed file counts as an empty export rather than failing the
            // caller.
            return new List<EnrichmentRow>();
        }
    }

    private static void CacheLocalCopy(string path)
    {
        try
        {
            var importDir = Path.Combine(PosPaths.Root, "Import");
            var local = Path.Combine(importDir, "pos-princess-enriched.json");
            // Copying a file onto itself would fail, so the local copy is skipped when the found
            // file already is it.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(local), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Directory.CreateDirectory(importDir);
            File.Copy(path, local, overwrite: true);
        }
        catch
        {
            // best effort only; app can still use the source file
        }
    }

    private static string? FindFile()
    {
        var names = new[]
        {
            Path.Combine("Data", "Import", "pos-princess-enriched.json"),
            Path.Combine("Import", "pos-princess-enriched.json"),
            "pos-princess-enriched.json"
        };
        // Search order is the install folder, the working folder, then the POS data folder; the
        // first match wins.
        foreach (var root in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory(), PosPaths.Root })
        {
            foreach (var name in names)
            {
                var candidate = Path.GetFullPath(Path.Combine(root, name));
                if (File.Exists(candidate)) return candidate;
            }
        }

        // Dev fallback: walk up from the build folder to the repo Data\Import.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks at most eight parent folders and stops at the drive root.
        for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "Data", "Import", "pos-princess-enriched.json");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static void AddCode(string? code, string? brand, string? name, Dictionary<string, string> map)
    {
        var cleaned = CleanBrand(brand, name);
        if (cleaned is null) return;
        foreach (var key in CodeKeys(code))
        {
            map.TryAdd(key, cleaned);
        }
    }

    private static void AddTitle(string? title, string? brand, string? fallbackName, Dictionary<string, string> map)
    {
        var name = (title ?? string.Empty).Trim();
        var cleaned = CleanBrand(brand, fallbackName ?? title);
        // Titles shorter than three characters are not keyed, to keep very short names from
        // matching unrelated products.
        if (name.Length < 3 || cleaned is null) return;
        map.TryAdd(name, cleaned);
    }

    private sealed class EnrichmentRow
    {
        public string? Name { get; set; }
        public string? PrincessName { get; set; }
        public string? PosName { get; set; }
        public string? SearchAlias { get; set; }
        public string? Brand { get; set; }
        public string? Sku { get; set; }
        public string? Barcode { get; set; }
        public string? PosSku { get; set; }
    }
}
