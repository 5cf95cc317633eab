/*
 * Builds the rows that feed the reports view: deduplicated SMS recipients, pie slices, grouped
 * sold-item rows, and profit rows per product or per hour of day. Grouped rows sum quantity, line
 * totals and LineCost over their members. Hour rows read the shared _orders list, so they reflect
 * whichever orders are loaded when called.
 */
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.ViewModels.Base;
using LiveChartsCore;
using SkiaSharp;

namespace dalsaNo.ViewModels;

public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
    private static readonly SKColor Teal = SKColor.Parse("#18746C");
    private static readonly SKColor Coral = SKColor.Parse("#E07A5F");
    private static readonly SKColor Gold = SKColor.Parse("#C9A227");
    private static readonly SKColor Slate = SKColor.Parse("#4A6670");

    /// <summary>
    /// A number is skipped if it fails E.164 normalization or if its normalized form matches an
    /// existing row; the stored phone is the trimmed input, not the normalized form.
    /// </summary>
    private static void AddSmsTarget(List<ReportSmsTarget> rows, string label, string phone)
    {
        if (!PhoneNumbers.TryNormalizeE164(phone, out var e164)) return;
        if (rows.Any(r => PhoneNumbers.TryNormalizeE164(r.Phone, out var other) && other == e164)) return;
        rows.Add(new ReportSmsTarget { Label = label, Phone = phone.Trim() });
    }

    private static void AddPieSlice(List<ISeries> slices, string name, decimal value, SKColor color)
    {
        // Amounts at or below 0.001 are dropped, so zero or negative values never become slices.
        if (value > 0.001m) slices.Add(Pie(name, value, color));
    }

    private static string SoldByLabel(IEnumerable<SaleOrder> tickets)
    {
        var names = tickets
            .Select(o => o.Employee?.FullName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n)
            .ToList();
        if (names.Count == 0) return "Unassigned";
        // Example: sorted distinct names Ann, Bob, Cy, Dee give "Ann, Bob +2"; two or fewer names
        // are simply comma-joined.
        return names.Count > 2 ? $"{names[0]}, {names[1]} +{names.Count - 2}" : string.Join(", ", names);
    }

    private SoldGroup ToSoldGroup(IGrouping<string, (SaleOrder Order, SaleLine Line)> g)
    {
        // Product, name and SKU come from the group's first line only, while quantity, sales and
        // sellers cover every line.
        var line = g.First().Line;
        var product = MatchCatalogProduct(line);
        // A manual line that matches a catalog product is treated as that product; only unmatched
        // manual lines get the open item id and an empty SKU.
        var manual = IsManualLine(line) && product is null;
        return new SoldGroup
        {
            ProductId = product?.Id ?? (manual ? _openItemId : ResolveSoldProductId(line)),
            Name = product?.Name ?? (string.IsNullOrWhiteSpace(line.ProductName) ? "Open item" : line.ProductName.Trim()),
            Sku = manual ? string.Empty : product?.Sku ?? DistinctSoldSku(line.Sku) ?? string.Empty,
            NamedManual = manual,
            Qty = g.Sum(x => x.Line.Quantity),
            Sales = g.Sum(x => x.Line.LineTotal),
            SoldBy = SoldByLabel(g.Select(x => x.Order)),
        };
    }

    private ProfitReportRow ToProductProfitRow(IGrouping<string, SaleLine> g)
    {
        // The name falls back to "Item" when every line in the group has a blank name.
        var name = g.Select(x => x.ProductName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Item";
        var sales = g.Sum(x => x.LineTotal);
        var cost = g.Sum(LineCost);
        var profit = sales - cost;
        var qty = g.Sum(x => x.Quantity);
        return new ProfitReportRow
        {
            Name = name,
            Detail = $"{qty:0.##} sold · cost {cost:C} · {Pct(profit, sales)}% margin",
            Sales = sales,
            Cost = cost,
            Profit = profit,
            MarginPercent = Pct(profit, sales),
            ValueText = profit.ToString("C"),
            IsLoss = profit < 0m,
        };
    }

    private (SaleLine Line, decimal Cost, decimal Profit) LineMargin(SaleLine line)
    {
        var cost = LineCost(line);
        // Profit is the line total minus cost, e.g. a total of 30 and a cost of 18 give 12.
        return (line, cost, line.LineTotal - cost);
    }

    private ProfitReportRow ToHourProfitRow(int hour)
    {
        // Orders are bucketed by the hour of CreatedAt across all dates, so hour 14 merges every
        // loaded order from 14:00 to 14:59 on any day.
        var lines = _orders.Where(o => o.CreatedAt.Hour == hour).SelectMany(o => o.Lines).ToList();
        var sales = lines.Sum(l => l.LineTotal);
        var cost = lines.Sum(LineCost);
        var profit = sales - cost;
        var tickets = _orders.Count(o => o.CreatedAt.Hour == hour);
        return new ProfitReportRow
        {
            Name = $"{hour}:00",
            Detail = $"{tickets} tickets · cost {cost:C}",
            Sales = sales,
            Cost = cost,
            Profit = profit,
            MarginPercent = Pct(profit, sales),
            ValueText = profit.ToString("C"),
            IsLoss = profit < 0m,
        };
    }
}
