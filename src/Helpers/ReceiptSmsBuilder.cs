/*
 * Builds a plain-text SMS receipt joined with newlines: a header of shop name, order number and
 * paid-or-created time, then item rows from ReceiptLineGrouper, the totals, payment lines from
 * SalePayMix, change and an optional footer. Because the rows come from the same grouper used for
 * printing, a collapsed set appears as one line and brings in the group note.
 */
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// Plain-text SMS copy of a receipt.
/// </summary>
public static class ReceiptSmsBuilder
{
    public static string Build(SaleOrder order, SalonSettings settings)
    {
        string shop = string.IsNullOrWhiteSpace(settings.SalonName)
            ? "brameTia POS"
            : settings.SalonName.Trim();

        string when = (order.PaidAt ?? order.CreatedAt).ToString("MMM d h:mm tt");

        var lines = new List<string>
        {
            shop,
            "Receipt " + order.OrderNumber,
            when
        };

        IReadOnlyList<ReceiptPrintRow> rows = ReceiptLineGrouper.Build(order.Lines, settings);
        const int MaxLines = 8;
        // With 11 rows, 8 are listed and the overflow line reads "+3 more".
        int shown = Math.Min(rows.Count, MaxLines);
        for (int i = 0; i < shown; i++)
        {
            ReceiptPrintRow row = rows[i];
            // Net of discount; the discount, when any, follows in parentheses.
            string disc = row.Discount > 0 ? $" (-{row.Discount:C})" : string.Empty;
            lines.Add($"{row.QtyText} {row.Name} {row.Amount:C}{disc}");
        }
        if (rows.Count > MaxLines)
            lines.Add($"+{rows.Count - MaxLines} more");

        // HasGrouped looks at every row, including those cut off by MaxLines, so the note can
        // appear when the grouped row itself is not listed.
        if (ReceiptLineGrouper.HasGrouped(rows))
            lines.Add(ReceiptLineGrouper.GroupNote);

        if (order.DiscountTotal > 0)
            lines.Add($"Discount -{order.DiscountTotal:C}");
        // A tax-exempt order shows "Tax exempt" even when TaxTotal is above zero.
        if (order.TaxExempt)
            lines.Add("Tax exempt");
        else if (order.TaxTotal > 0)
            lines.Add($"Tax {order.TaxTotal:C}");

        lines.Add($"Total {order.Total:C}");

        lines.Add(SalePayMix.ReceiptLines(order));
        if (order.ChangeDue > 0)
            lines.Add($"Change {order.ChangeDue:C}");

        if (!string.IsNullOrWhiteSpace(settings.ReceiptFooter))
            lines.Add(settings.ReceiptFooter.Trim());

        return string.Join("\n", lines);
    }
}
