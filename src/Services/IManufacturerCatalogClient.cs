namespace dalsaNo.Services;

/// <summary>
/// Manufacturer product book for labels (uploaded by the manufacturer, pulled by
/// the store). Never touches products.quantity.
/// </summary>
public interface IManufacturerCatalogClient
{
    /// <summary>
    /// Store-scoped publish. storeId and storeName identify which book is written.
    /// </summary>
    Task<(bool ok, string message)> PublishAsync(
        string storeId,
        string storeName,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Manufacturer-side one-file generic book (no store id/secret): overwrite
    /// the server's public file. DB + binding-installed clients only.
    /// </summary>
    Task<(bool ok, string message)> PublishPublicAsync(
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A store-scoped pull. progress reports an int while downloading. filePath is null when
    /// nothing was saved.
    /// </summary>
    Task<(bool ok, string message, string? filePath)> DownloadAsync(
        string storeId,
        string storeName,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null);

    /// <summary>
    /// Store-owner path: no store id/secret, pulls the one manufacturer book
    /// (BookCache\public.pbc) that the binding+PIN joined clients get.
    /// </summary>
    Task<(bool ok, string message, string? filePath)> DownloadPublicAsync(
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null);
}
