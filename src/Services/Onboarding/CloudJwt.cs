using System.Text;
using System.Text.Json;

namespace dalsaNo.Services.Onboarding;

/// <summary>Inspect the JWT returned from login so the POS can tell whether the
/// cached copy is still usable or should be refreshed.</summary>
public static class CloudJwt
{
    /// <summary>True when the token can be used for <paramref name="minimumRemaining"/> longer
    /// (default 2 minutes). Empty, malformed, or unparseable tokens return false because
    /// the caller cannot trust them.</summary>
    public static bool IsUsable(string? token, TimeSpan? minimumRemaining = null)
    {
        // A null expiry covers every parse failure, so a missing exp claim counts as unusable
        // rather than as never expiring.
        var expiry = ReadExpiryUtc(token);
        if (expiry is null)
        {
            return false;
        }
        var remaining = minimumRemaining ?? TimeSpan.FromMinutes(2);
        // Strictly greater: a token expiring exactly at now plus the margin is already rejected,
        // so with the 2-minute default a token with 90 seconds left is refused.
        return expiry.Value > DateTime.UtcNow.Add(remaining);
    }

    /// <summary>UTC expiry taken from the <c>exp</c> claim, or null when the token
    /// cannot be parsed.</summary>
    public static DateTime? ReadExpiryUtc(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        // Only the payload segment is read; the signature is never checked, so this answers
        // "expired?" and not "genuine?".
        var parts = token.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }
        try
        {
            var payload = Base64UrlDecode(parts[1]);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
            if (!doc.RootElement.TryGetProperty("exp", out var expElement))
            {
                return null;
            }
            if (expElement.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            // A fractional or out-of-range exp fails here and yields null instead of being
            // rounded.
            if (!expElement.TryGetInt64(out var epochSeconds))
            {
                return null;
            }
            return DateTimeOffset.FromUnixTimeSeconds(epochSeconds).UtcDateTime;
        }
        catch
        {
            // FromUnixTimeSeconds throws for values outside its range; that lands here as null
            // too.
            return null;
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        // JWT segments use the URL-safe alphabet without padding, which Convert.FromBase64String
        // rejects until mapped back and padded.
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Length % 4 of 1 cannot be valid base64; it is left as is so FromBase64String throws and
        // the caller returns null.
        normalized = (normalized.Length % 4) switch
        {
            2 => normalized + "==",
            3 => normalized + "=",
            _ => normalized,
        };
        return Convert.FromBase64String(normalized);
    }
}
