using System.Windows.Media;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Second-monitor customer display (kiosk watching / shoe showcase / mirror / pay face).
/// No changes for a single-monitor install — nothing opens unless the setting is on.
/// </summary>
public interface ICustomerDisplayService
{
    /// <summary>Why the second screen is or is not in use (Settings shows it).</summary>
    string StatusHint { get; }

    /// <summary>Monitors currently attached — what Settings offers for the customer screen.</summary>
    int ScreenCount { get; }

    /// <summary>True while the customer window is open.</summary>
    bool IsShowing { get; }

    /// <summary>Open/close the window to match Settings.</summary>
    Task ApplySettingsAsync();

    /// <summary>POS just rang a line — customer-facing read-out.</summary>
    void PublishSale(CustomerSaleFrame frame);

    /// <summary>Customer-facing in-store pay request (title, detail, pay QR).</summary>
    void PublishPayFace(string title, string detail, ImageSource? qr);

    /// <summary>Pay face done (paid or cancelled) — back to watching.</summary>
    void ClearPayFace();

    /// <summary>Sale finished — thank-you card with the change the cashier meant to give (0 if no cash tendered).</summary>
    void PublishThankYou(decimal total, decimal changeDue, string? orderNumber);

    /// <summary>Best-effort one-sheet preview (kiosk off ⇒ nothing shown).</summary>
    Task PreviewAsync();

    /// <summary>Close the window (app exit).</summary>
    void Close();

    /// <summary>Fires on publish frames so the POS check page can hide its panel.</summary>
    event EventHandler? DisplayChanged;
}
