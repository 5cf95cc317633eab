using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

/// <summary>
/// Descriptions are matched by category name, so a renamed category misses its entry.
/// </summary>
public interface ICategoryRepository : IRepository<ProductCategory>
{
    Task<IReadOnlyList<ProductCategory>> GetActiveAsync();

    /// <summary>Sets category descriptions, keyed by category name.</summary>
    Task SetDescriptionsAsync(IReadOnlyDictionary<string, string?> descriptions);
}
