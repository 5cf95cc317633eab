/*
 * Prepares a PrintDocument for a named printer and a receipt paper size, and picks the rectangle
 * that page handlers should draw into. Bind comes first: it sets the printer, returns an error
 * string if the printer is missing, and copies that printer's default page settings.
 * ApplyReceiptPaper then picks Letter or the nearest thermal roll size. ContentBox is called from
 * each page event.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using dalsaNo.Models;
using dalsaNo.Services.Printing;

namespace dalsaNo.Services;

/// <summary>
/// Configures <see cref="PrintDocument"/> to use the actual printable region.
/// </summary>
internal static class WindowsPrinterJob
{
    public static string? Bind(PrintDocument doc, string printer)
    {
        doc.PrinterSettings.PrinterName = printer;
        // Only non-virtual printers get an explicit StandardPrintController; virtual ones keep the
        // document's current controller.
        if (!PrinterTarget.IsVirtual(printer))
            doc.PrintController = new StandardPrintController();
        // Null means success, and any non-null string is the message to show.
        if (!doc.PrinterSettings.IsValid)
            return "Printer not found: " + printer;
        try
        {
            // If cloning throws, the document keeps its current page settings and binding still
            // succeeds.
            doc.DefaultPageSettings = (PageSettings)doc.PrinterSettings.DefaultPageSettings.Clone();
        }
        catch
        {
            // Keep printer defaults.
        }

        doc.DefaultPageSettings.Landscape = false;
        doc.OriginAtMargins = false;
        return null;
    }

    public static void ApplyReceiptPaper(PrintDocument doc, string? paper)
    {
        var normalized = ReceiptPapers.Normalize(paper);
        doc.DefaultPageSettings.Landscape = false;

        if (normalized is "LETTER")
        {
            if (TryUseKind(doc, PaperKind.Letter))
            {
                doc.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
                return;
            }

            doc.DefaultPageSettings.PaperSize = new PaperSize("Letter", 850, 1100);
            doc.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
            return;
        }

        // Widths are in hundredths of an inch, the PaperSize unit: 226 is about 58 mm and 315 is
        // 80 mm; any value other than THERMAL58 is treated as 80 mm.
        var targetWidth = normalized == "THERMAL58" ? 226 : 315;
        var token = normalized == "THERMAL58" ? "58" : "80";

        PaperSize? best = null;
        var bestDiff = int.MaxValue;
        foreach (PaperSize size in doc.PrinterSettings.PaperSizes)
        {
            // Sizes narrower than 80 hundredths of an inch are skipped.
            if (size.Width < 80)
                continue;
            var name = size.PaperName ?? string.Empty;
            var diff = Math.Abs(size.Width - targetWidth);
            // A name containing the width token, "roll" or "receipt" earns an 80-point bonus, so a
            // named roll 30 units off (score -50) beats an unnamed size 10 units off (score 10).
            if (name.Contains(token, StringComparison.OrdinalIgnoreCase)
                || name.Contains("roll", StringComparison.OrdinalIgnoreCase)
                || name.Contains("receipt", StringComparison.OrdinalIgnoreCase))
                diff -= 80;
            // Strict less-than keeps the first of two equally scored sizes.
            if (diff < bestDiff)
            {
                bestDiff = diff;
                best = size;
            }
        }

        if (best is not null)
        {
            doc.DefaultPageSettings.PaperSize = best;
        }
        else
        {
            // With no candidate at all, a custom size of the target width and 1100 tall is used.
            doc.DefaultPageSettings.PaperSize = new PaperSize(
                normalized == "THERMAL58" ? "Thermal58" : "Thermal80",
                targetWidth,
                1100);
        }

        // Small hardware margin — tables use this width, not full roll width.
        doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
    }

    /// <summary>
    /// Tries margin bounds, then page bounds inset by 8 on each side, then the printable area,
    /// taking the first that is at least 40 by 40; otherwise it returns a fixed 300 by 800 box at
    /// (20, 20).
    /// </summary>
    public static Rectangle ContentBox(PrintPageEventArgs e)
    {
        var m = e.MarginBounds;
        if (m.Width >= 40 && m.Height >= 40)
            return m;

        var page = e.PageBounds;
        if (page.Width >= 40 && page.Height >= 40)
            return new Rectangle(page.Left + 8, page.Top + 8, Math.Max(40, page.Width - 16), Math.Max(40, page.Height - 16));

        var printable = e.PageSettings?.PrintableArea ?? RectangleF.Empty;
        if (printable.Width >= 40 && printable.Height >= 40)
            return Rectangle.Round(printable);

        return new Rectangle(20, 20, 300, 800);
    }

    /// <summary>
    /// Uses the first listed size of the requested kind; false leaves the paper size unchanged.
    /// </summary>
    private static bool TryUseKind(PrintDocument doc, PaperKind kind)
    {
        foreach (PaperSize size in doc.PrinterSettings.PaperSizes)
        {
            if (size.Kind != kind)
                continue;
            doc.DefaultPageSettings.PaperSize = size;
            return true;
        }

        return false;
    }
}
