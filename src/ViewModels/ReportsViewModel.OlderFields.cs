/*
 * Holds the bindable state of the reports view model: view-mode strings, sales, payment and cost
 * totals, counts, table rows, and chart series with their axes. The CommunityToolkit source
 * generator turns each [ObservableProperty] field into a public property that raises a change
 * notification when a new value is assigned. Collections and arrays start empty, so bindings read
 * empty data rather than null before any values are set.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Data;
using dalsaNo.ViewModels.Base;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;

namespace dalsaNo.ViewModels;

public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// The generated EmployeeView property starts as "Desk", and ProductView and PnlView share that
    /// default.
    /// </summary>
    [ObservableProperty]
    private string _employeeView = "Desk";
    [ObservableProperty]
    private string _productView = "Desk";
    [ObservableProperty]
    private decimal _revenue;
    [ObservableProperty]
    private decimal _profit;
    [ObservableProperty]
    private int _ticketCount;
    [ObservableProperty]
    private decimal _cashTotal;
    [ObservableProperty]
    private decimal _cardTotal;
    [ObservableProperty]
    private decimal _checkTotal;
    [ObservableProperty]
    private decimal _otherPayTotal;
    [ObservableProperty]
    private decimal _netSales;
    [ObservableProperty]
    private decimal _costTotal;
    [ObservableProperty]
    private decimal _marginPercent;
    [ObservableProperty]
    private decimal _inventoryValue;
    [ObservableProperty]
    private int _missingCostCount;
    [ObservableProperty]
    private int _lossCount;
    [ObservableProperty]
    private decimal _profitDelta;
    [ObservableProperty]
    private string _pnlView = "Desk";
    /// <summary>
    /// Assigning a new collection through the generated property notifies bindings, while adding to
    /// or removing from the current collection relies on ObservableCollection's own change events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EmployeeReportRow> _employeeRows = [];
    [ObservableProperty]
    private ObservableCollection<ProductReportRow> _productRows = [];
    [ObservableProperty]
    private ObservableCollection<ProfitReportRow> _profitRows = [];
    /// <summary>
    /// Each chart pairs an ISeries array with X and Y Axis arrays, except PaySeries and
    /// PnlMixSeries, which have none.
    /// </summary>
    [ObservableProperty]
    private ISeries[] _trendSeries = [];
    [ObservableProperty]
    private Axis[] _trendX = [];
    [ObservableProperty]
    private Axis[] _trendY = [];
    [ObservableProperty]
    private ISeries[] _paySeries = [];
    [ObservableProperty]
    private ISeries[] _employeeSeries = [];
    [ObservableProperty]
    private Axis[] _employeeX = [];
    [ObservableProperty]
    private Axis[] _employeeY = [];
    [ObservableProperty]
    private ISeries[] _productSeries = [];
    [ObservableProperty]
    private Axis[] _productX = [];
    [ObservableProperty]
    private Axis[] _productY = [];
    [ObservableProperty]
    private ISeries[] _pnlSeries = [];
    [ObservableProperty]
    private Axis[] _pnlX = [];
    [ObservableProperty]
    private Axis[] _pnlY = [];
    [ObservableProperty]
    private ISeries[] _pnlMixSeries = [];
}
