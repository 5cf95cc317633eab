/*
 * Holds the observable state behind the reports screen's SMS, ticket, product-audit and labor
 * panels, and implements the change hooks that CommunityToolkit.Mvvm generates for ReportTab,
 * Period, EmployeeView, ProductView, CashTotal and CardTotal. Each hook raises PropertyChanged for
 * dependent property names so bound views re-read them. The collection fields are declared null!,
 * so they start as null until assigned.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Models;
using dalsaNo.Services.Payroll;

namespace dalsaNo.ViewModels;

public partial class ReportsViewModel
{
    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property, here IsSmsOpen, whose
    /// setter raises change notification only when the value differs.
    /// </summary>
    [ObservableProperty]
    private bool _isSmsOpen;

    [ObservableProperty]
    private string _smsPhone = string.Empty;

    [ObservableProperty]
    private string _smsPreview = string.Empty;

    [ObservableProperty]
    private string _smsCreditHint = string.Empty;

    /// <summary>
    /// The null! initializer only silences the nullable warning, so SmsTargets reads as null until
    /// a collection is assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ReportSmsTarget> _smsTargets = null!;
}
public partial class ReportsViewModel
{
    [ObservableProperty]
    private bool _isTicketsOpen;

    [ObservableProperty]
    private bool _isTicketDetailOpen;

    [ObservableProperty]
    private string _ticketStaffName = string.Empty;

    [ObservableProperty]
    private int _ticketListCount;

    [ObservableProperty]
    private decimal _ticketListTotal;

    /// <summary>
    /// PeriodTickets follows the same null! pattern and is null until assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EmployeeTicketRow> _periodTickets = null!;

    [ObservableProperty]
    private SaleOrder? _selectedTicket;

    [ObservableProperty]
    private TicketReceiptPreview? _receiptPreview;

    [ObservableProperty]
    private string _reprintStatus = string.Empty;
}
public partial class ReportsViewModel
{
    [ObservableProperty]
    private bool _isProductAuditOpen;

    [ObservableProperty]
    private string _productAuditName = string.Empty;

    [ObservableProperty]
    private string _productAuditSold = string.Empty;

    [ObservableProperty]
    private string _productAuditStock = string.Empty;

    [ObservableProperty]
    private string _productAuditRevenue = string.Empty;

    [ObservableProperty]
    private string _productAuditLifetime = string.Empty;

    [ObservableProperty]
    private string _productAuditManualHint = string.Empty;

    [ObservableProperty]
    private string _productSearch = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ProductStaffSoldRow> _productStaffRows = null!;

    [ObservableProperty]
    private ObservableCollection<ProductAuditTrailRow> _productAuditTrail = null!;

    [ObservableProperty]
    private ObservableCollection<AuditLog> _catalogAudit = null!;

    [ObservableProperty]
    private string _auditSearch = string.Empty;
}
public partial class ReportsViewModel
{
    [ObservableProperty]
    private ObservableCollection<LaborPrintStaffRow> _laborRows = null!;

    [ObservableProperty]
    private decimal _laborHours;

    [ObservableProperty]
    private decimal _laborSales;

    [ObservableProperty]
    private decimal _laborCommission;

    [ObservableProperty]
    private int _laborPeopleCount;
}
public partial class ReportsViewModel
{
    /// <summary>
    /// The generator calls this after ReportTab changes but raises nothing for dependent names
    /// itself. A dependent property missing from this list would keep showing its old value in
    /// bound views.
    /// </summary>
    partial void OnReportTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsEmployeesTab));
        OnPropertyChanged(nameof(IsProductsTab));
        OnPropertyChanged(nameof(IsProfitTab));
        OnPropertyChanged(nameof(IsAuditTab));
        OnPropertyChanged(nameof(IsLaborTab));
        OnPropertyChanged(nameof(ShowDayBatch));
        OnPropertyChanged(nameof(ShowLaborTools));
        OnPropertyChanged(nameof(ShowOwnBatch));
        OnPropertyChanged(nameof(ShowSharedCharts));
    }
}
public partial class ReportsViewModel
{
    /// <summary>
    /// Refreshes the period selector flags and TrendTitle after Period changes, so the selected
    /// period and the trend heading update together.
    /// </summary>
    partial void OnPeriodChanged(string value)
    {
        OnPropertyChanged(nameof(IsPeriodToday));
        OnPropertyChanged(nameof(IsPeriodWeek));
        OnPropertyChanged(nameof(IsPeriodMonth));
        OnPropertyChanged(nameof(IsPeriodCustom));
        OnPropertyChanged(nameof(TrendTitle));
    }
}
public partial class ReportsViewModel
{
    /// <summary>
    /// Refreshes the two view flags and EmployeeChartTitle after EmployeeView changes.
    /// </summary>
    partial void OnEmployeeViewChanged(string value)
    {
        OnPropertyChanged(nameof(IsEmployeeTotal));
        OnPropertyChanged(nameof(IsEmployeeSplit));
        OnPropertyChanged(nameof(EmployeeChartTitle));
    }
}
public partial class ReportsViewModel
{
    /// <summary>
    /// Refreshes every product-view flag, hint and title after ProductView changes.
    /// </summary>
    partial void OnProductViewChanged(string value)
    {
        OnPropertyChanged(nameof(IsProductLow));
        OnPropertyChanged(nameof(IsProductSold));
        OnPropertyChanged(nameof(IsProductAll));
        OnPropertyChanged(nameof(IsProductAging));
        OnPropertyChanged(nameof(ProductEmptyHint));
        OnPropertyChanged(nameof(ProductChartEmptyHint));
        OnPropertyChanged(nameof(ProductChartTitle));
        OnPropertyChanged(nameof(ShowProductSearch));
        OnPropertyChanged(nameof(ProductAllHint));
        // The search text is cleared whenever the view is anything other than "AllSold". Assigning
        // through the generated ProductSearch setter also raises its own notification, which an
        // assignment to the field would skip.
        if (value != "AllSold")
        {
            ProductSearch = string.Empty;
        }
    }
}
public partial class ReportsViewModel
{
    /// <summary>
    /// HasPayMix depends on both totals, so this hook and the CardTotal one each re-raise it.
    /// </summary>
    partial void OnCashTotalChanged(decimal value) => OnPropertyChanged(nameof(HasPayMix));

    partial void OnCardTotalChanged(decimal value) => OnPropertyChanged(nameof(HasPayMix));
}
