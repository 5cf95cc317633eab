using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.ViewModels;

/// <summary>
/// On-screen copy of a ticket's receipt (Reports ticket detail, customer history). When opened
/// from a product audit, the lines of that product are marked.
/// </summary>
public sealed class TicketReceiptPreview
{
    public string StoreName { get; init; } = string.Empty;
    public string StoreContact { get; init; } = string.Empty;
    public string OrderNumber { get; init; } = string.Empty;
    public string WhenText { get; init; } = string.Empty;
    public string CashierName { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public IReadOnlyList<TicketReceiptPreviewLine> Lines { get; init; } = Array.Empty<TicketReceiptPreviewLine>();
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
    public string PaymentText { get; init; } = string.Empty;
    public bool HasDiscount => Discount > 0m;

    public static TicketReceiptPreview From(SaleOrder order, SalonSettings settings,
        int? productId = null, string? matchName = null, string? sku = null)
    {
        var marked = productId is > 0 || !string.IsNullOrWhiteSpace(matchName) || !string.IsNullOrWhiteSpace(sku)
            ? MatchingLines(order, productId ?? 0, matchName, sku)
            : Array.Empty<SaleLine>();
        return new TicketReceiptPreview
        {
            StoreName = settings.SalonName,
            StoreContact = string.Join("  ·  ", new[] { settings.Address, settings.Phone }.Where(s => !string.IsNullOrWhiteSpace(s))),
            OrderNumber = order.OrderNumber,
            WhenText = (order.PaidAt ?? order.CreatedAt).ToString("MMM d, yyyy  h:mm tt"),
            CashierName = order.Employee?.FullName ?? string.Empty,
            CustomerName = string.IsNullOrWhiteSpace(order.Customer?.FullName) ? "Walk-in" : order.Customer.FullName,
            StatusText = order.Status == OrderStatus.Paid ? string.Empty : order.Status.ToString(),
            Lines = order.Lines.Where(l => l.Quantity != 0m).Select(l => new TicketReceiptPreviewLine(
                l.ReceiptName(settings.ShowSkuOnReceipt),
                $"{l.Quantity:0.##} × {l.UnitPrice:C}",
                l.LineTotal.ToString("C"),
                marked.Contains(l))).ToList(),
            Subtotal = order.Subtotal,
            Discount = order.DiscountTotal,
            Tax = order.TaxTotal,
            Total = order.Total,
            PaymentText = SalePayMix.ReceiptLines(order),
        };
    }

    /// <summary>
    /// Lines of the ticket that are the audited product: the same catalog id (never for typed
    /// open items, which share one id), the same SKU, or the same name ignoring case.
    /// </summary>
    public static IReadOnlyList<SaleLine> MatchingLines(SaleOrder order, int productId, string? matchName, string? sku = null)
    {
        var name = (matchName ?? string.Empty).Trim();
        var code = (sku ?? string.Empty).Trim();
        return order.Lines.Where(l => l.Quantity != 0m
                && ((!l.IsManual && productId > 0 && l.ProductId == productId)
                    || (code.Length > 0 && !l.IsManual && string.Equals((l.Sku ?? string.Empty).Trim(), code, StringComparison.OrdinalIgnoreCase))
                    || (name.Length > 0 && string.Equals((l.ProductName ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }
}

/// <summary>One printed line of a <see cref="TicketReceiptPreview"/>; IsMatch marks the audited product.</summary>
public sealed record TicketReceiptPreviewLine(string Name, string QtyText, string AmountText, bool IsMatch);
