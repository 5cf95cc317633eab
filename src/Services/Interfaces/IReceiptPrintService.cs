using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Thermal receipt printing.
/// </summary>
public interface IReceiptPrintService
{
    /// <returns>Empty on success, otherwise a short error for the UI.</returns>
    Task<string> PrintAfterCheckoutAsync(SaleOrder order);

    /// <summary>
    /// Returns empty on success. banner adds an optional header line.
    /// </summary>
    string Print(SaleOrder order, SalonSettings settings, string? banner = null);

    /// <summary>Non-sale slips (Z journal) - reuses the thermal layout.</summary>
    string PrintSlip(string documentName, IReadOnlyList<string> lines, SalonSettings? settings);
}
