/*
 * Backs the settings screen with store, receipt, label, power, payroll, storefront and
 * data-transfer options, held as observable properties and collections the view binds to. The
 * constructor keeps the injected services and subscribes to customer-display and station-sync
 * change events. It then builds three storefront shelves, applies the station role the role
 * service already reports, and starts a load it does not await. Several read-only flags are worked
 * out from string settings each time they are read. RefreshIfStaleAsync compares a JSON snapshot
 * of the stored settings row with the snapshot kept from the last load, and reloads only when they
 * differ and no load is running.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Payroll;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Storefront;
using dalsaNo.Services.Subscription;
using dalsaNo.Services.StationSync;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Readonly, so these three repositories are fixed once the constructor assigns them.
    /// </summary>
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly IPromotionRepository _promotions;

    /// <summary>
    /// These flags are worked out on every read by an exact, case-sensitive comparison with
    /// LabelBarcodeFormat. The default "CODE128" matches none of the four, so all of them read
    /// false until the format changes to one of these codes.
    /// </summary>
    public bool IsLabelCode39 => LabelBarcodeFormat == "CODE39";
    public bool IsLabelUpc => LabelBarcodeFormat == "UPCA";
    public bool IsLabelEan => LabelBarcodeFormat == "EAN13";
    public bool IsLabelQr => LabelBarcodeFormat == "QR";
    /// <summary>
    /// These use the same exact, case-sensitive matching against the payroll push schedule. With
    /// the defaults "DayClose" and "Weekly", only IsPayrollScheduleDayClose and
    /// IsPayrollPeriodWeekly read true.
    /// </summary>
    public bool IsPayrollScheduleDayClose => CloudPayrollPushSchedule == "DayClose";
    public bool IsPayrollScheduleNightly => CloudPayrollPushSchedule == "Nightly";
    public bool IsPayrollScheduleManual => CloudPayrollPushSchedule == "Manual";
    public bool IsPayrollPeriodWeekly => CloudPayrollPeriodMode == "Weekly";
    public bool IsPayrollPeriodBiweekly => CloudPayrollPeriodMode == "Biweekly";
    public bool IsPayrollPeriodMonthly => CloudPayrollPeriodMode == "Monthly";
    /// <summary>
    /// IsPowerSleep is the negation of the case-insensitive "Shutdown" test, so exactly one of the
    /// two flags is true at any time. "shutdown" counts as shutdown, while "Sleep", an empty string
    /// or any other text counts as sleep.
    /// </summary>
    public bool IsPowerSleep => !string.Equals(PowerOffMode, "Shutdown", StringComparison.OrdinalIgnoreCase);
    public bool IsPowerShutdown => string.Equals(PowerOffMode, "Shutdown", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Reads the live count on each access, so it reflects additions and removals in Holidays only
    /// when something asks again.
    /// </summary>
    public bool HasHolidays => Holidays.Count > 0;
    public bool HasReceiptLogo => ReceiptLogo is not null;
    public bool HasReceiptSlogan => !string.IsNullOrWhiteSpace(ReceiptSlogan);
    /// <summary>
    /// The policy preview needs the switch on and text that is not blank. With the defaults, it is
    /// enabled and has the built-in policy text, so it starts true.
    /// </summary>
    public bool HasReceiptPolicyPreview => ReceiptPolicyEnabled && !string.IsNullOrWhiteSpace(ReceiptPolicyText);
    /// <summary>
    /// A tax line appears in the preview only for a rate above zero. A rate of 0 or below hides it.
    /// </summary>
    public bool PreviewTaxVisible => TaxRate > 0m;

    /// <summary>
    /// The toolkit source generator turns each field into a public property without the underscore,
    /// for example StoreName, that raises PropertyChanged when it is set. The initializers are the
    /// form's starting values.
    /// </summary>
    [ObservableProperty] private string _storeName = "brameTia POS";
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _cloudStoreId = string.Empty;
    [ObservableProperty] private string _receiptFooter = string.Empty;
    [ObservableProperty] private bool _receiptPolicyEnabled = true;
    /// <summary>
    /// The policy lines are joined with "\n", so the receipt preview and printout split the text at
    /// those breaks.
    /// </summary>
    [ObservableProperty] private string _receiptPolicyText =
        "RETURNS & EXCHANGES\n" +
        "Bring this receipt within 14 days.\n" +
        "Unused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\n" +
        "Open cosmetics, used tools, and clearance items are final sale.\n" +
        "No cash refund without this receipt. Manager approval required for exceptions.";
    [ObservableProperty] private bool _returnReasonAskEnabled = true;
    [ObservableProperty] private string _newReturnReasonText = string.Empty;
    [ObservableProperty] private string _language = "en";
    [ObservableProperty] private string _openTime = "09:00 AM";
    [ObservableProperty] private string _closeTime = "07:00 PM";
    [ObservableProperty] private string _hoursTodayHint = string.Empty;
    [ObservableProperty] private string _receiptPrinterName = string.Empty;
    [ObservableProperty] private string _invoicePrinterName = string.Empty;
    [ObservableProperty] private string _receiptType = "NONE";
    [ObservableProperty] private string _receiptPaper = "THERMAL80";
    [ObservableProperty] private string _receiptFontSize = "NORMAL";
    [ObservableProperty] private int _receiptCopies = 1;
    [ObservableProperty] private bool _groupSimilarOnReceipt = true;
    [ObservableProperty] private string _receiptSlogan = string.Empty;
    [ObservableProperty] private string _receiptLogoPath = string.Empty;
    [ObservableProperty] private bool _showDateTimeOnReceipt = true;
    [ObservableProperty] private bool _showCashierOnReceipt = true;
    [ObservableProperty] private double _previewWidth = 280;
    /// <summary>
    /// Captured once when the view model is built, in the current culture's general short date and
    /// time ("g") format. It does not move forward while the screen stays open.
    /// </summary>
    [ObservableProperty] private string _previewWhen = DateTime.Now.ToString("g");
    [ObservableProperty] private string _previewCashier = "Owner";
    [ObservableProperty] private string _previewItemName = "Test item";
    /// <summary>
    /// "C" formats with the current culture's currency, not with the Currency setting. Under en-US,
    /// 11.99m becomes "$11.99" even if Currency is set to "EUR".
    /// </summary>
    [ObservableProperty] private string _previewSubtotal = 11.99m.ToString("C");
    [ObservableProperty] private string _previewTaxLabel = "Tax";
    [ObservableProperty] private string _previewTax = string.Empty;
    [ObservableProperty] private string _previewTotal = 11.99m.ToString("C");
    [ObservableProperty] private string _currency = "USD";
    [ObservableProperty] private string _weekStartsOn = "Sunday";
    [ObservableProperty] private string _settingsTab = "Store";
    [ObservableProperty] private string _holidayDateText = string.Empty;
    [ObservableProperty] private string _holidayNameText = "Closed";
    [ObservableProperty] private string _shutdownTime = "9:00 PM";
    [ObservableProperty] private string _powerOffMode = "Sleep";
    [ObservableProperty] private int _shutdownWarningMinutes = 5;
    [ObservableProperty] private int _shutdownPostponeMinutes = 15;
    [ObservableProperty] private string _wakeTime = "8:45 AM";
    [ObservableProperty] private bool _skipClosedDayPower = true;
    [ObservableProperty] private bool _windowsPowerFallbackEnabled = true;
    [ObservableProperty] private bool _customerDisplayShowPromos = true;
    [ObservableProperty] private bool _customerDisplayShowFacebookQr = true;
    [ObservableProperty] private bool _customerDisplayShowCart = true;
    [ObservableProperty] private string _customerDisplayFacebookUrl = string.Empty;
    [ObservableProperty] private string _customerDisplayHint = string.Empty;
    [ObservableProperty] private bool _stationLanSyncEnabled = true;
    [ObservableProperty] private string _stationStatusText = string.Empty;
    /// <summary>
    /// Placeholder text shown before the constructor applies the station role.
    /// </summary>
    [ObservableProperty] private string _stationRoleText = "Checking which register is the main one…";
    [ObservableProperty] private bool _canTransferData = true;
    [ObservableProperty] private string _thisStationName = string.Empty;
    [ObservableProperty] private string _thisStationId = string.Empty;
    [ObservableProperty] private string _stationSeatsText = string.Empty;
    [ObservableProperty] private string _cloudPayrollStoreId = string.Empty;
    [ObservableProperty] private string _cloudPayrollUsername = string.Empty;
    [ObservableProperty] private string _cloudPayrollPhone = string.Empty;
    [ObservableProperty] private string _cloudPayrollPasscode = string.Empty;
    [ObservableProperty] private string _cloudPayrollPushSchedule = "DayClose";
    [ObservableProperty] private string _cloudPayrollPeriodMode = "Weekly";
    [ObservableProperty] private string _cloudPayrollNightlyTime = "9:30 PM";
    [ObservableProperty] private string _cloudPayrollLastPushText = "No labor push yet.";
    [ObservableProperty] private int _autoShiftCloseGraceMinutes = 15;
    [ObservableProperty] private string _labelPrinterName = string.Empty;
    [ObservableProperty] private string _labelType = "SINGLE";
    [ObservableProperty] private string _labelSize = "2x1";
    [ObservableProperty] private string _labelDesign = "CLASSIC";
    [ObservableProperty] private string _labelBarcodeFormat = "CODE128";
    [ObservableProperty] private int _labelBarcodesPerFace = 1;
    [ObservableProperty] private int _labelCopies = 1;
    /// <summary>
    /// Held as text rather than a number, so the entry box can hold any typed input.
    /// </summary>
    [ObservableProperty] private string _labelQuantityText = "1";
    [ObservableProperty] private string _labelQuantityHint = "Type how many sheets to print. Two labels on a sheet means 240 labels is 120 sheets.";
    [ObservableProperty] private string _labelPrintNote = string.Empty;
    [ObservableProperty] private bool _labelShowStoreName = true;
    [ObservableProperty] private bool _labelShowProductName = true;
    [ObservableProperty] private bool _labelShowPrice = true;
    [ObservableProperty] private bool _labelShowSku = true;
    [ObservableProperty] private bool _labelShowBarcodeText = true;
    [ObservableProperty] private string _labelPreviewHint = "Save, then print a sample.";
    [ObservableProperty] private double _labelPreviewWidth = 240;
    [ObservableProperty] private double _labelPreviewHeight = 120;
    [ObservableProperty] private string _photoRoomApiKey = string.Empty;
    [ObservableProperty] private string _zelleHandle = string.Empty;
    [ObservableProperty] private string _cashAppCashtag = string.Empty;
    [ObservableProperty] private string _venmoUsername = string.Empty;
    [ObservableProperty] private string _stripeSecretKey = string.Empty;
    [ObservableProperty] private string _stripeReaderId = string.Empty;
    [ObservableProperty] private string _stripeConnectAccountId = string.Empty;
    [ObservableProperty] private bool _photoRoomRemoveBackground = true;
    [ObservableProperty] private bool _kickDrawer = true;
    [ObservableProperty] private bool _managerPinRequired = true;
    /// <summary>
    /// The discount cap is text, not a number, and starts as "0".
    /// </summary>
    [ObservableProperty] private string _cashierDiscountCapText = "0";
    [ObservableProperty] private bool _smsReceiptAsk = true;
    [ObservableProperty] private string _receiptCodeFormat = "QR";
    [ObservableProperty] private bool _backupEnabled = true;
    [ObservableProperty] private string _backupFolder = string.Empty;
    [ObservableProperty] private string _backupLastText = "No backup yet.";
    [ObservableProperty] private string _exportFormat = "package";

    // Move-software form.
    [ObservableProperty] private string _transferTarget = "cloud";
    /// <summary>
    /// The store, username, phone and passcode fields serve the cloud target. The Sql fields below
    /// describe a SQL Server source, and TransferSqlitePath a file source.
    /// </summary>
    [ObservableProperty] private string _transferStoreId = string.Empty;
    [ObservableProperty] private string _transferUsername = string.Empty;
    [ObservableProperty] private string _transferPhone = string.Empty;
    [ObservableProperty] private string _transferPasscode = string.Empty;
    [ObservableProperty] private string _transferSqlServer = string.Empty;
    [ObservableProperty] private string _transferSqlPort = string.Empty;
    /// <summary>
    /// A database name is prefilled. The other connection fields start empty and must be typed in.
    /// </summary>
    [ObservableProperty] private string _transferSqlDatabase = "dalsaNo";
    [ObservableProperty] private string _transferSqlUsername = string.Empty;
    [ObservableProperty] private string _transferSqlPassword = string.Empty;
    /// <summary>
    /// Starts in "sql" authentication mode, which uses the username and password fields above.
    /// </summary>
    [ObservableProperty] private string _transferSqlAuthMode = "sql";
    [ObservableProperty] private string _transferProductTable = string.Empty;
    [ObservableProperty] private string _transferCustomerTable = string.Empty;
    [ObservableProperty] private string _transferSqlitePath = string.Empty;

    /// <summary>
    /// Get-only and created once, so bindings keep the same instance while its contents change in
    /// place.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<PosRemoteTableInfo> RemoteTables { get; } =
        new System.Collections.ObjectModel.ObservableCollection<PosRemoteTableInfo>();

    public System.Collections.ObjectModel.ObservableCollection<string> RemoteDatabases { get; } =
        new System.Collections.ObjectModel.ObservableCollection<string>();

    /// <summary>
    /// Tells the user the order of steps: connect first, then choose from RemoteDatabases, which
    /// fills RemoteTables.
    /// </summary>
    [ObservableProperty] private string _remoteTableStatus = "Connect to the server, then pick a database.";

    // Storefront (website buy form + pickup place + curbside).
    [ObservableProperty] private bool _storefrontOfferPickup = true;
    [ObservableProperty] private bool _storefrontOfferCurbside = true;
    /// <summary>
    /// Fees, the free-shipping threshold and the delivery radius are kept as editable text ("0.00",
    /// "0") rather than decimals.
    /// </summary>
    [ObservableProperty] private string _storefrontShipFeeText = "0.00";
    [ObservableProperty] private string _storefrontFreeShipText = "0.00";
    [ObservableProperty] private string _storefrontDeliveryFeeText = "0.00";
    [ObservableProperty] private string _storefrontDeliveryRadiusText = "0";
    [ObservableProperty] private string _storefrontSlug = string.Empty;
    [ObservableProperty] private string _storefrontPublicUrl = string.Empty;
    [ObservableProperty] private string _storefrontLastPublishText = "Not published yet.";
    [ObservableProperty] private string _storefrontPickupHint = "No open website pickup orders.";

    // Customer-app content (banner, policy preview, theme color).
    [ObservableProperty] private string _customerBanner = string.Empty;
    [ObservableProperty] private string _customerPrivacy = string.Empty;
    [ObservableProperty] private string _customerReturnPolicy = string.Empty;
    [ObservableProperty] private string _customerHoursPreview = string.Empty;
    [ObservableProperty] private string _storefrontThemeColor = string.Empty;

    /// <summary>
    /// Get-only, like the other row collections here, so views bind once and see rows added or
    /// removed in place.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CustomerAppSlideRow> CustomerSlides { get; } =
        new System.Collections.ObjectModel.ObservableCollection<CustomerAppSlideRow>();

    // Per-category banners + style.
    [ObservableProperty] private int _storefrontDisplayCount = 10;
    [ObservableProperty] private string _slideStyle = "slide";

    public System.Collections.ObjectModel.ObservableCollection<CategoryBannerRow> CategoryBanners { get; } =
        new System.Collections.ObjectModel.ObservableCollection<CategoryBannerRow>();
    [ObservableProperty] private string _smsCreditUsageSummary = "200 free on new accounts · buy more at pos-credits.example";
    [ObservableProperty] private string _transferLastText = "No transfer yet.";

    public System.Collections.ObjectModel.ObservableCollection<PrinterChoice> Printers { get; } =
        new System.Collections.ObjectModel.ObservableCollection<PrinterChoice>();

    public System.Collections.ObjectModel.ObservableCollection<SettingsHoursRow> HoursDays { get; } =
        new System.Collections.ObjectModel.ObservableCollection<SettingsHoursRow>();

    public System.Collections.ObjectModel.ObservableCollection<SettingsHolidayRow> Holidays { get; } =
        new System.Collections.ObjectModel.ObservableCollection<SettingsHolidayRow>();

    public System.Collections.ObjectModel.ObservableCollection<SettingsPaymentRow> PayRows { get; } =
        new System.Collections.ObjectModel.ObservableCollection<SettingsPaymentRow>();

    public System.Collections.ObjectModel.ObservableCollection<SettingsReturnReasonRow> ReturnReasonRows { get; } =
        new System.Collections.ObjectModel.ObservableCollection<SettingsReturnReasonRow>();

    public System.Collections.ObjectModel.ObservableCollection<StationPeerInfo> StationPeers { get; } =
        new System.Collections.ObjectModel.ObservableCollection<StationPeerInfo>();

    /// <summary>
    /// A fixed list of language choices. The default Language value "en" matches the first entry.
    /// </summary>
    public IReadOnlyList<LanguageChoice> LanguageChoices { get; } =
    [
        new LanguageChoice("en", "English"),
        new LanguageChoice("vi", "Tiếng Việt"),
        new LanguageChoice("es", "Español")
    ];

    /// <summary>
    /// The default Currency "USD" matches the first entry. The "C" preview formatting above ignores
    /// this choice.
    /// </summary>
    public IReadOnlyList<CurrencyChoice> CurrencyChoices { get; } =
    [
        new CurrencyChoice("USD", "US dollar"),
        new CurrencyChoice("CAD", "Canadian dollar"),
        new CurrencyChoice("EUR", "Euro"),
        new CurrencyChoice("VND", "Vietnamese đồng")
    ];

    /// <summary>
    /// The default WeekStartsOn "Sunday" matches the first entry. Only Sunday and Monday are
    /// offered.
    /// </summary>
    public IReadOnlyList<WeekStartChoice> WeekStartChoices { get; } =
    [
        new WeekStartChoice("Sunday", "Sunday"),
        new WeekStartChoice("Monday", "Monday")
    ];

    /// <summary>
    /// The constructor's order matters. Both event handlers are attached before the load starts, so
    /// changes raised while loading are not missed. LoadAsync is started without await, so the
    /// object is returned while the load may still be running.
    /// </summary>
    public SettingsViewModel(
        ISalonSettingsRepository settings,
        ILanguageService loc,
        IKioskShellService kiosk,
        BillingPortalLauncher billing,
        INavigationService navigation,
        FirstRunOnboardingStore firstRun,
        IAuthService auth,
        IReceiptPrintService receipts,
        IPcPowerService power,
        IAppToastService toast,
        ICustomerDisplayService customerDisplay,
        IStationLanSyncService stations,
        ISyncService sync,
        ICloudPayrollSyncService cloudPayroll,
        IStorefrontSyncService storefront,
        IPayrollLaborExportService laborPrint,
        IProductLabelPrintService labels,
        IRegisterBackupService backup,
        IPosDataTransferService transfer,
        IKioskConfirmService confirm,
        CloudSessionStore session,
        SmsStoreWalletClient sms,
        IStationRoleService stationRole,
        IProductRepository products,
        ICategoryRepository categories,
        IPromotionRepository promotions)
    {
        _settings = settings;
        _loc = loc;
        _kiosk = kiosk;
        _billing = billing;
        _navigation = navigation;
        _firstRun = firstRun;
        _auth = auth;
        _receipts = receipts;
        _power = power;
        _toast = toast;
        _customerDisplay = customerDisplay;
        // Refreshes the display hint and then copies the service's StatusHint into StatusMessage,
        // on whichever thread raised the event.
        _customerDisplay.DisplayChanged += (_, _) =>
        {
            RefreshDisplayHint();
            StatusMessage = _customerDisplay.StatusHint;
        };
        _stations = stations;
        // Station changes can be raised off the UI thread. Refreshing there would touch bound WPF
        // state, so the refresh is routed through the application dispatcher.
        _stations.Changed += (_, _) =>
        {
            // With no running WPF application the dispatcher is null, and the refresh runs inline.
            // It also runs inline when the caller is already on the UI thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                RefreshStations();
                return;
            }

            // BeginInvoke queues the refresh and returns at once, so the event handler finishes
            // before the refresh runs.
            dispatcher.BeginInvoke(new Action(RefreshStations));
        };
        _sync = sync;
        _cloudPayroll = cloudPayroll;
        _storefront = storefront;
        _laborPrint = laborPrint;
        _labels = labels;
        _backup = backup;
        _transfer = transfer;
        _confirm = confirm;
        _session = session;
        _sms = sms;
        _stationRole = stationRole;
        _products = products;
        _categories = categories;
        _promotions = promotions;

        // Arrivals and offers allow one selection mode each (allowMultiple false). Trending is the
        // only shelf created with multiple picks.
        ArrivalsShelf = CreateShelf(
            "New arrivals",
            "Auto-fill new arrivals",
            "Search name, SKU, or barcode",
            "Picks stay at the front. Auto-fill adds the newest in-stock products after them. Auto pick replaces the row each week with products from different brands.",
            allowMultiple: false);
        OffersShelf = CreateShelf(
            "Limited-time offers",
            "Auto-fill limited-time offers",
            "Search name, SKU, or barcode",
            "Picks stay at the front. Auto-fill adds in-stock sale and promo items after them. Auto pick replaces the row each week with sale items from different brands.",
            allowMultiple: false);
        TrendingShelf = CreateShelf(
            "Trending categories",
            "Auto-fill trending categories",
            "Search a category",
            "Choose up to 3 categories. Auto-fill adds the fullest in-stock categories after them. Auto pick rotates 3 categories that stock the most brands.",
            allowMultiple: true);
        // The cap is set after creation and matches the "up to 3 categories" hint text.
        TrendingShelf.MaxPicks = 3;

        // The role is applied synchronously from the role service's current value, before the load
        // begins.
        ApplyStationRole(_stationRole.Current);
        LoadAsync();
    }

    /// <summary>
    /// Coming back to this screen keeps the values loaded plus any in-memory edits, unless the
    /// stored row changed since the load (Setup guide, Cloud account, a copy from the main
    /// register): then it reloads, so Save cannot write the stale form back over those changes.
    /// </summary>
    public async Task RefreshIfStaleAsync()
    {
        // The && short-circuits, so while a load is running GetAsync is not even called and
        // nothing happens. Otherwise the whole stored row is serialized and compared as a string
        // with _loadedRow, and any differing property triggers a full LoadAsync. For example, if
        // another register copied a new store name into the row, the JSON differs and the form
        // reloads. When the strings match, in-memory edits stay as they are.
        if (!_loading && System.Text.Json.JsonSerializer.Serialize(await _settings.GetAsync()) != _loadedRow)
            await LoadAsync();
    }
}
