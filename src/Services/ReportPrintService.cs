using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;
using System.Drawing.Printing;

namespace dalsaNo.Services;

/// <summary>Prints report, batch and Z-tape lines as plain text pages to a Windows printer by name.</summary>
public sealed class ReportPrintService : IReportPrintService
{
    public string Print(IReadOnlyList<string> lines, SalonSettings settings, string documentName, string? printerName = null)
    {
        try
        {
            using var pd = new PrintDocument();
            // No name: the receipt printer saved in Settings, else the Windows default the new
            // document already points at.
            var printer = string.IsNullOrWhiteSpace(printerName)
                ? SavedPrinters.Receipt(settings) ?? pd.PrinterSettings.PrinterName
                : printerName.Trim();
            var error = WindowsPrinterJob.Bind(pd, printer);
            if (error != null)
                return error;
            pd.DocumentName = documentName;
            var next = 0;
            void OnPage(object sender, PrintPageEventArgs e)
            {
                var g = e.Graphics!;
                var box = WindowsPrinterJob.ContentBox(e);
                using var font = new System.Drawing.Font("Consolas", 10f);
                float y = box.Top;
                while (next < lines.Count)
                {
                    var size = g.MeasureString(lines[next], font, box.Width);
                    // At least one line goes on each page, so an over-tall line cannot loop forever.
                    if (y + size.Height > box.Bottom && y > box.Top)
                    {
                        e.HasMorePages = true;
                        return;
                    }

                    g.DrawString(lines[next], font, System.Drawing.Brushes.Black,
                        new System.Drawing.RectangleF(box.Left, y, box.Width, size.Height));
                    y += size.Height;
                    next++;
                }

                e.HasMorePages = false;
            }

            pd.PrintPage += OnPage;
            pd.Print();
            return $"Printed {documentName} on {printer}.";
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Report print");
            return "Print failed: " + ex.Message;
        }
    }
}
