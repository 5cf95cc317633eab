/*
 * Builds the profit-and-loss visuals for the reports view: a sales, cost and profit chart over the
 * selected period, a donut of profit or loss against cost, and a table of up to twenty rows picked
 * by the current PnlView mode. BuildPnLVisuals calls BuildPnLChart first, then fills the donut and
 * rows from the loaded orders, the missing-cost report and the existing totals. The cost of a line
 * comes from the line itself, then a shelf cost map, then the catalog. Static helpers build the
 * series, axes and paints.
 */
using System.Collections.ObjectModel;
using dalsaNo.Models;
using dalsaNo.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace dalsaNo.ViewModels;

public partial class ReportsViewModel : Base.ViewModelBase, Base.IDeskRefresh
{
    private void BuildPnLVisuals()
    {
        BuildPnLChart();

        // A negative Profit is shown by its absolute value as a Loss slice, because Pie clamps
        // negative values to zero.
        PnlMixSeries = Profit >= 0
            ? [Pie("Gross profit", Profit, Teal), Pie("Cost", CostTotal, Slate)]
            : [Pie("Loss", Math.Abs(Profit), Coral), Pie("Cost", CostTotal, Slate)];

        List<ProfitReportRow> rows;
        if (PnlView == "Product")
        {
            // Lines from every order are grouped by product name ignoring case, so "Tea" and "tea"
            // form one row; the twenty most profitable are kept.
            rows = _orders.SelectMany(o => o.Lines).GroupBy(l => l.ProductName, StringComparer.OrdinalIgnoreCase)
                .Select(ToProductProfitRow)
                .OrderByDescending(r => r.Profit)
                .Take(20).ToList();
        }
        else if (PnlView == "Loss")
        {
            // Only lines with a negative margin are kept before grouping, so each row sums just a
            // product's losing lines; ascending order puts the biggest loss first.
            rows = _orders.SelectMany(o => o.Lines)
                .Select(LineMargin)
                .Where(x => x.Profit < 0)
                .GroupBy(x => x.Line.ProductName, x => x.Line, StringComparer.OrdinalIgnoreCase)
                .Select(ToProductProfitRow)
                .OrderBy(r => r.Profit)
                .Take(20).ToList();
        }
        else if (PnlView == "Missing")
        {
            // These rows have zero sales and are ordered by the report's Cost, largest first.
            rows = _missingReport.OrderByDescending(p => p.Cost).Take(20)
                .Select(p => new ProfitReportRow { Name = p.Name, Detail = $"{p.Quantity:0.##} in stock · no cost", Sales = 0, Cost = p.Cost })
                .ToList();
        }
        else
        {
            // Daily or Time — by hour for today, otherwise by day in range
            var days = new List<DateTime>();
            if (Period == "Today")
            {
                // Range(8, 13) gives hours 8 through 20; hours with no sales are dropped.
                rows = Enumerable.Range(8, 13).Select(ToHourProfitRow).Where(r => r.Sales > 0).ToList();
            }
            else
            {
                // If FromDate is after ToDate no days are added and the table stays empty.
                for (var d = FromDate.Date; d <= ToDate.Date; d = d.AddDays(1))
                    days.Add(d);

                rows = days.Select(ProfitDay).ToList();
            }
        }

        ProfitRows = new ObservableCollection<ProfitReportRow>(rows);
    }

    private void BuildPnLChart()
    {
        string[] labels;
        decimal[] salesData;
        decimal[] costData;

        if (Period == "Today")
        {
            var hours = Enumerable.Range(8, 13).ToArray();
            labels = hours.Select(h => $"{h}:00").ToArray();
            // Orders are matched on hour alone, so each bucket sums every loaded order created in
            // that hour.
            salesData = hours.Select(h => _orders.Where(o => o.CreatedAt.Hour == h).SelectMany(o => o.Lines).Sum(l => l.LineTotal)).ToArray();
            costData = hours.Select(h => _orders.Where(o => o.CreatedAt.Hour == h).SelectMany(o => o.Lines).Sum(LineCost)).ToArray();
        }
        else
        {
            var days = new List<DateTime>();
            for (var d = FromDate.Date; d <= ToDate.Date; d = d.AddDays(1)) days.Add(d);
            // An empty range falls back to today so the chart still has one point.
            if (days.Count == 0) days.Add(DateTime.Today);

            // More than 14 days switches to compact labels such as "3/7"; otherwise labels read
            // like "Tue 7".
            labels = days.Select(d => d.ToString(days.Count > 14 ? "M/d" : "ddd d")).ToArray();
            salesData = days.Select(d => _orders.Where(o => o.CreatedAt.Date == d).SelectMany(o => o.Lines).Sum(l => l.LineTotal)).ToArray();
            costData = days.Select(d => _orders.Where(o => o.CreatedAt.Date == d).SelectMany(o => o.Lines).Sum(LineCost)).ToArray();
        }

        // Profit per bucket is sales minus cost, e.g. 120 - 80 = 40.
        var profitData = salesData.Zip(costData, (s, c) => s - c).ToArray();

        // Labels are rotated 30 degrees once there are more than ten.
        PnlX = [new Axis { Labels = labels, LabelsRotation = labels.Length > 10 ? 30 : 0, LabelsPaint = AxisPaint() }];
        // This axis sets no minimum so negative profit can drop below zero.
        PnlY = [PnLAxis()];

        PnlSeries =
        [
            new ColumnSeries<decimal> { Name = "Sales", Values = salesData, Fill = Paint(Teal), MaxBarWidth = 22 },
            new ColumnSeries<decimal> { Name = "Cost", Values = costData, Fill = Paint(Slate), MaxBarWidth = 22 },
            new LineSeries<decimal>
            {
                Name = "Profit", Values = profitData,
                Stroke = new SolidColorPaint(Coral, 4), Fill = null,
                GeometrySize = 10, GeometryFill = Paint(Coral), GeometryStroke = new SolidColorPaint(Coral, 2)
            }
        ];
    }

    /// <summary>
    /// Cost source precedence: line UnitCost, then a positive shelf cost, then catalog Cost; e.g.
    /// UnitCost 0, shelf 2.50, quantity 3 gives 7.50. A product found nowhere costs 0.
    /// </summary>
    private decimal LineCost(SaleLine line)
    {
        if (line.UnitCost > 0)
            return Math.Round(line.UnitCost * line.Quantity, 2);

        if (_shelfCost.TryGetValue(line.ProductId, out var shelfUnitCost) && shelfUnitCost > 0)
            return Math.Round(shelfUnitCost * line.Quantity, 2);

        var product = _catalog.FirstOrDefault(p => p.Id == line.ProductId);
        return product is null ? 0m : Math.Round(product.Cost * line.Quantity, 2);
    }

    /// <summary>
    /// For example, profit 25 on sales 200 gives 12.5; zero or negative sales return 0 instead of
    /// dividing.
    /// </summary>
    private static decimal Pct(decimal profit, decimal sales) =>
        sales > 0 ? Math.Round(profit / sales * 100, 1) : 0;

    /// <summary>
    /// Names longer than 16 characters become the first 15 plus an ellipsis, still 16 characters.
    /// </summary>
    private static string ShortLabel(string name) =>
        name.Length > 16 ? name[..15] + "…" : name;

    private static PieSeries<decimal> Pie(string name, decimal value, SKColor color) =>
        new()
        {
            Name = name,
            Values = [Math.Max(0, value)],
            Fill = Paint(color),
            InnerRadius = 48
        };

    /// <summary>
    /// An empty values array is replaced by a single zero.
    /// </summary>
    private static StackedColumnSeries<decimal> Bar(string name, decimal[] values, SKColor color) =>
        new()
        {
            Name = name,
            Values = values.Length == 0 ? [0] : values,
            Fill = Paint(color),
            MaxBarWidth = 42
        };

    private static Axis MoneyAxis() =>
        new()
        { 
            Labeler = v => v.ToString("C0"), 
            MinLimit = 0,
            LabelsPaint = AxisPaint() 
        };
        
    private static Axis PnLAxis() =>
        new()
        { 
            Labeler = v => v.ToString("C0"), 
            LabelsPaint = AxisPaint() 
        };


    private static Axis QtyAxis() =>
        new()
        { 
            Labeler = v => v.ToString("0"), 
            MinLimit = 0, 
            LabelsPaint = AxisPaint() 
        };

    private static SolidColorPaint Paint(SKColor color) => new(color);

    private static SolidColorPaint AxisPaint() => new(SKColor.Parse("#5A6E6B"));
}
