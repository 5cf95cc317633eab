/*
 * Code-behind for a reports screen that slides three drawers (tickets, receipt detail, product
 * audit) in and out to match open flags on its ReportsViewModel. It subscribes to the view model's
 * PropertyChanged when the data context changes or the page loads, unsubscribes on unload, and
 * sends each flag change to a shared AnimateDrawer routine. Scrim clicks run the view model's
 * close commands, and the resulting flag change then drives the animation. Keyboard focus changes
 * go to the shared floating keyboard binder.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using dalsaNo.Helpers;
using dalsaNo.ViewModels;
using dalsaNo.Views.Controls;

namespace dalsaNo.Views.Pages
{
    public partial class ReportsPage : System.Windows.Controls.UserControl
    {
        private ReportsViewModel? _vm;
        /// <summary>
        /// Per-drawer record of the state last requested; AnimateDrawer compares it to skip repeat
        /// calls, and the close-completion lambdas read it.
        /// </summary>
        private bool _ticketsOpen;
        private bool _receiptOpen;
        private bool _productAuditOpen;

        public ReportsPage()
        {
            InitializeComponent();
            AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), true);

            // Float the on-screen keyboard over this screen, using this screen's own toggle.
            FloatingKeyboardBinder.Attach(this, TouchKeyboard, KeyboardToggle);

            DataContextChanged += OnDataContextChanged;
            // Unloaded unhooks the view model, so it is hooked again when the page is shown
            // again; removing first keeps the first load from subscribing twice.
            Loaded += (_, _) =>
            {
                if (_vm == null) return;
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.PropertyChanged += OnVmPropertyChanged;
                // Instant sync snaps each drawer to the view model's current state without a
                // visible slide when the page reappears.
                AnimateTickets(_vm.IsTicketsOpen, instant: true);
                AnimateReceipt(_vm.IsTicketDetailOpen, instant: true);
                AnimateProductAudit(_vm.IsProductAuditOpen, instant: true);
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach from the old view model first so a replaced model can no longer drive this
            // page's drawers.
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = e.NewValue as ReportsViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;
                AnimateTickets(_vm.IsTicketsOpen, instant: true);
                AnimateReceipt(_vm.IsTicketDetailOpen, instant: true);
                AnimateProductAudit(_vm.IsProductAuditOpen, instant: true);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            if (DataContext is ReportsViewModel vm)
            {
                // Close the tickets list when navigating away.
                vm.CloseTicketsCommand.Execute(null);
            }
            // Drawers are collapsed instantly here; Loaded re-syncs them from the view model when
            // the page returns.
            HidePads();
            AnimateTickets(false, instant: true);
            AnimateReceipt(false, instant: true);
            AnimateProductAudit(false, instant: true);
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Property names other than the three drawer flags are ignored.
            if (sender is not ReportsViewModel vm) return;
            if (e.PropertyName == nameof(ReportsViewModel.IsTicketsOpen))
                AnimateTickets(vm.IsTicketsOpen, instant: false);
            else if (e.PropertyName == nameof(ReportsViewModel.IsTicketDetailOpen))
                AnimateReceipt(vm.IsTicketDetailOpen, instant: false);
            else if (e.PropertyName == nameof(ReportsViewModel.IsProductAuditOpen))
                AnimateProductAudit(vm.IsProductAuditOpen, instant: false);
        }

        private void OnProductAuditScrim(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ReportsViewModel vm) vm.CloseProductAuditCommand.Execute(null);
        }

        private void OnTicketsScrim(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ReportsViewModel vm) vm.CloseTicketsCommand.Execute(null);
        }

        private void OnReceiptScrim(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ReportsViewModel vm) vm.CloseTicketDetailCommand.Execute(null);
        }

        private void OnSmsScrim(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ReportsViewModel vm)
                vm.CloseSmsCommand.Execute(null);
            // Besides closing SMS, the on-screen keyboard pad is hidden.
            HidePads();
        }

        /// <summary>
        /// Passes keyboard focus changes on this screen to the shared
        /// FloatingKeyboardBinder so it can drive this screen's on-screen keyboard.
        /// </summary>
        private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            FloatingKeyboardBinder.HandleFocus(TouchKeyboard, e);
        }

        private void HidePads() => TouchKeyboard.HidePad();

        private void AnimateTickets(bool open, bool instant)
        {
            // closedX is the off-screen X offset of the drawer: 480 here and for product audit,
            // 460 for the receipt.
            AnimateDrawer(open, ref _ticketsOpen, TicketsOverlay, TicketsScrim, TicketsDrawerX, 480, instant,
                () => _ticketsOpen);
        }

        private void AnimateReceipt(bool open, bool instant)
        {
            AnimateDrawer(open, ref _receiptOpen, ReceiptOverlay, ReceiptScrim, ReceiptDrawerX, 460, instant,
                () => _receiptOpen);
        }

        private void AnimateProductAudit(bool open, bool instant)
        {
            AnimateDrawer(open, ref _productAuditOpen, ProductAuditOverlay, ProductAuditScrim, ProductAuditDrawerX, 480, instant,
                () => _productAuditOpen);
        }

        private static void AnimateDrawer(bool open, ref bool state, System.Windows.Controls.Grid overlay, UIElement scrim,
                                          TranslateTransform transform, double closedX, bool instant, Func<bool> isOpen)
        {
            // Skips only when both the stored flag and the overlay visibility already match.
            // Because a bool field starts false, the first close request on an overlay that is
            // still Visible still runs and collapses it.
            if (open == state && overlay.Visibility == (open ? Visibility.Visible : Visibility.Collapsed))
                return;
            state = open;

            // Instant requests still run a 1 ms animation, so the same Completed handler collapses
            // the overlay.
            var dur = TimeSpan.FromMilliseconds(instant ? 1 : 280);
            var ease = new QuadraticEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };

            // The overlay must be visible before the slide-in starts, or the drawer would move
            // while unseen.
            if (open) overlay.Visibility = Visibility.Visible;
            // HoldEnd keeps the drawer at its final X: 0 when open, closedX when closed.
            var slide = new DoubleAnimation(open ? 0 : closedX, dur) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd };
            if (!open)
            {
                // isOpen reads the field when the animation ends. If the drawer was reopened
                // during the 280 ms close, the flag is true again and the overlay stays visible. A
                // ref parameter cannot be captured in the lambda, hence the delegate.
                slide.Completed += (_, _) => { if (!isOpen()) overlay.Visibility = Visibility.Collapsed; };
            }
            // BeginAnimation replaces any running animation on X and starts from the current
            // animated value, so reversing mid-slide continues smoothly.
            transform.BeginAnimation(TranslateTransform.XProperty, slide);
            // The scrim fades with the same duration and easing so it stays in step with the
            // slide.
            scrim.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(open ? 1 : 0, dur) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
        }
    }
}
