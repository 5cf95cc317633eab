/*
 * Classifies printers by name alone, using case-insensitive substring matches against two token
 * lists. A blank name counts as virtual, and ESC/POS is allowed only for names that are not
 * virtual and contain a receipt-printer token, so a name matching both lists is rejected.
 */
namespace dalsaNo.Services.Printing;

/// <summary>Heuristics to avoid PDF/XPS and other virtual printers for register slips.</summary>
internal static class PrinterTarget
{
    public static bool IsVirtual(string? printerName)
    {
        var name = (printerName ?? string.Empty).Trim();
        if (name.Length == 0)
            return true;
        return ContainsAny(name,
            "pdf", "xps", "xps document", "onenote", "fax", "microsoft print to",
            "microsoft ips", "send to", "adobe pdf", "cute pdf", "dopdf", "foxit",
            "nitro", "pdf24", "bullzip", "nova pdf", "print to file", "redirected");
    }

    /// <summary>Prefer ESC/POS when the name looks like an ESC/POS receipt printer.</summary>
    public static bool CanUseEscPos(string? printerName)
    {
        if (IsVirtual(printerName))
            return false;
        var name = (printerName ?? string.Empty).Trim();
        return ContainsAny(name,
            "thermal", "receipt", "pos-80", "pos80", "pos 80", "pos-58", "pos58", "80mm", "58mm",
            "epson", "tm-t", "tm-m", "star ", "tsp", "citizen", "bixolon", "srp-",
            "gprinter", "xprinter", "rongta", "munbyn",
            "generic / text", "generic text", "usb printer", "pos printer");
    }

    private static bool ContainsAny(string name, params string[] tokens)
    {
        foreach (var t in tokens)
        {
            // Substring matching means a token anywhere in the name counts, e.g. "pos80" matches
            // "Pos80-USB".
            if (name.Contains(t, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
