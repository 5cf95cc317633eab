/*
 * Starts the register and wires up every service it uses. OnStartup allows one running copy and
 * hooks crash logging. It then reads appsettings.json through AppServices.ReadSettings, builds the
 * container with AppServices.Build and seeds the database. After that it copies four services into
 * static properties so other code can reach them without the container, starts LAN sync and shows
 * the main window. AppServices.ConfigureServices registers most types as singletons, so one
 * instance of each lives from startup until OnExit disposes the provider.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using dalsaNo.Configuration;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Repositories;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.AppUpdates;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Payroll;
using dalsaNo.Services.StationSync;
using dalsaNo.Services.Storefront;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels;

namespace dalsaNo;

public partial class App : Application
{
    /// <summary>Station LAN sync; null until the start has created it.</summary>
    public static IStationLanSyncService? StationLan { get; private set; }

    /// <summary>
    /// Set from the container in OnStartup and null before then, like the other static service
    /// properties here.
    /// </summary>
    public static IKioskConfirmService? KioskConfirm { get; private set; }

    /// <summary>
    /// Resolved once at startup, so every reader shares the container's single coordinator
    /// instance.
    /// </summary>
    public static SalonSubscriptionCoordinator? SubscriptionCoordinator { get; private set; }

    /// <summary>The one subscription snapshot the gate, the banner and the screens read.</summary>
    public static WorkspaceSubscriptionAccess WorkspaceSubscription { get; private set; } = WorkspaceSubscriptionAccess.Bootstrap;

    /// <summary>
    /// Stays null when the single-instance check shuts the program down before the container is
    /// built; OnExit relies on that.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>
    /// The steps run in a fixed order: guard, crash hook, data folder, container, seed, statics,
    /// LAN start, window, then the view model and customer display.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // When another copy already holds the named guard, this copy shows a message and shuts
        // down before any service or database work starts.
        if (!SingleInstanceGuard.TryTake("dalsaNo.Register"))
        {
            MessageBox.Show("The register is already open.", "dalsaNo");
            Shutdown();
            return;
        }

        // The handler writes the report but does not mark the exception handled, so the exception
        // still goes on to WPF after it is logged.
        DispatcherUnhandledException += (_, args) => CrashReportService.Write(args.Exception);
        // The root folder is created before the container is built, because the database path and
        // other files live under it.
        Directory.CreateDirectory(PosPaths.Root);
        // The settings are read once here, so edits to appsettings.json take effect only on the
        // next start.
        _services = AppServices.Build(AppServices.ReadSettings(SalonCheckinApiOptionsStore.AppSettingsPath));
        // Seeding must finish before any repository or view model touches the shared context.
        await SeedData.EnsureSeededAsync(_services.GetRequiredService<SalonDbContext>());

        // The statics are filled before the window is created, so code that runs while the window
        // is built finds them set.
        StationLan = _services.GetRequiredService<IStationLanSyncService>();
        KioskConfirm = _services.GetRequiredService<IKioskConfirmService>();
        SubscriptionCoordinator = _services.GetRequiredService<SalonSubscriptionCoordinator>();
        WorkspaceSubscription = _services.GetRequiredService<WorkspaceSubscriptionAccess>();
        // LAN sync starts before the main window exists; OnExit stops it.
        StationLan.Start();

        // MainWindow is not registered in the container; ActivatorUtilities builds it and takes
        // its constructor arguments from the provider.
        var window = ActivatorUtilities.CreateInstance<MainWindow>(_services);
        MainWindow = window;
        window.Show();
        // The main view model starts only after the window is visible, on the same shared
        // singleton the window got.
        await _services.GetRequiredService<MainViewModel>().StartAsync();
        // The customer display opens on its screen when Settings has it on.
        await _services.GetRequiredService<ICustomerDisplayService>().ApplySettingsAsync();
    }

    /// <summary>
    /// This also runs after the early Shutdown in OnStartup, which is why every step here is
    /// null-conditional.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // LAN sync is stopped and the customer display closed before the provider is disposed,
        // while their dependencies are still alive.
        StationLan?.Stop();
        _services?.GetService<ICustomerDisplayService>()?.Close();
        // Disposing the provider disposes the disposable singletons it created, among them the
        // shared SalonDbContext.
        _services?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>The container of the running program: one line per service, repository and view model.</summary>
public static class AppServices
{
    /// <summary>The option sections of appsettings.json beside the exe; a missing file or section keeps the defaults.</summary>
    public static (SalonCheckinApiOptions Api, AppUpdateOptions Update, MotionOptions Motion) ReadSettings(string path)
    {
        // The root stays null when the file is missing, the JSON is malformed, or the top level is
        // not an object; each section then falls back to new T().
        JsonObject? root = null;
        try
        {
            // Only JsonException is caught here; errors from reading the file itself are not.
            if (File.Exists(path)) root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (JsonException)
        {
        }

        // The motion options come from the "Kiosk" section, not from a SectionName constant.
        return (Section<SalonCheckinApiOptions>(root, SalonCheckinApiOptions.SectionName),
            Section<AppUpdateOptions>(root, AppUpdateOptions.SectionName),
            Section<MotionOptions>(root, "Kiosk"));
    }

    /// <summary>
    /// No serializer options are passed, so property names in the section must match the option
    /// properties' case exactly. A section that deserializes to null also yields new T().
    /// </summary>
    private static T Section<T>(JsonObject? root, string name) where T : new() =>
        root?[name] is JsonObject section ? section.Deserialize<T>() ?? new T() : new T();

    /// <summary>
    /// Build fixes the database file to PosPaths.Database; ConfigureServices takes the path as a
    /// parameter instead.
    /// </summary>
    public static ServiceProvider Build((SalonCheckinApiOptions Api, AppUpdateOptions Update, MotionOptions Motion) options)
    {
        var services = new ServiceCollection();
        ConfigureServices(services, options, PosPaths.Database);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The registration order inside each group does not matter to the container; lifetimes do.
    /// Most types are singletons, and the transient view models are created fresh on each resolve.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services,
        (SalonCheckinApiOptions Api, AppUpdateOptions Update, MotionOptions Motion) options, string databasePath)
    {
        // Options
        services.AddSingleton(options.Api);
        // The option objects are registered as instances, so every consumer shares the same
        // objects read at startup.
        services.AddSingleton(options.Update);
        services.AddSingleton(options.Motion);

        // Database: one shared context and one gate; all work is serialized through the gate.
        services.AddSingleton(_ => new SalonDbContext(new DbContextOptionsBuilder<SalonDbContext>()
            .UseSqlite(SalonSqlite.ConnectionString(databasePath)).Options));
        // EF Core contexts do not support concurrent operations, so callers must go through this
        // gate rather than use the singleton context directly from parallel work.
        services.AddSingleton<SalonDbGate>();

        // Repositories
        services.AddSingleton<ICampaignRepository, CampaignRepository>();
        // Repositories are singletons over the single shared context, so they see each other's
        // tracked entities.
        services.AddSingleton<ICatalogProductRepository, CatalogProductRepository>();
        services.AddSingleton<ICategoryRepository, CategoryRepository>();
        services.AddSingleton<ICustomerRepository, CustomerRepository>();
        services.AddSingleton<IDrawerCloseRepository, DrawerCloseRepository>();
        services.AddSingleton<IEmployeeRepository, EmployeeRepository>();
        services.AddSingleton<IInventoryRepository, InventoryRepository>();
        services.AddSingleton<IProductRepository, ProductRepository>();
        services.AddSingleton<IPromotionRepository, PromotionRepository>();
        services.AddSingleton<IPurchaseOrderRepository, PurchaseOrderRepository>();
        services.AddSingleton<ISaleRepository, SaleRepository>();
        services.AddSingleton<ISalonSettingsRepository, SalonSettingsRepository>();

        // Shell services
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IAppToastService, AppToastService>();
        services.AddSingleton<ILanguageService, LanguageService>();
        services.AddSingleton<IQrCodeService, QrCodeService>();
        services.AddSingleton<IAppUpdateCheckService, AppUpdateCheckService>();
        services.AddSingleton<IKioskShellService, KioskShellService>();
        services.AddSingleton<IKioskConfirmService, KioskConfirmService>();
        services.AddSingleton<IKioskPadService, KioskPadService>();
        services.AddSingleton<IKioskPresenceService, KioskPresenceService>();
        // OnStartup applies the customer display's settings and OnExit closes it.
        services.AddSingleton<ICustomerDisplayService, CustomerDisplayService>();

        // Services
        services.AddSingleton<IAuditService, AuditService>();
        services.AddSingleton<IStaffPunchService, StaffPunchService>();
        services.AddSingleton<ITimeClockService, TimeClockService>();
        services.AddSingleton<IBarcodeCameraService, BarcodeCameraService>();
        services.AddSingleton<IMotionService, MotionService>();
        services.AddSingleton<IMotionMonitorService, MotionMonitorService>();
        services.AddSingleton<ISpeechService, SpeechService>();
        services.AddSingleton<IDayCloseService, DayCloseService>();
        services.AddSingleton<IReceiptPrintService, ReceiptPrintService>();
        services.AddSingleton<IReceiptSmsService, ReceiptSmsService>();
        services.AddSingleton<ISaleReturnService, SaleReturnService>();
        services.AddSingleton<IGiftCardService, GiftCardService>();
        services.AddSingleton<ICustomerTransferService, CustomerTransferService>();
        services.AddSingleton<ICustomerBackupClient, CustomerBackupClient>();
        services.AddSingleton<IFaceRecognitionService, FaceRecognitionService>();
        services.AddSingleton<IManagerOverrideService, ManagerOverrideService>();
        services.AddSingleton<IPhotoRoomService, PhotoRoomService>();
        services.AddSingleton<IProductAiCopyService, ProductAiCopyService>();
        services.AddSingleton<IProductImageSearchService, ProductImageSearchService>();
        services.AddSingleton<IAppointmentService, AppointmentService>();
        services.AddSingleton<ITechnicianSkillService, TechnicianSkillService>();
        services.AddSingleton<ISalonCheckinApiClient, SalonCheckinApiClient>();
        services.AddSingleton<ISampleCatalogClient, SampleCatalogClient>();
        services.AddSingleton<IPayrollLaborExportService, PayrollLaborExportService>();
        services.AddSingleton<IPosDataTransferService, PosDataTransferService>();
        services.AddSingleton<IStationRoleService, StationRoleService>();
        services.AddSingleton<IStationSetupCloudService, StationSetupCloudService>();
        services.AddSingleton<IStorefrontSyncService, StorefrontSyncService>();
        services.AddSingleton<IShelfPhotoDownloadHost, ShelfPhotoDownloadHost>();
        // The cloud catalog publish the staff and catalog screens call is StoreCloudSyncService's (CatalogSyncService only stubs it).
        services.AddSingleton<StoreCloudSyncService>();
        // Both interfaces forward to the one concrete registration above, so they resolve to the
        // same instance. Registering each interface with its own implementation type would create
        // two separate objects.
        services.AddSingleton<IStoreCloudSyncService>(sp => sp.GetRequiredService<StoreCloudSyncService>());
        services.AddSingleton<ICatalogSyncService>(sp => sp.GetRequiredService<StoreCloudSyncService>());
        services.AddSingleton<ShelfPhotoAttemptStore>();
        services.AddSingleton<StorefrontPickupAlerts>();
        // This factory reads appsettings.json again on first resolve, separately from
        // ReadSettings.
        services.AddSingleton(_ => StripeTerminalOptions.FromAppSettings());
        services.AddSingleton<StripeTerminalClient>();
        services.AddSingleton<SupplyStationHandoffService>();

        // Cloud account, subscription and onboarding (each API client gets its own HttpClient: each sets BaseAddress)
        services.AddSingleton(sp => new SubscriptionApiClient(new HttpClient(), sp.GetRequiredService<SalonCheckinApiOptions>()));
        services.AddSingleton(sp => new CloudRegistrationApiClient(new HttpClient(), sp.GetRequiredService<SalonCheckinApiOptions>()));
        services.AddSingleton(sp => new SmsStoreWalletClient(null, sp.GetRequiredService<SalonCheckinApiOptions>().SmsWalletBaseUrl));
        services.AddSingleton<SubscriptionStateStore>();
        // The factory hands over the singleton state store, so the access snapshot and the store
        // share one instance; App copies this object into WorkspaceSubscription.
        services.AddSingleton(sp => new WorkspaceSubscriptionAccess(sp.GetRequiredService<SubscriptionStateStore>()));
        services.AddSingleton<SalonSubscriptionCoordinator>();
        services.AddSingleton<BillingPortalLauncher>();
        services.AddSingleton<CloudSessionStore>();
        services.AddSingleton<FirstRunOnboardingStore>();
        services.AddSingleton<DeviceIdentityService>();
        services.AddSingleton<SampleDataService>();

        // Classes of the other areas and the core
        services.AddSingleton<CatalogWorkSession>();
        services.AddSingleton<ISyncService, StationSyncService>();
        services.AddSingleton<IStationLanSyncService, StationLanSyncService>();
        services.AddSingleton<IPcPowerService, Services.PcPower.PcPowerService>();
        services.AddSingleton<ICloudPayrollSyncService, CloudPayrollSyncService>();
        services.AddSingleton<IRegisterBackupService, RegisterBackupService>();
        services.AddSingleton<IProductCatalogIoService, ProductCatalogIoService>();
        services.AddSingleton<IProductLabelPrintService, ProductLabelPrintService>();
        services.AddSingleton<IManufacturerCatalogClient, ManufacturerCatalogClient>();
        services.AddSingleton<IReportPrintService, ReportPrintService>();

        // View models of the shell
        services.AddSingleton<MainViewModel>();
        // Each transient view model is a new object on every resolve, so login and home screens
        // start with fresh state.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<OwnerHomeViewModel>();
        services.AddTransient<CashierHomeViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<EmployeeProfileViewModel>();
        services.AddTransient<AppointmentViewModel>();
        // One customer display view model is shared across every opening of the display.
        services.AddSingleton<CustomerDisplayViewModel>();

        // View models of the other areas (kept warm: the home screens refresh them when stale)
        services.AddSingleton<SellViewModel>();
        services.AddSingleton<InventoryViewModel>();
        services.AddSingleton<CustomersViewModel>();
        services.AddSingleton<PromotionsViewModel>();
        services.AddSingleton<MarketingViewModel>();
        services.AddSingleton<ReportsViewModel>();
        services.AddSingleton<EmployeeViewModel>();
        services.AddSingleton<SettingsViewModel>();
        // The setup and cloud-register screens are transient like the login screens, so each visit
        // starts over.
        services.AddTransient<SetupGuideViewModel>();
        services.AddTransient<CloudRegisterViewModel>();
    }
}
