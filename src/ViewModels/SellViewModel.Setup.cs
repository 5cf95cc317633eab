/*
 * Runs the setup side of the Sale screen: the constructor stores the services, wires the auth,
 * storefront and station-sync events, builds the filtered cart view and starts the first catalog
 * refresh and pickup load without awaiting them. Storefront pushes and explicit loads both go
 * through ApplyWaitingPickupOrders, which rebuilds the order list and lanes on the UI thread and
 * then restores or picks a selection. Pickup actions that change an order pass through
 * RequireCashier. When no one is signed in it sends the cashier to login and sets
 * _reopenPickupAfterLogin, so OnCashierSessionChanged can reopen the inbox after sign-in. Settings
 * feed ApplyPayMethods, ApplyReturnReasons and ApplyStationIdentity, which recompute the payment
 * buttons, the return reason rows and the short station code.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Storefront;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels
{
    /// <summary>
    /// The front desk (Sale screen): barcode scanning, search and the cart.
    /// </summary>
    public partial class SellViewModel : ViewModelBase
    {
        // ── checkout rails ──────────────────────────────────────────────────────
        private List<SupplyHandoffLine> _supplyLines = new();

        private string _lastScan = string.Empty;
        private DateTime _lastScanUtc = DateTime.MinValue;

        private PaymentRailsConfig _rails = new();

        private string _storePayName = "Store";

        private DateTime _lastImageUtc = DateTime.MinValue;

        /// <summary>
        /// A set, so a product id is held at most once however often it is added.
        /// </summary>
        private readonly HashSet<int> _quickSaleIds = new();

        /// <summary>
        /// Empty id and "REG" are the same fallback that ApplyStationIdentity restores when it gets
        /// no store id.
        /// </summary>
        private string _stationId = string.Empty;
        private string _stationCode = "REG";
        /// <summary>
        /// Starts with every method until ApplyPayMethods replaces it from settings.
        /// RefreshPayMethods works on a copy made with ToList, so removing HouseAccount for one
        /// customer does not shrink this list.
        /// </summary>
        private IReadOnlyList<PaymentMethod> _enabledPayMethods = CheckoutPayments.All;

        private bool _chargeTax = true;

        // ── catalog, cart and side panels ──────
        [ObservableProperty]
        private ObservableCollection<Product> _catalog = new();

        [ObservableProperty]
        private string _lookupBanner = string.Empty;

        /// <summary>
        /// Products similar to a photographed one.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Product> _imageMatches = new();

        [ObservableProperty]
        private ObservableCollection<ProductCategory> _categoriesList = new();

        /// <summary>Top-level (“Department”) rows for filter chips.</summary>
        [ObservableProperty]
        private ObservableCollection<ProductCategory> _departmentList = new();

        /// <summary>Left rail: (“Category”) rows for filter chips.</summary>
        [ObservableProperty]
        private ObservableCollection<ProductCategory> _subcategoryList = new();

        [ObservableProperty]
        private ObservableCollection<CartLine> _cart = new();

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _cartSearchText = string.Empty;

        [ObservableProperty]
        private string _barcodeText = string.Empty;

        [ObservableProperty]
        private string _promoCode = string.Empty;

        [ObservableProperty]
        private string _appliedPromoName = string.Empty;

        [ObservableProperty]
        private string _discountValueText = string.Empty;

        [ObservableProperty]
        private string _tenderedText = string.Empty;

        [ObservableProperty]
        private string _lastReceipt = string.Empty;

        /// <summary>The kiosk reader's tap prompt while a customer-present charge is collecting.</summary>
        [ObservableProperty]
        private string _cardStatus = "Ready for the reader.";

        [ObservableProperty]
        private string _payHandle = string.Empty;

        [ObservableProperty]
        private string _returnLookupText = string.Empty;

        /// <summary>
        /// With ReceiptTo at today this gives a 30-day range counting both ends, for example the
        /// 1st through the 30th. Both values are taken once when the view model is created.
        /// </summary>
        [ObservableProperty]
        private DateTime _receiptFrom = DateTime.Today.AddDays(-29);

        [ObservableProperty]
        private DateTime _receiptTo = DateTime.Today;

        [ObservableProperty]
        private ObservableCollection<EmployeeTicketRow> _returnTickets = new();

        [ObservableProperty]
        private string _returnLookupHint = "Type a receipt number, or the customer phone / name on the account.";

        [ObservableProperty]
        private ObservableCollection<SellReturnReasonRow> _returnReasonRows = new();

        [ObservableProperty]
        private string _cashierName = string.Empty;

        [ObservableProperty]
        private string _cameraStatus = string.Empty;

        [ObservableProperty]
        private bool _isSkuSearch = true;

        [ObservableProperty]
        private string _editPriceText = string.Empty;

        [ObservableProperty]
        private string _lastAddedName = string.Empty;

        [ObservableProperty]
        private string _manualName = string.Empty;

        [ObservableProperty]
        private string _manualSku = string.Empty;

        [ObservableProperty]
        private string _manualBarcode = string.Empty;

        [ObservableProperty]
        private string _manualNote = string.Empty;

        [ObservableProperty]
        private string _manualPriceText = "0.00";

        [ObservableProperty]
        private string _manualQtyText = "1";

        [ObservableProperty]
        private bool _manualTaxable = true;

        [ObservableProperty]
        private string _customerSearch = string.Empty;

        [ObservableProperty]
        private ObservableCollection<Customer> _customerMatches = new();

        [ObservableProperty]
        private string _newCustomerPhone = string.Empty;

        [ObservableProperty]
        private ObservableCollection<SaleOrder> _heldTickets = new();

        [ObservableProperty]
        private ObservableCollection<PausedSaleChip> _pausedSales = new();

        /// <summary>Active promotions the cashier can see and apply.</summary>
        [ObservableProperty]
        private ObservableCollection<Promotion> _livePromos = new();

        [ObservableProperty]
        private ObservableCollection<CheckoutTender> _tenders = new();

        [ObservableProperty]
        private string _giftCardCode = string.Empty;

        [ObservableProperty]
        private ObservableCollection<StorefrontPickupOrder> _webPickupOrders = new();

        [ObservableProperty]
        private ObservableCollection<PickupLaneView> _pickupLanes = new();

        /// <summary>
        /// These three lists have private setters and change only in RefreshPayMethods, which
        /// raises their change notifications. Primary and More are split from the same list by
        /// CheckoutPayments.PrimaryOf and MoreOf.
        /// </summary>
        public IReadOnlyList<PaymentMethod> PayMethods { get; private set; } = CheckoutPayments.All;
        public IReadOnlyList<PaymentMethod> PrimaryPayMethods { get; private set; } = CheckoutPayments.PrimaryOf(CheckoutPayments.All);
        public IReadOnlyList<PaymentMethod> MorePayMethods { get; private set; } = CheckoutPayments.MoreOf(CheckoutPayments.All);

        /// <summary>
        /// Wires the whole Sale screen; the order matters only in that the services are stored
        /// before the events and background loads below can reach them.
        /// </summary>
        public SellViewModel(
            IProductRepository products,
            ICategoryRepository categories,
            ISaleRepository sales,
            IPromotionRepository promos,
            ISalonSettingsRepository settings,
            IAuthService auth,
            IBarcodeCameraService camera,
            ICustomerRepository customers,
            IKioskConfirmService confirm,
            IReceiptPrintService receipts,
            ICustomerDisplayService display,
            DeviceIdentityService devices,
            IInventoryRepository adjustments,
            ISaleReturnService returns,
            IAuditService audit,
            IGiftCardService gifts,
            IManagerOverrideService manager,
            IReceiptSmsService receiptSms,
            IKioskPadService pad,
            IStorefrontSyncService storefront,
            INavigationService navigation,
            StorefrontPickupAlerts pickupAlerts,
            IAppToastService toast,
            IProductImageSearchService imageSearch,
            SupplyStationHandoffService supplyHandoff,
            IQrCodeService qr,
            StripeTerminalClient cards,
            dalsaNo.Services.StationSync.IStationLanSyncService stations)
        {
            _products = products;
            _categories = categories;
            _sales = sales;
            _promos = promos;
            _settings = settings;
            _auth = auth;
            // Which account is signed in decides whether the pickup inbox is
            // showing or sitting behind the sign-in screen (see OnCashierSessionChanged).
            _auth.AuthChanged += (_, _) => OnCashierSessionChanged();
            _camera = camera;
            _customers = customers;
            _confirm = confirm;
            _receipts = receipts;
            _display = display;
            _devices = devices;
            _adjustments = adjustments;
            _returns = returns;
            _audit = audit;
            _gifts = gifts;
            _manager = manager;
            _receiptSms = receiptSms;
            _pad = pad;
            _storefront = storefront;
            _navigation = navigation;
            _pickupAlerts = pickupAlerts;
            _toast = toast;
            _imageSearch = imageSearch;
            _supplyHandoff = supplyHandoff;
            _qr = qr;
            _cards = cards;
            // Read once here; an empty name means no employee was signed in when the screen was
            // built.
            CashierName = auth.CurrentEmployee?.FullName ?? string.Empty;

            // The default view is the one WPF bindings to Cart share. Setting Filter hides rows
            // that FilterCartLine rejects while Cart itself keeps every line.
            CartView = CollectionViewSource.GetDefaultView(Cart);
            CartView.Filter = FilterCartLine;

            _storefront.WaitingPickupOrdersChanged += OnWaitingPickupOrdersChanged;
            // Any station-sync change reloads tax from settings; the returned task is discarded.
            stations.Changed += (_, _) => ReloadTaxFromSettingsAsync();
            // A constructor cannot await, so both loads start in the background.
            // LoadWebPickupOrdersAsync catches and logs its own failures.
            _ = RefreshAsync();
            _ = LoadWebPickupOrdersAsync();
        }

        /// <summary>
        /// The storefront event can fire on a worker thread, but the collections below are bound to
        /// the UI. If there is no Application the push is dropped. Off the UI thread it is queued
        /// with BeginInvoke, so the raising thread does not wait for the update.
        /// </summary>
        private void OnWaitingPickupOrdersChanged(IReadOnlyList<StorefrontPickupOrder> orders)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            if (dispatcher.CheckAccess())
            {
                ApplyWaitingPickupOrders(orders);
                return;
            }

            dispatcher.BeginInvoke(
                () => ApplyWaitingPickupOrders(orders),
                DispatcherPriority.Normal);
        }

        /// <summary>
        /// Rebuilds the inbox from a full snapshot and keeps the cashier's place where it can. The
        /// current order number and whether the list had anything must be read before Clear,
        /// because the rebuilt list holds new order objects.
        /// </summary>
        private void ApplyWaitingPickupOrders(IReadOnlyList<StorefrontPickupOrder> orders)
        {
            var selectedNumber = SelectedWebPickupOrder?.OrderNumber;
            var hadOrders = WebPickupOrders.Count > 0;

            WebPickupOrders.Clear();
            foreach (var order in orders)
                WebPickupOrders.Add(order);

            // The lanes must be rebuilt before FirstInLane, which reads PickupLanes rather than
            // the incoming orders.
            RebuildPickupLanes(orders);

            var hereTop = FirstInLane("here");
            var movingTop = FirstInLane("moving");

            if (orders.Count > 0)
            {
                // Selection order: the order with the same number as before (case-insensitive),
                // else the top of the "here" lane, else the top of the "moving" lane, else the
                // oldest by CreatedUtc. A default CreatedUtc sorts as MaxValue, so it goes last.
                // Example: the old pick is gone, neither lane has cards, and A (created 10:00) and
                // B (no time) remain, so A is picked.
                SelectedWebPickupOrder =
                    orders.FirstOrDefault(order => string.Equals(order.OrderNumber, selectedNumber, StringComparison.OrdinalIgnoreCase))
                    ?? hereTop ?? movingTop ?? orders.OrderBy(order =>
                        order.CreatedUtc == default ? DateTime.MaxValue : order.CreatedUtc).First();
            }
            else
            {
                SelectedWebPickupOrder = null;
                // Toasts only on the change from some orders to none, so repeated empty pushes
                // stay quiet.
                if (hadOrders)
                    _toast.Show("You're all caught up. No online orders waiting.");
            }

            // PickupLanes is changed in place and HasPickupLanes and SelectedWebPickupDetail are
            // computed, so they are raised by hand here.
            SyncPickupCardSelection();
            OnPropertyChanged(nameof(SelectedWebPickupDetail));
            OnPropertyChanged(nameof(HasPickupLanes));
        }

        public bool HasPickupLanes => PickupLanes.Count > 0;

        /// <summary>
        /// Computed from auth state; OnCashierSessionChanged raises its change notice.
        /// </summary>
        public bool NeedsCashierSignIn => !_auth.IsAuthenticated;

        /// <summary>
        /// Re-posts itself to the UI thread when called from elsewhere; with no dispatcher it runs
        /// on the calling thread. The flag is cleared before RevealPickupInbox, so a later auth
        /// change does not reopen the inbox a second time.
        /// </summary>
        private void OnCashierSessionChanged()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(OnCashierSessionChanged, DispatcherPriority.Normal);
                return;
            }

            OnPropertyChanged(nameof(NeedsCashierSignIn));

            if (!_auth.IsAuthenticated || !_reopenPickupAfterLogin) return;
            _reopenPickupAfterLogin = false;
            RevealPickupInbox();
        }

        /// <summary>
        /// Gate for pickup actions that change an order: returns true when signed in. Otherwise it
        /// closes the panel, remembers to reopen it after sign-in and goes to login, and the caller
        /// must stop on false. LoginIntent is set only if navigation really made a LoginViewModel
        /// current.
        /// </summary>
        private bool RequireCashier(string reason)
        {
            if (_auth.IsAuthenticated) return true;

            _toast.Show(reason);
            IsWebPickupPanelOpen = false;
            _reopenPickupAfterLogin = true;

            _navigation.NavigateTo<LoginViewModel>();
            if (_navigation.CurrentView is LoginViewModel login)
                login.LoginIntent = StaffLoginIntent.ScanTicket;
            return false;
        }

        /// <summary>
        /// Deal orders onto the lanes. Arrange() does the assignment; this only
        /// copies it into view rows.
        /// </summary>
        private void RebuildPickupLanes(IReadOnlyList<StorefrontPickupOrder> orders)
        {
            // Lanes are cleared and refilled in place, so bound views see removals and additions
            // rather than a new collection.
            PickupLanes.Clear();

            // PickupQueue.Arrange decides the lanes and their order; each card is only wrapped for
            // display.
            foreach (var arranged in PickupQueue.Arrange(orders))
            {
                var cards = arranged.Cards
                    .Select(card => new PickupOrderCardView(card))
                    .ToList();

                PickupLanes.Add(new PickupLaneView(arranged, cards));
            }
        }

        /// <summary>The first order of the lane with the given key.</summary>
        private StorefrontPickupOrder? FirstInLane(string key)
        {
            // A lane is known by the LaneKey of its first card, compared ordinally so case
            // matters. An empty lane never matches, and any lane whose first card is missing gives
            // null.
            var lane = PickupLanes.FirstOrDefault(lane =>
                string.Equals(lane.Cards.FirstOrDefault()?.Model.LaneKey, key, StringComparison.Ordinal));

            return lane?.Cards.FirstOrDefault()?.Order;
        }

        /// <summary>
        /// Highlight follows SelectedWebPickupOrder.
        /// </summary>
        private void SyncPickupCardSelection()
        {
            // Sets IsSelected on every card, so a stale highlight is cleared. The match ignores
            // case, like ApplyWaitingPickupOrders. If two cards share a number, the later one
            // becomes SelectedPickupCard; with no match it ends up null.
            PickupOrderCardView? selected = null;
            var current = SelectedWebPickupOrder?.OrderNumber;

            foreach (var lane in PickupLanes)
            foreach (var card in lane.Cards)
            {
                var isSelected = string.Equals(card.OrderNumber, current, StringComparison.OrdinalIgnoreCase);
                card.IsSelected = isSelected;
                if (isSelected) selected = card;
            }

            SelectedPickupCard = selected;
        }

        /// <summary>
        /// On failure the error is written to the crash log and swallowed, so the inbox keeps its
        /// last contents.
        /// </summary>
        private async Task LoadWebPickupOrdersAsync()
        {
            try
            {
                var orders = await _storefront.GetOpenPickupOrdersAsync();
                ApplyWaitingPickupOrders(orders);
            }
            catch (Exception ex)
            {
                CrashLogService.Write(ex, "Web pickup load");
            }
        }

        [RelayCommand]
        private void OpenWebPickupPanel()
        {
            RevealPickupInbox();
        }

        /// <summary>
        /// Opens the inbox from the command, from a reopen after login, or from outside the class.
        /// Alerts are acknowledged first. The current list is shown at once, then a fresh load runs
        /// in the background.
        /// </summary>
        public void RevealPickupInbox()
        {
            _pickupAlerts.Acknowledge();

            if (WebPickupOrders.Count == 0)
            {
                _toast.Show("You're all caught up. No online orders waiting.");
            }

            IsWebPickupPanelOpen = true;

            // Unlike ApplyWaitingPickupOrders, this prefers a lane top over the current selection.
            // When neither lane has cards, the previous selection stays. The background reload
            // below keeps this pick because it restores by order number.
            var highlight = FirstInLane("here") ?? FirstInLane("moving");
            if (highlight is not null)
            {
                SelectedWebPickupOrder = highlight;
            }

            SyncPickupCardSelection();
            OnPropertyChanged(nameof(SelectedWebPickupDetail));
            _ = LoadWebPickupOrdersAsync();
        }

        [RelayCommand]
        private async Task PrintWebPickupAsync()
        {
            // Printing needs no sign-in, unlike ready, hold and cancel. PrintSlip returns a
            // message that is shown both as status and as a toast.
            var order = SelectedWebPickupOrder;
            if (order is null)
            {
                StatusMessage = "Select an online order first.";
                _toast.Show(StatusMessage);
                return;
            }

            var settings = await _settings.GetAsync();
            var result = _receipts.PrintSlip(order.OrderNumber, WebPickupPickList.Lines(order), settings);
            StatusMessage = result;
            _toast.Show(result);
        }

        [RelayCommand]
        private void CloseWebPickupPanel()
        {
            IsWebPickupPanelOpen = false;
        }

        /// <summary>
        /// SelectedWebPickupDetail is computed from the selection, so it is raised by hand after
        /// setting it.
        /// </summary>
        [RelayCommand]
        private void SelectWebPickupOrder(StorefrontPickupOrder order)
        {
            SelectedWebPickupOrder = order;
            OnPropertyChanged(nameof(SelectedWebPickupDetail));
        }

        [RelayCommand]
        private async Task MarkWebPickupReadyAsync()
        {
            // The sign-in check runs before the selection check, so a signed-out cashier goes to
            // login even with nothing selected.
            if (!RequireCashier("Sign in to mark this order ready.")) return;
            if (SelectedWebPickupOrder is null)
            {
                StatusMessage = "Select an online order first.";
                return;
            }

            var orderNumber = SelectedWebPickupOrder.OrderNumber;
            StatusMessage = $"Marking {orderNumber} ready…";
            // The service reports success and its message; a failure keeps the message behind a
            // prefix. The inbox reloads either way so the lanes follow the server.
            var (ok, msg) = await _storefront.MarkPickupReadyAsync(orderNumber);
            StatusMessage = ok ? msg : $"Ready failed: {msg}";
            _toast.Show(StatusMessage);
            await LoadWebPickupOrdersAsync();
        }

        [RelayCommand]
        private async Task HoldWebPickupAsync(string? minutesText)
        {
            if (!RequireCashier("Sign in to hold this order.")) return;
            // The minutes come from the command parameter as text, for example "15" gives a
            // 15-minute hold. A missing or non-numeric parameter gives the same message as having
            // no order selected.
            if (SelectedWebPickupOrder is null || !int.TryParse(minutesText, out var minutes))
            {
                StatusMessage = "Select an online order first.";
                return;
            }

            var orderNumber = SelectedWebPickupOrder.OrderNumber;
            StatusMessage = $"Holding {orderNumber}…";
            var (ok, msg) = await _storefront.HoldOnlineOrderAsync(orderNumber, minutes);
            StatusMessage = ok ? msg : $"Hold failed: {msg}";
            _toast.Show(StatusMessage);
            await LoadWebPickupOrdersAsync();
        }

        [RelayCommand]
        private async Task CancelWebPickupAsync()
        {
            if (!RequireCashier("Sign in to cancel this order.")) return;

            var order = SelectedWebPickupOrder;
            if (order is null)
            {
                StatusMessage = "Select an online order first.";
                return;
            }

            // Declining leaves the status untouched and sends nothing to the storefront.
            if (!await _confirm.ConfirmAsync(
                    "Cancel this order?",
                    "An unpaid order goes back on the shelf. The customer gets a push and one text.",
                    "Cancel order",
                    "Keep it"))
            {
                return;
            }

            StatusMessage = $"Cancelling {order.OrderNumber}…";
            var (ok, msg) = await _storefront.CancelOnlineOrderAsync(order.OrderNumber);
            StatusMessage = ok ? msg : $"Cancel failed: {msg}";
            _toast.Show(StatusMessage);
            await LoadWebPickupOrdersAsync();
        }

        /// <summary>
        /// Attaches an existing customer by phone; an incomplete number does nothing. An 11-digit
        /// number starting with 1 is cut to its last 10, for example 1 followed by ten digits
        /// searches by those ten. A result matches if its digits equal the full number, the 10
        /// digits, or are 11 digits ending in those 10. Only the first match is picked.
        /// </summary>
        private async Task AttachPickupCustomerAsync(string phone)
        {
            if (!PhoneNumbers.IsComplete(phone)) return;

            var digits = PhoneNumbers.Digits(phone);
            var last10 = digits.Length == 11 && digits[0] == '1' ? digits[1..] : digits;
            var match = (await _customers.SearchAsync(last10)).FirstOrDefault(customer =>
            {
                var other = PhoneNumbers.Digits(customer.Phone);
                return other == digits || other == last10 || (other.Length == 11 && other[1..] == last10);
            });

            if (match is not null)
                PickCustomer(match);
        }

        /// <summary>
        /// A full refresh from the command and the constructor; keepPlace false, unlike the
        /// return-to-page refresh below.
        /// </summary>
        [RelayCommand]
        private Task RefreshAsync()
            => RefreshSellAsync(keepPlace: false);

        /// <summary>
        /// Refreshes when the cashier comes back to this page. Skipped inside the
        /// freshness window so that tabbing away for a minute does not reload everything.
        /// </summary>
        public Task RefreshBehindAsync()
            => DeskStamp.Due(_sellRefreshedUtc) ? RefreshSellAsync(keepPlace: true) : Task.CompletedTask;

        /// <summary>
        /// Settings hold the enabled methods as JSON; the lists derived from them are rebuilt at
        /// once.
        /// </summary>
        private void ApplyPayMethods(SalonSettings s)
        {
            _enabledPayMethods = CheckoutPayments.Enabled(s.EnabledCheckoutPaymentsJson);
            RefreshPayMethods();
        }

        /// <summary>
        /// House account is offered only when CheckoutPayments.CanChargeHouse accepts
        /// SelectedCustomer, so the lists reflect the customer as of the last call.
        /// </summary>
        private void RefreshPayMethods()
        {
            var methods = _enabledPayMethods.ToList();
            if (!CheckoutPayments.CanChargeHouse(SelectedCustomer))
                methods.Remove(PaymentMethod.HouseAccount);

            PayMethods = methods;
            PrimaryPayMethods = CheckoutPayments.PrimaryOf(methods);
            MorePayMethods = CheckoutPayments.MoreOf(methods);
            // Only PayMethods is raised here; the split lists and flags follow in NotifyPayLayout.
            OnPropertyChanged(nameof(PayMethods));

            // If the chosen method was removed, for example HouseAccount after the customer
            // changed, selection falls back to the first method. With no methods it becomes the
            // enum default.
            if (!PayMethods.Contains(PayMethod))
                PayMethod = PayMethods.Count > 0 ? PayMethods[0] : default;

            // Hides the More panel when it would be empty, and forces it open when the chosen
            // method lives there so the selection stays visible.
            if (!HasMorePayMethods)
                ShowMorePay = false;
            else if (IsMorePaySelected)
                ShowMorePay = true;

            NotifyPayLayout();
            OnPropertyChanged(nameof(HasPayRecordHint));
            OnPropertyChanged(nameof(PayRecordHint));
        }

        /// <summary>
        /// Raises every computed pay property in one place, because they all hang on the pay lists
        /// and PayMethod.
        /// </summary>
        private void NotifyPayLayout()
        {
            OnPropertyChanged(nameof(PrimaryPayMethods));
            OnPropertyChanged(nameof(MorePayMethods));
            OnPropertyChanged(nameof(CanPayCash));
            OnPropertyChanged(nameof(CanPayCard));
            OnPropertyChanged(nameof(HasMorePayMethods));
            OnPropertyChanged(nameof(IsMorePaySelected));
            OnPropertyChanged(nameof(ShowMorePayPanel));
            OnPropertyChanged(nameof(ShowSplitPayPanel));
            OnPropertyChanged(nameof(ShowInlineSplit));
            OnPropertyChanged(nameof(MorePayLabel));
            OnPropertyChanged(nameof(SplitPayLabel));
            OnPropertyChanged(nameof(IsCashPay));
            OnPropertyChanged(nameof(IsCardPay));
            OnPropertyChanged(nameof(IsGiftPay));
        }

        /// <summary>
        /// Rows are cleared first, so turning the prompt off leaves the list empty. A single
        /// enabled reason is preselected so the cashier need not tap it.
        /// </summary>
        private void ApplyReturnReasons(SalonSettings s)
        {
            ReturnReasonRows.Clear();
            if (!s.ReturnReasonAskEnabled)
            {
                OnPropertyChanged(nameof(HasReturnReasons));
                OnPropertyChanged(nameof(ShowReturnReasons));
                return;
            }

            foreach (var name in ReturnReasons.EnabledNames(s.ReturnReasonsJson))
                ReturnReasonRows.Add(new SellReturnReasonRow { Name = name });

            if (ReturnReasonRows.Count == 1)
                ReturnReasonRows[0].IsSelected = true;

            OnPropertyChanged(nameof(HasReturnReasons));
            OnPropertyChanged(nameof(ShowReturnReasons));
        }

        /// <summary>
        /// A blank store id restores the "REG" fallback. Otherwise the code is the device id's
        /// first up to four characters in upper case: "a1b2c3" gives "A1B2" and "ab" gives "AB". An
        /// empty device id also gives "REG".
        /// </summary>
        private void ApplyStationIdentity(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                _stationId = string.Empty;
                _stationCode = "REG";
                return;
            }

            var identity = _devices.LoadOrCreate(storeId);
            _stationId = identity.DeviceId ?? string.Empty;
            _stationCode = string.IsNullOrWhiteSpace(_stationId)
                ? "REG"
                : _stationId[..Math.Min(4, _stationId.Length)].ToUpperInvariant();
        }
    }
}
