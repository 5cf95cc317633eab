namespace dalsaNo.Helpers;

/// <summary>The printed and texted forms of a report snapshot.</summary>
public static class ReportTextBuilder
{
    private const string Rule = "--------------------------------";

    public static IReadOnlyList<string> PrintLines(ReportSnapshot report)
    {
        // The print time is now, not the end of the report's period.
        var lines = new List<string>
        {
            report.StoreName,
            $"{report.Tab.ToUpperInvariant()} REPORT",
            report.PeriodLabel,
            $"Printed {DateTime.Now:g}",
            Rule,
            $"Sales       {report.Revenue:C}",
            $"Tickets     {report.Tickets}",
            $"Cash        {report.Cash:C}",
            $"Card        {report.Card:C}",
            $"Check       {report.Check:C}",
            $"Other       {report.OtherPay:C}",
        };
        // Cost and profit only appear when the snapshot includes cost.
        if (report.IncludeCost)
        {
            lines.Add($"Cost        {report.Cost:C}");
            lines.Add($"Profit      {report.Profit:C}  ({report.MarginPercent:0.#}%)");
        }

        lines.Add(Rule);
        if (!string.IsNullOrWhiteSpace(report.DetailTitle))
            lines.Add(report.DetailTitle);
        // The match is exact and case-sensitive. Any other tab prints the per-employee lines.
        switch (report.Tab)
        {
            case "Products":
                lines.AddRange(report.Products.Select(p => $"{p.Name}  {p.ValueText}  {p.Detail}"));
                break;
            case "Profit":
                lines.AddRange(report.Profits.Select(p => $"{p.Name}  sales {p.Sales:C}  cost {p.Cost:C}  profit {p.Profit:C}"));
                break;
            case "Audit":
                lines.AddRange(report.Audits);
                break;
            default:
                lines.AddRange(report.Employees.Select(e =>
                    $"{e.Name}  {e.Tickets} tickets  {e.Total:C}  (cash {e.Cash:C} · card {e.Card:C} · check {e.Check:C})"));
                break;
        }

        return lines;
    }

    /// <summary>A short text: the period's takings, the pay mix, profit when shown, and the top staff.</summary>
    public static string SmsBody(ReportSnapshot report)
    {
        var lines = new List<string>
        {
            $"{report.StoreName} · {report.PeriodLabel}",
            $"Sales {report.Revenue:C} · {report.Tickets} tickets",
            $"Cash {report.Cash:C} · Card {report.Card:C} · Check {report.Check:C} · Other {report.OtherPay:C}",
        };
        if (report.IncludeCost)
            lines.Add($"Profit {report.Profit:C} ({report.MarginPercent:0.#}%)");
        // The top three staff by total, among those with tickets. Ties keep input order.
        lines.AddRange(report.Employees.Where(e => e.Tickets > 0).OrderByDescending(e => e.Total).Take(3)
            .Select(e => $"{e.Name}: {e.Total:C}"));
        return string.Join("\n", lines);
    }
}
