/*
 * Turns free-form store names or ids into lowercase DNS-style labels and builds a public store
 * address from one. Normalize does the cleanup, FromName falls back from the name to the id and
 * then to a fixed default, and PublicUrl joins a normalized slug with a host suffix.
 */
using System.Text;

namespace dalsaNo.Helpers;

/// <summary>DNS-safe slug for subdomains and public store URLs.</summary>
public static class StorefrontSlug
{
    public const string DefaultHostSuffix = "storefront.example";

    /// <summary>Lowercase letters, digits, hyphens. Empty when nothing usable remains.</summary>
    public static string Normalize(string? slug)
    {
        var raw = (slug ?? string.Empty).Trim().ToLowerInvariant();
        if (raw.Length == 0) return string.Empty;
        var builder = new StringBuilder(raw.Length);
        var lastHyphen = false;
        foreach (var ch in raw)
        {
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                builder.Append(ch);
                lastHyphen = false;
            }
            else if (!lastHyphen && builder.Length > 0)
            {
                // Any run of other characters, including spaces, punctuation and accented letters,
                // becomes one hyphen, and none is added before the first letter or digit. Example:
                // "Joe's  Shop!" builds "joe-s-shop-" here.
                builder.Append('-');
                lastHyphen = true;
            }
        }

        var trimmed = builder.ToString().Trim('-');
        // Cutting to 48 characters can leave a trailing hyphen, so the result is trimmed again and
        // may end up shorter than 48.
        return trimmed.Length <= 48 ? trimmed : trimmed[..48].Trim('-');
    }

    public static string FromName(string? storeName, string? storeId)
    {
        var slug = Normalize(storeName);
        // A one-character slug is rejected, so a one-letter name falls through to the store id and
        // then to "store".
        if (slug.Length >= 2) return slug;
        slug = Normalize(storeId);
        return slug.Length >= 2 ? slug : "store";
    }

    public static string PublicUrl(string? slug, string? hostSuffix = null)
    {
        var suffix = string.IsNullOrWhiteSpace(hostSuffix) ? DefaultHostSuffix : hostSuffix.Trim().Trim('.');
        var normalized = Normalize(slug);
        return normalized.Length == 0 ? string.Empty : $"https://{normalized}.{suffix}";
    }
}
