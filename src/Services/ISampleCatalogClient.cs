using dalsaNo.Models;

namespace dalsaNo.Services;

/// <summary>
/// Online sample-barcode lookup: POST the code to the cloud catalog (salon_sample_products),
/// get back matching manufacturer rows. No database needed on the client.
/// </summary>
public interface ISampleCatalogClient
{
    /// <summary>
    /// Lookup by barcode. An empty list means no matching row, and no local database is involved.
    /// </summary>
    Task<IReadOnlyList<CatalogProduct>> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);

    /// <summary>Sample shoe search by name (same v9 endpoint as the companion's Shop window; v8.0.1).</summary>
    Task<IReadOnlyList<CatalogProduct>> FindByNameAsync(string name, CancellationToken cancellationToken = default);
}
