/*
 * Drives the main window shell of a point-of-sale register. The constructor subscribes to
 * navigation, auth, sync, kiosk presence, PC power, storefront pickup, station LAN and toast
 * events and turns each into bindable shell state. StartAsync must run once after construction: it
 * loads store settings, starts the background services and picks the first screen (cloud
 * registration, setup guide or login). RefreshChrome is the central recompute that navigation,
 * auth, presence and workspace tool changes lead into. It re-derives titles, visibility flags and
 * the single top notice chosen by RefreshShellNotice. Several handlers move their work onto the
 * WPF dispatcher before touching bound properties.
 */
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.AppUpdates;
using dalsaNo.Services.Storefront;
using dalsaNo.Services.Subscription;
using dalsaNo.Configuration;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.StationSync;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Helpers;
using dalsaNo.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace dalsaNo.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Injected services. The constructor subscribes to events on several of them, and StartAsync
    /// starts the background ones.
    /// </summary>
    private readonly INavigationService _navigation;
    private readonly ISyncService _sync;
    private readonly IAuthService _auth;
    private readonly ISalonSettingsRepository _settings;
    private readonly IKioskPresenceService _presence;
    private readonly IPcPowerService _pcPower;
    private readonly ICloudPayrollSyncService _cloudPayroll;
    private readonly IStorefrontSyncService _storefront;
    private readonly ILanguageService _loc;
    private readonly WorkspaceSubscriptionAccess _subscription;
    private readonly BillingPortalLauncher _billing;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly DeviceIdentityService _devices;
    private readonly IAppToastService _toast;
    private readonly IKioskConfirmService _confirm;
    private readonly IAppUpdateCheckService _appUpdateCheck;
    private readonly AppUpdateOptions _appUpdateOptions;
    private readonly IRegisterBackupService _backup;
    private readonly StorefrontPickupAlerts _pickupAlerts;
    private readonly IStationLanSyncService _stations;
    private readonly IShelfPhotoDownloadHost _shelfPhotos;
    /// <summary>Web ready-pickup queue — wired into main shell overlay.</summary>
    public SellViewModel PickupInbox { get; }

    public string AppVersionText => AppDistributionInfo.DisplayVersion;

    /// <summary>
    /// True while either kiosk layer covers the shell. It has no backing field, so RefreshChrome
    /// and the two kiosk-flag change hooks raise its change notification by hand.
    /// </summary>
    public bool ShowKioskOverlay => IsIdleAttract || IsStaffIntentPicker;

    // A completed station sync should be announced once per station per app run — not every status refresh, and never repeated.
    private readonly HashSet<string> _readyStations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Once-per-register post-pairing announcement (wording varies with what actually synced).</summary>
    private bool _announcedThisRegister;

    /// <summary>Top shell notices the operator may dismiss once per app run (billing, station block, setup, registration).</summary>
    private readonly HashSet<string> _dismissedShellNotices = new(StringComparer.Ordinal);

    /// <summary>
    /// Key of the notice currently shown, or null when none is visible. DismissShellNotice and
    /// RunShellNoticeAction act only on this key.
    /// </summary>
    private string? _activeShellNoticeKey;

    /// <summary>
    /// ApplySubscriptionBanner rebuilds these two from scratch on each call. Setup and registration
    /// notices are instead created fresh on each enumeration.
    /// </summary>
    private ShellNotice? _billingNotice;
    private ShellNotice? _stationNotice;


    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property (CurrentView, SalonName,
    /// and so on) that raises change notification. Bindings and the code below use those generated
    /// names.
    /// </summary>
    [ObservableProperty] private object? _currentView;
    [ObservableProperty] private string _salonName = "brameTia POS";
    [ObservableProperty] private string _syncStatus = "Ready";
    [ObservableProperty] private bool _isDarkTheme;
    [ObservableProperty] private bool _isOnline = true;
    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private bool _isOwnerOrManager;
    [ObservableProperty] private bool _canOpenInventory;
    [ObservableProperty] private string _currentEmployeeName = "Guest";
    [ObservableProperty] private bool _showInventoryChrome;
    [ObservableProperty] private string _roleLabel = string.Empty;
    [ObservableProperty] private bool _isOnLogin;
    [ObservableProperty] private bool _isOnActivities;
    [ObservableProperty] private bool _showBackToFloor;
    [ObservableProperty] private bool _showBackToOnboarding;
    [ObservableProperty] private bool _isRegistrationIncomplete;
    [ObservableProperty] private string _backToOnboardingTitle = "Finish registration";
    [ObservableProperty] private string _backToOnboardingHint = string.Empty;
    [ObservableProperty] private string _backToOnboardingButton = "Continue";
    [ObservableProperty] private bool _isIdleAttract;
    [ObservableProperty] private bool _isStaffIntentPicker;
    [ObservableProperty] private string _motionStatus = string.Empty;
    /// <summary>
    /// Seeded here and refreshed by the 15-second clock, so the shown short time can lag the real
    /// minute by up to 15 seconds.
    /// </summary>
    [ObservableProperty] private string _clockText = DateTime.Now.ToString("t");
    [ObservableProperty] private string _chromePageTitle = string.Empty;
    /// <summary>
    /// Default glyph matches the fallback arm in ApplyChromeTitle.
    /// </summary>
    [ObservableProperty] private string _chromePageGlyph = "\uE7BF";
    [ObservableProperty] private bool _hasChromePageTitle;
    [ObservableProperty] private bool _isChromeInventory;
    [ObservableProperty] private bool _isChromeSell;
    [ObservableProperty] private bool _isChromeDashboard;
    [ObservableProperty] private bool _showSellChrome;
    [ObservableProperty] private bool _isPcShutdownWarningVisible;
    [ObservableProperty] private string _pcShutdownTitle = string.Empty;
    [ObservableProperty] private string _pcShutdownBody = string.Empty;
    [ObservableProperty] private bool _isShellNoticeVisible;
    [ObservableProperty] private bool _hasShellNoticeAction;
    [ObservableProperty] private string _shellNoticeText = string.Empty;
    [ObservableProperty] private string _shellNoticeActionText = string.Empty;
    /// <summary>
    /// Default accent is the same value the onboarding notices use.
    /// </summary>
    [ObservableProperty] private string _shellNoticeAccent = "setup";
    [ObservableProperty] private string _toastMessage = string.Empty;
    [ObservableProperty] private bool _isToastVisible;
    [ObservableProperty] private string _photoToastMessage = string.Empty;
    [ObservableProperty] private bool _isPhotoToastVisible;
    [ObservableProperty] private bool _isPhotoToastSpinning;
    /// <summary>
    /// Replaced on every ShowToast, so only the latest toast's countdown hides the banner.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _toastTimer;
    [ObservableProperty] private int _pickupAlertCount;
    [ObservableProperty] private bool _hasPickupAlerts;
    [ObservableProperty] private bool _isPickupAlertPulsing;
    /// <summary>
    /// Stays "none" until SyncPickupAlertChrome copies the alert service's level.
    /// </summary>
    [ObservableProperty] private string _pickupAlertLevel = "none";
    [ObservableProperty] private bool _showPickupBell;
    private DispatcherTimer? _clock;
    /// <summary>
    /// View currently watched for ActiveTool changes. It is held so WatchChromeSource can
    /// unsubscribe from it when the view changes.
    /// </summary>
    private INotifyPropertyChanged? _workspaceWatch;

    public MainViewModel(
        INavigationService navigation,
        ISyncService sync,
        IAuthService auth,
        ISalonSettingsRepository settings,
        IKioskPresenceService presence,
        IPcPowerService pcPower,
        ICloudPayrollSyncService cloudPayroll,
        IStorefrontSyncService storefront,
        ILanguageService loc,
        WorkspaceSubscriptionAccess subscription,
        BillingPortalLauncher billing,
        FirstRunOnboardingStore firstRun,
        DeviceIdentityService devices,
        IAppToastService toast,
        IKioskConfirmService confirm,
        IAppUpdateCheckService appUpdateCheck,
        AppUpdateOptions appUpdateOptions,
        IRegisterBackupService backup,
        StorefrontPickupAlerts pickupAlerts,
        SellViewModel pickupInbox,
        IStationLanSyncService stations,
        IShelfPhotoDownloadHost shelfPhotos)
    {
        _navigation = navigation;
        _sync = sync;
        _auth = auth;
        _settings = settings;
        _presence = presence;
        _pcPower = pcPower;
        _cloudPayroll = cloudPayroll;
        _storefront = storefront;
        _loc = loc;
        _subscription = subscription;
        _billing = billing;
        _firstRun = firstRun;
        _devices = devices;
        _toast = toast;
        _confirm = confirm;
        _appUpdateCheck = appUpdateCheck;
        _appUpdateOptions = appUpdateOptions;
        _backup = backup;
        _pickupAlerts = pickupAlerts;
        PickupInbox = pickupInbox;
        _stations = stations;
        _shelfPhotos = shelfPhotos;
        // Station changes may arrive off the UI thread. AnnounceReadyStations moves to the
        // dispatcher itself.
        _stations.Changed += (_, _) => AnnounceReadyStations();
        // The kiosk cover and the staff intent picker follow the presence service.
        _presence.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(SyncKioskPresence);
        // The new view is copied and the chrome recomputed. RefreshChrome re-reads CurrentView
        // from the same service, so both assignments agree.
        _navigation.Navigated += (_, _) =>
        {
            CurrentView = _navigation.CurrentView;
            RefreshChrome();
        };
        _auth.AuthChanged += (_, _) => RefreshChrome();
        // Each sync status change also rebuilds the billing and station notices through
        // ApplySubscriptionBanner.
        _sync.SyncStatusChanged += (_, _) =>
        {
            IsOnline = _sync.IsOnline;
            SyncStatus = _sync.StatusMessage;
            ApplySubscriptionBanner();
        };
        // The toast handlers move themselves onto the UI thread, so the toast service may raise
        // these events from any thread.
        _toast.ToastRequested += ShowToast;
        _toast.StickyToastRequested += ShowStickyToast;
        _toast.StickyToastCleared += HideStickyToast;
        _pickupAlerts.Changed += SyncPickupAlertChrome;
        // Pickup order lists from the storefront service are published on the dispatcher at
        // Background priority.
        _storefront.WaitingPickupOrdersChanged += OnPickupOrdersChanged;
        // The three warning values are copied in one handler, so title, body and visibility change
        // together.
        _pcPower.WarningChanged += (_, _) =>
        {
            IsPcShutdownWarningVisible = _pcPower.IsWarningVisible;
            PcShutdownTitle = _pcPower.WarningTitle;
            PcShutdownBody = _pcPower.WarningBody;
        };
        // The clock runs for the lifetime of the view model. A 15-second tick keeps a minutes-only
        // display current without per-second work.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _clock.Tick += (_, _) => ClockText = DateTime.Now.ToString("t");
        _clock.Start();
    }

    /// <summary>
    /// Order matters. The update prompt runs first. Settings then load and set the shell name, the
    /// crash-report store tag and the language before any service starts. The first screen is
    /// chosen last. Example: when the first-run store says to prompt, the register goes to
    /// CloudRegisterViewModel and returns, skipping the joined-station and setup-guide checks.
    /// </summary>
    public async Task StartAsync()
    {
        await StartupAppUpdatePrompt.RunAsync(_appUpdateCheck, _appUpdateOptions);

        var settings = await _settings.GetAsync();
        // A blank or whitespace store name falls back to the default shell title.
        SalonName = string.IsNullOrWhiteSpace(settings.SalonName) ? "brameTia POS" : settings.SalonName;
        // Receives SalonName after the fallback, so the crash-report name is never blank.
        CrashReportService.RememberStore(settings.CloudSalonId, SalonName);
        _loc.SetLanguage(settings.Language);

        _sync.Start();
        _pcPower.Start();
        _presence.Start();
        _cloudPayroll.Start();
        _storefront.Start();
        _backup.Start();
        _shelfPhotos.ResumeIfNeeded();
        RefreshChrome();
        ApplySubscriptionBanner();
        // Fire-and-forget: the first screen is chosen without waiting for the cloud plan read. The
        // banner updates when SyncSubscriptionAsync finishes.
        _ = SyncSubscriptionAsync();

        if (_firstRun.ShouldPrompt(settings.CloudSalonId))
        {
            _firstRun.BeginFirstRunSession();
            _navigation.NavigateTo<CloudRegisterViewModel>();
            return;
        }

        // Checked before the setup guide can open or the login screen appears: a joined register finishes onboarding as a joined station.
        if (_devices.Peek().ThisStationIsMain is false && !_firstRun.SetupGuideDismissed)
        {
            // Reached only when ThisStationIsMain is exactly false. A null flag is not treated as
            // joined and falls through to the setup-guide check.
            _firstRun.FinishAsJoinedStation();
        }

        if (_firstRun.ShouldOpenSetupGuide)
        {
            OpenSetupGuide();
            return;
        }

        // Fallback when no onboarding step applies.
        _navigation.NavigateTo<LoginViewModel>();
    }

    /// <summary>
    /// Recomputes every shell flag from the navigation and auth services. Later lines read flags
    /// set earlier in the same call: IsOnLogin feeds IsOnActivities, ShowInventoryChrome and
    /// ShowSellChrome. The assignment order must be kept. Example: a logged-out operator on the
    /// login screen gets IsOnLogin true, IsOnActivities false and ShowSellChrome false.
    /// </summary>
    public void RefreshChrome()
    {
        CurrentView = _navigation.CurrentView;
        IsLoggedIn = _auth.IsAuthenticated;
        IsOwnerOrManager = _auth.IsOwnerOrManager;
        CanOpenInventory = _auth.CanOpenInventory;
        CurrentEmployeeName = _auth.CurrentEmployee?.FullName ?? "Guest";
        RoleLabel = _auth.IsAuthenticated
            ? EmployeeRoleDisplay.Name(_auth.CurrentRole)
            : string.Empty;
        IsOnLogin = CurrentView is LoginViewModel or CloudRegisterViewModel;
        // The activities floor is the logged-out state outside login, registration and the setup
        // guide.
        IsOnActivities = !IsLoggedIn && !IsOnLogin && CurrentView is not SetupGuideViewModel;
        ShowInventoryChrome = IsLoggedIn && CanOpenInventory && !IsOnLogin && !ShowKioskOverlay;
        // Shown for logged-in users on any view except the two home views and login.
        ShowBackToFloor = IsLoggedIn
            && CurrentView is not OwnerHomeViewModel and not CashierHomeViewModel and not LoginViewModel;

        ApplyChromeTitle(CurrentView);
        HasChromePageTitle = !string.IsNullOrWhiteSpace(ChromePageTitle);
        ApplyChromePlace();
        // Example: a logged-out operator on the activities floor with no kiosk overlay gets
        // ShowSellChrome true. The same state behind the idle cover gets false.
        ShowSellChrome = !IsOnLogin && !ShowKioskOverlay && (IsLoggedIn || IsOnActivities);
        ShowPickupBell = !ShowKioskOverlay;
        // A kiosk overlay closes any open web pickup panel, in line with the pickup bell being
        // hidden.
        if (ShowKioskOverlay)
        {
            PickupInbox.CloseWebPickupPanelCommand.Execute(null);
        }

        // Re-subscribes on every refresh, so ActiveTool changes in whichever view is now current
        // reach RefreshChrome.
        WatchChromeSource();
        // The cloud-account check wins over the setup-guide wording. When both are pending, the
        // title and hint speak of registration.
        ShowBackToOnboarding = _firstRun.NeedsSetupGuideBanner || _firstRun.NeedsCloudAccountBanner();
        BackToOnboardingTitle = _firstRun.NeedsCloudAccountBanner() ? "Finish registration" : "Finish setup";
        BackToOnboardingHint = _firstRun.NeedsCloudAccountBanner()
            ? "Create or link this register to cymerex.com."
            : "Finish store profile, cashiers, catalog, and the scan camera.";
        BackToOnboardingButton = "Continue";
        // ShowKioskOverlay has no setter, so its change notification is raised here after the
        // presence values have been copied.
        OnPropertyChanged(nameof(ShowKioskOverlay));
        // Runs last because notice visibility depends on IsOnLogin and ShowKioskOverlay, which are
        // computed above.
        RefreshShellNotice();
    }

    /// <summary>
    /// Switch arms are tried top to bottom, so each home view's flag-specific arms must stay above
    /// its bare type arm. The bare arm catches a home view with no matching tool flag. Example:
    /// OwnerHomeViewModel with IsReportActive true gives Reports; with no listed flag true it gives
    /// Dashboard. Null or unlisted views get an empty title, which makes HasChromePageTitle false.
    /// </summary>
    private void ApplyChromeTitle(object? view)
    {
        (string Title, string Glyph) chrome = view switch
        {
            OwnerHomeViewModel o when o.IsSellActive => ("Scan to sale", "\uE7BF"),
            OwnerHomeViewModel o when o.IsInventoryActive => ("Inventory", "\uE8F1"),
            OwnerHomeViewModel o when o.IsCustomersActive => ("Customers", "\uE779"),
            OwnerHomeViewModel o when o.IsPromotionsActive => ("Promotions", "\uE8F2"),
            OwnerHomeViewModel o when o.IsMarketingActive => ("Marketing", "\uE715"),
            OwnerHomeViewModel o when o.IsReportActive => ("Reports", "\uE8A5"),
            OwnerHomeViewModel o when o.IsEmployeesActive => ("Employees", "\uE716"),
            OwnerHomeViewModel o when o.IsSettingsActive => ("Settings", "\uE713"),
            OwnerHomeViewModel => ("Dashboard", "\uE80F"),
            CashierHomeViewModel c when c.IsSellActive => ("Scan to sale", "\uE7BF"),
            CashierHomeViewModel c when c.IsInventoryActive => ("Inventory", "\uE8F1"),
            CashierHomeViewModel c when c.IsCustomersActive => ("Customers", "\uE779"),
            CashierHomeViewModel c when c.IsReportActive => ("Reports", "\uE8A5"),
            CashierHomeViewModel c when c.IsProfileActive => ("Profile", "\uE77B"),
            CashierHomeViewModel => ("Register", "\uE7BF"),
            SellViewModel => ("Scan to sale", "\uE7BF"),
            DashboardViewModel => ("Dashboard", "\uE80F"),
            InventoryViewModel => ("Inventory", "\uE8F1"),
            CustomersViewModel => ("Customers", "\uE779"),
            PromotionsViewModel => ("Promotions", "\uE8F2"),
            MarketingViewModel => ("Marketing", "\uE715"),
            ReportsViewModel => ("Reports", "\uE8A5"),
            EmployeeViewModel => ("Employees", "\uE716"),
            SettingsViewModel => ("Settings", "\uE713"),
            SetupGuideViewModel => ("Register setup", "\uE70F"),
            _ => (string.Empty, "\uE7BF")
        };

        ChromePageTitle = chrome.Title;
        ChromePageGlyph = chrome.Glyph;
    }

    /// <summary>
    /// Sets three independent place flags from the navigation service's current view. A view
    /// matching none leaves all three false. For the owner home, Dashboard lights only through
    /// IsAnalyticsActive, a flag ApplyChromeTitle does not check.
    /// </summary>
    private void ApplyChromePlace()
    {
        var view = _navigation.CurrentView;
        IsChromeInventory = view is InventoryViewModel
            or OwnerHomeViewModel { IsInventoryActive: true }
            or CashierHomeViewModel { IsInventoryActive: true };
        IsChromeSell = view is SellViewModel
            or OwnerHomeViewModel { IsSellActive: true }
            or CashierHomeViewModel { IsSellActive: true };
        IsChromeDashboard = view is DashboardViewModel
            or OwnerHomeViewModel { IsAnalyticsActive: true };
    }

    /// <summary>
    /// Removes the handler from the previous view before adding it to the new one. Without the
    /// removal, each refresh would add another handler, and one ActiveTool change would run
    /// RefreshChrome several times. When the view is unchanged, the handler is removed and
    /// re-added, leaving exactly one subscription.
    /// </summary>
    private void WatchChromeSource()
    {
        if (_workspaceWatch is not null)
        {
            _workspaceWatch.PropertyChanged -= OnWorkspaceToolChanged;
        }

        _workspaceWatch = CurrentView as INotifyPropertyChanged;
        if (_workspaceWatch is not null)
        {
            _workspaceWatch.PropertyChanged += OnWorkspaceToolChanged;
        }
    }

    /// <summary>
    /// Only a property named like OwnerHomeViewModel.ActiveTool triggers a refresh. Because the
    /// match is by string, any other watched view must raise that same name to be picked up.
    /// </summary>
    private void OnWorkspaceToolChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OwnerHomeViewModel.ActiveTool))
        {
            RefreshChrome();
        }
    }

    /// <summary>
    /// Runs the announcement inline when already on the UI thread or when no application dispatcher
    /// exists. Otherwise it queues the announcement.
    /// </summary>
    private void AnnounceReadyStations()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ShowReadyNotice();
        }
        else
        {
            dispatcher.BeginInvoke(new Action(ShowReadyNotice));
        }
    }

    /// <summary>
    /// Chooses between a joined register's announcement of itself and a main register's
    /// announcement of its peers.
    /// </summary>
    private void ShowReadyNotice()
    {
        // On a joined register the shell's one notice is "this register is synced", never a list of other stations.
        if (_devices.Peek().ThisStationIsMain is false)
        {
            // Stays silent until the local copy is ready. Once announced, it never announces again
            // this run.
            if (!_stations.ThisStationCopyReady || _announcedThisRegister)
            {
                return;
            }

            _announcedThisRegister = true;
            // Example: 1234 products prints with the current culture's group separator, such as
            // 1,234. Zero products drops the count clause.
            var count = _stations.ThisStationProductCount;
            var code = StationPeerInfo.CodeFor(_stations.ThisDeviceId);
            _toast.Show(count > 0
                ? $"{_stations.ThisStationName} · {code} is ready to sell · {count:N0} products."
                : $"{_stations.ThisStationName} · {code} is ready to sell.");
            return;
        }

        ShowReadyStations();
    }

    /// <summary>
    /// Collects each ready peer not yet announced. HashSet.Add returns false for a device id
    /// already present (compared ignoring case), which filters repeats across calls. Example: peer
    /// A ready and new, B ready but already announced, and C not ready produce one name and the
    /// singular sentence.
    /// </summary>
    private void ShowReadyStations()
    {
        List<string> names = new();
        foreach (var peer in _stations.Peers)
        {
            if (!peer.Ready || !_readyStations.Add(peer.DeviceId))
            {
                continue;
            }

            // The register code travels with every first-run announcement so staff always know which station is ready.
            var label = $"{(string.IsNullOrWhiteSpace(peer.Name) ? "Station" : peer.Name.Trim())} · {peer.StationCode}";
            // A blank peer name becomes "Station". A product count of zero omits the
            // parenthetical.
            names.Add(peer.ProductCount > 0 ? $"{label} ({peer.ProductCount:N0} products)" : label);
        }

        if (names.Count == 0)
        {
            return;
        }

        // Three or more names are still joined only with " and ", for example "A and B and C
        // finished syncing and are ready to sell."
        var sentence = names.Count == 1
            ? $"{names[0]} finished syncing and is ready to sell."
            : $"{string.Join(" and ", names)} finished syncing and are ready to sell.";
        _toast.Show(sentence);
    }

    /// <summary>
    /// Remembers the shown notice's key for the rest of the run, then lets the next-priority notice
    /// take the slot. Dismissal is by key, so dismissing billing-readonly does not hide a later
    /// billing-critical notice.
    /// </summary>
    [RelayCommand] private void DismissShellNotice()
    {
        if (!string.IsNullOrEmpty(_activeShellNoticeKey))
        {
            _dismissedShellNotices.Add(_activeShellNoticeKey);
        }

        RefreshShellNotice();
    }

    /// <summary>
    /// Dismisses the notice before acting, so it will not return this run. Setup and registration
    /// go back to onboarding, station has no action, and every other key, meaning the billing ones,
    /// opens billing.
    /// </summary>
    [RelayCommand] private void RunShellNoticeAction()
    {
        if (string.IsNullOrEmpty(_activeShellNoticeKey))
        {
            return;
        }

        var key = _activeShellNoticeKey;
        _dismissedShellNotices.Add(key);
        RefreshShellNotice();

        if (key is "setup" or "registration")
        {
            BackToOnboarding();
            return;
        }

        if (key is "station")
        {
            return;
        }

        OpenSubscriptionBilling();
    }

    /// <summary>
    /// Clears the pending flag, then navigates and refreshes explicitly. The setup guide changes
    /// IsOnActivities and suppresses the onboarding notices.
    /// </summary>
    public void OpenSetupGuide()
    {
        _firstRun.ConsumeSetupGuidePending();
        _navigation.NavigateTo<SetupGuideViewModel>();
        RefreshChrome();
    }

    public void RecordKioskActivity() => _presence.RecordActivity();

    /// <summary>Keep the top shell notice in sync with sync status, billing, and other state changes.</summary>
    public void ApplySubscriptionBanner()
    {
        // Both notices reset on each call, so one that no longer applies disappears on the next
        // call.
        _billingNotice = null;
        _stationNotice = null;
        // When App.StationLan is null, no station notice is built.
        if (App.StationLan is { } stationLan && !stationLan.CanOperate)
        {
            // The station notice carries no action text, so it keeps only its dismiss control.
            var stationText = string.IsNullOrWhiteSpace(stationLan.StatusText)
                ? "This register cannot check out yet."
                : stationLan.StatusText.Trim();
            // Priority 2 sits below billing (1) and above setup or registration (3). Lower numbers
            // win in RefreshShellNotice.
            _stationNotice = new ShellNotice(2, "station", stationText, string.Empty, "warning");
        }
        // Read-only and critical states use different keys, so dismissing one leaves the other
        // able to show.
        if (!_subscription.AllowsMutation)
        {
            _billingNotice = _subscription.IsReadOnly
                ? new ShellNotice(1, "billing-readonly", "Subscription is view-only.", "Subscribe", "warning")
                : new ShellNotice(1, "billing-critical", "Activate POS billing to sell.", "Subscribe", "critical");
        }

        RefreshShellNotice();
    }

    /// <summary>No shell notice on the login screen or behind the kiosk overlay.</summary>
    private bool CanShowShellNotice()
    {
        if (IsOnLogin || ShowKioskOverlay)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Yields candidates without filtering dismissals. Billing and station notices reach only
    /// owners or managers. At most one onboarding notice is produced, and registration takes
    /// precedence over setup.
    /// </summary>
    private IEnumerable<ShellNotice> EnumerateShellNotices()
    {
        if (IsOwnerOrManager)
        {
            if (_billingNotice is not null)
            {
                yield return _billingNotice;
            }

            // Only actual block/read-only states — omit hints (they would always win priority over setup/registration).
            if (_stationNotice is not null)
            {
                yield return _stationNotice;
            }
        }

        // While the owner is mid-setup or filling a cloud account, their onboarding chip already says what to do.
        if (CurrentView is CloudRegisterViewModel or SetupGuideViewModel)
        {
            yield break;
        }

        if (_firstRun.NeedsCloudAccountBanner())
        {
            yield return new ShellNotice(3, "registration", "Registration still open.", "Continue", "setup");
        }
        else if (_firstRun.NeedsSetupGuideBanner)
        {
            yield return new ShellNotice(3, "setup", "Setup still open.", "Continue", "setup");
        }
    }

    /// <summary>
    /// Picks the non-dismissed candidate with the lowest priority number. On a tie the first one
    /// enumerated stays, because the comparison is strict. Example: an owner with billing-critical
    /// (1) and registration (3) pending sees billing; after dismissing it, registration shows. On
    /// login or behind the kiosk overlay the active key is cleared, so the dismiss and action
    /// commands do nothing.
    /// </summary>
    private void RefreshShellNotice()
    {
        ShellNotice? candidate = null;
        foreach (var notice in EnumerateShellNotices())
        {
            if (_dismissedShellNotices.Contains(notice.Key))
            {
                continue;
            }

            if (candidate is null || notice.Priority < candidate.Priority)
            {
                candidate = notice;
            }
        }

        if (candidate is null || !CanShowShellNotice())
        {
            _activeShellNoticeKey = null;
            IsShellNoticeVisible = false;
            return;
        }

        _activeShellNoticeKey = candidate.Key;
        ShellNoticeText = candidate.Text;
        ShellNoticeActionText = candidate.Action;
        HasShellNoticeAction = !string.IsNullOrWhiteSpace(candidate.Action);
        ShellNoticeAccent = candidate.Accent;
        IsShellNoticeVisible = true;
    }

    /// <summary>
    /// Enters the scan lane only if the sell view is actually current after navigating. A null
    /// message gets the default scan prompt.
    /// </summary>
    public void OpenScanToSale(string? message = null)
    {
        _navigation.NavigateTo<SellViewModel>();
        if (_navigation.CurrentView is SellViewModel sell)
        {
            sell.EnterScanLane(_auth.CurrentEmployee, message ?? "Scan barcodes onto this sale.");
        }

        RefreshChrome();
    }

    /// <summary>
    /// Returns true when the current view holds no open sale. Otherwise the sale's own confirmation
    /// decides whether navigation may proceed.
    /// </summary>
    private async Task<bool> AllowLeaveSellAsync()
    {
        var sell = SellViewModel.FindOpenSale(CurrentView);
        if (sell is null)
        {
            return true;
        }

        return await sell.ConfirmSwitchAwayAsync();
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // The subscription read waits for the data sync to finish.
        await _sync.SyncNowAsync();
        await SyncSubscriptionAsync();
    }

    /// <summary>
    /// The cloud read of the store's plan (paid access lapses 7 days after the last one); the
    /// banner follows it. A register with no store account (or the placeholder id) has nothing to read.
    /// </summary>
    private async Task SyncSubscriptionAsync()
    {
        var storeId = (await _settings.GetAsync()).CloudSalonId;
        // Returns without touching the banner when the store id is not an owned one or no
        // subscription coordinator exists.
        if (!FirstRunOnboardingStore.HasOwnedSalonId(storeId) || App.SubscriptionCoordinator is not { } plans) return;
        await plans.SyncAsync(storeId);
        ApplySubscriptionBanner();
    }

    [RelayCommand]
    private async Task OpenDashboardAsync()
    {
        // A declined leave-sale confirmation stops here, before any navigation or chrome refresh.
        if (!await AllowLeaveSellAsync())
        {
            return;
        }

        if (_auth.IsAuthenticated)
        {
            _auth.OpenDashboard();
        }
        else
        {
            // A logged-out operator goes to login with the dashboard intent recorded on the login
            // view.
            _navigation.NavigateTo<LoginViewModel>();
            if (_navigation.CurrentView is LoginViewModel login)
            {
                login.LoginIntent = Models.StaffLoginIntent.Dashboard;
            }
        }

        RefreshChrome();
    }

    [RelayCommand]
    private async Task ChooseClockInAsync()
    {
        if (!await AllowLeaveSellAsync())
        {
            return;
        }

        // The intent is set only if the navigation left a LoginViewModel current.
        _navigation.NavigateTo<LoginViewModel>();
        if (_navigation.CurrentView is LoginViewModel login)
        {
            login.LoginIntent = Models.StaffLoginIntent.ClockIn;
        }
    }

    [RelayCommand]
    private void OpenPickupAlerts()
    {
        // The bell is hidden behind the kiosk overlay, and the command ignores requests there too.
        if (ShowKioskOverlay)
        {
            return;
        }

        PickupInbox.RevealPickupInbox();
    }

    [RelayCommand]
    private void ChooseScanTicket()
    {
        // Logged in, it goes straight to the scan lane. Logged out, login records the scan-ticket
        // intent.
        if (_auth.IsAuthenticated)
        {
            OpenScanToSale();
        }
        else
        {
            _navigation.NavigateTo<LoginViewModel>();
            if (_navigation.CurrentView is LoginViewModel login)
            {
                login.LoginIntent = Models.StaffLoginIntent.ScanTicket;
            }

            RefreshChrome();
        }
    }

    [RelayCommand]
    private async Task NavigateInventoryAsync()
    {
        // Permission is checked before the leave-sale prompt, so a cashier is sent home with a
        // toast without being asked to leave a sale. Logged out, login receives the dashboard
        // intent, not an inventory one.
        if (_auth.IsAuthenticated)
        {
            if (!_auth.CanOpenInventory)
            {
                _toast.Show("Cashiers cannot open inventory. Ask an owner, manager, or stock.");
                _auth.NavigateHome();
                RefreshChrome();
                return;
            }

            if (!await AllowLeaveSellAsync())
            {
                return;
            }

            _navigation.NavigateTo<InventoryViewModel>();
        }
        else
        {
            _navigation.NavigateTo<LoginViewModel>();
            if (_navigation.CurrentView is LoginViewModel login)
            {
                login.LoginIntent = Models.StaffLoginIntent.Dashboard;
            }
        }

        RefreshChrome();
    }

    [RelayCommand]
    private async Task NavigateAppointmentsAsync()
    {
        // Appointments share the inventory path, including its permission check and leave-sale
        // prompt.
        await NavigateInventoryAsync();
    }

    [RelayCommand]
    private void NavigateGiftCards()
    {
        // Gift cards share the scan-ticket path.
        ChooseScanTicket();
    }

    [RelayCommand]
    private void OpenManualSale()
    {
        // The manual drawer opens only after OpenScanToSale has made the sell view current.
        if (_auth.IsAuthenticated)
        {
            OpenScanToSale("Add a manual item to this sale.");
            if (_navigation.CurrentView is SellViewModel sell)
            {
                sell.OpenManualDrawer();
            }
        }
        else
        {
            _navigation.NavigateTo<LoginViewModel>();
            if (_navigation.CurrentView is LoginViewModel login)
            {
                login.LoginIntent = Models.StaffLoginIntent.ManualSale;
            }

            RefreshChrome();
        }
    }

    [RelayCommand]
    private void NavigateActivities()
    {
        // Only navigates. No login intent is assigned here.
        _navigation.NavigateTo<LoginViewModel>();
    }

    [RelayCommand]
    private void BackToFloor()
    {
        _auth.NavigateHome();
    }

    [RelayCommand]
    private void BackToOnboarding()
    {
        // Same precedence as the banner: a pending cloud account goes to registration before the
        // setup guide.
        if (_firstRun.NeedsCloudAccountBanner())
        {
            _navigation.NavigateTo<CloudRegisterViewModel>();
        }
        else
        {
            OpenSetupGuide();
        }
    }

    [RelayCommand]
    private void OpenSubscriptionBilling()
    {
        _billing.Open(null);
    }

    /// <summary>
    /// The kiosk and PC power commands forward straight to their services. Shell state changes only
    /// when those services raise their change events.
    /// </summary>
    [RelayCommand]
    private void Wake() => _presence.Wake();

    [RelayCommand]
    private void PostponePcShutdown() => _pcPower.Postpone();

    [RelayCommand]
    private void SkipPcShutdownTonight() => _pcPower.SkipTonight();

    [RelayCommand]
    private void TurnOffPcNow() => _pcPower.TurnOffNow();

    /// <summary>
    /// Publishes inline on the UI thread or when no dispatcher exists. Otherwise it queues the
    /// publish at Background priority.
    /// </summary>
    private void OnPickupOrdersChanged(IReadOnlyList<StorefrontPickupOrder> orders)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            PublishPickupOrders(orders);
            return;
        }

        dispatcher.BeginInvoke(() => PublishPickupOrders(orders), DispatcherPriority.Background);
    }

    private void PublishPickupOrders(IReadOnlyList<StorefrontPickupOrder> orders)
    {
        // The queue belongs to the sell workspace - the shell receives the queue and decides what to say, wherever the operator is.
        var update = _pickupAlerts.Apply(orders);
        // Blank toast text means no toast. The two chimes are independent, and both may play for
        // one update.
        if (!string.IsNullOrWhiteSpace(update.Toast))
        {
            _toast.Show(update.Toast);
        }

        if (update.PlayNewOrderChime)
        {
            System.Media.SystemSounds.Asterisk.Play();
        }

        if (update.PlayHereChime)
        {
            System.Media.SystemSounds.Exclamation.Play();
        }
    }

    /// <summary>
    /// Re-posts itself to the dispatcher when called off the UI thread, then copies the four alert
    /// values in one pass.
    /// </summary>
    private void SyncPickupAlertChrome()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(SyncPickupAlertChrome, DispatcherPriority.Background);
            return;
        }

        PickupAlertCount = _pickupAlerts.Count;
        HasPickupAlerts = _pickupAlerts.HasAlerts;
        IsPickupAlertPulsing = _pickupAlerts.IsPulsing;
        PickupAlertLevel = _pickupAlerts.Level;
    }

    /// <summary>
    /// Each new toast stops the previous timer and starts a fresh 4-second one. Example: a second
    /// toast shown 3 seconds after the first stays up its full 4 seconds instead of vanishing after
    /// 1.
    /// </summary>
    private void ShowToast(string message)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ShowToast(message));
            return;
        }

        ToastMessage = message;
        IsToastVisible = true;
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _toastTimer.Tick += (_, _) =>
        {
            IsToastVisible = false;
            // The handler stops its own timer, so each timer hides the toast once.
            _toastTimer!.Stop();
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// Sticky toasts have no timer and stay until HideStickyToast. The spinner shows unless the
    /// message starts with one of the two finished or stopped prefixes, compared ordinally and
    /// case-sensitively.
    /// </summary>
    private void ShowStickyToast(string message)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ShowStickyToast(message));
            return;
        }

        PhotoToastMessage = message;
        IsPhotoToastVisible = true;
        IsPhotoToastSpinning = !message.StartsWith("Photos finished", StringComparison.Ordinal)
            && !message.StartsWith("Photos stopped", StringComparison.Ordinal);
    }

    private void HideStickyToast()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(HideStickyToast);
            return;
        }

        IsPhotoToastVisible = false;
        IsPhotoToastSpinning = false;
    }

    /// <summary>
    /// Copies the presence state, then refreshes the chrome so overlay-dependent flags follow the
    /// cover.
    /// </summary>
    private void SyncKioskPresence()
    {
        IsIdleAttract = _presence.IsIdleAttract;
        IsStaffIntentPicker = _presence.IsStaffIntentPicker;
        MotionStatus = _presence.MotionStatus;
        RefreshChrome();
    }

    /// <summary>
    /// Generated-property hook: as soon as either kiosk flag flips, it raises ShowKioskOverlay and
    /// re-evaluates the notice, ahead of the full RefreshChrome.
    /// </summary>
    partial void OnIsIdleAttractChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowKioskOverlay));
        RefreshShellNotice();
    }

    partial void OnIsStaffIntentPickerChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowKioskOverlay));
        RefreshShellNotice();
    }

    /// <summary>
    /// Priority orders the notices, with lower winning. Key drives dismissal and action routing. An
    /// empty Action hides the action button.
    /// </summary>
    private sealed record ShellNotice(int Priority, string Key, string Text, string Action, string Accent);
}
