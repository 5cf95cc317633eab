/*
 * Holds ReportsViewModel's generated change hooks: each raises again the computed flags, hints and
 * titles that depend on the property that changed, so bindings on those read-only properties
 * refresh. Two hooks do more than notify: leaving the all-sold product view clears the product
 * search, and typing in the product or audit search reapplies that filter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>
/// Change handlers moved here from ReportsViewModel.OlderPanels.cs (whose fields repeat .cs and stay out of
/// the build), plus the handlers that refresh the Has* and IsPnL* flags of the lists and views.
/// </summary>
public partial class ReportsViewModel
{
    /// <summary>
    /// Every tab flag and every Show flag tied to the tab is raised together; one left out would
    /// keep its old value in the view after a tab change.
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
    /// TrendTitle is raised with the period flags so the chart title follows the chosen period.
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
    /// The chart title is raised with the total and split flags so it follows the chosen employee
    /// view.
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
        // Leaving AllSold clears the search; that assignment runs OnProductSearchChanged, which
        // reapplies the product filter with an empty term.
        if (value != "AllSold")
        {
            ProductSearch = string.Empty;
        }
    }
}
public partial class ReportsViewModel
{
    /// <summary>
    /// Either total changing raises HasPayMix again.
    /// </summary>
    partial void OnCashTotalChanged(decimal value) => OnPropertyChanged(nameof(HasPayMix));

    partial void OnCardTotalChanged(decimal value) => OnPropertyChanged(nameof(HasPayMix));
}
public partial class ReportsViewModel
{
    /// <summary>
    /// ShowProductListEmpty is raised from both the rows hook and the series hook, so the empty
    /// state is read again when either the list or the chart is replaced.
    /// </summary>
    partial void OnProductRowsChanged(System.Collections.ObjectModel.ObservableCollection<ProductReportRow> value)
    {
        OnPropertyChanged(nameof(HasProductRows));
        OnPropertyChanged(nameof(ShowProductListEmpty));
    }

    partial void OnProductSeriesChanged(LiveChartsCore.ISeries[] value)
    {
        OnPropertyChanged(nameof(HasProductChart));
        OnPropertyChanged(nameof(ShowProductListEmpty));
    }

    partial void OnEmployeeRowsChanged(System.Collections.ObjectModel.ObservableCollection<EmployeeReportRow> value) =>
        OnPropertyChanged(nameof(HasEmployeeRows));

    partial void OnProfitRowsChanged(System.Collections.ObjectModel.ObservableCollection<ProfitReportRow> value) =>
        OnPropertyChanged(nameof(HasProfitRows));

    /// <summary>
    /// Has and HasNo are raised as a pair so the ticket list and its empty message swap together.
    /// </summary>
    partial void OnPeriodTicketsChanged(System.Collections.ObjectModel.ObservableCollection<EmployeeTicketRow> value)
    {
        OnPropertyChanged(nameof(HasPeriodTickets));
        OnPropertyChanged(nameof(HasNoPeriodTickets));
    }

    partial void OnProductStaffRowsChanged(System.Collections.ObjectModel.ObservableCollection<ProductStaffSoldRow> value) =>
        OnPropertyChanged(nameof(HasProductStaff));

    partial void OnProductAuditTrailChanged(System.Collections.ObjectModel.ObservableCollection<ProductAuditTrailRow> value) =>
        OnPropertyChanged(nameof(HasProductTrail));

    /// <summary>
    /// The empty hint is raised with the view flags so it follows the chosen profit view.
    /// </summary>
    partial void OnPnlViewChanged(string value)
    {
        OnPropertyChanged(nameof(IsPnLDay));
        OnPropertyChanged(nameof(IsPnLProduct));
        OnPropertyChanged(nameof(IsPnLLoss));
        OnPropertyChanged(nameof(IsPnLMissing));
        OnPropertyChanged(nameof(ProfitEmptyHint));
    }

    /// <summary>Typing in the product search filters the full list at once.</summary>
    partial void OnProductSearchChanged(string value)
    {
        // Order matters: the search flag and hint first, then ApplyProductSearch rebuilds the
        // filtered list, and only then ShowProductListEmpty, so the empty state is read after
        // filtering.
        OnPropertyChanged(nameof(HasProductSearch));
        OnPropertyChanged(nameof(ProductEmptyHint));
        ApplyProductSearch();
        OnPropertyChanged(nameof(ShowProductListEmpty));
    }

    /// <summary>
    /// Reapplies the audit filter on every change of the search text.
    /// </summary>
    partial void OnAuditSearchChanged(string value) => ApplyAuditFilter();
}
