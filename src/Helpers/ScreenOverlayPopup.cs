using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace dalsaNo.Helpers;

/// <summary>Lays dialogs and popup overlays over the whole register window.</summary>
public static class ScreenOverlayPopup
{
    /// <summary>Sizes and places a dialog exactly over its owner window (a full-screen scrim).</summary>
    public static void Cover(Window dialog, Window owner)
    {
        var bounds = ScreenBounds(owner);
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Left = bounds.Left;
        dialog.Top = bounds.Top;
        dialog.Width = bounds.Width;
        dialog.Height = bounds.Height;
    }

    /// <summary>Opens the popup at the top-left of the page's window and stretches its overlay over that window.</summary>
    public static void Place(Popup popup, FrameworkElement page, FrameworkElement overlay)
    {
        var target = Window.GetWindow(page)?.Content as FrameworkElement ?? page;
        popup.PlacementTarget = target;
        popup.Placement = PlacementMode.Relative;
        popup.HorizontalOffset = 0;
        popup.VerticalOffset = 0;
        overlay.Width = target.ActualWidth;
        overlay.Height = target.ActualHeight;
    }

    /// <summary>The window's client area in device-independent screen units (also right when maximized).</summary>
    public static Rect ScreenBounds(Window window)
    {
        if (window.Content is not Visual content || PresentationSource.FromVisual(content) is not { CompositionTarget: { } target })
            return new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        var fromDevice = target.TransformFromDevice;
        var topLeft = fromDevice.Transform(content.PointToScreen(new Point(0, 0)));
        var size = content is FrameworkElement fe ? new Size(fe.ActualWidth, fe.ActualHeight)
            : new Size(window.ActualWidth, window.ActualHeight);
        return new Rect(topLeft, size);
    }
}
