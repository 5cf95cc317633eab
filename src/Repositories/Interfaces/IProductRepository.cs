using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

/// <summary>
/// Search, summary and low-stock reads share filter options; keep both signatures in step.
/// </summary>
public interface IProductRepository : IRepository<Product>
{
    Task<IReadOnlyList<Product>> GetActiveAsync();

    /// <summary>
    /// Returns at most take rows, 200 by default.
    /// </summary>
    Task<IReadOnlyList<Product>> SearchAsync(
        string query,
        int? categoryId = null,
        bool activeOnly = true,
        bool lowStockOnly = false,
        int take = 200,
        ProductBrowseSort sort = ProductBrowseSort.Name,
        string? brand = null,
        bool unbrandedOnly = false,
        bool hideOutOfStock = false,
        bool matchNameWithCode = false);

    /// <summary>Summary over the same filter as <see cref="SearchAsync"/>.</summary>
    Task<ProductListSummary> SummarizeAsync(
        string query,
        int? categoryId = null,
        bool activeOnly = true,
        bool lowStockOnly = false,
        string? brand = null,
        bool unbrandedOnly = false);

    Task<IReadOnlyList<BrandFilterRow>> ListBrandsAsync(bool activeOnly = true);

    /// <summary>
    /// Returns how many rows got a brand.
    /// </summary>
    Task<int> FillMissingBrandsAsync();

    Task<IReadOnlyList<Product>> GetLowStockAsync(int take = 8);

    Task<int> CountLowStockAsync();

    /// <summary>Low-stock strip plus low-stock count.</summary>
    Task<(IReadOnlyList<Product> Items, int Total)> ReadLowStockStripAsync(int take = 8);

    /// <summary>Shelf total value and count.</summary>
    Task<(decimal Value, int Missing)> ReadShelfValueAsync();

    /// <summary>Id of the open line item.</summary>
    Task<int> OpenItemIdAsync();

    /// <summary>
    /// Ids with no known cost may be absent from the dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<int, decimal>> CostsForAsync(IReadOnlyCollection<int> productIds);

    /// <summary>Shelf products for reports.</summary>
    Task<IReadOnlyList<Product>> ListReportShelfAsync();

    /// <summary>Low-stock report list.</summary>
    Task<IReadOnlyList<Product>> ReadLowStockReportAsync(int take = 20);

    /// <summary>Missing-cost report list.</summary>
    Task<IReadOnlyList<Product>> ReadMissingCostReportAsync(int take = 20);

    /// <summary>Aging stock report list since <paramref name="cutoff"/>.</summary>
    Task<IReadOnlyList<Product>> ReadAgingReportAsync(DateTime cutoff, int take = 20);

    /// <summary>
    /// Loads a product, applies <paramref name="edit"/> and saves it.
    /// </summary>
    Task<Product> SaveEditorAsync(int id, Action<Product> edit);

    /// <summary>
    /// Inactive products are skipped unless activeOnly is false.
    /// </summary>
    Task<Product?> GetByBarcodeAsync(string barcode, bool activeOnly = true);

    /// <summary>Adjusts on-hand quantity by <paramref name="delta"/>.</summary>
    Task AdjustQuantityAsync(int productId, decimal delta);

    /// <summary>Every row for export.</summary>
    Task<IReadOnlyList<Product>> GetExportAsync();

    /// <summary>Rows with photos, after <paramref name="afterId"/>.</summary>
    Task<IReadOnlyList<Product>> ListWithPhotosAsync(int afterId, int take);

    /// <summary>
    /// Finds the product matching an imported barcode or SKU.
    /// </summary>
    Task<Product?> FindImportMatchAsync(string barcode, string sku);

    Task<int> CountShelfAsync();

    Task<IReadOnlyList<string>> TopStockedCategoryNamesAsync(int take = 8);

    /// <summary>
    /// Progress and cancellation suit long imports.
    /// </summary>
    Task AddRangeAsync(
        IReadOnlyList<Product> rows,
        IProgress<CatalogWorkProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the number of rows removed.
    /// </summary>
    Task<int> ClearShelfAsync();

    /// <summary>
    /// Sets the image path per product id.
    /// </summary>
    Task SetImagePathsAsync(IReadOnlyDictionary<int, string?> paths);

    Task<IReadOnlyList<ShelfImageNeed>> ListMissingImagesAsync();
    Task<int> CountPendingShelfImagesAsync();
}
