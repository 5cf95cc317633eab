/*
 * Turns a period's orders into a printable tape and a CSV export. Both outputs sort tickets by
 * paid time, falling back to creation time, and skip lines with zero quantity. The tape's summary
 * figures (revenue and the tender totals) are passed in by the caller rather than summed from the
 * tickets. Both methods build the tender list from SalePayMix.Effective and CheckoutPayments.Name.
 */
using System.Globalization;
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>The day batch: every ticket line of a period, printed as a tape and saved as CSV.</summary>
public static class DayBatchBuilder
{
    /// <summary>
    /// The rule separates the header, the tickets and the totals on the tape.
    /// </summary>
    private const string Rule = "------------------------------";

    public static IReadOnlyList<string> PrintLines(string storeName, string periodLabel, IEnumerable<SaleOrder> orders,
        decimal revenue, decimal cash, decimal card, decimal check, decimal other, string title)
    {
        // The list is kept so the Tickets count below uses the same set that was printed.
        var tickets = orders.OrderBy(o => o.PaidAt ?? o.CreatedAt).ToList();
        var lines = new List<string> { storeName, title, periodLabel, Rule };
        foreach (var order in tickets)
        {
            // A ticket with no employee prints "Unassigned".
            lines.Add($"#{order.OrderNumber}  {(order.PaidAt ?? order.CreatedAt):M/d h:mm tt}  {order.Employee?.FullName ?? "Unassigned"}");
            // Only zero quantities are dropped, so negative lines such as returns still print.
            foreach (var line in order.Lines.Where(l => l.Quantity != 0m))
                lines.Add($"  {line.Quantity:0.##} x {line.ReceiptName(false)}  {line.LineTotal:C}");
            // Each method name appears once; for example, two card payments and one cash payment
            // list the card and cash names once each, in the order Effective gives.
            lines.Add($"  Total {order.Total:C}  {string.Join(" + ", SalePayMix.Effective(order).Select(p => CheckoutPayments.Name(p.Method)).Distinct())}");
        }

        lines.Add(Rule);
        // The count includes tickets whose lines were all zero quantity and so printed no items.
        lines.Add($"Tickets     {tickets.Count}");
        lines.Add($"Cash        {cash:C}");
        lines.Add($"Card        {card:C}");
        lines.Add($"Check       {check:C}");
        lines.Add($"Other       {other:C}");
        lines.Add($"TOTAL       {revenue:C}");
        return lines;
    }

    /// <summary>One row per ticket line, each with its ticket's number, time, cashier, total and tenders.</summary>
    public static string ToCsv(IEnumerable<SaleOrder> orders)
    {
        var sb = new System.Text.StringBuilder();
        // This header has 14 columns and must stay in step with the 14 values of each row below.
        sb.AppendLine("Ticket,Date,Cashier,Customer,Item,SKU,Qty,Unit price,Line total,Ticket total,Cash,Card,Check,Payment");
        foreach (var order in orders.OrderBy(o => o.PaidAt ?? o.CreatedAt))
        {
            // The tender list is built once per ticket and repeated on each of its line rows.
            var pay = string.Join(" + ", SalePayMix.Effective(order).Select(p => CheckoutPayments.Name(p.Method)).Distinct());
            foreach (var line in order.Lines.Where(l => l.Quantity != 0m))
            {
                // Ticket-level values repeat on every line row, so summing Ticket total over a
                // 3-line ticket counts that ticket three times.
                sb.AppendLine(string.Join(",", new object?[]
                {
                    order.OrderNumber, (order.PaidAt ?? order.CreatedAt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    order.Employee?.FullName, order.Customer?.FullName, line.ReceiptName(false), line.Sku,
                    line.Quantity, line.UnitPrice, line.LineTotal, order.Total,
                    SalePayMix.Amount(order, PaymentMethod.Cash), SalePayMix.Amount(order, PaymentMethod.Card),
                    SalePayMix.Amount(order, PaymentMethod.Check), pay,
                }.Select(CsvCell)));
            }
        }

        return sb.ToString();
    }

    /// <summary>A CSV cell: invariant numbers (no trailing zeros); text with a comma, quote or newline is quoted.</summary>
    public static string CsvCell(object? value)
    {
        // Decimals drop trailing zeros and round to two places: 12.50 becomes "12.5" and 3.456
        // becomes "3.46". A null becomes an empty cell.
        var text = value is decimal d ? d.ToString("0.##", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        // A cell holding Gel, pink is written as "Gel, pink", and each inner quote is doubled.
        return text.Contains(',') || text.Contains('"') || text.Contains('\n')
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }
}
