/*
 * Holds the row shapes the reports screen binds to: SMS recipients, sales per staff member,
 * product audit entries, employee totals, product and profit rows, and internal groups of sold
 * products. Most rows carry display-ready strings alongside the raw numbers behind them.
 * ProductAuditTrailRow turns either a sale ticket with its matching lines or an inventory
 * adjustment into one row, and both kinds fill SortAt so they can be ordered on a single timeline.
 * Sale rows get their badge and marker from ReportsViewModel.SaleMarker.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Helpers;
using dalsaNo.ViewModels.Base;
using Product = dalsaNo.Models.Product;
using SaleLine = dalsaNo.Models.SaleLine;
using SaleOrder = dalsaNo.Models.SaleOrder;
using InventoryAdjustment = dalsaNo.Models.InventoryAdjustment;

namespace dalsaNo.ViewModels;

/// <summary>Selectable customer row for manual SMS.</summary>
public partial class ReportSmsTarget : ObservableObject
{
    public string Label { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;

    /// <summary>
    /// The phone is appended only when it has non-whitespace text, after two spaces; with Phone
    /// empty, Display is just Label.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Phone)
        ? Label
        : Label + "  " + PhoneNumbers.Display(Phone);

    /// <summary>
    /// The toolkit's source generator turns this field into an IsSelected property that raises
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
}

/// <summary>Staff who sold this product.</summary>
public sealed class ProductStaffSoldRow
{
    public string Name { get; init; } = string.Empty;
    public string QtyText { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    /// <summary>
    /// The raw figure is kept beside the formatted AmountText, so code can add or compare it as a
    /// number instead of parsing the string.
    /// </summary>
    public decimal Amount { get; init; }
}

/// <summary>Every ticket / stock row that includes this product.</summary>
public sealed class ProductAuditTrailRow
{
    /// <summary>Ticket id when sold; 0 for stock adjustments.</summary>
    public int TicketId { get; init; }

    /// <summary>Catalog product id.</summary>
    public int ProductId { get; init; }

    /// <summary>Sale order of the ticket. Inventory adjustments leave it null.</summary>
    public SaleOrder? Order { get; init; }

    /// <summary>False = stock adjustment.</summary>
    public bool IsSale { get; init; }

    public string KindText { get; init; } = string.Empty;

    /// <summary>Short mark shown beside the row.</summary>
    public string Marker { get; init; } = string.Empty;

    /// <summary>
    /// This is false for adjustment rows, because FromAdjustment never sets Marker.
    /// </summary>
    public bool HasMarker => !string.IsNullOrWhiteSpace(Marker);

    /// <summary>
    /// Sales use PaidAt, falling back to CreatedAt when it is null; adjustments use their
    /// CreatedAt.
    /// </summary>
    public DateTime SortAt { get; init; }
    public string WhenText { get; init; } = string.Empty;
    public string EmployeeName { get; init; } = string.Empty;
    public string OrderNumber { get; init; } = string.Empty;
    public string ItemText { get; init; } = string.Empty;
    public string QtyText { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    /// <summary>
    /// Sale rows show the order number; adjustment rows show "Stock " plus the lowercased reason.
    /// </summary>
    public string Title => IsSale ? OrderNumber : KindText;

    /// <summary>A ticket that holds the audited product, with its matching lines.</summary>
    public static ProductAuditTrailRow FromSale((SaleOrder Order, IReadOnlyList<SaleLine> Lines) hit)
    {
        var (order, lines) = hit;
        // The badge becomes KindText and the pill becomes Marker; manual is passed as true if any
        // matching line is manual.
        var (badge, pill) = ReportsViewModel.SaleMarker(order.Status, lines.Any(l => l.IsManual));
        var when = order.PaidAt ?? order.CreatedAt;
        // The hit must contain at least one line, since ItemText uses First, which throws on an
        // empty list. ProductId takes the first positive id and is 0 when every line is manual.
        // Quantities are summed, so 2.5 and 1 give "3.5 sold".
        return new ProductAuditTrailRow
        {
            TicketId = order.Id,
            ProductId = lines.Select(l => l.ProductId).FirstOrDefault(id => id > 0),
            Order = order,
            IsSale = true,
            KindText = badge,
            Marker = pill,
            SortAt = when,
            WhenText = when.ToString("MMM d, yyyy  h:mm tt"),
            EmployeeName = order.Employee?.FullName ?? "Unassigned",
            OrderNumber = order.OrderNumber,
            ItemText = lines.First().ReceiptName(false),
            QtyText = $"{lines.Sum(l => l.Quantity):0.##} sold",
            AmountText = lines.Sum(l => l.LineTotal).ToString("C"),
        };
    }

    /// <summary>A stock change of the audited product.</summary>
    public static ProductAuditTrailRow FromAdjustment(InventoryAdjustment adjustment) => new()
    {
        ProductId = adjustment.ProductId,
        KindText = "Stock " + adjustment.Reason.ToString().ToLowerInvariant(),
        SortAt = adjustment.CreatedAt,
        WhenText = adjustment.CreatedAt.ToString("MMM d, yyyy  h:mm tt"),
        EmployeeName = adjustment.Employee?.FullName ?? string.Empty,
        ItemText = adjustment.Note ?? string.Empty,
        QtyText = $"{adjustment.QuantityDelta:+0.##;-0.##;0} → {adjustment.QuantityAfter:0.##}",
    };
}
/// <summary>
/// Holds per-employee ticket count and totals split into cash, card and check; as a record, two
/// rows with equal values compare equal.
/// </summary>
public sealed record EmployeeReportRow
{
    public int? EmployeeId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Tickets { get; init; }
    public decimal Total { get; init; }
    public decimal Cash { get; init; }
    public decimal Card { get; init; }
    public decimal Check { get; init; }
    public bool HasTickets => Tickets > 0;
}

/// <summary>
/// Unlike the other rows, its properties have setters, so a row can be filled in after it is
/// created.
/// </summary>
public sealed class ProductReportRow
{
    public string Name { get; set; } = string.Empty;
    /// <summary>SKU/barcode match key.</summary>
    public string MatchName { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string SoldBy { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    public decimal QtySold { get; set; }
    public decimal StockOnHand { get; set; }
    public string ValueText { get; set; } = string.Empty;
    public bool NamedManual { get; set; }
    /// <summary>
    /// A row with ProductId 0 and NamedManual false has neither tickets nor detail; a catalog or
    /// named manual row has tickets only once QtySold is above zero.
    /// </summary>
    public bool HasTickets => (ProductId > 0 || NamedManual) && QtySold > 0;
    public bool HasDetail => ProductId > 0 || NamedManual;
}

/// <summary>Profit/loss row: sales vs cost for one product.</summary>
public sealed class ProfitReportRow
{
    public string Name { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public decimal Sales { get; init; }
    public decimal Cost { get; init; }
    public decimal Profit { get; init; }
    public decimal MarginPercent { get; init; }
    public string ValueText { get; init; } = string.Empty;
    /// <summary>
    /// This is set on its own and is not derived from Profit here, so whoever builds the row must
    /// keep the two consistent.
    /// </summary>
    public bool IsLoss { get; init; }
}

/// <summary>Sold quantity, revenue and sellers — one product.</summary>
internal readonly record struct ProductSoldInfo(decimal Qty, decimal Sales, string SoldBy);

/// <summary>One sold product over the period — by catalog id, else by name alone (manual lines).</summary>
internal sealed class SoldGroup
{
    public int ProductId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    /// <summary>
    /// Marks a group keyed by Name alone, as ProductId has no catalog id to group by; it matches
    /// ProductReportRow.NamedManual.
    /// </summary>
    public bool NamedManual { get; init; }
    public decimal Qty { get; init; }
    public decimal Sales { get; init; }
    public string SoldBy { get; init; } = string.Empty;
}
