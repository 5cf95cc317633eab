/*
 * Shows the kiosk confirmation dialog as a modal window and turns the user's choice into a result.
 * All three public methods go through ShowAsync. When called off the UI thread, ShowAsync
 * re-invokes itself on the WPF dispatcher. It then picks one of three dialog layouts and sizes the
 * dialog against the main window. The presence service is paused for exactly as long as the dialog
 * is open.
 */
using System.Windows;
using System.Windows.Threading;
using dalsaNo.Helpers;
using dalsaNo.Services.Interfaces;
using dalsaNo.Views.Dialogs;

namespace dalsaNo.Services;

public sealed class KioskConfirmService : IKioskConfirmService
{
    private readonly IKioskPresenceService _presence;

    public KioskConfirmService(IKioskPresenceService presence)
    {
        _presence = presence;
    }

    public async Task<bool> ConfirmAsync(
        string title,
        string message,
        string? yesText,
        string? noText,
        CancellationToken cancellationToken = default)
    {
        var result = await ShowAsync(title, message, yesText, noText, null, false, cancellationToken)
            .ConfigureAwait(true);
        // Any result other than Yes, including No, a cancel choice or Dismissed, counts as false.
        return result == KioskConfirmResult.Yes;
    }

    public Task<KioskConfirmResult> ChooseAsync(
        string title,
        string message,
        string? yesText,
        string? noText,
        string? cancelText,
        CancellationToken cancellationToken = default)
        => ShowAsync(title, message, yesText, noText, cancelText, false, cancellationToken);

    public async Task AcknowledgeAsync(
        string title,
        string message,
        string okText = "OK",
        CancellationToken cancellationToken = default)
    {
        // The OK text is passed in the yes slot, and the result is ignored, so the caller only
        // waits for the dialog to close.
        await ShowAsync(title, message, okText, string.Empty, null, true, cancellationToken)
            .ConfigureAwait(true);
    }

    private Task<KioskConfirmResult> ShowAsync(
        string title,
        string message,
        string? yesText,
        string? noText,
        string? cancelText,
        bool acknowledgeOnly,
        CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // With no running application there is nothing to show, so the call reports Dismissed
            // instead of throwing.
            return Task.FromResult(KioskConfirmResult.Dismissed);
        }

        if (!dispatcher.CheckAccess())
        {
            // The method re-enters itself on the UI thread, and Unwrap flattens the nested task.
            // The token can cancel the invocation only before it starts running.
            return dispatcher.InvokeAsync(
                () => ShowAsync(title, message, yesText, noText, cancelText, acknowledgeOnly, cancellationToken),
                DispatcherPriority.Normal,
                cancellationToken).Task.Unwrap();
        }

        // The token is checked only here. Once ShowDialog is blocking, cancellation is not
        // observed until the dialog closes.
        cancellationToken.ThrowIfCancellationRequested();
        var owner = Application.Current?.MainWindow;
        var dialog = new KioskConfirmDialog();
        // Acknowledge mode takes priority over cancelText, and a blank cancel text falls back to
        // the two-button layout.
        if (acknowledgeOnly)
        {
            dialog.ConfigureAcknowledge(title, message, yesText);
        }
        else if (!string.IsNullOrWhiteSpace(cancelText))
        {
            dialog.ConfigureChoice(title, message, yesText, noText, cancelText);
        }
        else
        {
            dialog.Configure(title, message, yesText, noText);
        }

        // The overlay is used only with a loaded main window. Otherwise the dialog is centred at a
        // fixed 900×600.
        if (owner is not null && owner.IsLoaded)
        {
            dialog.Owner = owner;
            ScreenOverlayPopup.Cover(dialog, owner);
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Width = 900;
            dialog.Height = 600;
        }

        // PauseForModal is paired with ResumeAfterModal in finally, so presence resumes even if
        // ShowDialog throws.
        _presence.PauseForModal();
        try
        {
            dialog.ShowDialog();
            return Task.FromResult(dialog.Result);
        }
        finally
        {
            _presence.ResumeAfterModal();
        }
    }
}
