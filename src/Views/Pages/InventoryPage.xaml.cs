/*
 * Code-behind for the inventory page that keeps its view-only state in step with an
 * InventoryViewModel. It listens to the view model's PropertyChanged and turns flag changes into
 * drawer slides, camera-host visibility and focus moves back to the scan boxes. Key presses that
 * reach the page while no TextBox has focus are treated as scanner input and appended to ScanCode,
 * and Enter runs the scan command. A shared touch-keyboard preference decides whether editable
 * fields are read-only and whether the on-screen pad follows focus. Unload removes the
 * subscriptions and OnLoaded reattaches them, so the page can be hidden and shown again.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services.StationSync;
using dalsaNo.ViewModels;
using dalsaNo.Views.Controls;

namespace dalsaNo.Views.Pages
{
    public partial class InventoryPage
    {
        /// <summary>
        /// The view model currently subscribed to. OnDataContextChanged swaps it, so the old one's
        /// PropertyChanged handler is removed before a new one is attached.
        /// </summary>
        private InventoryViewModel _vm;
        /// <summary>
        /// The last requested open state of each drawer. When a close slide ends, its completion
        /// handler reads this and skips collapsing the overlay if the drawer was reopened during
        /// the slide.
        /// </summary>
        private bool _editOpen;
        private bool _scanOpen;
        /// <summary>
        /// AnimateHost sets these to the visibility it last applied to each camera host.
        /// </summary>
        private bool _listCameraOpen;
        private bool _drawerCameraOpen;
        /// <summary>
        /// True while ApplyKeyboardToggle writes KeyboardToggle.IsChecked, so the Checked and
        /// Unchecked handlers do not write that value back into the preference.
        /// </summary>
        private bool _syncingKeyboard;
        /// <summary>
        /// Whether the cache section is lifted. SetCacheLift returns early when asked for the state
        /// it is already in.
        /// </summary>
        private bool _cacheLifted;
        /// <summary>
        /// The change-log height captured when the cache lifts, used as the target when it drops
        /// back.
        /// </summary>
        private double _logHeight;

        public InventoryPage()
        {
            InitializeComponent();
            // Registered with handledEventsToo, so focus changes still reach the page when a child
            // marks the event handled; this drives showing, hiding and locking for the touch pad.
            AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), true);
            // A preview (tunnelling) event, so scanner keystrokes are seen before any child
            // handles them.
            PreviewKeyDown += OnScannerKey;
            DataContextChanged += OnDataContextChanged;
            Loaded += (_, _) => ApplyKeyboardToggle();
            Loaded += OnInventoryLoaded;
            SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;
            Unloaded += OnInventoryUnloaded;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmPropertyChanged;
            }
            // A DataContext that is not an InventoryViewModel leaves _vm null, and the page then
            // ignores view-model events.
            _vm = e.NewValue as InventoryViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;
                // Snaps both drawers to the new view model's state without a visible slide.
                AnimateEditDrawer(_vm.IsEditing, true);
                AnimateScanDrawer(_vm.IsScanPanelOpen, true);
                SyncCameraHosts(_vm, true);
            }
        }

        private void OnInventoryLoaded(object sender, RoutedEventArgs e)
        {
            IStationLanSyncService stationLan = App.StationLan;
            if (stationLan == null)
            {
                return;
            }
            // Removing first means repeated Loaded events leave a single subscription. With no
            // station LAN service the page never reacts to remote shelf counts.
            stationLan.ShelfCountApplied -= OnShelfCount;
            stationLan.ShelfCountApplied += OnShelfCount;
        }

        private void OnInventoryUnloaded(object sender, RoutedEventArgs e)
        {
            SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
            IStationLanSyncService stationLan = App.StationLan;
            if (stationLan != null)
            {
                stationLan.ShelfCountApplied -= OnShelfCount;
            }
        }

        private void OnShelfCount(object sender, EventArgs e)
        {
            // Marshals onto the page's dispatcher and awaits the view-model refresh there. Any
            // exception from the refresh is caught inside the callback, so it does not escape the
            // dispatcher.
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    if (DataContext is InventoryViewModel vm)
                    {
                        await vm.ApplyRemoteShelfCountAsync();
                    }
                }
                catch
                {
                }
            }));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unloaded unhooks these, so they are hooked again here; removing first keeps the
            // first load from subscribing twice.
            SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
            SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.PropertyChanged += OnVmPropertyChanged;
                // The drawers are snapped again because OnUnloaded forced both closed; this
                // restores whatever the view model still holds.
                AnimateEditDrawer(_vm.IsEditing, true);
                AnimateScanDrawer(_vm.IsScanPanelOpen, true);
            }
            if (DataContext is InventoryViewModel vm)
            {
                // Enter is paired with Leave in OnUnloaded.
                vm.Enter();
                SyncCameraHosts(vm, true);
                FocusScan();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmPropertyChanged;
            }
            if (DataContext is InventoryViewModel vm)
            {
                vm.Leave();
            }
            TouchKeyboard.HidePad();
            // Closing both drawers instantly resets _editOpen and _scanOpen, so the next load
            // starts from closed and snaps to the view model.
            AnimateEditDrawer(false, true);
            AnimateScanDrawer(false, true);
        }

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not InventoryViewModel vm)
            {
                return;
            }
            // Each branch returns after handling one property. Editing and scan-panel changes hide
            // the pad because the field it was serving is being covered or revealed.
            if (e.PropertyName == "IsEditing")
            {
                AnimateEditDrawer(vm.IsEditing, false);
                TouchKeyboard.HidePad();
                return;
            }
            if (e.PropertyName == "IsScanPanelOpen")
            {
                AnimateScanDrawer(vm.IsScanPanelOpen, false);
                SyncCameraHosts(vm, false);
                TouchKeyboard.HidePad();
                FocusScan();
                return;
            }
            if (e.PropertyName is "IsCameraOn" or "IsProductCameraOpen")
            {
                SyncCameraHosts(vm, false);
                return;
            }
            if (e.PropertyName == "LastFoundName" && !string.IsNullOrWhiteSpace(vm.LastFoundName))
            {
                FocusScan();
                return;
            }
            // Parsed as (name is "Items" or "IsProductsLoading") && !IsProductsLoading, so focus
            // returns to the scan box once a product load has finished, not while it is still
            // running.
            if (e.PropertyName is "Items" or "IsProductsLoading" && !vm.IsProductsLoading)
            {
                FocusScan();
            }
        }

        private void FocusScan()
        {
            // Focus is not taken while the product camera or the editor is open, because those own
            // the input.
            if (DataContext is not InventoryViewModel vm || vm.IsProductCameraOpen || vm.IsEditing)
            {
                return;
            }
            // If a TextBox other than the two scan boxes has focus, the user is typing elsewhere,
            // so focus is left alone.
            if (Keyboard.FocusedElement is TextBox focused && focused != ScanCodeBox && focused != DrawerScanBox)
            {
                return;
            }
            TextBox box = vm.IsScanPanelOpen ? DrawerScanBox : ScanCodeBox;
            // Queued at Input priority, which runs after pending data-binding and render work, so
            // the drawer box has already been made visible by the time Focus is called.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                Keyboard.Focus(box);
            }), DispatcherPriority.Input);
        }

        private void OnScannerKey(object sender, KeyEventArgs e)
        {
            if (DataContext is not InventoryViewModel vm || vm.IsProductCameraOpen || vm.IsEditing)
            {
                return;
            }
            // Keys typed into any TextBox are left to that box. Only keys that land on other
            // elements are routed into ScanCode.
            if (Keyboard.FocusedElement is TextBox)
            {
                return;
            }
            if (e.Key == Key.Enter)
            {
                FocusScan();
                vm.ScanBarcodeCommand.Execute(null);
                e.Handled = true;
                return;
            }
            // Keys that map to no character return null and are not marked handled, so they go on
            // to their normal targets.
            string text = ScannerKeyText(e.Key);
            if (text == null)
            {
                return;
            }
            // Characters are appended one at a time. For example, a scanner sending 1, 2, A and
            // then Enter leaves ScanCode as "12A" before the scan command runs.
            vm.ScanCode += text;
            FocusScan();
            e.Handled = true;
        }

        private static string ScannerKeyText(Key key)
        {
            // Digits come from the offset within the key range: Key.D7 - Key.D0 is 7, and '0' + 7
            // gives "7". The numeric pad follows the same pattern.
            if (key >= Key.D0 && key <= Key.D9)
            {
                return ((char)('0' + (key - Key.D0))).ToString();
            }
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return ((char)('0' + (key - Key.NumPad0))).ToString();
            }
            // Letter keys are returned by their own name, so Key.Q yields "Q". Letters are
            // therefore upper case whatever the Shift state.
            if (key >= Key.A && key <= Key.Z)
            {
                return key.ToString();
            }
            if (key is Key.Subtract or Key.OemMinus)
            {
                return "-";
            }
            return null;
        }

        private void SyncCameraHosts(InventoryViewModel vm, bool instant)
        {
            // At most one camera host is visible: the list host when the scan drawer is closed,
            // the drawer host when it is open, and neither while the camera is off or the product
            // camera is open.
            bool cameraVisible = vm.IsCameraOn && !vm.IsProductCameraOpen;
            AnimateHost(InventoryCameraHost, cameraVisible && !vm.IsScanPanelOpen, ref _listCameraOpen, instant);
            AnimateHost(DrawerCameraHost, cameraVisible && vm.IsScanPanelOpen, ref _drawerCameraOpen, instant);
        }

        private static void AnimateHost(FrameworkElement host, bool open, ref bool state, bool instant)
        {
            state = open;
            // Clearing any Height animation first keeps a held animated value from overriding the
            // host's size. Visibility then switches at once.
            host.BeginAnimation(FrameworkElement.HeightProperty, null);
            host.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnProductActivate(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is InventoryViewModel vm)
            {
                Product product = vm.Selected;
                // A double-click with nothing selected does nothing.
                if (product != null)
                {
                    vm.BeginEditCommand.Execute(product);
                }
            }
        }

        private void OnCacheSearchFocus(object sender, RoutedEventArgs e)
        {
            SetCacheLift(true);
        }

        private void OnCacheCloseClick(object sender, RoutedEventArgs e)
        {
            SetCacheLift(false);
            TouchKeyboard.HidePad();
            Keyboard.ClearFocus();
        }

        private void SetCacheLift(bool up)
        {
            // Returning when nothing changes keeps _logHeight from being captured again while the
            // log is already animating toward zero.
            if (up == _cacheLifted)
            {
                return;
            }
            _cacheLifted = up;
            TimeSpan duration = TimeSpan.FromMilliseconds(320);
            var ease = new QuadraticEase { EasingMode = up ? EasingMode.EaseOut : EasingMode.EaseIn };
            if (up)
            {
                // On lift, the advanced-tools row shrinks to zero and the cache section takes the
                // star space. The log row becomes Auto, so the explicit ChangeLogHost height set
                // below drives that row and can be animated.
                AdvancedTools.BeginAnimation(FrameworkElement.HeightProperty, null);
                AdvancedTools.ClearValue(FrameworkElement.HeightProperty);
                AdvancedToolsRow.MinHeight = 0;
                AdvancedToolsRow.Height = new GridLength(0);
                CacheSectionRow.Height = new GridLength(1, GridUnitType.Star);
                _logHeight = ChangeLogHost.ActualHeight;
                // A height under 8 means the log has not been laid out or is already collapsed, so
                // 220 is used as the height to restore.
                if (_logHeight < 8)
                {
                    _logHeight = 220;
                }
                ChangeLogRow.Height = GridLength.Auto;
                CacheListRow.Height = new GridLength(1, GridUnitType.Star);
                ChangeLogHost.Height = _logHeight;
                ChangeLogHost.VerticalAlignment = VerticalAlignment.Top;
                CacheHitList.VerticalAlignment = VerticalAlignment.Stretch;
                CacheClose.Visibility = Visibility.Visible;
            }
            // Lifting animates the log to 0, and dropping animates it back to the height captured
            // at lift time.
            var logAnimation = new DoubleAnimation(up ? 0 : _logHeight, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            };
            if (!up)
            {
                // The final layout reset waits until the drop animation finishes. It is skipped if
                // the section was lifted again during the 320 ms slide, so a quick re-lift is not
                // undone.
                logAnimation.Completed += (_, _) =>
                {
                    if (_cacheLifted)
                    {
                        return;
                    }
                    // Each animation is removed before its property is set, because a HoldEnd
                    // animation would otherwise keep overriding the local value.
                    AdvancedTools.BeginAnimation(FrameworkElement.HeightProperty, null);
                    AdvancedTools.ClearValue(FrameworkElement.HeightProperty);
                    AdvancedTools.BeginAnimation(UIElement.OpacityProperty, null);
                    AdvancedTools.Opacity = 1;
                    ChangeLogHost.BeginAnimation(FrameworkElement.HeightProperty, null);
                    ChangeLogHost.ClearValue(FrameworkElement.HeightProperty);
                    ChangeLogHost.ClearValue(FrameworkElement.VerticalAlignmentProperty);
                    CacheHitList.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                    CacheHitList.MaxHeight = 200;
                    CacheHitList.VerticalAlignment = VerticalAlignment.Top;
                    CacheListRow.Height = GridLength.Auto;
                    ChangeLogRow.Height = new GridLength(1, GridUnitType.Star);
                    AdvancedToolsRow.Height = new GridLength(1, GridUnitType.Star);
                    CacheSectionRow.Height = new GridLength(1, GridUnitType.Star);
                    CacheClose.Visibility = Visibility.Collapsed;
                    AdvancedTools.IsHitTestVisible = true;
                };
            }
            // The tools stop taking clicks as soon as a lift starts. After a drop they become
            // clickable again only when the reset above runs.
            AdvancedTools.IsHitTestVisible = !up;
            AdvancedTools.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(up ? 0 : 1, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            });
            ChangeLogHost.BeginAnimation(FrameworkElement.HeightProperty, logAnimation);
            // The lifted list may grow to the card height minus 72, but never below 280. A card
            // 500 high gives 428; a card 300 high gives 280.
            double liftedMaxHeight = Math.Max(280, AdvancedCard.ActualHeight - 72);
            CacheHitList.BeginAnimation(FrameworkElement.MaxHeightProperty, new DoubleAnimation(up ? liftedMaxHeight : 200, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            });
        }

        private void OnScanKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in either scan box runs the scan. Marking the key handled stops it from going
            // further.
            if (e.Key == Key.Enter && DataContext is InventoryViewModel vm)
            {
                vm.ScanBarcodeCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnClearSkuClick(object sender, RoutedEventArgs e)
        {
            TouchKeyboard.HidePad();
            Keyboard.ClearFocus();
        }

        private void OnEditScrimClick(object sender, MouseButtonEventArgs e)
        {
            // Clicking the dimmed area behind a drawer cancels the edit or closes the scan panel
            // through the view model. The resulting flag change then slides the drawer away.
            if (DataContext is InventoryViewModel vm)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void OnScanScrimClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is InventoryViewModel vm)
            {
                vm.CloseScanCommand.Execute(null);
            }
        }

        private void OnKeyboardChecked(object sender, RoutedEventArgs e)
        {
            // The guard stops the programmatic IsChecked update in ApplyKeyboardToggle from
            // writing the preference back and raising Changed again.
            if (!_syncingKeyboard)
            {
                SetupKeyboardPreference.Set(true);
            }
        }

        private void OnKeyboardUnchecked(object sender, RoutedEventArgs e)
        {
            if (!_syncingKeyboard)
            {
                SetupKeyboardPreference.Set(false);
            }
        }

        private void OnKeyboardPreferenceChanged()
        {
            // Invoke runs ApplyKeyboardToggle on the page's UI thread and blocks the caller until
            // it finishes, so the change may be raised from another thread.
            Dispatcher.Invoke(ApplyKeyboardToggle);
        }

        private void ApplyKeyboardToggle()
        {
            _syncingKeyboard = true;
            KeyboardToggle.IsChecked = SetupKeyboardPreference.IsEnabled;
            _syncingKeyboard = false;
            // With the touch keyboard on, editable fields become read-only so input arrives
            // through the on-screen pad. The named scan and search boxes stay writable.
            ApplyFieldLock(this, SetupKeyboardPreference.IsEnabled);
            if (!SetupKeyboardPreference.IsEnabled)
            {
                TouchKeyboard.HidePad();
                return;
            }
            // If a supported field already has focus, the pad opens for it straight away instead
            // of waiting for the next focus change.
            if (Keyboard.FocusedElement is TextBox focused && RegisterTouchKeyboard.Supports(focused))
            {
                TouchKeyboard.ShowFor(focused);
            }
        }

        private static void ApplyFieldLock(DependencyObject root, bool readOnly)
        {
            // Walks the visual tree depth-first. A matching TextBox is set and not descended into;
            // every other element is searched further. Fields not yet in the visual tree are
            // handled later, on focus, by OnAnyGotFocus.
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBox box && RegisterTouchKeyboard.Supports(box) && !KeepsHardwareInput(box))
                {
                    box.IsReadOnly = readOnly;
                }
                else
                {
                    ApplyFieldLock(child, readOnly);
                }
            }
        }

        private static bool KeepsHardwareInput(TextBox box)
        {
            // These boxes take scanner or physical keyboard input and are never made read-only.
            return box.Name is "ProductSearchBox" or "ScanCodeBox" or "DrawerScanBox" or "CatalogSearchBox";
        }

        private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus on a supported TextBox applies the read-only rule to that box again, then
            // shows or hides the pad according to the preference.
            if (e.NewFocus is TextBox box && RegisterTouchKeyboard.Supports(box))
            {
                if (!KeepsHardwareInput(box))
                {
                    box.IsReadOnly = SetupKeyboardPreference.IsEnabled;
                }
                if (!SetupKeyboardPreference.IsEnabled)
                {
                    TouchKeyboard.HidePad();
                    return;
                }
                TouchKeyboard.ShowFor(box);
                return;
            }
            // Focus moving onto a key inside the pad keeps the pad open; focus anywhere else hides
            // it.
            if (e.NewFocus is DependencyObject focused && TouchKeyboard.Contains(focused))
            {
                return;
            }
            TouchKeyboard.HidePad();
        }

        /// <summary>
        /// Hooked to the preview mouse-down and touch-down of an editor button, so this runs before
        /// that button's Click.
        /// </summary>
        private void OnCommitEditorFields(object sender, MouseButtonEventArgs e)
        {
            CommitEditorFields(EditOverlay);
        }

        private void OnCommitEditorFields(object sender, TouchEventArgs e)
        {
            CommitEditorFields(EditOverlay);
        }

        /// <summary>
        /// Pushes every TextBox Text binding under the editor to its source. Text bindings update
        /// on lost focus by default, and this lets the view model see the latest typed value before
        /// the button's command runs. Boxes without a binding are skipped by the null check.
        /// </summary>
        private static void CommitEditorFields(DependencyObject root)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBox box)
                {
                    box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                }
                else
                {
                    CommitEditorFields(child);
                }
            }
        }

        private void AnimateEditDrawer(bool open, bool instant)
        {
            // The closed offset of 920 places the edit drawer to the right. The lambda reads the
            // field when the close slide ends, because a ref parameter cannot be captured.
            AnimateDrawer(open, ref _editOpen, EditOverlay, EditScrim, EditDrawerX, 920, instant, () => _editOpen);
        }

        private void AnimateScanDrawer(bool open, bool instant)
        {
            // The negative offset of -400 places the scan drawer to the left when closed.
            AnimateDrawer(open, ref _scanOpen, ScanOverlay, ScanScrim, ScanDrawerX, -400, instant, () => _scanOpen);
        }

        private static void AnimateDrawer(bool open, ref bool state, Grid overlay, UIElement scrim, TranslateTransform transform, double closedX, bool instant, Func<bool> isOpen)
        {
            // Returns only when both the stored state and the overlay visibility already match, so
            // a call can still correct a visibility that has drifted from the state.
            if (open == state && overlay.Visibility == (open ? Visibility.Visible : Visibility.Collapsed))
            {
                return;
            }
            state = open;
            // Instant moves still run a 1 ms animation, keeping the same held-animation path as a
            // normal 280 ms slide.
            TimeSpan duration = instant ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(280);
            var ease = new QuadraticEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };
            if (open)
            {
                // Opening makes the overlay visible before sliding in. Closing leaves it visible
                // until the slide ends.
                overlay.Visibility = Visibility.Visible;
            }
            var slide = new DoubleAnimation(open ? 0 : closedX, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            };
            if (!open)
            {
                slide.Completed += (_, _) =>
                {
                    // If the drawer was reopened during the slide, isOpen reports true and the
                    // overlay stays shown.
                    if (!isOpen())
                    {
                        overlay.Visibility = Visibility.Collapsed;
                    }
                };
            }
            transform.BeginAnimation(TranslateTransform.XProperty, slide);
            // The scrim fades in step with the slide, to 1 when opening and to 0 when closing.
            scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(open ? 1 : 0, duration)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            });
        }
    }
}
