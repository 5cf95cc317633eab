/*
 * Backs a reports screen. The constructor receives its repositories and services and picks a
 * starting tab from the signed-in user's role. It also subscribes to sign-in changes and starts a
 * refresh. Generated observable properties hold the period totals, the selected tab and period,
 * the table rows, the chart series and axes, and the state of the in-page dialogs. The computed
 * properties below read those values together with the auth service to decide what each role sees.
 * RefreshIfStaleAsync reloads only when no dialog is open and the desk stamp says data is due.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Payroll;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels.Base;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using System.Collections.ObjectModel;

namespace dalsaNo.ViewModels;

/// <summary>
/// Single-screen reports: Employees / Products / P&amp;L / Audit / Labor tabs,
/// one-click periods, and charts.
/// </summary>
public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Each dependency is readonly and assigned once in the constructor.
    /// </summary>
    private readonly ISaleRepository _sales;
    private readonly IProductRepository _products;
    private readonly IEmployeeRepository _employees;
    private readonly IInventoryRepository _inventory;
    private readonly ISalonSettingsRepository _settings;
    private readonly IReportPrintService _printer;
    private readonly IReceiptPrintService _receipts;
    private readonly IKioskConfirmService _confirm;
    private readonly IAppToastService _toast;
    private readonly SmsStoreWalletClient _sms;
    private readonly CloudSessionStore _session;
    private readonly BillingPortalLauncher _billing;
    private readonly IAuthService _auth;
    private readonly IAuditService _audit;
    private readonly IPayrollLaborExportService _labor;
    private readonly IDayCloseService _dayClose;
    private readonly IKioskPadService _pad;

    private bool _shelfListLoaded;
    private bool _lowLoaded;
    private bool _agingLoaded;
    private bool _missingLoaded;
    private int _openItemId;

    /// <summary>
    /// CommunityToolkit generates a public property for each field, such as Revenue from _revenue,
    /// that raises change notification. Bindings and code should use those properties, not the
    /// fields.
    /// </summary>
    [ObservableProperty] private decimal _revenue;
    [ObservableProperty] private decimal _profit;
    [ObservableProperty] private int _ticketCount;
    [ObservableProperty] private decimal _cashTotal;
    [ObservableProperty] private decimal _cardTotal;
    [ObservableProperty] private decimal _checkTotal;
    [ObservableProperty] private decimal _otherPayTotal;
    [ObservableProperty] private decimal _netSales;
    [ObservableProperty] private decimal _costTotal;
    [ObservableProperty] private decimal _marginPercent;
    [ObservableProperty] private decimal _inventoryValue;
    [ObservableProperty] private int _missingCostCount;
    [ObservableProperty] private int _lossCount;
    [ObservableProperty] private decimal _profitDelta;
    /// <summary>
    /// While any of these dialog flags is true, RefreshIfStaleAsync skips its refresh.
    /// </summary>
    [ObservableProperty] private bool _isSmsOpen;
    [ObservableProperty] private bool _isTicketsOpen;
    [ObservableProperty] private bool _isTicketDetailOpen;
    [ObservableProperty] private int _ticketListCount;
    [ObservableProperty] private decimal _ticketListTotal;
    [ObservableProperty] private SaleOrder? _selectedTicket;
    [ObservableProperty] private TicketReceiptPreview? _receiptPreview;
    [ObservableProperty] private bool _isProductAuditOpen;
    [ObservableProperty] private decimal _laborHours;
    [ObservableProperty] private decimal _laborSales;
    [ObservableProperty] private decimal _laborCommission;
    [ObservableProperty] private int _laborPeopleCount;

    private int _auditProductId;
    /// <summary>
    /// Passed to DeskStamp.Due to decide whether a refresh is due; ForgetDeskSession puts it back
    /// to its default value.
    /// </summary>
    private DateTime _deskStamp;

    /// <summary>
    /// These snapshots start as empty collections rather than null, so lookups such as the _staff
    /// search in CanRunOwnBatch work before any data has loaded.
    /// </summary>
    private IReadOnlyList<SaleOrder> _orders = Array.Empty<SaleOrder>();
    private IReadOnlyList<SaleOrder> _priorOrders = Array.Empty<SaleOrder>();
    private IReadOnlyList<Product> _catalog = Array.Empty<Product>();
    private IReadOnlyList<Employee> _staff = Array.Empty<Employee>();
    private Dictionary<int, DateTime> _lastSold = new();
    private Dictionary<int, decimal> _shelfCost = new();
    private IReadOnlyList<Product> _lowReport = Array.Empty<Product>();
    private IReadOnlyList<Product> _agingReport = Array.Empty<Product>();
    private IReadOnlyList<Product> _missingReport = Array.Empty<Product>();
    private SalonSettings _salon = new();
    /// <summary>SalonSettings.WeekStartsOn — drives the labor payroll week.</summary>
    private string _weekStartsOn = "Sunday";

    /// <summary>
    /// Tab, period and view keys are plain strings compared by exact, case-sensitive equality in
    /// the Is* properties below. A misspelt key matches none of them, so no tab or view reads as
    /// selected.
    /// </summary>
    [ObservableProperty] private string _reportTab = "Employees";
    [ObservableProperty] private string _period = "Today";
    /// <summary>
    /// Both dates take the day on which the view model is built.
    /// </summary>
    [ObservableProperty] private DateTime _fromDate = DateTime.Today;
    [ObservableProperty] private DateTime _toDate = DateTime.Today;
    [ObservableProperty] private string _employeeView = "Total";
    [ObservableProperty] private string _productView = "MostSold";
    [ObservableProperty] private string _pnlView = "Day";
    [ObservableProperty] private ObservableCollection<EmployeeReportRow> _employeeRows = new();
    [ObservableProperty] private ObservableCollection<ProductReportRow> _productRows = new();
    [ObservableProperty] private ObservableCollection<ProfitReportRow> _profitRows = new();
    [ObservableProperty] private ISeries[] _trendSeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _trendX = Array.Empty<Axis>();
    /// <summary>
    /// Each Y axis array holds one axis, built by the MoneyAxis or QtyAxis helper when the field is
    /// initialised.
    /// </summary>
    [ObservableProperty] private Axis[] _trendY = { MoneyAxis() };
    [ObservableProperty] private ISeries[] _paySeries = Array.Empty<ISeries>();
    [ObservableProperty] private ISeries[] _employeeSeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _employeeX = Array.Empty<Axis>();
    [ObservableProperty] private Axis[] _employeeY = { MoneyAxis() };
    [ObservableProperty] private ISeries[] _productSeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _productX = Array.Empty<Axis>();
    [ObservableProperty] private Axis[] _productY = { QtyAxis() };
    [ObservableProperty] private ISeries[] _pnlSeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _pnlX = Array.Empty<Axis>();
    [ObservableProperty] private Axis[] _pnlY = { MoneyAxis() };
    [ObservableProperty] private ISeries[] _pnlMixSeries = Array.Empty<ISeries>();
    [ObservableProperty] private string _smsPhone = string.Empty;
    [ObservableProperty] private string _smsPreview = string.Empty;
    [ObservableProperty] private string _smsCreditHint = string.Empty;
    [ObservableProperty] private ObservableCollection<ReportSmsTarget> _smsTargets = new();
    [ObservableProperty] private string _ticketStaffName = string.Empty;
    [ObservableProperty] private ObservableCollection<EmployeeTicketRow> _periodTickets = new();
    [ObservableProperty] private string _reprintStatus = string.Empty;
    [ObservableProperty] private string _productAuditName = string.Empty;
    [ObservableProperty] private string _productAuditSold = string.Empty;
    [ObservableProperty] private string _productAuditStock = string.Empty;
    [ObservableProperty] private string _productAuditRevenue = string.Empty;
    [ObservableProperty] private string _productAuditLifetime = string.Empty;
    [ObservableProperty] private string _productAuditManualHint = string.Empty;
    [ObservableProperty] private string _productSearch = string.Empty;
    [ObservableProperty] private ObservableCollection<ProductStaffSoldRow> _productStaffRows = new();
    [ObservableProperty] private ObservableCollection<ProductAuditTrailRow> _productAuditTrail = new();
    [ObservableProperty] private ObservableCollection<AuditLog> _catalogAudit = new();
    [ObservableProperty] private string _auditSearch = string.Empty;
    [ObservableProperty] private ObservableCollection<LaborPrintStaffRow> _laborRows = new();

    private LaborPrintBoard _laborBoard = new();
    private IReadOnlyList<AuditLog> _catalogAuditAll = Array.Empty<AuditLog>();
    private string _auditSku = string.Empty;
    private string _auditMatchName = string.Empty;
    /// <summary>
    /// The unfiltered sold-product list that ProductAllHint counts from, while ProductRows holds
    /// only what is currently shown.
    /// </summary>
    private List<ProductReportRow> _allSoldRows = new();

    public ReportsViewModel(
        ISaleRepository sales,
        IProductRepository products,
        IEmployeeRepository employees,
        IInventoryRepository inventory,
        ISalonSettingsRepository settings,
        IReportPrintService printer,
        IReceiptPrintService receipts,
        IKioskConfirmService confirm,
        IAppToastService toast,
        SmsStoreWalletClient sms,
        CloudSessionStore session,
        BillingPortalLauncher billing,
        IAuthService auth,
        IAuditService audit,
        IPayrollLaborExportService labor,
        IDayCloseService dayClose,
        IKioskPadService pad)
    {
        // Fields are assigned before the role checks below, because they read _auth.
        _sales = sales;
        _products = products;
        _employees = employees;
        _inventory = inventory;
        _settings = settings;
        _printer = printer;
        _receipts = receipts;
        _confirm = confirm;
        _toast = toast;
        _sms = sms;
        _session = session;
        _billing = billing;
        _auth = auth;
        _audit = audit;
        _labor = labor;
        _dayClose = dayClose;
        _pad = pad;

        // Payroll-only staff land on Labor.
        if (!_auth.IsOwnerOrManager)
        {
            // Owners and managers keep the default Employees tab. A technician or receptionist
            // starts on Labor, and any other role stays on Employees. This is the same condition
            // that ShowMyPay checks.
            if (_auth.IsTechnician || _auth.IsReceptionist)
                ReportTab = "Labor";
        }

        // Forget identity-linked reads when the signed-in user changes, and open on the new person's tab.
        _auth.AuthChanged += (_, _) =>
        {
            // The tab is reset after ForgetDeskSession whatever it decided. ShowMyPay reads the
            // new identity, so a technician signing in lands on Labor and an owner on Employees.
            ForgetDeskSession();
            ReportTab = ShowMyPay ? "Labor" : "Employees";
        };
        // Started without awaiting so the constructor returns at once; the returned task is
        // discarded.
        _ = RefreshAsync();
    }

    /// <summary>Refreshes only when the desk data behind this page is due,
    /// and never while an in-page dialog is open.</summary>
    public Task RefreshIfStaleAsync()
    {
        // A live in-page dialog must not lose its ticket under the owner's hands.
        if (IsTicketDetailOpen || IsTicketsOpen || IsProductAuditOpen || IsSmsOpen)
            return Task.CompletedTask;
        // With no dialog open, the decision rests on DeskStamp.Due and the stamp kept from the
        // last load.
        return DeskStamp.Due(_deskStamp) ? RefreshAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// Runs on every auth change, but it clears the stamp and closes the ticket dialogs only when
    /// no employee is signed in after the change.
    /// </summary>
    private void ForgetDeskSession()
    {
        // Only a genuine end of the signed-in identity wipes the desk.
        if (_auth.CurrentEmployee != null) return;
        _deskStamp = default;
        // Resetting the stamp first lets the next RefreshIfStaleAsync call consult DeskStamp.Due
        // with a cleared stamp.
        CloseTickets();
    }

    // ─── Tab visibility ───
    public bool IsEmployeesTab => ReportTab == "Employees";
    /// <summary>
    /// Each of these is true for exactly one ReportTab value.
    /// </summary>
    public bool IsProductsTab => ReportTab == "Products";
    public bool IsProfitTab => ReportTab == "Profit";
    public bool IsAuditTab => ReportTab == "Audit";
    public bool IsLaborTab => ReportTab == "Labor";

    /// <summary>Only the staff who can close the drawer may run the salon-wide batch.</summary>
    public bool CanCloseDay => _auth.CanCloseDay;

    /// <summary>Close day is hidden on the Labor tab and from staff who cannot close the day.</summary>
    public bool ShowDayBatch => !IsLaborTab && CanCloseDay;

    /// <summary>Technicians and receptionists who are not owner or manager see My pay.</summary>
    public bool ShowMyPay => !_auth.IsOwnerOrManager && (_auth.IsTechnician || _auth.IsReceptionist);

    /// <summary>Owner sees Labor; someone who works in the salon sees their own My pay.</summary>
    public bool ShowLaborNav => _auth.IsOwnerOrManager || ShowMyPay;

    /// <summary>Owner labor tools on the Labor tab.</summary>
    public bool ShowLaborTools => IsLaborTab && _auth.IsOwnerOrManager;

    /// <summary>Staff who cannot close the salon day may close their own, when allowed.</summary>
    public bool CanRunOwnBatch
    {
        get
        {
            // Someone who can close the salon day runs the salon-wide batch instead, so their own
            // batch is hidden.
            if (_auth.CanCloseDay) return false;
            int id = _auth.CurrentEmployee?.Id ?? 0;
            // A missing signed-in employee gives id 0, which also returns false.
            if (id <= 0) return false;
            // The employee record loaded into _staff is preferred. The signed-in employee object
            // is the fallback when _staff has no match or has not loaded yet.
            Employee? me = _staff.FirstOrDefault(e => e.Id == id) ?? _auth.CurrentEmployee;
            if (me == null) return false;
            return me.AllowOwnBatch;
        }
    }

    /// <summary>
    /// Needs both the Labor tab and the per-employee permission checked above.
    /// </summary>
    public bool ShowOwnBatch => IsLaborTab && CanRunOwnBatch;

    /// <summary>
    /// Labor editing follows the owner-or-manager check alone, on any tab.
    /// </summary>
    public bool ShowLaborEdit => _auth.IsOwnerOrManager;
    public string LaborNavTitle => ShowMyPay ? "My pay" : "Labor";
    public string LaborNavCaption => ShowMyPay ? "Your sales and commission" : "Hours for payroll";
    /// <summary>
    /// The text is picked by the same ShowMyPay test as the nav title and caption, so all three
    /// switch together.
    /// </summary>
    public string LaborHint => ShowMyPay
        ? "This is your sales, commission, and hours for the period above. It does not close the drawer."
        : "Hours keep every sign-in. A forgotten clock-out stops at store close. Overtime is the part of each week past 40 hours. Type a break and tap Save, then push labor so brameTia Payroll gets regular hours, overtime, and the pay rate.";

    public bool ShowAuditTab => _auth.IsOwnerOrManager;
    public bool ShowProfitTab => _auth.IsOwnerOrManager;

    /// <summary>Staff see two tabs; owners and managers see all five.</summary>
    public int ReportTabCount => ShowAuditTab ? 5 : 2;
    /// <summary>
    /// These Has* flags are read from the current collections each time they are fetched.
    /// </summary>
    public bool HasLaborRows => LaborRows.Count > 0;

    public bool HasCatalogAudit => CatalogAudit.Count > 0;

    /// <summary>
    /// With a search term the hint speaks of matches; with none it reports that the period has no
    /// changes.
    /// </summary>
    public string AuditEmptyHint => string.IsNullOrWhiteSpace(AuditSearch)
        ? "No catalog, price, stock, return, or exchange changes in this period."
        : "No matching catalog changes.";

    /// <summary>P&amp;L, Audit and Labor show their own content; others use the shared chart row.</summary>
    public bool ShowSharedCharts => !IsProfitTab && !IsAuditTab && !IsLaborTab;

    /// <summary>
    /// Period keys, matched exactly as with ReportTab.
    /// </summary>
    public bool IsPeriodToday => Period == "Today";
    public bool IsPeriodWeek => Period == "Week";
    public bool IsPeriodMonth => Period == "Month";
    public bool IsPeriodCustom => Period == "Custom";
    public bool IsEmployeeTotal => EmployeeView == "Total";
    public bool IsEmployeeSplit => EmployeeView == "ByEmployee";
    public bool IsProductLow => ProductView == "LowStock";
    public bool IsProductSold => ProductView == "MostSold";
    public bool IsProductAll => ProductView == "AllSold";
    public bool IsProductAging => ProductView == "Aging";
    public bool IsPnLDay => PnlView == "Day";
    public bool IsPnLProduct => PnlView == "Product";
    public bool IsPnLLoss => PnlView == "Loss";
    public bool IsPnLMissing => PnlView == "Missing";

    /// <summary>
    /// HasProductChart counts series in the current array, not the data points inside them.
    /// </summary>
    public bool HasProductRows => ProductRows.Count > 0;
    public bool HasProductChart => ProductSeries.Length > 0;
    /// <summary>
    /// The empty-list message appears only when a search is active or a chart has data. With no
    /// rows, no search and no chart, neither the list nor the message shows.
    /// </summary>
    public bool ShowProductListEmpty => !HasProductRows && (HasProductSearch || HasProductChart);
    public bool HasEmployeeRows => EmployeeRows.Count > 0;
    public bool HasProfitRows => ProfitRows.Count > 0;

    /// <summary>The selected employee's tickets for the period.</summary>
    public bool HasPeriodTickets => PeriodTickets.Count > 0;
    /// <summary>
    /// Complements HasPeriodTickets, so a binding does not need a converter to invert it.
    /// </summary>
    public bool HasNoPeriodTickets => PeriodTickets.Count == 0;

    public bool HasProductStaff => ProductStaffRows.Count > 0;
    public bool HasProductTrail => ProductAuditTrail.Count > 0;
    /// <summary>
    /// Whitespace-only hint text counts as no hint.
    /// </summary>
    public bool HasProductAuditManualHint => !string.IsNullOrWhiteSpace(ProductAuditManualHint);

    /// <summary>Only the full product list has a search box.</summary>
    public bool ShowProductSearch => IsProductAll;

    /// <summary>
    /// A search of spaces only counts as no search.
    /// </summary>
    public bool HasProductSearch => !string.IsNullOrWhiteSpace(ProductSearch);

    public string ProductAllHint
    {
        get
        {
            // Example: with 12 products in _allSoldRows, 5 of them with QtySold above zero, and a
            // search matching 1 row, the text reads "1 match · 5 sold in" followed by PeriodLabel.
            // Without a search it reads "12 products · 5 sold in" and the label.
            int total = _allSoldRows.Count;
            int sold = _allSoldRows.Count(r => r.QtySold > 0);
            int shown = ProductRows.Count;
            return HasProductSearch
                ? $"{shown} match{(shown == 1 ? "" : "es")}  ·  {sold} sold in {PeriodLabel}"
                : $"{total} product{(total == 1 ? "" : "s")}  ·  {sold} sold in {PeriodLabel}";
        }
    }

    /// <summary>
    /// True only when the four payment totals add up to more than zero, so a period with no
    /// payments shows no pay-mix display.
    /// </summary>
    public bool HasPayMix => CashTotal + CardTotal + CheckTotal + OtherPayTotal > 0m;
}
