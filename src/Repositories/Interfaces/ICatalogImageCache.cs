namespace dalsaNo.Repositories.Interfaces;

/// <summary>
/// One product that still needs a list picture, with every identifier a catalog might key the
/// image by.
/// </summary>
public readonly record struct ShelfImageNeed(int Id, string? Sku, string? Barcode, string? ImageUrl);

/// <summary>An imported picture and the identifiers on its row. Either key, or both.</summary>
public readonly record struct CatalogImageLink(string? Barcode, string Sku, string ImageUrl);
