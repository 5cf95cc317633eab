/*
 * Declares the async operations on the stored product catalog. These cover counting, capped
 * searching, lookup by id and full listing, plus two kinds of bulk writes. One write replaces
 * everything from a full snapshot, with optional progress reports and cancellation; the other
 * merges rows in and returns two counts.
 */
using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface ICatalogProductRepository
{
    Task<int> CountAsync();

    /// <summary>
    /// Callers that omit take get at most 40 results.
    /// </summary>
    Task<IReadOnlyList<CatalogProduct>> SearchAsync(string query, int take = 40);

    /// <param name="rows">Full catalog snapshot.</param>
    Task ReplaceAllAsync(
        IReadOnlyList<CatalogProduct> rows,
        IProgress<CatalogWorkProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <returns>(Imported, Skipped)</returns>
    Task<(int updated, int added)> UpsertAsync(IReadOnlyList<CatalogProduct> rows);

    Task<CatalogProduct?> GetByIdAsync(int id);

    Task<IReadOnlyList<CatalogProduct>> ListAllAsync();

    /// <summary>Image links for every catalog row.</summary>
    Task<IReadOnlyList<CatalogImageLink>> ListImageLinksAsync();
}
