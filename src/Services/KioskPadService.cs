/*
 * Collects a PIN, a money amount or a count from the kiosk on-screen pad dialog, and converts the
 * raw text it returns. The three prompts share ShowAsync, which moves to the WPF dispatcher thread
 * when needed, lays the dialog over the main window and pauses presence tracking while it is
 * modal. A cancelled dialog, a missing application or unparseable input all come back as null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using dalsaNo.Helpers;
using dalsaNo.Services.Interfaces;
using dalsaNo.Views.Dialogs;

namespace dalsaNo.Services;

public sealed class KioskPadService : IKioskPadService
{
    private readonly IKioskPresenceService _presence;

    public KioskPadService(IKioskPresenceService presence)
    {
        _presence = presence;
    }

    /// <summary>
    /// The entry is masked, decimals are off and there is no prefilled value. The raw string is
    /// returned, with no parsing.
    /// </summary>
    public Task<string?> PromptPinAsync(string title, string message, CancellationToken cancellationToken = default)
        => ShowAsync(title, message, mask: true, allowDecimal: false, suggested: null, cancellationToken);

    public async Task<decimal?> PromptAmountAsync(
        string title,
        string message,
        decimal? suggested = null,
        CancellationToken cancellationToken = default)
    {
        // Only a positive suggestion is prefilled, formatted in the current culture: 12.5 becomes
        // "12.50", or "12,50" where the comma is the decimal separator.
        var seed = suggested is > 0m ? suggested.Value.ToString("0.00") : null;
        var raw = await ShowAsync(title, message, mask: false, allowDecimal: true, seed, cancellationToken)
            .ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Current culture without group separators is tried first, then invariant, then current
        // culture with group separators, so "12.50" parses even where the comma is the decimal
        // separator.
        if (decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var amount)
            || decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
            || decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out amount))
        {
            // Negative input becomes 0, and the value is rounded to cents with the to-even rule:
            // 12.345 gives 12.34.
            return Math.Round(Math.Max(0m, amount), 2);
        }

        return null;
    }

    public async Task<int?> PromptCountAsync(
        string title,
        string message,
        int suggested,
        CancellationToken cancellationToken = default)
    {
        // A suggestion of 0 or less is shown as 1.
        var seed = Math.Max(1, suggested).ToString();
        var raw = await ShowAsync(title, message, mask: false, allowDecimal: false, seed, cancellationToken)
            .ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Every non-digit is removed before parsing, so "1,200" reads as 1200 and "-5" as 5. A
        // digit string too long for int fails TryParse and returns null.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (!int.TryParse(digits, out var count) || count <= 0)
        {
            return null;
        }

        // Counts above 2000 are capped: 5000 gives 2000.
        return Math.Clamp(count, 1, 2000);
    }

    private Task<string?> ShowAsync(
        string title,
        string message,
        bool mask,
        bool allowDecimal,
        string? suggested,
        CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // With no running application, the prompt acts as cancelled.
            return Task.FromResult<string?>(null);
        }

        if (!dispatcher.CheckAccess())
        {
            // This is the same dispatcher re-entry as the confirm service. Unwrap turns the nested
            // task into the string result.
            return dispatcher.InvokeAsync(
                () => ShowAsync(title, message, mask, allowDecimal, suggested, cancellationToken),
                DispatcherPriority.Normal,
                cancellationToken).Task.Unwrap();
        }

        cancellationToken.ThrowIfCancellationRequested();
        var owner = Application.Current?.MainWindow;
        var dialog = new KioskPadDialog();
        dialog.Configure(title, message, mask, allowDecimal, suggested);

        if (owner is not null && owner.IsLoaded)
        {
            dialog.Owner = owner;
            // The dialog is laid exactly over the owner's top-left corner and is at least 640×480,
            // so it covers even a small main window.
            dialog.Width = Math.Max(owner.ActualWidth, 640);
            dialog.Height = Math.Max(owner.ActualHeight, 480);
            dialog.Left = owner.Left;
            dialog.Top = owner.Top;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Width = 900;
            dialog.Height = 640;
        }

        _presence.PauseForModal();
        try
        {
            // ShowDialog returns bool?, and only true yields the entered Value. False or null is
            // treated as cancel.
            var ok = dialog.ShowDialog() == true;
            return Task.FromResult(ok ? dialog.Value : null);
        }
        finally
        {
            // This runs in finally, so presence tracking resumes even when the dialog throws.
            _presence.ResumeAfterModal();
        }
    }
}
