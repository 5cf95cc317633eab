using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// Collapses receipt lines that share brand, type and net unit price into one row.
///
/// A set is collapsed only when there are at least <see cref="MinShadeCount"/> lines of it, so
/// a few lines of the same product still print itemized.
/// </summary>
public static class ReceiptLineGrouper
{
    public const int MinShadeCount = 4;

    public const string GroupNote =
        "Shades stay on this register. Scan this receipt to return or exchange one bottle.";

    public static IReadOnlyList<ReceiptPrintRow> Build(IEnumerable<SaleLine> lines,
        SalonSettings settings)
    {
        // Zero-quantity lines are dropped before anything else, so they never print and never
        // count toward a set's size; a null sequence yields an empty receipt.
        List<SaleLine> all = (lines ?? Array.Empty<SaleLine>()).Where(l => l.Quantity != 0m).ToList();
        if (all.Count == 0) return Array.Empty<ReceiptPrintRow>();

        // Grouping off: every line stands alone, in its original order.
        if (!settings.GroupSimilarOnReceipt)
            return all.Select(l => FromSingle(l, settings.ShowSkuOnReceipt)).ToList();

        // Manual lines, gift lines and lines without a brand have no group key, so those
        // lines print on their own, in order.
        List<(SaleLine line, int index, string? key)> keyed = all
            .Select((line, index) => (line, index, key: GroupKey(line))).ToList();

        // Counts lines per key across the whole ticket, not per run of neighbours, so four
        // matching lines scattered between other items still collapse.
        var segments = keyed.Where(x => x.key != null)
            .GroupBy(x => x.key!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Indexed like keyed, so a line pulled into an earlier group is skipped when the outer
        // loop reaches it.
        var consumed = new bool[all.Count];
        var rows = new List<ReceiptPrintRow>(all.Count);

        for (int i = 0; i < keyed.Count; i++)
        {
            if (consumed[i]) continue;
            string? key = keyed[i].key;

            bool groupable = key != null && segments.TryGetValue(key, out int shadeCount)
                             && shadeCount >= MinShadeCount;

            if (!groupable)
            {
                rows.Add(FromSingle(keyed[i].line, settings.ShowSkuOnReceipt));
                consumed[i] = true;
                continue;
            }

            // Gather every line of this set — wherever it appears on the ticket — into one row.
            var members = new List<SaleLine>();
            // Starts at i because every earlier line with this key was already consumed when the
            // first one was met; the group row takes the position of its first member.
            for (int j = i; j < keyed.Count; j++)
            {
                if (consumed[j] || keyed[j].key == null) continue;
                if (!string.Equals(keyed[j].key, key, StringComparison.OrdinalIgnoreCase)) continue;

                members.Add(keyed[j].line);
                consumed[j] = true;
            }
            rows.Add(FromGroup(members));
        }
        return rows;
    }

    /// True when any row on the ticket is a rolled-up set — the trigger for showing
    /// <see cref="GroupNote"/>.
    public static bool HasGrouped(IEnumerable<ReceiptPrintRow> rows) => rows.Any(r => r.Grouped);

    /// Quantity for a receipt line — whole numbers print bare, otherwise up to three decimals.
    public static string FormatQty(decimal quantity) =>
        quantity == decimal.Truncate(quantity)
            ? quantity.ToString("0")
            : quantity.ToString("0.###");

    private static ReceiptPrintRow FromSingle(SaleLine line, bool showSku) =>
        new(
            QtyText:    FormatQty(line.Quantity),
            Name:       line.ReceiptName(showSku),
            Quantity:   line.Quantity,
            UnitPrice:  line.UnitPrice,
            Amount:     line.LineTotal,
            Discount:   line.LineDiscount,
            Grouped:    false,
            ShadeCount: 1);

    private static ReceiptPrintRow FromGroup(List<SaleLine> members)
    {
        decimal qty      = members.Sum(l => l.Quantity);
        decimal amount   = members.Sum(l => l.LineTotal);
        decimal discount = members.Sum(l => l.LineDiscount);

        string brand = BrandOf(members[0]);
        string type  = TypeOf(members[0]);
        // Brand alone when no type is set, since the set has no shade names to list.
        string name  = string.IsNullOrWhiteSpace(type) ? brand : brand + " " + type;

        // Every member shares one net unit price (it is part of the segment key).
        decimal unit = members[0].UnitPrice;

        return new ReceiptPrintRow(FormatQty(qty), name, qty, unit, amount, discount,
                                   Grouped: true, ShadeCount: members.Count);
    }

    /// <summary>
    /// Groups on Brand + Type + net unit price. Manual lines, gift lines and lines without a
    /// brand fall back to their own row — better an itemized line than a nameless set.
    /// </summary>
    private static string? GroupKey(SaleLine line)
    {
        if (line.IsManual) return null;

        if (string.Equals((line.Sku ?? string.Empty).Trim(), "GIFT",
                StringComparison.OrdinalIgnoreCase))
            return null;

        string brand = BrandOf(line);
        if (string.IsNullOrWhiteSpace(brand)) return null;

        string type = TypeOf(line);
        // Net unit price after discount, rounded to cents: a line total of 20.00 over quantity 3
        // gives 6.67, so lines with different discounts stay apart.
        decimal unit = line.Quantity == 0 ? line.UnitPrice : Math.Round(line.LineTotal / line.Quantity, 2);

        // Newline separators keep brand, type and price from running together, so "A B" plus "C"
        // differs from "A" plus "B C".
        return $"{brand}\n{type}\n{unit:0.00}";
    }

    private static string BrandOf(SaleLine line) => First(line.Brand, line.Product?.Brand);
    private static string TypeOf(SaleLine line)  => First(line.ProductType, line.Product?.ProductType);

    private static string First(params string?[] values)
    {
        foreach (string? v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return string.Empty;
    }
}
