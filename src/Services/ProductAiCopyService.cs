/*
 * Asks the salon check-in backend's chat endpoint for a short retail description of a product and
 * falls back to a locally built draft when the call fails. The request joins the product name, an
 * optional extra prompt and the non-blank attributes into one message, sent with a fixed system
 * prompt. The reply is stripped of quotes and code fences; a reply that reads like a configuration
 * error yields the draft with Error "ai-config", while network errors, non-success statuses or an
 * empty reply yield the draft with Error "offline".
 */
using System.Net.Http.Json;
using System.Text.Json;
using dalsaNo.Configuration;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

public sealed class ProductAiCopyService : IProductAiCopyService
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public ProductAiCopyService(SalonCheckinApiOptions options)
    {
        // Trailing slashes are removed here and exactly one is added back; without it, a base like
        // ".../v1" would have its last segment replaced by the relative "api/ai/chat".
        var baseUrl = string.IsNullOrWhiteSpace(options.BaseUrl)
            ? "https://api.salon-checkin.example"
            : options.BaseUrl.Trim().TrimEnd('/');
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(Math.Clamp(options.RequestTimeoutSeconds, 8, 45))
        };
    }

    public async Task<ProductAiCopyResult> GenerateDescriptionAsync(
        string? name,
        string? brand,
        string? productType,
        string? size,
        string? color,
        string? category,
        decimal price,
        string? extraPrompt,
        string? language = null)
    {
        var title = (name ?? string.Empty).Trim();
        if (title.Length == 0)
        {
            // A blank name returns only the error code "name", with no text.
            return new ProductAiCopyResult { Error = "name" };
        }

        var lang = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim();
        var system =
            "You write short retail product descriptions for a nail and beauty supply POS. " +
            "Return ONLY the description. No quotes, no markdown, no title line. " +
            "2 sentences, max 220 characters. Mention size or type when given. " +
            "Tone: clear and sellable. No ALL CAPS. No hashtags.";

        // Blank attributes are dropped; brand "Glow", size "15 ml" and price 12.5 give "brand
        // Glow, size 15 ml, price 12.50". A zero or negative price is left out.
        var hints = string.Join(", ", new[]
        {
            string.IsNullOrWhiteSpace(brand) ? null : $"brand {brand.Trim()}",
            string.IsNullOrWhiteSpace(productType) ? null : $"type {productType.Trim()}",
            string.IsNullOrWhiteSpace(size) ? null : $"size {size.Trim()}",
            string.IsNullOrWhiteSpace(color) ? null : $"color {color.Trim()}",
            string.IsNullOrWhiteSpace(category) ? null : $"category {category.Trim()}",
            price > 0m ? $"price {price:0.00}" : null
        }.Where(v => v != null));

        // For name "Top Coat", extra prompt "glossy" and the hints above, the message becomes "Top
        // Coat. glossy. brand Glow, size 15 ml, price 12.50".
        var userText = string.IsNullOrWhiteSpace(extraPrompt)
            ? title
            : $"{title}. {extraPrompt.Trim()}";
        if (hints.Length > 0)
        {
            userText = $"{userText}. {hints}";
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(
                    "api/ai/chat",
                    new
                    {
                        message = userText,
                        language = lang,
                        systemPrompt = system,
                        arrival = new
                        {
                            name = title,
                            brand = brand,
                            productType = productType,
                            size = size,
                            service = category
                        }
                    },
                    Json)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var o = await response.Content.ReadFromJsonAsync<ChatReply>(Json).ConfigureAwait(false);
                var text = Clean(o?.Reply);
                // Usable text is returned as AI copy only when it is non-empty and does not read
                // like an error.
                if (text.Length > 0 && !LooksLikeFailure(text))
                {
                    return new ProductAiCopyResult { Text = text, FromAi = true };
                }

                // An empty reply matches none of the phrases, so it skips this branch and ends in
                // the offline draft below.
                if (LooksLikeFailure(text))
                {
                    return new ProductAiCopyResult { Text = Draft(title, brand, productType, size, price), Error = "ai-config" };
                }
            }
        }
        catch
        {
            // Offline: draft below.
        }

        return new ProductAiCopyResult
        {
            Text = Draft(title, brand, productType, size, price),
            FromAi = false,
            Error = "offline"
        };
    }

    /// <summary>
    /// Builds a one-line description from the name, brand, type and size; name "Top Coat", type
    /// "Gel", size "15 ml", price 0 gives "Top Coat (Gel · 15 ml) for the retail counter." The
    /// price uses the current culture's currency format.
    /// </summary>
    private static string Draft(string name, string? brand, string? type, string? size, decimal price)
    {
        var subject = string.IsNullOrWhiteSpace(brand) ? name : $"{brand} {name}";
        var hints = string.Join(" · ", new[] { type, size }.Where(v => !string.IsNullOrWhiteSpace(v)));
        var priceLead = price > 0m ? $" Shelf price {price:C}." : string.Empty;
        var text = hints.Length == 0
            ? $"{subject} for the retail counter.{priceLead}"
            : $"{subject} ({hints}) for the retail counter.{priceLead}";
        // Cut to 220 characters to match the length asked of the AI.
        return text.Length <= 220 ? text : text[..220].Trim();
    }

    /// <summary>
    /// "```text\nNice polish\n```" drops the opening fence line and the closing fence, leaving
    /// "Nice polish"; remaining line breaks become spaces.
    /// </summary>
    private static string Clean(string? raw)
    {
        var t = (raw ?? string.Empty).Trim().Trim('"');
        if (t.StartsWith("```", StringComparison.Ordinal))
        {
            var nl = t.IndexOf('\n');
            t = nl > 0 ? t[(nl + 1)..] : t.Trim('`');
            var end = t.LastIndexOf("```", StringComparison.Ordinal);
            if (end >= 0)
            {
                t = t[..end];
            }
        }

        return t.Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Case-insensitive phrase match; "OpenAI" alone does not count, only together with "error".
    /// </summary>
    private static bool LooksLikeFailure(string? text)
    {
        var low = (text ?? string.Empty).ToLowerInvariant();
        return low.Contains("not configured") ||
               low.Contains("api key") ||
               low.Contains("deployment") ||
               (low.Contains("openai") && low.Contains("error"));
    }

    private sealed class ChatReply
    {
        public string? Reply { get; set; }
    }
}
