using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>Paper prints for admin reports (stock / low / value) — full-page TextBlock, not the thermal receipt path.</summary>
public interface IReportPrintService
{
    /// <summary>
    /// printerName may be null. The return value is an error message, empty on success.
    /// </summary>
    string Print(
        IReadOnlyList<string> lines,
        SalonSettings settings,
        string documentName,
        string? printerName = null);
}
