/*
 * Provides static checks that UI code calls before showing or changing data. Each check reads the
 * current WorkspaceSubscriptionAccess and returns true when the action may go on. Otherwise it
 * shows a blocking dialog on the UI thread and returns false. Mutation also requires the station
 * LAN service, when present, to allow operating. That denial and the marketing check offer an
 * upgrade, which opens the billing portal when accepted. Dialogs go through App.KioskConfirm when
 * it is set, and otherwise through a modal KioskConfirmDialog.
 */
using System.Windows;
using dalsaNo.Helpers;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.StationSync;
using dalsaNo.Views.Dialogs;
using Application = System.Windows.Application;

namespace dalsaNo.Services.Subscription;

/// <summary>Central UI gate for subscription view vs mutate rules.</summary>
public static class SubscriptionUiGate
{
    /// <summary>
    /// Outside a running WPF application, or before the app sets its access, the shared Bootstrap
    /// instance is used. WPF runs only on Windows; elsewhere no WPF type is loaded to find that out.
    /// </summary>
    private static WorkspaceSubscriptionAccess Access =>
        OperatingSystem.IsWindows() ? DesktopAccess() : WorkspaceSubscriptionAccess.Bootstrap;

    /// <summary>
    /// The body is kept out of line so that App and WPF are only touched when this method runs,
    /// which Access allows only on Windows.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static WorkspaceSubscriptionAccess DesktopAccess() =>
        Application.Current is not null
            ? App.WorkspaceSubscription ?? WorkspaceSubscriptionAccess.Bootstrap
            : WorkspaceSubscriptionAccess.Bootstrap;

    public static bool AllowsMutation => Access.AllowsMutation;

    public static bool AllowsView => Access.AllowsView;

    public static bool EnsureView(string dialogTitle)
    {
        if (Access.AllowsView)
        {
            return true;
        }

        ShowDenied(dialogTitle, "POS subscription is required to view this. Open Settings or visit posvendor.example.");
        return false;
    }

    public static bool EnsureMutation(string dialogTitle)
    {
        if (!Access.AllowsMutation)
        {
            // ReadOnly mode gets the view-only message, and Denied gets the subscription-required
            // one.
            var message = Access.IsReadOnly
                ? "Subscription is inactive — this action is view-only. Renew at posvendor.example or open Settings."
                : "POS subscription is required for this action. Open Settings or visit posvendor.example.";
            ShowDenied(dialogTitle, message);
            return false;
        }

        // The subscription check runs first, so an inactive subscription is reported before any
        // station limit.
        var lanClient = OperatingSystem.IsWindows() ? DesktopStationLan() : null;
        if (lanClient is not null && !lanClient.CanOperate)
        {
            OfferUpgrade(
                dialogTitle,
                $"{lanClient.StatusText} This PC is another register on the same store account, not a new sign-in. Starter includes 1 station. Growth includes 3. Upgrade to check out here, or remove the other device, then tap Cloud account.");
            return false;
        }

        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static IStationLanSyncService? DesktopStationLan() => App.StationLan;

    public static bool EnsureMarketingPromotions(string dialogTitle)
    {
        // Marketing access is judged on the profile alone, not on the access mode.
        if (SubscriptionAccessEvaluator.CanUseMarketingPromotions(Access.Profile))
        {
            return true;
        }

        OfferUpgrade(
            dialogTitle,
            "Marketing and promotions unlock on Growth and Pro. Upgrade opens posvendor.example already signed in with this register. A second PC on the same store uses that same account; it does not need a new login.");
        return false;
    }

    public static bool EnsureCanAddStaff(int currentCount, string dialogTitle)
    {
        var (allowed, message) = Access.CanAddStaff(currentCount);
        if (allowed)
        {
            return true;
        }

        ShowDenied(dialogTitle, message ?? "Staff limit reached. Upgrade at posvendor.example.");
        return false;
    }

    private static void OfferUpgrade(string title, string message)
    {
        var upgrade = false;
        var dispatcher = Application.Current?.Dispatcher;
        // From a worker thread, the prompt runs synchronously on the UI thread through Invoke, so
        // its answer is known here. Without an application, or when already on the UI thread, it
        // runs directly.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => upgrade = ShowUpgradePrompt(title, message));
        }
        else
        {
            upgrade = ShowUpgradePrompt(title, message);
        }

        if (upgrade)
        {
            // Accepting opens the billing portal only if the app's coordinator exists.
            App.SubscriptionCoordinator?.OpenBillingPortal(null);
        }
    }

    private static void ShowDenied(string title, string message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ShowDeniedDialog(title, message));
            return;
        }

        ShowDeniedDialog(title, message);
    }

    private static bool ShowUpgradePrompt(string title, string message)
    {
        var kioskConfirm = App.KioskConfirm;
        if (kioskConfirm is not null)
        {
            // The async prompt is waited on synchronously so the gate can return a plain bool.
            return kioskConfirm.ConfirmAsync(title, message, "Upgrade", "Not now").GetAwaiter().GetResult();
        }

        var owner = Application.Current?.MainWindow;
        var dialog = new KioskConfirmDialog();
        dialog.Configure(title, message, "Upgrade", "Not now");
        // The main window becomes the owner only once it is loaded; otherwise the dialog opens
        // without an owner.
        if (owner is not null && owner.IsLoaded)
        {
            dialog.Owner = owner;
            ScreenOverlayPopup.Cover(dialog, owner);
        }

        // A dialog closed without choosing Upgrade returns false or null, and both count as
        // declined.
        return dialog.ShowDialog() == true;
    }

    private static void ShowDeniedDialog(string title, string message)
    {
        var kioskConfirm = App.KioskConfirm;
        if (kioskConfirm is not null)
        {
            // The gate waits for the acknowledgement before returning false.
            kioskConfirm.AcknowledgeAsync(title, message).GetAwaiter().GetResult();
            return;
        }

        var owner = Application.Current?.MainWindow;
        var dialog = new KioskConfirmDialog();
        dialog.ConfigureAcknowledge(title, message);
        if (owner is not null && owner.IsLoaded)
        {
            dialog.Owner = owner;
            ScreenOverlayPopup.Cover(dialog, owner);
        }

        dialog.ShowDialog();
    }
}
