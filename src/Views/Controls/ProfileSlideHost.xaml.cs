/*
 * Drives a drawer and its scrim from the two-way bindable IsOpen property. Each IsOpen change
 * calls Animate, which records the requested state in _open, slides DrawerX and fades Scrim
 * together. Overlay becomes visible before an opening slide, but is collapsed only after a closing
 * slide completes. The close button, a scrim click and unloading all lead back to the closed
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using dalsaNo.Helpers;

namespace dalsaNo.Views.Controls;

/// <summary>
/// Slide panel hosted inside a semi-transparent scrim that fades into view
/// while the drawer slides in from the edge.
///
/// On IsOpen change, animates DrawerX from 480→0 (or 0→480) and the
/// overlay Grid Visibility around it.
/// </summary>
public partial class ProfileSlideHost : UserControl
{
    /// <summary>
    /// Defaults to false; binding two-way lets OnClose and OnScrim push the closed state back to
    /// the bound source.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(ProfileSlideHost),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsOpenChanged));

    public ProfileSlideHost()
    {
        InitializeComponent();

        // On-screen keyboard: every focus change inside the host is handed
        // to the touch keyboard.
        AddHandler(System.Windows.Input.Keyboard.GotKeyboardFocusEvent,
            new System.Windows.Input.KeyboardFocusChangedEventHandler(OnAnyGotFocus),
            handledEventsToo: true);

        FloatingKeyboardBinder.Attach(this, TouchKeyboard, KeyboardToggle);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProfileSlideHost host)
            host.Animate((bool)e.NewValue, instant: false);
    }

    private void OnClose(object sender, RoutedEventArgs e) => IsOpen = false;
    private void OnScrim(object sender, MouseButtonEventArgs e) => IsOpen = false;

    private void OnAnyGotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        => FloatingKeyboardBinder.HandleFocus(TouchKeyboard, e);

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        HidePads();
        // Closes over 1 ms instead of 280 ms.
        Animate(open: false, instant: true);
    }

    private void HidePads() => TouchKeyboard.HidePad();

    private bool _open;

    private void Animate(bool open, bool instant)
    {
        // Skips only when both _open and the Overlay visibility already match, so a repeated close
        // during a running close slide (overlay still visible) restarts the animation.
        if (open == _open && Overlay.Visibility == (open ? Visibility.Visible : Visibility.Collapsed))
            return;
        _open = open;

        if (!open) HidePads();

        var dur = instant ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(280);
        var ease = new QuadraticEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };

        if (open)
        {
            Overlay.Visibility = Visibility.Visible;
        }

        // No From value is given, so reversing mid-slide continues from the drawer's current X;
        // HoldEnd keeps the end value.
        var slideAnim = new DoubleAnimation(open ? 0 : 480, dur) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd };

        if (!open)
            slideAnim.Completed += (_, _) => { if (!_open) Overlay.Visibility = Visibility.Collapsed; };

        DrawerX.BeginAnimation(TranslateTransform.XProperty, slideAnim);
        Scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(open ? 1 : 0, dur) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
    }
}
