/*
 * Runs three slide-in drawers (edit, search and receipt) from the CustomersViewModel flags
 * IsEditing, IsSearchOpen and IsTicketOpen. Each flag change animates its drawer's X offset and
 * its scrim's opacity. When the DataContext is set or the page loads, the drawers are snapped to
 * the current flags with no visible animation. Tapping a scrim runs the matching close or cancel
 * command, and the view model's flag change then slides the drawer shut. The floating text
 * keyboard is bound through FloatingKeyboardBinder and is hidden whenever the edit or search
 * drawer toggles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using dalsaNo.Helpers;
using dalsaNo.ViewModels;

namespace dalsaNo.Views.Pages;

public partial class CustomersPage : UserControl
{
    /// <summary>
    /// This is the view model whose PropertyChanged is subscribed, and it is kept so the handler
    /// can be removed from it later.
    /// </summary>
    private CustomersViewModel? _vm;
    /// <summary>
    /// These three flags hold the last open state requested for each drawer. During a close
    /// animation a flag is already false while the overlay is still visible.
    /// </summary>
    private bool _editOpen;
    private bool _searchOpen;
    private bool _receiptOpen;

    public CustomersPage()
    {
        InitializeComponent();
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
        FloatingKeyboardBinder.Attach(this, TouchKeyboard, KeyboardToggle);
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_vm == null)
            return;
        // The handler is removed before it is added so that repeated loads leave only one
        // subscription.
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.PropertyChanged += OnVmPropertyChanged;
        AnimateEdit(_vm.IsEditing, instant: true);
        AnimateSearch(_vm.IsSearchOpen, instant: true);
        AnimateReceipt(_vm.IsTicketOpen, instant: true);
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        // If the new DataContext is not a CustomersViewModel, _vm becomes null, nothing is
        // subscribed, and the drawers keep their current state.
        _vm = e.NewValue as CustomersViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            AnimateEdit(_vm.IsEditing, instant: true);
            AnimateSearch(_vm.IsSearchOpen, instant: true);
            AnimateReceipt(_vm.IsTicketOpen, instant: true);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm != null)
            _vm.PropertyChanged -= OnVmPropertyChanged;
        TouchKeyboard.HidePad();
        AnimateEdit(false, instant: true);
        AnimateSearch(false, instant: true);
        AnimateReceipt(false, instant: true);
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not CustomersViewModel vm)
            return;

        if (e.PropertyName == nameof(CustomersViewModel.IsEditing))
        {
            AnimateEdit(vm.IsEditing, instant: false);
            TouchKeyboard.HidePad();
        }
        else if (e.PropertyName == nameof(CustomersViewModel.IsSearchOpen))
        {
            AnimateSearch(vm.IsSearchOpen, instant: false);
            TouchKeyboard.HidePad();
            // Focus is deferred to Background priority so that it runs after the overlay has been
            // made visible and laid out.
            if (vm.IsSearchOpen)
                Dispatcher.BeginInvoke(() => SearchBox.Focus(), DispatcherPriority.Background);
        }
        else if (e.PropertyName == nameof(CustomersViewModel.IsTicketOpen))
        {
            AnimateReceipt(vm.IsTicketOpen, instant: false);
        }
    }

    private void OnSearchScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CustomersViewModel vm)
            vm.CloseSearchCommand.Execute(null);
        TouchKeyboard.HidePad();
    }

    private void OnEditScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CustomersViewModel vm)
            vm.CancelCommand.Execute(null);
        TouchKeyboard.HidePad();
    }

    private void OnReceiptScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CustomersViewModel vm)
            vm.CloseTicketCommand.Execute(null);
    }

    private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        FloatingKeyboardBinder.HandleFocus(TouchKeyboard, e);
    }

    /// <summary>
    /// The closed offsets (480, 480, 420) are how far right each drawer sits when shut.
    /// </summary>
    private void AnimateEdit(bool open, bool instant) =>
        AnimateDrawer(open, ref _editOpen, EditOverlay, EditScrim, EditDrawerX, 480, instant, () => _editOpen);

    private void AnimateSearch(bool open, bool instant) =>
        AnimateDrawer(open, ref _searchOpen, SearchOverlay, SearchScrim, SearchDrawerX, 480, instant, () => _searchOpen);

    private void AnimateReceipt(bool open, bool instant) =>
        AnimateDrawer(open, ref _receiptOpen, ReceiptOverlay, ReceiptScrim, ReceiptDrawerX, 420, instant, () => _receiptOpen);

    /// <summary>
    /// Because a ref parameter cannot be captured in a lambda, isOpen reads the field again when
    /// the close animation ends.
    /// </summary>
    private static void AnimateDrawer(bool open, ref bool state, Grid overlay, UIElement scrim, TranslateTransform transform,
        double closedX, bool instant, Func<bool> isOpen)
    {
        // Nothing is done when the flag already matches and the overlay visibility agrees. A
        // drawer whose flag says closed but is still visible mid-animation is animated again.
        if (open == state && overlay.Visibility == (open ? Visibility.Visible : Visibility.Collapsed))
            return;
        state = open;

        // A 1 ms animation, rather than setting the values directly, replaces any running
        // animation the same way a normal 280 ms slide does.
        var dur = instant ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(280);
        var to = open ? 0 : closedX;

        var ease = new QuadraticEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };
        // The overlay is shown before it slides in, so the whole movement can be seen.
        if (open)
            overlay.Visibility = Visibility.Visible;

        var slide = new DoubleAnimation(to, dur) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd };
        if (!open)
        {
            // The overlay is collapsed only if the drawer is still closed when the slide ends. For
            // example, if edit is reopened 100 ms into its 280 ms close, it stays visible.
            slide.Completed += (_, _) =>
            {
                if (!isOpen())
                    overlay.Visibility = Visibility.Collapsed;
            };
        }
        transform.BeginAnimation(TranslateTransform.XProperty, slide);

        // The scrim fades to 1 when opening and to 0 when closing, using the same duration and
        // easing as the slide.
        var fade = new DoubleAnimation(open ? 1 : 0, dur) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd };
        scrim.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
