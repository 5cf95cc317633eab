/*
 * Exports labor detail to HTML or CSV, narrows the catalog audit log and the sold-product list by
 * a search term, maps the chosen period to a date range, and builds the pay-mix pie, sales trend
 * columns and per-cashier stacked bars. The export commands load labor rows on demand and then
 * write what `_laborBoard` holds. The chart builders read `_orders`, `_staff` and the period
 * totals instead of querying. Each filter keeps an unfiltered list (`_catalogAuditAll`,
 * `_allSoldRows`) and rebuilds the bound collection from it, so a search can be widened again
 * without reloading.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Payroll;
using dalsaNo.ViewModels.Base;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace dalsaNo.ViewModels;

public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Only owners and managers may run this. The HTML comes from `LaborPrintDocument.ToHtml` and
    /// is then opened with the shell's default handler for the saved file.
    /// </summary>
    [RelayCommand]
    private async Task PrintLaborAsync()
    {
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = "Only owners and managers can print labor.";
            return;
        }

        // Labor is loaded only when no rows are present, and the staff check below runs either
        // way. A load that finds nothing still ends with the "Nothing to print" message.
        if (LaborRows.Count == 0)
            await LoadLaborAsync();
        if (_laborBoard.Staff.Count == 0)
        {
            StatusMessage = "Nothing to print for this period.";
            return;
        }

        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save labor detail",
                Filter = "HTML print / PDF (*.html)|*.html",
                FileName = $"labor-{FromDate:yyyyMMdd}-{ToDate:yyyyMMdd}.html",
                AddExtension = true
            };
            // `ShowDialog` returns `bool?`, so both cancel (false) and close (null) return here
            // with the status left unchanged.
            if (dlg.ShowDialog() != true)
                return;
            await System.IO.File.WriteAllTextAsync(dlg.FileName,
                LaborPrintDocument.ToHtml(_laborBoard), System.Text.Encoding.UTF8);
            StatusMessage = "Labor print saved: " + dlg.FileName;
            _toast.Show(StatusMessage);
            // Opening the file is best effort: a launch failure is swallowed, so the saved status
            // and toast still stand.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Any dialog or write failure, such as a locked file, only sets the status text; no
            // toast is shown.
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Has the same role and empty-data gates as the print command, but writes
    /// `LaborPrintDocument.ToCsv` and does not open the file afterwards.
    /// </summary>
    [RelayCommand]
    private async Task SaveLaborCsvAsync()
    {
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = "Only owners and managers can export labor.";
            return;
        }

        if (LaborRows.Count == 0)
            await LoadLaborAsync();
        if (_laborBoard.Staff.Count == 0)
        {
            StatusMessage = "Nothing to export for this period.";
            return;
        }

        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save labor CSV",
                Filter = "CSV|*.csv",
                FileName = $"labor-{FromDate:yyyyMMdd}-{ToDate:yyyyMMdd}.csv",
                AddExtension = true
            };
            if (dlg.ShowDialog() != true)
                return;
            await System.IO.File.WriteAllTextAsync(dlg.FileName,
                LaborPrintDocument.ToCsv(_laborBoard), System.Text.Encoding.UTF8);
            StatusMessage = "Labor CSV saved: " + dlg.FileName;
            _toast.Show(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Raises change notifications for computed labels and tab flags, so bound text refreshes after
    /// the period, tab or data they read changes.
    /// </summary>
    private void RaiseTitles()
    {
        OnPropertyChanged(nameof(PeriodLabel));
        OnPropertyChanged(nameof(TrendTitle));
        OnPropertyChanged(nameof(EmployeeChartTitle));
        OnPropertyChanged(nameof(ProductChartTitle));
        OnPropertyChanged(nameof(ProductEmptyHint));
        OnPropertyChanged(nameof(HasPayMix));
        OnPropertyChanged(nameof(PnLCompareHint));
        OnPropertyChanged(nameof(ProfitEmptyHint));
        OnPropertyChanged(nameof(IsProfitTab));
        OnPropertyChanged(nameof(IsAuditTab));
        OnPropertyChanged(nameof(ShowSharedCharts));
    }

    /// <summary>
    /// When the audit tab is hidden, both the cached list and the bound list are emptied and their
    /// dependent flags are raised. Otherwise the rows from `GetCatalogChangesAsync(null, 400)` are
    /// kept only if they fall inside the selected dates.
    /// </summary>
    private async Task LoadCatalogAuditAsync()
    {
        if (!ShowAuditTab)
        {
            _catalogAuditAll = Array.Empty<AuditLog>();
            CatalogAudit = new ObservableCollection<AuditLog>();
            OnPropertyChanged(nameof(HasCatalogAudit));
            OnPropertyChanged(nameof(AuditEmptyHint));
            return;
        }
        var rows = await _audit.GetCatalogChangesAsync(null, 400);
        var from = FromDate.Date;
        // The upper bound is exclusive and set to the day after `ToDate`, so the whole last day
        // counts. For example, a To date of Mar 5 keeps entries before Mar 6 00:00, including
        // 23:59 on Mar 5.
        var toExclusive = ToDate.Date.AddDays(1);
        _catalogAuditAll = rows
            .Where(a =>
            {
                // UTC timestamps are converted to local time before being compared with the local
                // From and To dates. Local and Unspecified kinds are compared as they are.
                var local = a.Timestamp.Kind == DateTimeKind.Utc
                    ? a.Timestamp.ToLocalTime()
                    : a.Timestamp;
                return local >= from && local < toExclusive;
            })
            .ToList();
        ApplyAuditFilter();
    }

    private void ApplyAuditFilter()
    {
        // A null, empty or blank search shows every cached row.
        var term = AuditSearch?.Trim();
        IEnumerable<AuditLog> filtered = _catalogAuditAll;
        if (!string.IsNullOrWhiteSpace(term))
        {
            // A row matches when any of the six fields contains the term, ignoring case. Null
            // `Details`, `Sku` or `Field` count as no match.
            filtered = filtered.Where(a =>
                (a.Details?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (a.Sku?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (a.Field?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || a.WhoLabel.Contains(term, StringComparison.OrdinalIgnoreCase)
                || a.ActionLabel.Contains(term, StringComparison.OrdinalIgnoreCase)
                || a.ChangeLabel.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // A new collection is assigned each time, so the view gets a property change rather than
        // item-level events.
        CatalogAudit = new ObservableCollection<AuditLog>(filtered);
        OnPropertyChanged(nameof(HasCatalogAudit));
        OnPropertyChanged(nameof(AuditEmptyHint));
    }

    /// <summary>
    /// Totals one payment method over all loaded orders by adding up `SalePayMix.Amount` for each
    /// order.
    /// </summary>
    private decimal SumPay(PaymentMethod method) =>
        _orders.Sum(o => SalePayMix.Amount(o, method));

    /// <summary>
    /// Week and Month take their ranges from `WeekCalendar`, and Custom leaves the dates as the
    /// user set them.
    /// </summary>
    private void ApplyPeriodDates()
    {
        var today = DateTime.Today;
        switch (Period)
        {
            case "Week":
            {
                var w = WeekCalendar.CurrentWeekThroughToday(_weekStartsOn, today);
                FromDate = w.From;
                ToDate = w.To;
                break;
            }
            case "Month":
            {
                var m = WeekCalendar.CurrentMonth(today);
                FromDate = m.From;
                ToDate = m.To;
                break;
            }
            case "Custom":
                break;
            default:
                FromDate = today;
                ToDate = today;
                // Any unrecognized period, null included, is normalized to "Today", so later
                // checks such as `Period == "Today"` in the trend chart match.
                Period = "Today";
                break;
        }
    }

    private void BuildPayChart()
    {
        // A single slice of value 1 named "No sales" is drawn so the pie shows a grey placeholder
        // instead of nothing.
        if (!HasPayMix)
        {
            PaySeries = new ISeries[] { Pie("No sales", 1m, Slate) };
            return;
        }

        // The Other slice is what remains of `OtherPayTotal` after the three named methods. For
        // example, 100 − Zelle 30 − Cash App 0 − Venmo 20 leaves 50.
        var other = OtherPayTotal
                    - SumPay(PaymentMethod.Zelle)
                    - SumPay(PaymentMethod.CashApp)
                    - SumPay(PaymentMethod.Venmo);
        var slices = new List<PieSeries<decimal>>();
        void Add(string name, decimal value, SkiaSharp.SKColor color)
        {
            // Zero or negative amounts get no slice.
            if (value > 0) slices.Add(Pie(name, value, color));
        }

        Add("Cash", CashTotal, Teal);
        Add("Card", CardTotal, Coral);
        Add("Check", CheckTotal, Gold);
        Add("Zelle", SumPay(PaymentMethod.Zelle), new SkiaSharp.SKColor(107, 92, 238));
        Add("Cash App", SumPay(PaymentMethod.CashApp), new SkiaSharp.SKColor(0, 214, 50));
        Add("Venmo", SumPay(PaymentMethod.Venmo), new SkiaSharp.SKColor(0, 135, 197));
        Add("Other", other, Slate);
        PaySeries = slices.ToArray();
    }

    private void BuildTrendChart()
    {
        // The Today view plots 13 hourly buckets from 8:00 through 20:00 (`Range(8, 13)`). Orders
        // created in other hours are left out.
        TrendY = new[] { MoneyAxis() };
        if (Period == "Today")
        {
            var hours = Enumerable.Range(8, 13).ToArray();
            TrendX = new[]
            {
                new Axis
                {
                    Labels = hours.Select(h => $"{h}:00").ToArray(),
                    LabelsPaint = AxisPaint()
                }
            };
            TrendSeries = new ISeries[]
            {
                new ColumnSeries<decimal>
                {
                    Name = "Sales",
                    Values = hours.Select(h => _orders.Where(o => o.CreatedAt.Hour == h).Sum(o => o.Total)).ToArray(),
                    Fill = Paint(Teal),
                    MaxBarWidth = 28
                }
            };
            return;
        }

        var days = new List<DateTime>();
        // Builds one entry per calendar day, with both ends included. If `FromDate` is after
        // `ToDate`, the loop adds nothing and today is used instead.
        for (var d = FromDate.Date; d <= ToDate.Date; d = d.AddDays(1)) days.Add(d);
        if (days.Count == 0) days.Add(DateTime.Today);

        TrendX = new[]
        {
            new Axis
            {
                // Ranges over 14 days use short "M/d" labels, and ranges over 10 days rotate the
                // labels 30°. For example, 12 days show "ddd d" labels rotated.
                Labels = days.Select(d => d.ToString(days.Count > 14 ? "M/d" : "ddd d")).ToArray(),
                LabelsRotation = days.Count > 10 ? 30 : 0,
                LabelsPaint = AxisPaint()
            }
        };
        TrendSeries = new ISeries[]
        {
            new ColumnSeries<decimal>
            {
                // Each day's bar is the sum of totals of orders whose `CreatedAt.Date` equals that
                // day; every order list is scanned once per day.
                Name = "Sales",
                Values = days.Select(d => _orders.Where(o => o.CreatedAt.Date == d).Sum(o => o.Total)).ToArray(),
                Fill = Paint(Teal),
                MaxBarWidth = 36
            }
        };
    }

    private void BuildEmployeeVisuals()
    {
        // Orders with no employee are grouped under id 0. Each group's name is the first non-blank
        // employee name in it, or "Unassigned".
        var sold = _orders.GroupBy(o => o.EmployeeId ?? 0)
            .ToDictionary(g => g.Key, g => new EmployeeReportRow
            {
                EmployeeId = g.Key,
                Name = g.Select(x => x.Employee?.FullName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Unassigned",
                Tickets = g.Count(),
                Total = g.Sum(x => x.Total),
                Cash = g.Sum(x => SalePayMix.Amount(x, PaymentMethod.Cash)),
                Card = g.Sum(x => SalePayMix.Amount(x, PaymentMethod.Card)),
                Check = g.Sum(x => SalePayMix.Amount(x, PaymentMethod.Check))
            });
        // Every staff member gets a row, with zero sales if they sold nothing. Matched rows take
        // the staff record's current name.
        var rows = _staff.Select(e => sold.TryGetValue(e.Id, out var r)
                ? r with { Name = e.FullName, EmployeeId = e.Id }
                : new EmployeeReportRow { EmployeeId = e.Id, Name = e.FullName })
            .ToList();
        // The id-0 bucket is appended when present. Groups for other ids not found in `_staff` get
        // no row.
        if (sold.TryGetValue(0, out var unknown)) rows.Add(unknown);
        // Rows are ordered by total, highest first, with name breaking ties.
        rows = rows.OrderByDescending(r => r.Total).ThenBy(r => r.Name).ToList();

        // The total mode shows one "All cashiers" row built from the store-wide totals rather than
        // a sum of the rows, plotted as a single "Store" column.
        if (IsEmployeeTotal)
        {
            var total = new EmployeeReportRow
            {
                EmployeeId = null,
                Name = "All cashiers",
                Tickets = TicketCount,
                Total = Revenue,
                Cash = CashTotal,
                Card = CardTotal,
                Check = CheckTotal
            };
            EmployeeRows = new ObservableCollection<EmployeeReportRow>(new[] { total });
            EmployeeX = new[]
            {
                new Axis { Labels = new[] { "Store" }, LabelsPaint = AxisPaint() }
            };
            EmployeeY = new[] { MoneyAxis() };
            EmployeeSeries = new ISeries[]
            {
                Bar("Cash", new[] { CashTotal }, Teal),
                Bar("Card", new[] { CardTotal }, Coral),
                Bar("Check", new[] { CheckTotal }, Gold)
            };
            return;
        }

        EmployeeRows = new ObservableCollection<EmployeeReportRow>(rows);
        // `DefaultIfEmpty` supplies a single "None" label when there are no rows, while the series
        // arrays below are then empty.
        var labels = rows.Select(r => ShortLabel(r.Name)).DefaultIfEmpty("None").ToArray();
        EmployeeX = new[]
        {
            new Axis
            {
                Labels = labels,
                LabelsRotation = labels.Length > 4 ? 20 : 0,
                LabelsPaint = AxisPaint()
            }
        };
        EmployeeY = new[] { MoneyAxis() };
        EmployeeSeries = new ISeries[]
        {
            Bar("Cash", rows.Select(r => r.Cash).ToArray(), Teal),
            Bar("Card", rows.Select(r => r.Card).ToArray(), Coral),
            Bar("Check", rows.Select(r => r.Check).ToArray(), Gold)
        };
    }

    [RelayCommand]
    private void ClearProductSearch() => ProductSearch = string.Empty;

    private void ApplyProductSearch()
    {
        // Only the AllSold view is filtered; other views keep their current `ProductRows`.
        if (ProductView != "AllSold")
            return;
        var q = (ProductSearch ?? string.Empty).Trim();
        IEnumerable<ProductReportRow> filtered = _allSoldRows;
        if (q.Length > 0)
        {
            // Name and SoldBy are always searched. Sku and Barcode are searched only when
            // non-blank.
            filtered = filtered.Where(r =>
                r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.SoldBy.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(r.Sku) &&
                    r.Sku.Contains(q, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(r.Barcode) &&
                    r.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }

        ProductRows = new ObservableCollection<ProductReportRow>(filtered);
        OnPropertyChanged(nameof(ProductAllHint));
    }

    /// <summary>
    /// Returns a badge and a pill text for a sale. Voided comes first, then full or partial
    /// refunds, and only then the manual flag; a plain sale gets "Sold" with an empty pill.
    /// </summary>
    internal static (string Badge, string Pill) SaleMarker(OrderStatus status, bool manual) =>
        status switch
        {
            OrderStatus.Voided => ("Void", "Void"),
            OrderStatus.Refunded or OrderStatus.PartialRefund => ("Return", "Return"),
            _ when manual => ("Manual", "Manual"),
            _ => ("Sold", string.Empty)
        };
}
