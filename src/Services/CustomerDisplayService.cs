/*
 * Drives a second, customer-facing window from the point-of-sale side. Saved settings decide
 * whether the window exists, where it sits and what branding, promotions and Facebook QR it shows,
 * while publish calls push cart frames, pay prompts and thank-you messages into the shared view
 * model. Every touch of the window or view model goes through RunOnUi, so callers on any thread
 * reach the WPF dispatcher. The last sale frame is cached so that opening the display or
 * reapplying settings can redraw the current cart. A thank-you message holds the screen for eight
 * seconds: reapplying settings and empty-cart frames leave it in place, and a frame with a cart
 * ends it at once.
 */
using System.Windows;
using System.Windows.Media;
using dalsaNo.Helpers;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels;
using dalsaNo.Views;

namespace dalsaNo.Services;

public sealed class CustomerDisplayService : ICustomerDisplayService, IDisposable
{
    private readonly ISalonSettingsRepository _settings;
    private readonly IPromotionRepository _promos;
    private readonly IQrCodeService _qr;
    private readonly CustomerDisplayViewModel _vm;

    private CustomerDisplayWindow? _window;
    /// <summary>
    /// Kept even while the display is hidden, so ApplyAsync can redraw the latest cart when the
    /// window opens.
    /// </summary>
    private CustomerSaleFrame? _latestSale;
    private readonly System.Windows.Threading.DispatcherTimer _thankYouTimer = new()
    {
        Interval = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Set by PublishThankYou and cleared by the timer tick or StopThankYou.
    /// </summary>
    private bool _thankYouActive;

    public string StatusHint { get; private set; } = "Customer display is off.";

    public event EventHandler? DisplayChanged;

    public CustomerDisplayService(
        ISalonSettingsRepository settings,
        IPromotionRepository promos,
        IQrCodeService qr,
        CustomerDisplayViewModel vm)
    {
        _settings = settings;
        _promos = promos;
        _qr = qr;
        _vm = vm;

        // The timer is used one-shot: stopping on the first tick ends the thank-you state and
        // returns the screen to idle without repeating.
        _thankYouTimer.Tick += (_, _) =>
        {
            _thankYouTimer.Stop();
            _thankYouActive = false;
            _vm.ShowIdle();
        };
    }

    public int ScreenCount => DisplayScreens.All().Count;

    public bool IsShowing
    {
        get
        {
            var showing = false;
            // The captured local carries the result out, which works because RunOnUi runs
            // synchronously, either directly or through Dispatcher.Invoke.
            RunOnUi(() => showing = _window is { IsVisible: true });
            return showing;
        }
    }

    public async Task ApplySettingsAsync()
    {
        var s = await _settings.GetAsync();
        await ApplyAsync(s.CustomerDisplayEnabled, preview: false);
    }

    public async Task PreviewAsync()
    {
        await ApplyAsync(enabled: true, preview: true);
    }

    public void PublishSale(CustomerSaleFrame frame)
    {
        _latestSale = frame;
        // The frame is cached before the visibility check, so a sale published while the display
        // is off still appears once it opens.
        if (!IsShowing) return;

        RunOnUi(() => RenderSale(frame));
    }

    public void PublishPayFace(string title, string detail, ImageSource? qr)
    {
        if (!IsShowing) return;
        RunOnUi(() => _vm.PresentPayFace(title, detail, qr));
    }

    public void ClearPayFace()
    {
        if (!IsShowing) return;
        RunOnUi(() => _vm.HidePayFace());
    }

    public void PublishThankYou(decimal total, decimal changeDue, string orderNumber)
    {
        if (!IsShowing) return;

        RunOnUi(() =>
        {
            _thankYouActive = true;
            // Positive change shows "Change" followed by the amount as currency in the current
            // culture. Zero or negative change shows the order number instead.
            var change = changeDue > 0 ? $"Change {changeDue:C}" : orderNumber;
            _vm.ShowThanks("Thank you", $"{total:C}  ·  {change}");
            // Stopping before starting restarts the full eight seconds if another thank-you
            // arrives while one is showing.
            _thankYouTimer.Stop();
            _thankYouTimer.Start();
        });
    }

    public void Close()
    {
        RunOnUi(() =>
        {
            StopThankYou();
            _vm.StopTimers();
            if (_window is null) return;

            // The field is cleared before closing, so any re-entrant Close call stops at the null
            // check above.
            var w = _window;
            _window = null;
            w.AllowClose = true;
            w.Hide();
            w.Close();
        });

        // The status and DisplayChanged are updated on the caller's thread after the UI work has
        // finished.
        StatusHint = "Customer display is off.";
        DisplayChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Close();

    private async Task ApplyAsync(bool enabled, bool preview)
    {
        // Settings, plus active promotions only when showing them is switched on, are loaded
        // before moving to the UI thread.
        var s = await _settings.GetAsync();
        var promos = s.CustomerDisplayShowPromos
            ? await _promos.GetActiveAsync()
            : Array.Empty<Models.Promotion>();

        RunOnUi(() =>
        {
            // The view model is updated before the enabled check, so its branding and QR stay
            // current even when the display is turned off.
            _vm.ApplyBranding(s.SalonName, s.ReceiptSlogan, s.ReceiptLogoPath);
            _vm.ApplyToggles(s.CustomerDisplayShowPromos, s.CustomerDisplayShowFacebookQr, s.CustomerDisplayShowCart);
            _vm.SetPromos(promos);
            ApplyFacebookQr(s.CustomerDisplayFacebookUrl, s.CustomerDisplayShowFacebookQr);

            // Preview opens the window whatever the saved enabled flag says.
            if (!enabled && !preview)
            {
                Close();
                StatusHint = "Customer display is off.";
                return;
            }

            EnsureWindow();
            PlaceWindow(preview);

            if (_window is { IsVisible: false })
                _window.Show();

            // A running thank-you stays on screen. This return also skips reactivating the main
            // window and updating StatusHint.
            if (_thankYouActive) return;

            var sale = _latestSale;
            if (sale is not null && sale.HasCart)
                RenderSale(sale);
            else
                _vm.ShowIdle();

            // Focus goes back to the cashier's main window, because showing the customer window
            // activates it.
            Application.Current?.MainWindow?.Activate();

            StatusHint = preview
                ? "Preview is open on this PC. Save with the display ON to use the second monitor."
                : ScreenCount < 2
                    ? "Display is on, but this PC has one monitor. Extend a second screen in Windows, then Save — or tap Preview."
                    : "Customer display is on the second screen.";
        });
    }

    private void RenderSale(CustomerSaleFrame frame)
    {
        if (frame.HasCart)
        {
            // A frame with a cart cancels any thank-you in favour of the new rows.
            StopThankYou();
            var rows = frame.Lines.Select(l => new CustomerCartRow
            {
                Name = l.Name,
                Detail = l.Detail,
                Qty = l.Qty,
                Amount = l.Amount,
                ImagePath = l.ImagePath,
                Quantity = l.Quantity,
                IsJustAdded = l.IsJustAdded
            }).ToList();
            _vm.ShowCartFrame(rows, frame.Subtotal, frame.Discount, frame.Tax, frame.Total, frame.PromoName);
            return;
        }

        if (!_thankYouActive)
            _vm.ShowIdle();
    }

    private void ApplyFacebookQr(string? url, bool show)
    {
        var u = NormalizeUrl(url);
        if (!show || string.IsNullOrWhiteSpace(u))
        {
            _vm.SetFacebookQr(null, "Add a Facebook page URL in Settings → Display.");
            return;
        }

        // Any exception from QR generation becomes a message instead of an image, so applying
        // settings continues.
        try
        {
            var image = _qr.GenerateQrImage(u, 280);
            _vm.SetFacebookQr(image, "Scan to follow us on Facebook");
        }
        catch
        {
            _vm.SetFacebookQr(null, "Could not build the Facebook QR.");
        }
    }

    private void EnsureWindow()
    {
        // Only one window is created and then reused; later calls only place and show it.
        if (_window is not null) return;

        _window = new CustomerDisplayWindow(_vm);
        _window.CloseRequested += (_, _) => Close();
    }

    private void PlaceWindow(bool preview)
    {
        if (_window is null) return;

        // A single screen falls back to the letterboxed preview look.
        var useLetterboxPreview = preview || ScreenCount < 2;
        _window.SetPreviewChrome(useLetterboxPreview);

        var bounds = DisplayScreens.CustomerBounds(Application.Current?.MainWindow, preview);
        // The state is reset to Normal before bounds are assigned, so the position and size apply
        // to a restored window. Maximizing happens only outside preview with more than one screen.
        _window.WindowState = WindowState.Normal;
        _window.Left = bounds.Left;
        _window.Top = bounds.Top;
        _window.Width = bounds.Width;
        _window.Height = bounds.Height;

        if (!preview && ScreenCount > 1)
            _window.WindowState = WindowState.Maximized;
    }

    private void StopThankYou()
    {
        _thankYouTimer.Stop();
        _thankYouActive = false;
    }

    private static string NormalizeUrl(string? url)
    {
        var u = (url ?? string.Empty).Trim();
        if (u.Length == 0) return string.Empty;
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            u = "https://" + u;
        return u;
    }

    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on the UI thread, the action runs
        // inline. Otherwise the call blocks until the dispatcher has run it.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }
}
