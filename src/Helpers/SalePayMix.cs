using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// How a ticket was paid: its split tenders, or, for a ticket with none saved, one tender of its
/// payment method for the whole total.
/// </summary>
public static class SalePayMix
{
    public static IReadOnlyList<SalePayment> Effective(SaleOrder order)
    {
        if (order.Payments is { Count: > 0 })
            return order.Payments.ToList();
        return order.Total > 0m
            ? new[] { new SalePayment { Method = order.PaymentMethod, Amount = order.Total } }
            : Array.Empty<SalePayment>();
    }

    /// <summary>What the ticket took by this method.</summary>
    public static decimal Amount(SaleOrder order, PaymentMethod method) =>
        Effective(order).Where(p => p.Method == method).Sum(p => p.Amount);

    /// <summary>Cash kept in the drawer: the cash tenders (change already handed back).</summary>
    public static decimal CashInDrawer(SaleOrder order) => Amount(order, PaymentMethod.Cash);

    /// <summary>One text line per tender, for SMS and plain receipts.</summary>
    public static string ReceiptLines(SaleOrder order) =>
        string.Join("\n", Effective(order).Select(p => string.IsNullOrWhiteSpace(p.GiftCardCode)
            ? $"{CheckoutPayments.Name(p.Method)} {p.Amount:C}"
            : $"{CheckoutPayments.Name(p.Method)} {p.GiftCardCode} {p.Amount:C}"));
}
