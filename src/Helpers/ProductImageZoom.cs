using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using dalsaNo.Converters;

namespace dalsaNo.Helpers;

/// <summary>
/// Tap a product photo → it grows to a bigger card over a dimmed room. Tap anywhere to close.
/// One overlay child of the window's root panel, no pop-out window.
/// </summary>
public static class ProductImageZoom
{
    /// <summary>
    /// Side of the square photo area. The card limits (520×620) are sized around it.
    /// </summary>
    private const double PanelSide = 480;

    public static readonly DependencyProperty PathProperty = DependencyProperty.RegisterAttached(
        "Path", typeof(string), typeof(ProductImageZoom),
        new PropertyMetadata(null, OnPathChanged));

    /// <summary>What the bigger card says under the photo — same title the tile shows.</summary>
    public static readonly DependencyProperty NameProperty = DependencyProperty.RegisterAttached(
        "Name", typeof(string), typeof(ProductImageZoom), new PropertyMetadata(null));

    public static void SetPath(DependencyObject element, string? value) => element.SetValue(PathProperty, value);
    public static string? GetPath(DependencyObject element) => (string?)element.GetValue(PathProperty);

    public static void SetName(DependencyObject element, string? value) => element.SetValue(NameProperty, value);
    public static string? GetName(DependencyObject element) => (string?)element.GetValue(NameProperty);

    private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only UIElements expose the preview input events hooked below. Any other target gets the
        // property value with no zoom behavior.
        if (d is not UIElement element)
            return;

        // Re-bind safety: never stack two handlers on the same photo.
        element.PreviewMouseLeftButtonDown -= OnPress;
        // Mouse, touch and stylus are all hooked, and any of them can open the zoom. The same Open
        // path handles each one.
        element.PreviewTouchDown -= OnTouch;
        element.PreviewStylusDown -= OnStylus;
        element.PreviewMouseLeftButtonDown += OnPress;
        element.PreviewTouchDown += OnTouch;
        element.PreviewStylusDown += OnStylus;

        if (element is FrameworkElement fe)
            fe.Cursor = Cursors.Hand;
    }

    // Handled = it was a zoom tap: stop the row's own click (sell / edit) ONLY in that case.
    private static void OnPress(object sender, MouseButtonEventArgs e)
    {
        // The press is marked handled only when an overlay actually opened. Otherwise the row
        // still sees the click.
        if (Open(sender)) e.Handled = true;
    }

    private static void OnTouch(object? sender, TouchEventArgs e)
    {
        // The touch event's sender is nullable. A null sender leaves the event untouched.
        if (sender != null && Open(sender)) e.Handled = true;
    }

    private static void OnStylus(object sender, StylusEventArgs e)
    {
        if (Open(sender)) e.Handled = true;
    }

    /// <summary>Shared open path. False = no photo to zoom, tap stays with the row.</summary>
    private static bool Open(object sender)
    {
        if (sender is not FrameworkElement source)
            return false;
        var path = GetPath(source);
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Decode the full-resolution photo on demand — thumbnails in the grid stay cached small.
        var converter = new AvatarPathConverter();
        // The "960" parameter asks the converter for a larger decode than the grid thumbnail.
        // Invariant culture keeps the result independent of the UI culture.
        var image = converter.Convert(path, typeof(ImageSource), parameter: "960",
            System.Globalization.CultureInfo.InvariantCulture) as ImageSource;
        // If the photo fails to decode, the tap falls through to the row as if the element had no
        // photo.
        if (image == null)
            return false;

        Show(source, image, GetName(source));
        return true;
    }

    private static Grid? _overlay;

    private static void Show(FrameworkElement host, ImageSource image, string? productName)
    {
        // Only one overlay exists at a time. The previous one is removed at once, without a fade.
        CloseNow();

        // Host in the window's root panel so the overlay lies over everything.
        if (Window.GetWindow(host)?.Content is not Panel slot)
            return;

        var overlay = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 11, 31, 30)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Opacity = 0,
        };
        // Raised z-order so the overlay draws above siblings in the same root panel.
        Panel.SetZIndex(overlay, 500);

        // Card clips inside its own rounded edges; the photo compresses to fit with margin,
        // never overflows off-screen on a 1080p till or small laptop.
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 16, 16, 0),
            ClipToBounds = true,
            MaxWidth = 520,
            MaxHeight = 620,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        // Fixed square stage fits any MaxWidth/MaxHeight (480² + 16² padding fits 520×620).
        var stack = new DockPanel { LastChildFill = true, Width = PanelSide };

        // Caption strip under the photo, running edge to edge of the card.
        if (!string.IsNullOrWhiteSpace(productName))
        {
            var heading = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(242, 15, 76, 74)),
                Padding = new Thickness(16, 12, 16, 14),
                Margin = new Thickness(-16, 12, -16, 0),
                Child = new TextBlock
                {
                    Text = productName.Trim(),
                    Foreground = Brushes.White,
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                },
            };
            // The caption is docked to the bottom and added before the image. This lets the image,
            // as the last child, fill the remaining space above it.
            DockPanel.SetDock(heading, Dock.Bottom);
            stack.Children.Add(heading);
        }

        stack.Children.Add(new System.Windows.Controls.Image
        {
            Source = image,
            Stretch = Stretch.Uniform,
            Width = PanelSide,
            Height = PanelSide,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        card.Child = stack;
        overlay.Children.Add(card);
        // The overlay is removed only if it is still the current one. A fade that finishes after a
        // newer zoom opened leaves the new overlay alone.
        overlay.MouseLeftButtonDown += (_, args) => { args.Handled = true; Fade(overlay, false, () => { if (_overlay == overlay) RemoveOverlay(overlay); }); };
        // Handling the close tap stops it from reaching the controls underneath, such as a row
        // click.
        overlay.TouchDown += (_, args) => { args.Handled = true; Fade(overlay, false, () => { if (_overlay == overlay) RemoveOverlay(overlay); }); };

        slot.Children.Add(overlay);
        // The static field tracks the overlay across all windows. Opening in a second window drops
        // the first.
        _overlay = overlay;
        // The overlay starts at opacity 0 and fades in. Closing runs 120 ms against 160 ms for
        // opening.
        Fade(overlay, true, completed: null);
    }

    private static void Fade(Grid overlay, bool open, Action? completed)
    {
        var anim = new DoubleAnimation(open ? 1 : 0, TimeSpan.FromMilliseconds(open ? 160 : 120))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        if (completed != null)
            anim.Completed += (_, _) => completed();
        overlay.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    private static void RemoveOverlay(Grid overlay)
    {
        // Tolerates an overlay that has already been detached.
        if (overlay.Parent is Panel host)
            host.Children.Remove(overlay);
        if (_overlay == overlay)
            _overlay = null;
    }

    /// <summary>Drop any in-flight zoom before opening a new one (second tap on another product).</summary>
    private static void CloseNow()
    {
        if (_overlay == null)
            return;
        RemoveOverlay(_overlay);
    }
}
