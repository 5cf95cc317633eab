/*
 * Code-behind for a page with a slide-in edit drawer driven by the IsEditing flag of a
 * MarketingViewModel data context. The constructor routes keyboard focus to two floating touch
 * keyboards, one for the page and one for the edit overlay. DataContextChanged, Loaded and
 * Unloaded keep a single PropertyChanged subscription in step with the page's lifetime. Each
 * IsEditing change runs AnimateEdit, which places and opens EditPopup, slides the drawer and fades
 * the scrim; when closing, the popup is shut only once the slide completes. The host window's
 * SizeChanged is tracked so that an open popup is placed again after a resize.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using dalsaNo.Helpers;
using dalsaNo.ViewModels;

namespace dalsaNo.Views.Pages;

public partial class MarketingPage : UserControl
{
    /// <summary>
    /// View model whose PropertyChanged this page listens to; null when the data context is of any
    /// other type.
    /// </summary>
    private MarketingViewModel? _vm;
    /// <summary>
    /// Drawer state last requested from AnimateEdit, which can differ from EditOverlay's visibility
    /// while a close slide is still running.
    /// </summary>
    private bool _editOpen;
    /// <summary>
    /// Window whose SizeChanged is currently subscribed, kept so the handler can be moved or
    /// removed; null while the page is not hosted.
    /// </summary>
    private Window? _hostWindow;

    public MarketingPage()
    {
        InitializeComponent();
        // Passing true receives focus events even after an inner control marks them handled, so
        // the page keyboard still follows every focused field.
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), true);
        // The edit overlay gets its own handler, so focus inside it drives EditKeyboard rather
        // than TouchKeyboard.
        EditOverlay.AddHandler(GotKeyboardFocusEvent,
                               new KeyboardFocusChangedEventHandler(OnEditGotFocus), true);
        // Both pads share one KeyboardToggle.
        FloatingKeyboardBinder.Attach(this, TouchKeyboard, KeyboardToggle);
        FloatingKeyboardBinder.Attach(EditOverlay, EditKeyboard, KeyboardToggle);
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) =>
        {
            BindWindow();
            if (_vm is not null)
            {
                // Unloaded unhooks the view model, so it is hooked again here; removing first
                // keeps the first load from subscribing twice.
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.PropertyChanged += OnVmPropertyChanged;
                // The instant sync puts the drawer straight into the view model's current state,
                // with no visible slide on entering the page.
                AnimateEdit(_vm.IsEditing, instant: true);
            }
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model is unhooked before it is replaced, so a swapped-out view model no
        // longer moves this page's drawer.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = e.NewValue as MarketingViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            AnimateEdit(_vm.IsEditing, instant: true);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // _vm itself is kept, so the Loaded handler can hook it again if the page comes back.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        HidePads();
        // Closes the drawer with the 1 ms animation; its Completed handler then collapses the
        // overlay and closes the popup.
        AnimateEdit(open: false, instant: true);
        if (_hostWindow is not null) _hostWindow.SizeChanged -= OnHostSizeChanged;
        _hostWindow = null;
    }

    private void OnEditGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
        => FloatingKeyboardBinder.HandleFocus(EditKeyboard, e);

    private void BindWindow()
    {
        var w = Window.GetWindow(this);
        // The same window, including null on both sides, means the subscription is already
        // correct.
        if (ReferenceEquals(w, _hostWindow)) return;
        if (_hostWindow is not null) _hostWindow.SizeChanged -= OnHostSizeChanged;
        _hostWindow = w;
        // Window.GetWindow returns null when the page is not in a window; no resize handler is
        // attached until a later BindWindow finds one.
        if (_hostWindow is not null) _hostWindow.SizeChanged += OnHostSizeChanged;
    }

    private void OnHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only an open popup is placed again; a closed one is placed when AnimateEdit next opens
        // it.
        if (EditPopup.IsOpen) ScreenOverlayPopup.Place(EditPopup, this, EditOverlay);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MarketingViewModel vm) return;
        // Only IsEditing matters here; other property changes are ignored.
        if (e.PropertyName == nameof(MarketingViewModel.IsEditing))
        {
            AnimateEdit(vm.IsEditing);
            // Leaving edit mode also hides both pads, so none stays over the page.
            if (!vm.IsEditing) HidePads();
        }
    }

    private void OnEditScrimClick(object sender, MouseButtonEventArgs e)
    {
        // Runs the view model's CancelCommand; the pads are hidden even when the data context is
        // not a MarketingViewModel.
        if (DataContext is MarketingViewModel vm) vm.CancelCommand.Execute(null);
        HidePads();
    }

    private void OnAnyGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
        => FloatingKeyboardBinder.HandleFocus(TouchKeyboard, e);

    private void HidePads()
    { TouchKeyboard.HidePad(); EditKeyboard.HidePad(); }

    // ── Drawer ─────────────────────────────────
    private void AnimateEdit(bool open, bool instant = false)
    {
        // Skips when the flag already matches and the overlay visibility agrees, for example
        // AnimateEdit(false) on a drawer never opened; a mismatch in either still runs the
        // animation.
        if (open == _editOpen && EditOverlay.Visibility == (open ? Visibility.Visible : Visibility.Collapsed)) return;
        _editOpen = open;
        // Instant mode still animates, over 1 ms, so it takes the same HoldEnd and Completed path.
        var dur = instant ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(280);
        var ease = new QuadraticEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };
        if (open)
        {
            // The overlay is given this page's data context so bindings inside it resolve against
            // the same view model.
            EditOverlay.DataContext = DataContext;
            BindWindow();
            ScreenOverlayPopup.Place(EditPopup, this, EditOverlay);
            // Clamps the drawer width to 320 to 560 from the overlay width: 1000 gives 560, 400
            // gives 400, 200 gives 320.
            EditDrawer.Width = Math.Min(560, Math.Max(320, EditOverlay.Width));
            EditPopup.IsOpen = true;
            EditOverlay.Visibility = Visibility.Visible;
        }
        // Only a target is given, so an interrupted slide continues from the current offset: 0
        // shows the drawer, and its width moves it right by its full width.
        var slide = new DoubleAnimation(open ? 0 : EditDrawer.Width, dur) { EasingFunction = ease,
                                                                FillBehavior = FillBehavior.HoldEnd };
        if (!open)
        {
            slide.Completed += (_, _) =>
            {
                // A reopen during the close slide sets _editOpen back to true, so this pending
                // handler leaves the overlay shown.
                if (!_editOpen)
                {
                    EditOverlay.Visibility = Visibility.Collapsed;
                    EditPopup.IsOpen = false;
                }
            };
        }
        EditDrawerX.BeginAnimation(TranslateTransform.XProperty, slide);
        // The scrim fades to 1 when opening and to 0 when closing, with the same duration and
        // easing as the slide.
        EditScrim.BeginAnimation(OpacityProperty,
            new DoubleAnimation(open ? 1 : 0, dur) { EasingFunction = ease,
                                                     FillBehavior = FillBehavior.HoldEnd });
    }
}
