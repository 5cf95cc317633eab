/*
 * Fetches a store's raw subscription status JSON by trying fixed routes in order: two POST verify
 * routes sharing one JSON body, then four GET status routes with the store id in the query or
 * path. The first 2xx reply with a non-blank body is returned unparsed, and null comes back when
 * every route fails. Every request carries the product-type header. Every error becomes null, so
 * the caller only sees an answer or none. The constructor settles the base URL and timeout that
 * the requests rely on.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using dalsaNo.Configuration;

namespace dalsaNo.Services.Subscription;

/// <summary>POS Stripe subscription verify/status (product_type = pos).</summary>
public sealed class SubscriptionApiClient
{
    public const string ProductType = "pos";
    public const string DefaultBaseUrl = "https://api.posvendor.example";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public SubscriptionApiClient(HttpClient http, SalonCheckinApiOptions options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        var baseUrl = options?.BaseUrl?.Trim();
        // Options replace the built-in default only when they are non-blank after trimming.
        // Trailing slashes are stripped so that exactly one slash can be added back later.
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/');

        if (_http.BaseAddress is null)
        {
            // A BaseAddress already set by the caller is kept, and it also wins in Combine. The
            // trailing slash matters for relative URI resolution: with a base path ending in
            // segment v1 and no slash, api/x would replace v1 instead of being appended after it.
            _http.BaseAddress = new Uri(_baseUrl.EndsWith('/') ? _baseUrl : _baseUrl + "/");
        }

        if (_http.Timeout < TimeSpan.FromSeconds(5))
        {
            // Only a timeout below five seconds is replaced, so the HttpClient default of 100
            // seconds is normally left alone. The configured value is clamped: 2 becomes 5, 120
            // becomes 60, and a missing value gives 15.
            _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(options?.RequestTimeoutSeconds ?? 15, 5, 60));
        }
    }

    public async Task<string?> GetStatusAsync(string storeId, CancellationToken cancellationToken = default)
    {
        var trimmed = (storeId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // A null or blank store id makes no request at all.
            return null;
        }

        var verifyPayload = JsonSerializer.Serialize(new { storeId = trimmed, productType = ProductType });

        var payload = await TryPostAsync("api/subscription/verify", verifyPayload, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(payload))
        {
            return payload;
        }

        payload = await TryPostAsync("subscription/verify", verifyPayload, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(payload))
        {
            return payload;
        }

        // Escaping keeps ids containing spaces, slashes or ampersands from breaking the path or
        // query; for example, a b/c becomes a%20b%2Fc.
        var encodedStore = Uri.EscapeDataString(trimmed);
        var getPaths = new[]
        {
            $"api/subscription-status?storeId={encodedStore}&productType={ProductType}",
            $"api/subscription-status/{encodedStore}/{ProductType}",
            $"api/subscription-status/{encodedStore}?productType={ProductType}",
            $"subscription-status?storeId={encodedStore}&productType={ProductType}",
        };

        foreach (var path in getPaths)
        {
            payload = await TryGetAsync(path, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(payload))
            {
                return payload;
            }
        }

        return null;
    }

    private async Task<string?> TryPostAsync(string relativePath, string json, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Combine(relativePath));
            request.Headers.TryAddWithoutValidation("X-Product-Type", ProductType);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any exception, including cancellation of the token, becomes null, so GetStatusAsync
            // moves on to the next route instead of throwing.
            return null;
        }
    }

    private async Task<string?> TryGetAsync(string relativePath, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Combine(relativePath));
            request.Headers.TryAddWithoutValidation("X-Product-Type", ProductType);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private Uri Combine(string relativePath)
    {
        // The stored base URL is used only if BaseAddress was cleared after construction, because
        // the constructor sets it whenever it is empty.
        var baseAddress = _http.BaseAddress ?? new Uri(_baseUrl.EndsWith('/') ? _baseUrl : _baseUrl + "/");
        // Leading slashes are trimmed because a relative path starting with a slash would resolve
        // from the host root and drop the base path.
        return new Uri(baseAddress, relativePath.TrimStart('/'));
    }
}
