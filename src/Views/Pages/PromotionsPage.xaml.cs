/*
 * Code-behind for a page whose edit drawer follows the IsEditing flag of a PromotionsViewModel
 * data context. Keyboard focus anywhere on the page drives TouchKeyboard, and focus inside the
 * edit overlay drives EditKeyboard. The view model subscription is swapped on DataContextChanged,
 * dropped on Unloaded and restored on Loaded, so at most one handler is attached. AnimateEdit
 * opens EditPopup before sliding the drawer in and fading the scrim up, and on close collapses the
 * overlay only after the slide ends. While the popup is open, resizing the host window places it
 * again.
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

public partial class PromotionsPage : UserControl
{
    /// <summary>
    /// Current view model; null whenever the data context is not a PromotionsViewModel.
    /// </summary>
    private PromotionsViewModel? _vm;
    /// <summary>
    /// Last open or closed state passed to AnimateEdit; it flips at once, while the overlay is only
    /// collapsed when the close slide finishes.
    /// </summary>
    private bool _editOpen;
    /// <summary>
    /// Window whose SizeChanged is subscribed, so the handler can be removed on unload or when the
    /// page moves to another window.
    /// </summary>
    private Window? _hostWindow;

    public PromotionsPage()
    {
        InitializeComponent();
        // With handledEventsToo set to true, focus reaches this handler even when a child control
        // has already handled the event.
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), true);
        // A separate handler on the overlay sends its focus to EditKeyboard instead of the page
        // pad.
        EditOverlay.AddHandler(GotKeyboardFocusEvent,
                               new KeyboardFocusChangedEventHandler(OnEditGotFocus), true);
        FloatingKeyboardBinder.Attach(this, TouchKeyboard, KeyboardToggle);
        // The overlay pad reuses the page's KeyboardToggle.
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
                // Matches the drawer to the current IsEditing value without a visible slide.
                AnimateEdit(_vm.IsEditing, instant: true);
            }
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches from the previous view model first, so only the new one can open or close the
        // drawer.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = e.NewValue as PromotionsViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            AnimateEdit(_vm.IsEditing, instant: true);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The field is left set, so a later Loaded can subscribe to the same view model again.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        HidePads();
        // An instant close; the 1 ms slide's Completed handler hides the overlay and shuts the
        // popup.
        AnimateEdit(open: false, instant: true);
        if (_hostWindow is not null) _hostWindow.SizeChanged -= OnHostSizeChanged;
        _hostWindow = null;
    }

    private void OnEditGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
        => FloatingKeyboardBinder.HandleFocus(EditKeyboard, e);

    private void BindWindow()
    {
        var w = Window.GetWindow(this);
        // Nothing changes when the page is still in the same window or still in none.
        if (ReferenceEquals(w, _hostWindow)) return;
        if (_hostWindow is not null) _hostWindow.SizeChanged -= OnHostSizeChanged;
        _hostWindow = w;
        // A null window, when the page is not hosted, leaves no resize subscription.
        if (_hostWindow is not null) _hostWindow.SizeChanged += OnHostSizeChanged;
    }

    private void OnHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A closed popup is skipped, since AnimateEdit places it again on opening.
        if (EditPopup.IsOpen) ScreenOverlayPopup.Place(EditPopup, this, EditOverlay);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not PromotionsViewModel vm) return;
        // Reacts only to IsEditing.
        if (e.PropertyName == nameof(PromotionsViewModel.IsEditing))
        {
            AnimateEdit(vm.IsEditing);
            // When editing ends, both keyboard pads are hidden too.
            if (!vm.IsEditing) HidePads();
        }
    }

    private void OnEditScrimClick(object sender, MouseButtonEventArgs e)
    {
        // Cancels through the view model's command; HidePads runs whatever the data context is.
        if (DataContext is PromotionsViewModel vm) vm.CancelCommand.Execute(null);
        HidePads();
    }

    private void OnAnyGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
        => FloatingKeyboardBinder.HandleFocus(TouchKeyboard, e);

    private void HidePads()
    { TouchKeyboard.HidePad(); EditKeyboard.HidePad(); }

    // ── Drawer ─────────────────────────────────
    private void AnimateEdit(bool open, bool instant = false)
    {
        // Returns early only when both _editOpen and the overlay visibility already match the
        // request, so a drawer left half-closed is still driven to its target.
        if (open == _editOpen && EditOverlay.Visibility == (open ? Visibility.Visible : Visibility.Collapsed)) return;
        _editOpen = open;
        // An instant change is a 1 ms animation rather than a direct set, so HoldEnd and Completed
        // behave the same as for a normal 280 ms slide.
        var dur = instant ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(280);
        var ease = new QuadraticEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };
        if (open)
        {
            // Bindings inside the overlay resolve against the page's data context.
            EditOverlay.DataContext = DataContext;
            BindWindow();
            ScreenOverlayPopup.Place(EditPopup, this, EditOverlay);
            // Width is the overlay width clamped to 320 to 560, such as 700 giving 560 and 250
            // giving 320.
            EditDrawer.Width = Math.Min(560, Math.Max(320, EditOverlay.Width));
            EditPopup.IsOpen = true;
            EditOverlay.Visibility = Visibility.Visible;
        }
        // With no From value the slide starts at the current X, so reversing mid-slide stays
        // smooth; opening targets 0, closing targets the drawer width.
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
        // The scrim fades to 1 when opening and to 0 when closing, with the same timing as the
        // slide.
        EditScrim.BeginAnimation(OpacityProperty,
            new DoubleAnimation(open ? 1 : 0, dur) { EasingFunction = ease,
                                                     FillBehavior = FillBehavior.HoldEnd });
    }
}
