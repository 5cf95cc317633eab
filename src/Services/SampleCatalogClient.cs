/*
 * Queries a remote product catalog over HTTP, by barcode or by name search, and maps the JSON
 * reply into CatalogProduct records. Both public finders go through FindAsync, which builds one
 * query string, sends one GET and passes the body to Parse. A non-success status, an exception or
 * an unreadable body each yield an empty list rather than an error. Parse drops rows without a
 * name, turns blank strings into null, and gives each product a match key that prefers barcode,
 * then SKU, then name.
 */
using System.Net.Http;
using System.Text.Json;
using dalsaNo.Configuration;
using dalsaNo.Models;

namespace dalsaNo.Services;

/// <summary>
/// Pulls the public sample catalog by barcode or name — no license key and
/// no required UPC/SKU.
/// </summary>
public sealed class SampleCatalogClient : ISampleCatalogClient
{
    public const string SourceName = "Sample catalog";

    /// <summary>
    /// Case-insensitive binding lets lower-case JSON keys such as "products" or "name" fill the
    /// Envelope and SampleRow properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    public SampleCatalogClient(SalonCheckinApiOptions options)
    {
        // Default points at the sample catalog endpoint.
        var baseUrl = string.IsNullOrWhiteSpace(options.BaseUrl)
            ? "https://api.catalog.example"
            : options.BaseUrl.Trim().TrimEnd('/');
        // A timeout of zero or less falls back to 12 seconds, and the result is clamped to 8..20,
        // so 30 becomes 20 and 5 becomes 8. The trailing slash on the base address makes the
        // relative request path append to it instead of replacing its last segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(Math.Clamp(
                options.RequestTimeoutSeconds <= 0 ? 12 : options.RequestTimeoutSeconds,
                8,
                20)),
        };
    }

    /// <summary>
    /// Barcode lookups ask for at most 8 rows and name searches for at most 20.
    /// </summary>
    public Task<IReadOnlyList<CatalogProduct>> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
        => FindAsync(barcode: barcode, name: null, take: 8, cancellationToken: cancellationToken);

    public Task<IReadOnlyList<CatalogProduct>> FindByNameAsync(string name, CancellationToken cancellationToken = default)
        => FindAsync(barcode: null, name: name, take: 20, cancellationToken: cancellationToken);

    private async Task<IReadOnlyList<CatalogProduct>> FindAsync(
        string barcode, string name, int take, CancellationToken cancellationToken)
    {
        var code = (barcode ?? string.Empty).Trim();
        var search = (name ?? string.Empty).Trim();
        // A blank barcode together with a name shorter than two characters returns empty without
        // sending a request, so "a" finds nothing. A barcode alone needs only one character.
        if (code.Length == 0 && search.Length < 2)
            return Array.Empty<CatalogProduct>();

        try
        {
            // take is always sent, and barcode and q are appended only when non-empty, each
            // URI-escaped.
            var path = $"api/products/catalog?take={take}";
            if (code.Length > 0)
                path += "&barcode=" + Uri.EscapeDataString(code);
            if (search.Length > 0)
                path += "&q=" + Uri.EscapeDataString(search);

            using var response = await _http.GetAsync(path, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Array.Empty<CatalogProduct>();

            return Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
        catch
        {
            // Every exception, including cancellation of the token, ends here as an empty list.
            return Array.Empty<CatalogProduct>();
        }
    }

    /// <summary>
    /// Public and static, so any JSON string in the same envelope shape can be parsed without an
    /// instance or a request.
    /// </summary>
    public static IReadOnlyList<CatalogProduct> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<CatalogProduct>();

        Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(json, Json)!;
        }
        catch
        {
            return Array.Empty<CatalogProduct>();
        }

        var list = new List<CatalogProduct>();
        // A JSON null or a missing "products" array yields an empty list.
        foreach (var row in envelope?.Products ?? new List<SampleRow>())
        {
            // Rows whose name is empty after trimming are skipped and never reach MatchKey.
            var name = (row.Name ?? string.Empty).Trim();
            if (name.Length == 0)
                continue;

            var barcode = NullIfEmpty(row.Barcode);
            var sku = NullIfEmpty(row.Sku);
            list.Add(new CatalogProduct
            {
                Name = name,
                Sku = sku,
                Barcode = barcode,
                Description = NullIfEmpty(row.Description),
                Price = row.Price,
                Cost = row.Cost ?? 0m,
                VendorName = SourceName,
                ImportedAt = DateTime.UtcNow,
                MatchKey = MatchKey(barcode, sku, name),
            });
        }

        return list;
    }

    private sealed class Envelope
    {
        public List<SampleRow> Products { get; set; }
    }

    private sealed class SampleRow
    {
        public string Name { get; set; }

        public string Sku { get; set; }

        public string Barcode { get; set; }

        public string Description { get; set; }

        public decimal Price { get; set; }

        public decimal? Cost { get; set; }
    }

    /// <summary>
    /// The key comes from the first non-blank of barcode, SKU and name, trimmed and lower-cased.
    /// For example, barcode " 0123AB " gives "b:0123ab", and no barcode with SKU "SK-1" gives
    /// "s:sk-1". The prefix keeps a barcode and a SKU with the same text from producing the same
    /// key.
    /// </summary>
    internal static string MatchKey(string barcode, string sku, string name)
    {
        if (!string.IsNullOrWhiteSpace(barcode))
            return "b:" + barcode.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(sku))
            return "s:" + sku.Trim().ToLowerInvariant();
        return "n:" + name.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Whitespace-only values become null, and other values are trimmed.
    /// </summary>
    private static string NullIfEmpty(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
