using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>The printers saved in Settings → Receipts.</summary>
public static class SavedPrinters
{
    /// <summary>The letter invoice printer, null when none is saved.</summary>
    public static string? Invoice(SalonSettings settings) =>
        string.IsNullOrWhiteSpace(settings.InvoicePrinterName) ? null : settings.InvoicePrinterName.Trim();

    public static string? Receipt(SalonSettings settings) =>
        string.IsNullOrWhiteSpace(settings.ReceiptPrinterName) ? null : settings.ReceiptPrinterName.Trim();

    /// <summary>Wholesale tickets and tickets charged to a house account get a letter invoice copy.</summary>
    public static bool WantsLetterInvoice(SaleOrder order) =>
        order.IsWholesale || SalePayMix.Amount(order, PaymentMethod.HouseAccount) > 0m;

    /// <summary>Full-page documents go to the invoice printer, else to the receipt printer.</summary>
    public static string? InvoiceOrReceipt(SalonSettings settings) => Invoice(settings) ?? Receipt(settings);
}
