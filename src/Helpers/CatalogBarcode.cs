namespace dalsaNo.Helpers;

/// <summary>
/// Barcodes identify a product. Ignoring spaces and dashes, a query of six or more digits, or of
/// eight or more letters and digits, is treated as a code lookup.
/// </summary>
public static class CatalogBarcode
{
    public static bool IsLookup(string query)
    {
        var compact = Compact(query);
        // Digit-only queries qualify from six characters; mixed letters and digits need eight, so
        // short words stay name searches.
        if (compact.Length >= 6 && compact.All(char.IsDigit)) return true;
        return compact.Length >= 8 && compact.All(char.IsLetterOrDigit);
    }

    /// <summary>The query and its alternate spelling with or without the EAN leading zero.</summary>
    public static IReadOnlyList<string> Keys(string query)
    {
        var compact = Compact(query);
        var keys = new List<string>();
        if (compact.Length == 0) return keys;
        Add(keys, compact);
        if (compact.All(char.IsDigit))
        {
            // A 12-digit UPC also matches its 13-digit EAN form, e.g. 012345678905 also tries
            // 0012345678905.
            if (compact.Length == 12) Add(keys, "0" + compact);
            // The reverse: a 13-digit code starting with 0 also tries the 12 digits after it.
            if (compact.Length == 13 && compact[0] == '0') Add(keys, compact[1..]);
        }
        return keys;
    }

    public static string Compact(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());

    private static void Add(List<string> keys, string value)
    {
        // Case-insensitive, so letter codes differing only in case give one key.
        if (!keys.Contains(value, StringComparer.OrdinalIgnoreCase)) keys.Add(value);
    }
}
