/*
 * Holds report figures and row lists in init-only properties, so the values are fixed once the
 * snapshot is built. The defaults give a store name, the Employees tab, cost included and empty
 * row lists, so a snapshot built without rows still has non-null collections to enumerate.
 */
using dalsaNo.ViewModels;

namespace dalsaNo.Helpers;

public sealed class ReportSnapshot
{
    public string  StoreName   { get; init; } = "brameTia POS";
    public string  PeriodLabel { get; init; } = string.Empty;
    public string  Tab         { get; init; } = "Employees";
    public string  DetailTitle { get; init; } = string.Empty;
    public bool    IncludeCost { get; init; } = true;

    public decimal Revenue   { get; init; }
    public decimal Profit    { get; init; }
    public decimal Cost      { get; init; }
    /// <summary>
    /// MarginPercent is stored as it is given and is not worked out here from Revenue and Profit.
    /// </summary>
    public decimal MarginPercent { get; init; }
    public int     Tickets   { get; init; }
    public decimal Cash      { get; init; }
    public decimal Card      { get; init; }
    public decimal Check     { get; init; }
    public decimal OtherPay  { get; init; }

    public IReadOnlyList<EmployeeReportRow> Employees { get; init; } = Array.Empty<EmployeeReportRow>();
    public IReadOnlyList<ProductReportRow>  Products  { get; init; } = Array.Empty<ProductReportRow>();
    public IReadOnlyList<ProfitReportRow>   Profits   { get; init; } = Array.Empty<ProfitReportRow>();
    public IReadOnlyList<string>            Audits    { get; init; } = Array.Empty<string>();
}
