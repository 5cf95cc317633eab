/*
 * Turns a parked sale into display strings: the customer name, or "Walk-in" when blank, and an
 * item count with the money total.
 */
using dalsaNo.Models;

namespace dalsaNo.ViewModels;

/// <summary>Checkout-parked ticket shown as a chip on the POS.</summary>
public sealed class PausedSaleChip
{
    public PausedSaleChip(SaleOrder ticket)
    {
        Ticket = ticket;
        var name = ticket.Customer?.FullName;
        Title = string.IsNullOrWhiteSpace(name) ? "Walk-in" : name.Trim();
        var items = ticket.Lines?.Sum(l => l.Quantity) ?? 0m;
        // Quantities may be fractional, so 2.5 units reads "2.5 items".
        var units = items == 1m ? "1 item" : $"{items:0.##} items";
        Detail = $"{units} · {ticket.Total:C}";
    }

    public SaleOrder Ticket { get; }
    public string Title { get; }
    public string Detail { get; }
}
