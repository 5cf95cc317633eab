/*
 * Reads a customer QR card: after the prefix, matched in any case, the text up to the first colon
 * is the phone and the rest is the name.
 */
namespace dalsaNo.Helpers;

/// <summary>
/// Customer QR card payload.
///
/// Format: NSCUST:{phone}:{Name Lastname}.
/// </summary>
public static class CustomerPass
{
    public const string Prefix = "NSCUST:";

    public static bool TryParse(string? raw, out string phone, out string name)
    {
        phone = string.Empty;
        name = string.Empty;
        var trimmed = raw?.Trim() ?? string.Empty;
        if (!trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;

        var rest = trimmed[Prefix.Length..];
        var split = rest.IndexOf(':');
        // A missing colon gives -1, so such text is rejected here as well. Trimming can shorten
        // the phone, so its ten-character minimum is checked again below.
        if (split < 10) return false;
        phone = rest[..split].Trim();
        name = rest[(split + 1)..].Trim();
        return phone.Length >= 10 && name.Length > 0;
    }
}
