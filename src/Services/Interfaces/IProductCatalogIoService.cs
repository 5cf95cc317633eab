using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Workbench for the store PC flow: transfer a no-stock catalog file,
/// import it into the local cache, then seed an empty shelf from cache.
/// Exports and startup shelf saves use one file name; products.quantity is never read or overwritten by import.
/// </summary>
public interface IProductCatalogIoService
{
    /// <summary>
    /// Loads a catalog file into the cache. progress may be null.
    /// </summary>
    Task<CatalogImportResult> ImportFromFileAsync(string path, IProgress<CatalogWorkProgress>? progress = null);
    Task ExportToFileAsync(string path);
    Task<int> CacheCountAsync();
    Task<IReadOnlyList<CatalogProduct>> SearchCacheAsync(string query, int take = 40);
    /// <summary>
    /// Copies a cached catalog row onto the shelf. Returns null when there is no row for catalogId.
    /// </summary>
    Task<Product?> AddCacheItemToStoreAsync(int catalogId);
    Task<int> ShelfCountAsync();
    /// <summary>
    /// Fills an empty shelf from the cache. storeCatalogPath may be null.
    /// </summary>
    Task<ShelfSeedResult> LoadEmptyShelfFromCacheAsync(string? storeCatalogPath = null, IProgress<CatalogWorkProgress>? progress = null);
    /// <summary>
    /// Returns how many images it downloaded.
    /// </summary>
    Task<int> FillMissingShelfImagesAsync(IProgress<ShelfImageProgress>? progress = null);
    /// <summary>
    /// Stops the image fill started by FillMissingShelfImagesAsync.
    /// </summary>
    Task StopImageDownloadsAsync();
}
