/*
 * Enforces a kiosk lock on one main window. While locked, the window stays topmost and borderless
 * over the primary screen, attempts to close it are cancelled and shown a toast, Alt+F4 and the
 * Windows keys are swallowed, and minimizing puts the cover back. Attach hooks the window's events
 * once and loads the lock setting through RefreshAsync. ApplyEnabled switches between locked and
 * normal chrome. AllowCloseOnce lets the next close through while locked.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

public sealed class KioskShellService : IKioskShellService
{
    private readonly ISalonSettingsRepository _settings;
    private readonly IAppToastService _toast;
    private Window? _window;
    private bool _locked;
    private bool _allowCloseOnce;

    public KioskShellService(ISalonSettingsRepository settings, IAppToastService toast)
    {
        _settings = settings;
        _toast = toast;
    }

    public bool IsLocked => _locked;

    public void Attach(Window window)
    {
        // Only the first window is attached; later calls are ignored and add no second set of
        // handlers.
        if (_window is not null)
        {
            return;
        }

        _window = window;
        window.Closing += OnClosing;
        window.PreviewKeyDown += OnPreviewKeyDown;
        window.StateChanged += OnStateChanged;
        // The refresh task is discarded, so Attach returns before the saved setting is applied.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // Continuing on the captured context keeps the window changes on the UI thread.
        var settings = await _settings.GetAsync().ConfigureAwait(true);
        ApplyEnabled(settings.KioskLockEnabled);
    }

    public void ApplyEnabled(bool enabled)
    {
        // The flag is stored even with no window attached, so the close and key handlers obey it
        // once a window is attached.
        _locked = enabled;
        if (_window is null)
        {
            return;
        }

        if (enabled)
        {
            ApplyLockedChrome(_window);
        }
        else
        {
            ApplyNormalChrome(_window);
        }
    }

    private void ApplyLockedChrome(Window window)
    {
        window.Topmost = true;
        CoverScreen(window);
    }

    private void ApplyNormalChrome(Window window)
    {
        window.Topmost = false;
        window.WindowStyle = WindowStyle.SingleBorderWindow;
        window.ResizeMode = ResizeMode.CanResize;
        window.MaxWidth = double.PositiveInfinity;
        window.MaxHeight = double.PositiveInfinity;
        // A minimized window is first restored to Normal, then maximized.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.WindowState = WindowState.Maximized;
    }

    private static void CoverScreen(Window window)
    {
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        // The window is set to Normal, because a maximized window ignores the Left, Top, Width and
        // Height set below.
        window.WindowState = WindowState.Normal;
        window.MaxWidth = double.PositiveInfinity;
        window.MaxHeight = double.PositiveInfinity;
        window.Left = 0;
        window.Top = 0;
        window.Width = SystemParameters.PrimaryScreenWidth;
        window.Height = SystemParameters.PrimaryScreenHeight;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (!_locked || _window is null)
        {
            return;
        }

        if (_window.WindowState == WindowState.Minimized)
        {
            // CoverScreen sets WindowState back to Normal, which undoes the minimize while locked.
            CoverScreen(_window);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_locked || _allowCloseOnce)
        {
            // The flag is cleared on every close that is let through, including unlocked ones, so
            // a permit set while unlocked does not carry over. It allows exactly one locked close.
            _allowCloseOnce = false;
            return;
        }

        e.Cancel = true;
        _toast.Show("Kiosk lock is on. Owner: Settings → This PC → turn off Desk kiosk lock (or Ctrl+Shift+K).");
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_locked)
        {
            return;
        }

        // Alt+F4 arrives as Key.System, with F4 in SystemKey.
        if (e.Key == Key.System && e.SystemKey == Key.F4)
        {
            e.Handled = true;
            _toast.Show("Kiosk lock blocks Alt+F4. Owner can unlock in Settings → This PC.");
            return;
        }

        if (e.Key is Key.LWin or Key.RWin)
        {
            e.Handled = true;
            return;
        }

        // HasFlag with both flags needs Ctrl and Shift held; extra modifiers still match. The
        // shortcut only shows the unlock steps and does not change the lock.
        if (e.Key == Key.K && Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            _toast.Show("Unlock: sign in as owner → Settings → This PC → uncheck Desk kiosk lock → Save.");
        }
    }

    public void AllowCloseOnce()
    {
        _allowCloseOnce = true;
    }
}
