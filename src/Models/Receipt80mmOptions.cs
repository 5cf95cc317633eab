namespace dalsaNo.Models;

/// <summary>Receipt-delivery values stored on <see cref="SalonSettings"/>.</summary>
public static class ReceiptTypes
{
    /// <summary>No cashier receipt.</summary>
    public const string None = "NONE";

    /// <summary>Ask the cashier at checkout time.</summary>
    public const string Ask = "ASK";

    /// <summary>Always use the configured printer.</summary>
    public const string Auto = "AUTO";

    /// <summary>Normalize stored values: ask / auto / none.</summary>
    public static string Normalize(string? type, string? printerName = null)
    {
        // Comparison is case-insensitive and trims spaces, so " ask " normalizes to ASK.
        var raw = (type ?? string.Empty).Trim().ToUpperInvariant();
        if (raw == None || raw == Ask || raw == Auto) return raw;

        // Legacy installs that only saved a printer name.
        if (!string.IsNullOrWhiteSpace(printerName)) return Auto;
        // Anything else, including empty, means no cashier receipt unless a printer name exists.
        return None;
    }
}

/// <summary>How big the receipt text is.</summary>
public static class ReceiptFontSizes
{
    public const string Small = "SMALL";
    public const string Normal = "NORMAL";
    public const string Large = "LARGE";

    /// <summary>Normalize stored values: small / normal / large.</summary>
    public static string Normalize(string? size)
    {
        // Accepts full names or single letters; anything unrecognized, including empty, becomes
        // NORMAL.
        var raw = (size ?? string.Empty).Trim().ToUpperInvariant();
        return raw switch
        {
            Small or "S" => Small,
            Large or "L" => Large,
            _ => Normal
        };
    }

    /// <summary>Relative scale factor for the given size.</summary>
    public static float Scale(string? size) => Normalize(size) switch
    {
        Small => 0.85f,
        Large => 1.20f,
        _ => 1.00f
    };
}

/// <summary>Which paper the receipt is laid out for.</summary>
public static class ReceiptPapers
{
    public const string Thermal80 = "THERMAL80";
    public const string Thermal58 = "THERMAL58";
    public const string Letter = "LETTER";

    /// <summary>Normalize stored values: thermal58 / thermal80 / letter.</summary>
    public static string Normalize(string? paper)
    {
        // Unknown or empty values default to 80mm thermal; "58", "58MM", "PAGE" and "A4" are
        // accepted aliases.
        var raw = (paper ?? string.Empty).Trim().ToUpperInvariant();
        return raw switch
        {
            Thermal58 or "58" or "58MM" => Thermal58,
            Letter or "PAGE" or "A4" => Letter,
            _ => Thermal80
        };
    }
}

/// <summary>Optional ticket code on the cashier receipt. Scanning it finds the sale instead of
/// the operator typing the order number.</summary>
public static class ReceiptTicketCodes
{
    public const string None = "NONE";
    public const string Qr = "QR";
    public const string Code128 = "CODE128";

    /// <summary>Payload becomes <c>TIX:order-number</c>, so scanners never mistake the code
    /// for a product barcode.</summary>
    public const string Prefix = "TIX:";

    /// <summary>Normalize stored values: off / qr / code128.</summary>
    public static string Normalize(string? format)
    {
        // Unlike the other normalizers, empty or unknown input turns the code on as QR; only NONE,
        // OFF or 0 turn it off.
        var raw = (format ?? string.Empty).Trim().ToUpperInvariant();
        return raw switch
        {
            None or "OFF" or "0" => None,
            Code128 or "BARCODE" or "128" => Code128,
            _ => Qr // anything unrecognized becomes the default; None is only explicit opt-out
        };
    }

    /// <summary>Whether a ticket code should be printed at all.</summary>
    public static bool IsEnabled(string? format) => Normalize(format) != None;

    /// <summary>What the code encodes: the order number behind the prefix.</summary>
    public static string Payload(string? orderNumber)
    {
        // Blank order numbers yield an empty payload so no code is printed for them.
        var n = (orderNumber ?? string.Empty).Trim();
        if (n.Length == 0) return string.Empty;
        // An already-prefixed number is returned unchanged, so calling this twice never doubles
        // the prefix.
        return n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            ? n
            : Prefix + n;
    }

    /// <summary>Scanned text with the prefix stripped, ready for an order-number lookup.</summary>
    public static string LookupValue(string? scanned)
    {
        var value = (scanned ?? string.Empty).Trim();
        // Prefix match ignores case; text without the prefix is returned trimmed, so typed order
        // numbers also work.
        if (value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            value = value.Substring(Prefix.Length).Trim();
        return value;
    }
}
