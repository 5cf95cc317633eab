/*
 * Wraps a SaleOrder for list display, formatting its total, time, customer, status and payment
 * mix, and builds one ReturnLineRow per sold line so staff can pick what to return. Each line row
 * calls OnLineChanged when it changes, which raises the selection flag and the credit again;
 * SelectedPicks turns selected rows into ReturnLinePick values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.ViewModels;

/// <summary>
/// One ticket in a list (sell returns and reprints, a customer's history, a staff member's tickets),
/// with its sold lines as return picks.
/// </summary>
public sealed class EmployeeTicketRow : ObservableObject
{
    /// <summary>
    /// Private, so rows are only built through From.
    /// </summary>
    private EmployeeTicketRow(SaleOrder order)
    {
        Order = order;
        // Lines with zero or negative quantity are skipped and offer no pick. UnitShare is
        // LineTotal per unit: 3 units with a LineTotal of 9.00 give 3.00 each.
        Lines = order.Lines
            .Where(l => l.Quantity > 0m)
            .Select(l => new ReturnLineRow
            {
                LineId = l.Id,
                RemainingQty = l.Quantity,
                UnitShare = l.Quantity > 0m ? l.LineTotal / l.Quantity : 0m,
                Name = l.ReceiptName(false),
                Detail = $"{CartLine.FormatQty(l.Quantity)} × {l.UnitPrice:C}" + (l.LineDiscount > 0m ? $"  ·  -{l.LineDiscount:C}" : string.Empty),
                Changed = OnLineChanged,
            })
            .ToList();
    }

    public static EmployeeTicketRow From(SaleOrder order) => new(order);

    public SaleOrder Order { get; }
    public int Id => Order.Id;
    public IReadOnlyList<ReturnLineRow> Lines { get; }

    public string OrderNumber => Order.OrderNumber;
    public decimal Total => Order.Total;
    public string TotalText => Order.Total.ToString("C");
    /// <summary>
    /// Falls back to CreatedAt when the ticket has no paid time.
    /// </summary>
    public string WhenText => (Order.PaidAt ?? Order.CreatedAt).ToString("MMM d  h:mm tt");
    /// <summary>
    /// A blank or whitespace customer name reads as Walk-in, the same as no customer.
    /// </summary>
    public string CustomerName => string.IsNullOrWhiteSpace(Order.Customer?.FullName) ? "Walk-in" : Order.Customer.FullName;
    public string EmployeeName => Order.Employee?.FullName ?? string.Empty;
    /// <summary>
    /// Every status not listed, Paid included, reads as Paid.
    /// </summary>
    public string StatusText => Order.Status switch
    {
        OrderStatus.PartialRefund => "Part returned",
        OrderStatus.Refunded => "Returned",
        OrderStatus.Voided => "Voided",
        OrderStatus.Open => "Open",
        _ => "Paid"
    };
    /// <summary>
    /// Distinct collapses repeated methods, so two card payments show one name.
    /// </summary>
    public string PayText => string.Join(" + ", SalePayMix.Effective(Order).Select(p => CheckoutPayments.Name(p.Method)).Distinct());
    public string ItemsText
    {
        get
        {
            var units = Order.Lines.Sum(l => l.Quantity);
            // Counts units, not lines; fractions show up to two decimals, so 2.5 gives "2.5 items"
            // and 0 gives "0 items".
            return units == 1m ? "1 item" : $"{units:0.##} items";
        }
    }

    public bool HasSelection => Lines.Any(l => l.IsSelected && l.ReturnQty > 0m);

    /// <summary>
    /// What the picked lines give back: their share of the ticket total, tax included, worked out
    /// as the return service credits it.
    /// </summary>
    public decimal SelectedCredit
    {
        get
        {
            var picked = Lines.Sum(l => l.SelectedMerchandise);
            if (picked <= 0m) return 0m;
            var lineSum = Order.Lines.Sum(l => l.LineTotal);
            // Share is the picked merchandise over the sum of line totals, capped at 1; a ticket
            // whose lines sum to nearly zero counts as fully returned.
            var share = lineSum > 0.0001m ? Math.Min(1m, picked / lineSum) : 1m;
            // At 99.9% or more the exact ticket total is credited so rounding cannot strand a
            // cent; otherwise the total, tax included, is scaled and rounded to cents. Example:
            // lines summing 20.00, picked 5.00, total 21.60 give share 0.25 and credit 5.40.
            return share >= 0.999m ? Order.Total : Math.Round(Order.Total * share, 2);
        }
    }

    public string SelectedCreditText => SelectedCredit.ToString("C");

    public IReadOnlyList<ReturnLinePick> SelectedPicks() =>
        Lines.Where(l => l.IsSelected && l.ReturnQty > 0m)
            .Select(l => new ReturnLinePick(l.LineId, l.ReturnQty))
            .ToList();

    /// <summary>
    /// Set as each line row's Changed callback; without it the credit text and HasSelection would
    /// not update when a pick changes.
    /// </summary>
    private void OnLineChanged()
    {
        OnPropertyChanged(nameof(SelectedCredit));
        OnPropertyChanged(nameof(SelectedCreditText));
        OnPropertyChanged(nameof(HasSelection));
    }
}
