/*
 * Code-behind for the sell screen that turns SellViewModel property changes into view behaviour:
 * sliding five drawers (manual, customer, discount, return, pay) in and out, swapping the catalog
 * for the camera, scrolling the cart and pulsing the pay button. It keeps keyboard focus on
 * BarcodeBox so a hardware scanner can add items without a screen touch, and catches scanner
 * keystrokes at page level when no text box holds focus. The on-screen pad follows
 * SetupKeyboardPreference and locks pad-served text boxes while it is on. The view model is
 * tracked in _sell, subscribed on DataContext change and Loaded and released on Unloaded, together
 * with shelf-count updates from App.StationLan.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using dalsaNo.Helpers;
using dalsaNo.Services.StationSync;
using dalsaNo.ViewModels;
using dalsaNo.Views.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace dalsaNo.Views.Pages;

public partial class SellPage : UserControl
{
    /// <summary>
    /// View model currently subscribed to; kept so its PropertyChanged handler can be removed when
    /// DataContext changes or the page unloads.
    /// </summary>
    private SellViewModel? _sell;
    /// <summary>
    /// Last requested open state per drawer, read by AnimateDrawer to skip repeated requests and by
    /// its completion callbacks to decide whether to collapse the overlay.
    /// </summary>
    private bool _manualOpen, _customerOpen, _discountOpen, _returnOpen, _payOpen, _cameraOpen;
    /// <summary>
    /// Whether the cart had items at the last HasCart change, so the pay-button pulse fires only on
    /// the empty-to-filled transition.
    /// </summary>
    private bool _cartHadItems;
    /// <summary>
    /// True while ApplyKeyboardToggle writes KeyboardToggle.IsChecked, so the Checked/Unchecked
    /// handlers don't write the same value back to the preference.
    /// </summary>
    private bool _syncingKeyboard;

    public SellPage()
    {
        InitializeComponent();
        // Registered with handledEventsToo so the pad show/hide logic still sees focus moves that
        // a child control already marked handled.
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), true);
        // Preview (tunnelling) so scanner keystrokes are seen before a focused non-text control
        // can consume them.
        PreviewKeyDown += OnScannerKey;
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => ApplyKeyboardToggle();
        SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;
        // The preference event is static, so unsubscribing on unload stops it from holding this
        // page; OnLoaded subscribes again.
        Unloaded += (_, _) => SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model first so its changes stop driving this page.
        if (_sell != null) _sell.PropertyChanged -= OnSellPropertyChanged;
        _sell = e.NewValue as SellViewModel;
        if (_sell != null)
        {
            _sell.PropertyChanged += OnSellPropertyChanged;
            // Seed with the current cart state so an already-filled cart doesn't pulse on the next
            // HasCart change.
            _cartHadItems = _sell.HasCart;
            // instant: true snaps each drawer to the new view model's state with a 1 ms animation
            // instead of a slide.
            AnimateManualDrawer(_sell.IsManualPanelOpen, true);
            AnimateCustomerDrawer(_sell.IsCustomerPanelOpen, true);
            AnimateDiscountDrawer(_sell.IsDiscountPanelOpen, true);
            AnimateReturnDrawer(_sell.IsReturnPanelOpen, true);
            AnimatePayDrawer(_sell.IsPayPanelOpen, true);
            // The camera replaces the catalog only while the camera is on and no receipt scan is
            // running.
            AnimateCamera(_sell.IsCameraOn && !_sell.IsScanningReceipt, true);
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (App.StationLan is { } stationLan)
        {
            // Remove before adding so repeated Loaded events leave exactly one handler on each
            // event.
            stationLan.ShelfCountApplied -= OnShelfSaved;
            stationLan.ShelfCountApplied += OnShelfSaved;
        }
        SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
        SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;

        if (_sell != null)
        {
            _sell.PropertyChanged -= OnSellPropertyChanged;
            _sell.PropertyChanged += OnSellPropertyChanged;
            _cartHadItems = _sell.HasCart;
        }

        if (DataContext is not SellViewModel vm) return;
        AnimateManualDrawer(vm.IsManualPanelOpen, instant: false);
        AnimateCustomerDrawer(vm.IsCustomerPanelOpen, instant: false);
        AnimateDiscountDrawer(vm.IsDiscountPanelOpen, instant: false);
        AnimateReturnDrawer(vm.IsReturnPanelOpen, instant: false);
        AnimatePayDrawer(vm.IsPayPanelOpen, instant: false);
        AnimateCamera(vm.IsCameraOn && !vm.IsScanningReceipt, instant: true);
        // Forced so the scan box has focus when the page appears, even if another text box kept
        // it.
        FocusBarcode(force: true);

        // Pull the latest shelf counts; failures are ignored.
        _ = Dispatcher.BeginInvoke(async () =>
        {
            // Queued on the dispatcher so it runs after Loaded returns; any exception from the
            // refresh is swallowed so it cannot break the page.
            try { await vm.ApplyRemoteShelfAsync(); } catch { /* best-effort */ }
        });
    }

    private void OnShelfSaved(object? sender, EventArgs e)
    {
        // Reads DataContext when the queued work runs, so whichever view model is current then
        // gets the refresh; errors are swallowed as in OnLoaded.
        _ = Dispatcher.BeginInvoke(async () =>
        {
            try { if (DataContext is SellViewModel vm) await vm.ApplyRemoteShelfAsync(); }
            catch { /* best-effort */ }
        });
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (App.StationLan is { } stationLan) stationLan.ShelfCountApplied -= OnShelfSaved;
        if (_sell != null) _sell.PropertyChanged -= OnSellPropertyChanged;
        if (DataContext is SellViewModel vm) vm.Leave();
        TouchKeyboard.HidePad();
        // Drawers snap shut instantly on unload; the next Loaded slides them back to the view
        // model's state.
        AnimateManualDrawer(false, instant: true);
        AnimateCustomerDrawer(false, instant: true);
        AnimateDiscountDrawer(false, instant: true);
        AnimateReturnDrawer(false, instant: true);
        AnimatePayDrawer(false, instant: true);
    }

    private void OnSellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SellViewModel vm) return;
        // Each drawer flag change animates its drawer and hides the pad, so the pad doesn't stay
        // up over a drawer that just moved.
        switch (e.PropertyName)
        {
            case nameof(SellViewModel.IsManualPanelOpen):
                AnimateManualDrawer(vm.IsManualPanelOpen, instant: false);
                TouchKeyboard.HidePad();
                break;
            case nameof(SellViewModel.IsCustomerPanelOpen):
                AnimateCustomerDrawer(vm.IsCustomerPanelOpen, instant: false);
                TouchKeyboard.HidePad();
                break;
            case nameof(SellViewModel.IsDiscountPanelOpen):
                AnimateDiscountDrawer(vm.IsDiscountPanelOpen, instant: false);
                TouchKeyboard.HidePad();
                break;
            case nameof(SellViewModel.IsReturnPanelOpen):
                AnimateReturnDrawer(vm.IsReturnPanelOpen, instant: false);
                TouchKeyboard.HidePad();
                break;
            case nameof(SellViewModel.IsPayPanelOpen):
                AnimatePayDrawer(vm.IsPayPanelOpen, instant: false);
                TouchKeyboard.HidePad();
                break;
            case nameof(SellViewModel.SelectedLine):
                ScrollCartSelectionIntoView();
                break;
            case nameof(SellViewModel.IsCameraOn):
            case nameof(SellViewModel.IsScanningReceipt):
                AnimateCamera(vm.IsCameraOn && !vm.IsScanningReceipt, instant: false);
                break;
            // A false when-guard means the case doesn't apply, so a blank LastAddedName, or a
            // Catalog change while loading, does nothing.
            case nameof(SellViewModel.LastAddedName) when !string.IsNullOrWhiteSpace(vm.LastAddedName):
                FocusBarcode();
                break;
            // Catalog đổi (đồng bộ & lọc/reset): giữ focus quét để không cần chạm
            // ô tìm kiếm. Chỉ khi danh sách đã về xong (không phải lúc đang nạp).
            case nameof(SellViewModel.Catalog) when !vm.IsCatalogLoading:
            case nameof(SellViewModel.IsCatalogLoading) when !vm.IsCatalogLoading:
                FocusBarcode();
                break;
            // Only when the scan lane turns on; turning it off leaves focus alone.
            case nameof(SellViewModel.IsScanLane) when vm.IsScanLane:
                FocusBarcode(force: true);
                break;
            // Only the change notification matters here; the tick's value is never read.
            case nameof(SellViewModel.SkuReadyTick):
                FocusBarcode(force: true);
                break;
            case nameof(SellViewModel.HasCart):
                PulsePayOnFirstItem(vm.HasCart);
                break;
        }
    }

    /// <summary>Bounce nút Thanh toán khi bill đổi từ trống sang có hàng.</summary>
    private void PulsePayOnFirstItem(bool hasCart)
    {
        // Fires only on false→true and only if the button has a ScaleTransform; adding a second
        // item (true→true) does nothing.
        if (hasCart && !_cartHadItems
            && PayButton.RenderTransform is ScaleTransform st)
        {
            // Scales 1 → 1.06 over 180 ms and AutoReverse brings it back, about 360 ms in total;
            // one animation drives both axes so the bounce is uniform.
            var grow = new DoubleAnimation(1, 1.06, TimeSpan.FromMilliseconds(180))
            {
                AutoReverse = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }

        // Recorded on every call, including true→false, so emptying and refilling the cart pulses
        // again.
        _cartHadItems = hasCart;
    }

    // ---- Scanner-friendly keyboard flow ---------------------------------

    /// <summary>
    /// Return the keyboard to the scan box. Never stolen while a modal panel is open or the user
    /// is typing somewhere else (except <paramref name="force"/> when the cashier explicitly asks
    /// for scan focus, e.g. switching catalog in Scan Lane).
    /// </summary>
    private void FocusBarcode(bool force = false)
    {
        // Only in SKU search mode, and never while a drawer is open, so drawer fields keep their
        // focus.
        if (DataContext is not SellViewModel vm || !vm.IsSkuSearch) return;
        if (vm.IsPayPanelOpen || vm.IsManualPanelOpen || vm.IsCustomerPanelOpen
            || vm.IsDiscountPanelOpen || vm.IsReturnPanelOpen) return;
        // Without force, another focused TextBox (e.g. a drawer field) is left alone; focus on
        // BarcodeBox itself or on a non-text control is taken back.
        if (!force && Keyboard.FocusedElement is TextBox tb && tb != BarcodeBox) return;

        // Deferred to ContextIdle so it runs after pending layout and focus work; the panel check
        // is repeated inside because a drawer may open in between.
        Dispatcher.BeginInvoke(() =>
        {
            // Không cướp focus về vạch nếu vừa mở một panel (race với Loaded/refresh catalog
            // đã focus vạch rồi cướp lại → mất ô tìm kiếm / rơi sai ô).
            if (DataContext is SellViewModel cur
                && (cur.IsPayPanelOpen || cur.IsManualPanelOpen || cur.IsCustomerPanelOpen
                    || cur.IsDiscountPanelOpen || cur.IsReturnPanelOpen)) return;
            BarcodeBox.Focus();
            Keyboard.Focus(BarcodeBox);
            // Selecting all means the next typed or scanned code replaces the previous one instead
            // of appending to it.
            BarcodeBox.SelectAll();
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Laser scanners emulate Enter / NumpadEnter on the character that follows the code.
    /// Intercept keys at page level so a scan always searches &amp; adds to the cart, even when
    /// a non-text control (e.g. a selected line) holds focus: code characters are appended to
    /// the barcode text and Enter runs the scan.
    /// </summary>
    private void OnScannerKey(object sender, KeyEventArgs e)
    {
        if (DataContext is not SellViewModel vm || !vm.IsSkuSearch) return;
        // A focused TextBox receives keys itself (BarcodeBox handles Enter in OnBarcodeKeyDown),
        // so only non-text focus is intercepted here.
        if (Keyboard.FocusedElement is TextBox) return;

        // Enter ends the scan: focus is queued at ContextIdle while the scan command runs now on
        // the text gathered so far.
        if (e.Key == Key.Enter)
        {
            FocusBarcode();
            vm.ScanBarcodeCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Keys ScannerKeyText doesn't map, such as Shift or arrows, pass through unhandled.
        var ch = ScannerKeyText(e.Key);
        if (ch is null) return;

        // Characters go straight into BarcodeText, so each keystroke counts even though BarcodeBox
        // isn't focused yet.
        vm.BarcodeText += ch;
        FocusBarcode();
        e.Handled = true;
    }

    private static string? ScannerKeyText(Key key)
    {
        // Maps key codes by offset: Key.D7 gives '0' + 7 = "7", Key.NumPad3 gives "3"; letters use
        // the enum name, so Key.A gives "A" whatever Shift or Caps says; both minus keys give "-".
        if (key is >= Key.D0 and <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return ((char)('0' + (key - Key.NumPad0))).ToString();
        if (key is >= Key.A and <= Key.Z) return key.ToString();
        if (key == Key.OemMinus || key == Key.Subtract) return "-";
        return null;
    }

    /// <summary>Swap the search area between product tiles and the full-height camera feed.</summary>
    private void AnimateCamera(bool open, bool instant)
    {
        // Exactly one of CameraHost and CatalogScroller is visible after each call.
        _cameraOpen = open;
        CameraHost.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        CatalogScroller.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCartSelectionChanged(object sender, SelectionChangedEventArgs e) => ScrollCartSelectionIntoView();

    /// <summary>
    /// When a line becomes selected (e.g. after a scan jumps to <c>SelectedLine</c>),
    /// pull it into the scroll viewport so qty / remove / line edits stay reachable.
    /// </summary>
    private void ScrollCartSelectionIntoView()
    {
        if (CartList.SelectedItem == null) return;
        // Background priority lets layout of a newly selected line finish first; the selection is
        // checked again because it may be cleared meanwhile.
        CartList.Dispatcher.BeginInvoke(() =>
        {
            if (CartList.SelectedItem != null) CartList.ScrollIntoView(CartList.SelectedItem);
        }, DispatcherPriority.Background);
    }

    private void OnManualScrimClick(object sender, MouseButtonEventArgs e)
    {
        // Closing goes through the view model command, so the drawer state stays with the view
        // model and the slide follows its property change.
        if (DataContext is SellViewModel vm) vm.CloseManualPanelCommand.Execute(null);
        TouchKeyboard.HidePad();
    }

    private void OnCustomerScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SellViewModel vm) vm.CloseCustomerPanelCommand.Execute(null);
        TouchKeyboard.HidePad();
    }

    private void OnDiscountScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SellViewModel vm) vm.CloseDiscountPanelCommand.Execute(null);
        TouchKeyboard.HidePad();
    }

    private void OnReturnScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SellViewModel vm) vm.CloseReturnPanelCommand.Execute(null);
        TouchKeyboard.HidePad();
    }

    /// <summary>
    /// Reveal the in-place manual panel with a right-to-left slide. The panel content stays
    /// inside the same UserControl.
    /// Per-panel bool fields so multiple panels can animate concurrently without cross-talk.
    /// </summary>
    private void AnimateManualDrawer(bool open, bool instant)
    {
        // The Func re-reads the field when the close animation ends, because a ref parameter
        // cannot be captured by the completion lambda.
        AnimateDrawer(open, ref _manualOpen, ManualOverlay, ManualScrim, ManualDrawerX, DrawerClosedX(ManualDrawer), instant, () => _manualOpen);
    }

    private void AnimateCustomerDrawer(bool open, bool instant)
    {
        AnimateDrawer(open, ref _customerOpen, CustomerOverlay, CustomerScrim, CustomerDrawerX, DrawerClosedX(CustomerDrawer), instant, () => _customerOpen);
    }

    private void AnimateDiscountDrawer(bool open, bool instant)
    {
        AnimateDrawer(open, ref _discountOpen, DiscountOverlay, DiscountScrim, DiscountDrawerX, DrawerClosedX(DiscountDrawer), instant, () => _discountOpen);
    }

    private void AnimateReturnDrawer(bool open, bool instant)
    {
        AnimateDrawer(open, ref _returnOpen, ReturnOverlay, ReturnScrim, ReturnDrawerX, DrawerClosedX(ReturnDrawer), instant, () => _returnOpen);
    }

    /// <summary>Reveal the cart-row style payment panel with a right-to-left slide.</summary>
    private void AnimatePayDrawer(bool open, bool instant)
    {
        AnimateDrawer(open, ref _payOpen, PayOverlay, PayScrim, PayDrawerX, DrawerClosedX(PayDrawer), instant, () => _payOpen);
    }

    private void OnPayScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SellViewModel vm) vm.ClosePayPanelCommand.Execute(null);
        TouchKeyboard.HidePad();
    }

    /// <summary>
    /// The closed offset is the drawer's own width, moving it fully right of its open position;
    /// before it is measured (width 1 or less) 900 is used.
    /// </summary>
    private static double DrawerClosedX(FrameworkElement drawer)
        => drawer.ActualWidth > 1 ? drawer.ActualWidth : 900;

    private static void AnimateDrawer(bool open, ref bool state,
        Grid overlay, UIElement scrim, TranslateTransform transform, double closedX,
        bool instant, Func<bool> isOpen)
    {
        // Skip when the state is already in effect; checking the overlay too means a visibility
        // that disagrees with the field still gets corrected.
        if (open == state && overlay.Visibility == (open ? Visibility.Visible : Visibility.Collapsed)) return;
        state = open;
        // instant still runs a 1 ms animation instead of setting values, so it replaces any
        // running animation and the close Completed handler still collapses the overlay.
        var duration = instant ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(280);
        var ease = new QuadraticEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };
        // The overlay is shown before sliding in; on close it stays visible until the slide ends.
        if (open) overlay.Visibility = Visibility.Visible;

        var slide = new DoubleAnimation(open ? 0 : closedX, duration) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd };
        if (!open)
        {
            slide.Completed += (_, _) =>
            {
                // If the drawer was reopened before this close finished, isOpen() is true and the
                // overlay stays visible.
                if (!isOpen()) overlay.Visibility = Visibility.Collapsed;
            };
        }

        transform.BeginAnimation(TranslateTransform.XProperty, slide);
        // The scrim fades with the same duration and easing, to 1 on open and to 0 on close.
        scrim.BeginAnimation(OpacityProperty,
            new DoubleAnimation(open ? 1 : 0, duration) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
    }

    // ---- Soft keyboard --------------------------------------------------

    private void OnKeyboardChecked(object sender, RoutedEventArgs e)
    {
        if (!_syncingKeyboard) SetupKeyboardPreference.Set(true);
    }

    private void OnKeyboardUnchecked(object sender, RoutedEventArgs e)
    {
        if (!_syncingKeyboard) SetupKeyboardPreference.Set(false);
    }

    /// <summary>
    /// Runs the toggle update through the page's dispatcher before any control is touched.
    /// </summary>
    private void OnKeyboardPreferenceChanged() => Dispatcher.Invoke(ApplyKeyboardToggle);

    /// <summary>
    /// Sync the on-screen keyboard switch with the saved preference and show or hide the pad.
    /// </summary>
    private void ApplyKeyboardToggle()
    {
        _syncingKeyboard = true;
        KeyboardToggle.IsChecked = SetupKeyboardPreference.IsEnabled;
        _syncingKeyboard = false;

        // Pad-driven text boxes are read-only while the on-screen pad is on.
        ApplyFieldLock(this, SetupKeyboardPreference.IsEnabled);
        if (!SetupKeyboardPreference.IsEnabled) { TouchKeyboard.HidePad(); return; }
        // If a pad-supported box already has focus when the pad is turned on, the pad shows for it
        // at once instead of waiting for the next focus change.
        if (Keyboard.FocusedElement is TextBox tb && RegisterTouchKeyboard.Supports(tb))
            TouchKeyboard.ShowFor(tb);
    }

    /// <summary>
    /// Fields served by the pad are locked against hardware typing while it is on. Barcode and
    /// customer search need the scanner / hardware keyboard, so they are never locked.
    /// </summary>
    private static void ApplyFieldLock(DependencyObject root, bool readOnly)
    {
        // Depth-first over the visual tree; a matching TextBox's own children are not visited.
        // Only boxes already in the tree are reached, so OnAnyGotFocus applies the same lock when
        // a field gets focus later.
        for (int i = 0, count = VisualTreeHelper.GetChildrenCount(root); i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox box && RegisterTouchKeyboard.Supports(box) && !KeepsHardwareInput(box))
                box.IsReadOnly = readOnly;
            else
                ApplyFieldLock(child, readOnly);
        }
    }

    /// <summary>
    /// Matched by element name, so these two boxes stay writable from the hardware keyboard.
    /// </summary>
    private static bool KeepsHardwareInput(TextBox box)
        => box.Name is "BarcodeBox" or "SearchBox";

    private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is TextBox tb && RegisterTouchKeyboard.Supports(tb))
        {
            // The lock is re-applied on each focus so boxes created after ApplyFieldLock ran still
            // follow the preference.
            if (!KeepsHardwareInput(tb)) tb.IsReadOnly = SetupKeyboardPreference.IsEnabled;
            if (!SetupKeyboardPreference.IsEnabled) { TouchKeyboard.HidePad(); return; }
            TouchKeyboard.ShowFor(tb);
        }
        else if (e.NewFocus is DependencyObject d && TouchKeyboard.Contains(d))
        {
            // Focus landed inside the pad itself, e.g. on one of its keys, so it stays shown.
            return;
        }
        else
        {
            TouchKeyboard.HidePad();
        }
    }

    private void OnClearBarcodeClick(object sender, RoutedEventArgs e)
    {
        // Không chiếm lại focus vạch barcode (tránh search nhầm); bàn phím ẩn tạm, gõ→focus vẫn hiện.
        TouchKeyboard.HidePad();
        // Clearing focus instead of focusing BarcodeBox keeps a stray keystroke from starting a
        // search; the pad reappears when a field is focused again.
        Keyboard.ClearFocus();
    }

    private void OnBarcodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is SellViewModel vm)
        {
            vm.ScanBarcodeCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnQtyKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter commits the quantity, then drops focus so the cashier leaves the field.
        CommitQty(sender);
        e.Handled = true;
        if (sender is UIElement) Keyboard.ClearFocus();
    }

    /// <summary>
    /// Leaving the field also commits, so a typed quantity is applied even without Enter.
    /// </summary>
    private void OnQtyLostFocus(object sender, RoutedEventArgs e) => CommitQty(sender);

    private void OnPriceKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is SellViewModel vm)
        {
            // Enter in a price field saves the whole line edit.
            vm.SaveLineEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keyboard OK / Enter from the touch pad — same routing as the hardware Enter keydowns.
    /// </summary>
    private void OnKeyboardCompleted(object sender, TextBox box)
    {
        if (DataContext is not SellViewModel vm) return;
        // Other boxes are told apart by Tag: name and phone run the customer search, qty commits
        // its cart line, price saves only while the line editor is open; any other box does
        // nothing.
        if (box == BarcodeBox)
        {
            vm.ScanBarcodeCommand.Execute(null);
            return;
        }

        if (box.Tag is "name" or "phone")
        {
            vm.SearchCustomersCommand.Execute(null);
            return;
        }

        if (box.Tag is "qty")
        {
            CommitQty(box);
            return;
        }

        if (box.Tag is "price" && vm.IsLineEditorOpen) vm.SaveLineEditCommand.Execute(null);
    }

    private void CommitQty(object sender)
    {
        if (DataContext is not SellViewModel vm) return;
        // The box's DataContext is the CartLine of its cart row, passed as the command parameter;
        // a sender without one is ignored.
        if (sender is FrameworkElement { DataContext: CartLine line }) vm.CommitLineQtyCommand.Execute(line);
    }
}
