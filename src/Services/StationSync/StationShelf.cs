using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// One product as the shelf walk sees it. The phone asks the till what is on
/// the shelf, and the till gives the quantity back.
/// </summary>
public sealed class ShelfItemDto
{
    public string SyncId { get; set; } = string.Empty;

    public string? CloudId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? BinLocation { get; set; }
    public decimal Quantity { get; set; }
    public decimal LowStockThreshold { get; set; }
    public decimal Price { get; set; }
    public decimal Cost { get; set; }

    /// <summary><see cref="ImageVersion"/> is here so the phone fetches the
    /// picture once instead of on every poll.</summary>
    public bool HasImage { get; set; }
    public long ImageVersion { get; set; }
}

public sealed class ShelfListDto
{
    /// <summary>What the phone writes its shelf counts under.</summary>
    public string RegisterName { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public List<ShelfItemDto> Items { get; set; } = [];
}

/// <summary>Create or update one product from the shelf. Only what is filled in
/// is changed.</summary>
public sealed class ShelfProductRequest
{
    public string? StoreId { get; set; }
    public string? SyncId { get; set; }
    public string? CloudId { get; set; }
    public string? Name { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public decimal? Cost { get; set; }
    public decimal? Quantity { get; set; }

    /// <summary>
    /// True only when the phone has the stock on the shelf in hand. Without
    /// this flag the save never touches the quantity of an existing product.
    /// </summary>
    public bool SetQuantity { get; set; }
    public decimal? LowStockThreshold { get; set; }
    public bool? IsActive { get; set; }
    public bool ClearImage { get; set; }

    /// <summary>Base64 image bytes. Orientation-fixed on this side.</summary>
    public string? ImageBase64 { get; set; }
    public string? ImageFileName { get; set; }
}

/// <summary>Describe a product from the shelf.</summary>
public sealed class ShelfDescribeRequest
{
    public string? StoreId { get; set; }
    public string? Name { get; set; }
    public string? Brand { get; set; }
    public string? ProductType { get; set; }
    public string? Size { get; set; }
    public string? Color { get; set; }
    public string? Category { get; set; }
    public decimal Price { get; set; }

    public string? ExtraPrompt { get; set; }
    public string? Language { get; set; }
}

/// <summary>One count from the shelf walk.</summary>
public sealed class ShelfCountRequest
{
    public string? StoreId { get; set; }
    public string? SyncId { get; set; }
    public string? CloudId { get; set; }
    public string? Barcode { get; set; }
    public string? Sku { get; set; }

    /// <summary>The name of an <see cref="InventoryReason"/>; anything else is
    /// treated as an adjustment.</summary>
    public string? Reason { get; set; }

    /// <summary>Absolute – what the shelf count actually found.</summary>
    public decimal? QuantityAfter { get; set; }

    /// <summary>How much to move the stock by when the reason is not a count.</summary>
    public decimal QuantityDelta { get; set; }

    public string? Note { get; set; }

    /// <summary>The employee behind the phone – "Counted by".</summary>
    public string? EmployeeName { get; set; }
}

public static class StationShelf
{
    public static ShelfItemDto ToItem(Product product) => new()
    {
        SyncId = product.SyncId,
        CloudId = product.CloudId,
        Name = product.Name,
        Sku = product.Sku,
        Barcode = product.Barcode,
        Description = product.Description,
        BinLocation = product.BinLocation,
        Quantity = product.Quantity,
        LowStockThreshold = product.LowStockThreshold,
        Price = product.Price,
        Cost = product.Cost,
        HasImage = product.HasImage,
        ImageVersion = ImageStamp(product),
    };

    /// <summary>
    /// Changes whenever the picture file is rewritten; zero when there is none.
    /// </summary>
    private static long ImageStamp(Product product)
    {
        // This returns zero both when there is no picture and when the recorded file has gone, so
        // the phone treats a missing file the same as no picture.
        if (string.IsNullOrWhiteSpace(product.ImagePath) || !File.Exists(product.ImagePath)) return 0;
        // The last-write ticks change whenever the file is rewritten, which makes the phone fetch
        // the picture again.
        return File.GetLastWriteTimeUtc(product.ImagePath).Ticks;
    }

    /// <summary>
    /// Tries the identifiers in order of how stable they are, among active
    /// products only.
    /// </summary>
    public static Product? Find(
        IEnumerable<Product> products,
        string? syncId,
        string? cloudId,
        string? barcode,
        string? sku)
    {
        // The active products are materialised once because each identifier below scans the list
        // again.
        List<Product> active = products.Where(p => p.IsActive).ToList();

        if (!string.IsNullOrWhiteSpace(syncId))
        {
            Product? match = active.FirstOrDefault(p =>
                string.Equals(p.SyncId, syncId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }

        if (!string.IsNullOrWhiteSpace(cloudId))
        {
            Product? match = active.FirstOrDefault(p =>
                string.Equals(p.CloudId, cloudId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }

        // Both sides are expanded into keys and any shared key is a match, so two spellings of one
        // barcode still find the product.
        IReadOnlyList<string> barcodeKeys = CatalogBarcode.Keys(barcode);
        if (barcodeKeys.Count > 0)
        {
            Product? match = active.FirstOrDefault(p =>
                CatalogBarcode.Keys(p.Barcode).Any(key => barcodeKeys.Contains(key, StringComparer.OrdinalIgnoreCase)));
            if (match is not null) return match;
        }

        // The SKU is compared after compacting on both sides. An SKU that compacts to nothing is
        // not used for lookup.
        string skuKey = CatalogBarcode.Compact(sku);
        if (skuKey.Length > 0)
        {
            // SKU is the last identifier tried, so a miss here means nothing matched.
            return active.FirstOrDefault(p =>
                string.Equals(CatalogBarcode.Compact(p.Sku), skuKey, StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }

    /// <summary>
    /// Create or update one product. Omitted fields are left alone – for an
    /// update as well as a create.
    /// </summary>
    public static Product Upsert(IList<Product> products, ShelfProductRequest request, out bool created)
    {
        // Whitespace is trimmed from the name, so a name of only spaces counts as absent: it is
        // neither matched nor saved.
        string name = request.Name?.Trim() ?? string.Empty;

        Product? product = Find(products, request.SyncId, request.CloudId, request.Barcode, request.Sku);
        // The retired-product search runs only after the active search fails. If an active product
        // and a retired one share an identifier, the save updates the active one.
        product ??= FindAny(products, request.SyncId, request.CloudId, request.Barcode, request.Sku);

        if (product is null && name.Length > 0)
        {
            // Matching by name is the last resort and includes retired products. It only runs when
            // no identifier matched, and it stops a re-typed product from becoming a second row.
            product = products.FirstOrDefault(p =>
                string.Equals(p.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        created = product is null;
        if (created)
        {
            // The create path throws before building anything, so a nameless request with no match
            // leaves the list untouched.
            if (name.Length == 0) throw new InvalidOperationException("A product needs a name.");
            product = new Product
            {
                SyncId = ResolveSyncId(request),
                Quantity = Math.Max(0, request.Quantity ?? 0),
                CreatedAt = DateTime.UtcNow,
            };
        }

        if (name.Length > 0) product!.Name = name;
        if (request.Sku is not null) product!.Sku = string.IsNullOrWhiteSpace(request.Sku) ? null : request.Sku.Trim();
        if (request.Barcode is not null) product!.Barcode = string.IsNullOrWhiteSpace(request.Barcode) ? null : request.Barcode.Trim();
        if (request.Description is not null) product!.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();

        // Price is the one field the phone always shows, so the save always
        // carries it; zero is a real answer ("free"), not an omission.
        product!.Price = request.Price;
        if (request.Cost is { } cost) product.Cost = cost;
        if (request.LowStockThreshold is { } threshold) product.LowStockThreshold = threshold;

        // An existing product's quantity changes only when both the flag and a value are sent.
        // This stops a plain edit from overwriting stock that counts or sales have moved since the
        // phone last polled.
        if (request.SetQuantity && request.Quantity is { } quantity)
        {
            product.Quantity = Math.Max(0, quantity);
        }

        // This runs after the lookup, so a product found by barcode or SKU takes on the phone's
        // sync id from here on.
        if (!string.IsNullOrWhiteSpace(request.SyncId)) product.SyncId = request.SyncId.Trim();
        if (!string.IsNullOrWhiteSpace(request.CloudId)) product.CloudId = request.CloudId.Trim();
        if (request.IsActive is { } active) product.IsActive = active;
        // Clearing comes before writing, so a request that both clears and sends a new picture
        // ends up with the new picture.
        if (request.ClearImage) product.ImagePath = null;

        WriteImage(product, request);
        product.UpdatedAt = DateTime.UtcNow;
        return product;
    }

    /// <summary>Including inactive ones – a scan can legitimately land on a
    /// product that was retired, and the answer is to bring it back, not to
    /// create a second copy beside it.</summary>
    private static Product? FindAny(
        IEnumerable<Product> products,
        string? syncId,
        string? cloudId,
        string? barcode,
        string? sku)
    {
        List<Product> all = products.ToList();

        if (!string.IsNullOrWhiteSpace(syncId))
        {
            Product? match = all.FirstOrDefault(p =>
                string.Equals(p.SyncId, syncId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }

        if (!string.IsNullOrWhiteSpace(cloudId))
        {
            Product? match = all.FirstOrDefault(p =>
                string.Equals(p.CloudId, cloudId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }

        IReadOnlyList<string> barcodeKeys = CatalogBarcode.Keys(barcode);
        if (barcodeKeys.Count > 0)
        {
            Product? match = all.FirstOrDefault(p =>
                CatalogBarcode.Keys(p.Barcode).Any(key => barcodeKeys.Contains(key, StringComparer.OrdinalIgnoreCase)));
            if (match is not null) return match;
        }

        string skuKey = CatalogBarcode.Compact(sku);
        // The SKU step is the same as in Find, but it covers retired products as well.
        if (skuKey.Length == 0) return null;
        return all.FirstOrDefault(p =>
            string.Equals(CatalogBarcode.Compact(p.Sku), skuKey, StringComparison.OrdinalIgnoreCase));
    }

    private static void WriteImage(Product product, ShelfProductRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ImageBase64)) return;

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(request.ImageBase64);
        }
        catch (FormatException)
        {
            // A picture that is not valid Base64 is dropped silently, and the rest of the save
            // still goes through.
            return;
        }
        if (bytes.Length == 0) return;

        bytes = ImageOrientation.Upright(bytes);
        string extension = Path.GetExtension(request.ImageFileName ?? string.Empty);
        // A file name with no extension falls back to .jpg.
        if (string.IsNullOrWhiteSpace(extension)) extension = ".jpg";
        string path = PhotoRoomService.NewImagePath(product.Name, extension);
        // The new file is written before the old one is replaced and before the product points to
        // it. If the write throws, the product keeps its previous picture.
        File.WriteAllBytes(path, bytes);
        PhotoRoomService.DeleteReplacedImage(product.ImagePath, path);
        product.ImagePath = path;
    }

    /// <summary>
    /// A product that came from the cloud keeps the id it syncs by already –
    /// minting a different one here would make the next pull add a duplicate
    /// row instead of updating this one.
    /// </summary>
    private static string ResolveSyncId(ShelfProductRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.SyncId)) return request.SyncId.Trim();
        // A numeric cloud id of 42 becomes "cloud-42". A non-numeric, zero or negative cloud id
        // falls through to a new 32-character hex Guid.
        if (int.TryParse(request.CloudId, out int cloud) && cloud > 0) return "cloud-" + cloud.ToString(CultureInfo.InvariantCulture);
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Apply one shelf count to the product and return the ledger row for it.
    /// A count needs the quantity found; any other reason moves the stock by
    /// the delta, never below zero.
    /// </summary>
    public static InventoryAdjustment Apply(Product product, ShelfCountRequest request)
    {
        InventoryReason reason = ParseReason(request.Reason);

        decimal before = product.Quantity;
        decimal after;
        if (reason == InventoryReason.Count)
        {
            // Both a missing count and a negative count throw before the product is modified, so a
            // rejected count leaves the stock unchanged.
            if (request.QuantityAfter is not { } counted || counted < 0)
                throw new InvalidOperationException("A count needs the quantity on the shelf.");
            after = counted;
        }
        else
        {
            // The stock is clamped at zero and the ledger records the real movement. For example,
            // with 3 in stock and a delta of -5, the quantity becomes 0 and the recorded delta is
            // -3, not -5.
            after = Math.Max(0, before + request.QuantityDelta);
        }

        product.Quantity = after;
        product.UpdatedAt = DateTime.UtcNow;

        // When no employee name is given, the ledger line reads "Shelf walk · phone".
        string who = string.IsNullOrWhiteSpace(request.EmployeeName) ? "phone" : request.EmployeeName.Trim();
        string? note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        string line = note is null ? $"Shelf walk · {who}" : $"Shelf walk · {who} · {note}";
        // The note is capped at 240 characters and the cut keeps the start, so the "Shelf walk ·
        // who" prefix survives and only the note tail is lost.
        if (line.Length > 240) line = line[..240];

        return new InventoryAdjustment
        {
            ProductId = product.Id,
            ProductSyncId = product.SyncId,
            Reason = reason,
            QuantityDelta = after - before,
            QuantityAfter = after,
            Note = line,
            CreatedAt = DateTime.Now,
        };
    }

    private static InventoryReason ParseReason(string? reason)
    {
        // A blank or unrecognised reason is treated as an adjustment. Only an exact enum name, in
        // any letter case, selects a count.
        if (string.IsNullOrWhiteSpace(reason)) return InventoryReason.Adjustment;
        return Enum.TryParse(reason.Trim(), ignoreCase: true, out InventoryReason parsed)
            ? parsed
            : InventoryReason.Adjustment;
    }
}
