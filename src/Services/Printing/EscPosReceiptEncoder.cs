/*
 * Turns a sale order and salon settings into raw ESC/POS bytes for a receipt printer. It also
 * builds a plain slip from text lines, a drawer pulse, and one array joined from several. Build
 * appends every command to one byte list in a fixed order: reset, centered header, ticket details,
 * item rows, totals, payments, notices, footer, policy, ticket code, then feed and cut. Text
 * passes through Sanitize, Clip, Wrap and PadPair so that it is ASCII and sized to the column
 * counts from Columns. Centering and size commands stay in force until changed, so each one
 * switched on is later switched off.
 */
using System.Text;
using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.Services.Printing;

internal static class EscPosReceiptEncoder
{
    public static byte[] Build(SaleOrder order, SalonSettings settings, string banner)
    {
        // Columns picks character widths from the paper and font size, e.g. wide 40 and medium 36
        // for non-58 paper at the default size. Wide serves rules, pairs and body text, and medium
        // serves the header lines.
        var (wide, medium) = Columns(ReceiptPapers.Normalize(settings.ReceiptPaper) == "THERMAL58",
            settings.ReceiptFontSize);
        var body = new List<byte>();
        body.AddRange(new byte[] { 0x1B, 0x40 }); // initialize
        body.AddRange(new byte[] { 0x1B, 0x74, 0x00 }); // code page 0
        SelectSize(body, settings.ReceiptFontSize, title: false);
        Center(body, true);
        Double(body, true);
        // The doubled name is clipped to half the width, e.g. 20 characters when wide is 40.
        Line(body, Clip(settings.SalonName, wide / 2));
        Double(body, false);
        // Double(false) and SelectSize write the same size command, so turning double off also
        // clears the LARGE scale, and SelectSize restores it.
        SelectSize(body, settings.ReceiptFontSize, title: false);
        if (!string.IsNullOrWhiteSpace(settings.ReceiptSlogan))
            foreach (var chunk in Wrap(settings.ReceiptSlogan!, medium))
                Line(body, chunk);
        if (!string.IsNullOrWhiteSpace(settings.Address))
            foreach (var chunk in Wrap(settings.Address!, medium))
                Line(body, chunk);
        if (!string.IsNullOrWhiteSpace(settings.Phone))
            foreach (var chunk in Wrap(settings.Phone!, medium))
                Line(body, chunk);
        Center(body, false);
        Rule(body, wide);
        // Order notes are printed only inside this branch, so they are left off whenever the
        // banner is blank.
        if (!string.IsNullOrWhiteSpace(banner))
        {
            Center(body, true);
            Double(body, true);
            Line(body, Clip(banner.Trim().ToUpperInvariant(), wide / 2));
            Double(body, false);
            SelectSize(body, settings.ReceiptFontSize, title: false);
            Center(body, false);
            if (!string.IsNullOrWhiteSpace(order.Notes))
                foreach (var chunk in Wrap(order.Notes, wide))
                    Line(body, chunk);
        }
        // PadPair right-aligns the value, e.g. "Ticket" and "A1001" at width 40 give "Ticket", 29
        // spaces, then "A1001".
        Line(body, PadPair("Ticket", order.OrderNumber, wide));
        if (settings.ShowDateTimeOnReceipt)
            Line(body, PadPair("When", (order.PaidAt ?? order.CreatedAt).ToString("g"), wide));
        if (settings.ShowCashierOnReceipt && !string.IsNullOrWhiteSpace(order.Employee?.FullName))
            Line(body, PadPair("Cashier", order.Employee!.FullName, wide));
        if (order.Customer != null)
            Line(body, PadPair("Customer", Clip(order.Customer.FullName, wide - 12), wide));
        Rule(body, wide);
        var rows = ReceiptLineGrouper.Build(order.Lines, settings);
        foreach (var row in rows)
        {
            foreach (var chunk in Wrap(row.Name, wide))
                Line(body, chunk);
            Line(body, PadPair($"{row.QtyText} x {row.UnitPrice:0.00}", row.Amount.ToString("0.00"), wide));
            if (row.Discount > 0m)
                Line(body, PadPair("  off", $"-{row.Discount:0.00}", wide));
        }
        if (ReceiptLineGrouper.HasGrouped(rows))
        {
            foreach (var chunk in Wrap(
                         "Shades stay on this register. Scan this receipt to return or exchange one bottle.",
                         wide))
                Line(body, chunk);
        }
        Rule(body, wide);
        Line(body, PadPair("Subtotal", order.Subtotal.ToString("0.00"), wide));
        if (order.DiscountTotal > 0m)
            Line(body, PadPair("Discount", $"-{order.DiscountTotal:0.00}", wide));
        if (order.TaxTotal > 0m)
            Line(body, PadPair("Tax", order.TaxTotal.ToString("0.00"), wide));
        Double(body, true);
        // TOTAL is printed double size, so it is padded to half the width.
        Line(body, PadPair("TOTAL", order.Total.ToString("0.00"), wide / 2));
        Double(body, false);
        SelectSize(body, settings.ReceiptFontSize, title: false);
        var splits = SalePayMix.Effective(order);
        foreach (var sp in splits)
        {
            var label = string.IsNullOrWhiteSpace(sp.GiftCardCode)
                ? CheckoutPayments.Name(sp.Method)
                : $"{CheckoutPayments.Name(sp.Method)} {sp.GiftCardCode}";
            Line(body, PadPair(label, sp.Amount.ToString("0.00"), wide));
        }
        if (order.ChangeDue > 0m)
        {
            Line(body, PadPair("Cash received", order.Tendered.ToString("0.00"), wide));
            Line(body, PadPair("Change", order.ChangeDue.ToString("0.00"), wide));
        }
        // The card notice prints only when no card split carries a note and the order is either a
        // card sale or has a positive card amount.
        if (!splits.Any(p =>
                p.Method == PaymentMethod.Card && !string.IsNullOrWhiteSpace(p.Note)))
        {
            if (order.PaymentMethod == PaymentMethod.Card ||
                SalePayMix.Amount(order, PaymentMethod.Card) > 0m)
                foreach (var chunk in Wrap(
                             "Card is recorded on this ticket. The terminal still takes the card.",
                             wide))
                    Line(body, chunk);
        }
        if (CheckoutPayments.IsPhonePay(order.PaymentMethod) ||
            splits.Any(p => CheckoutPayments.IsPhonePay(p.Method)))
        {
            foreach (var chunk in Wrap(
                         "Customer paid by phone. Cashier confirmed the transfer.",
                         wide))
                Line(body, chunk);
        }
        if (!string.IsNullOrWhiteSpace(settings.ReceiptFooter))
        {
            Rule(body, wide);
            Center(body, true);
            foreach (var chunk in Wrap(settings.ReceiptFooter, wide))
                Line(body, chunk);
            Center(body, false);
        }
        if (settings.ReceiptPolicyEnabled && !string.IsNullOrWhiteSpace(settings.ReceiptPolicyText))
        {
            Rule(body, wide);
            foreach (var chunk in Wrap(settings.ReceiptPolicyText!, wide))
                Line(body, chunk);
        }
        AppendTicketCode(body, settings, order.OrderNumber, wide);
        body.AddRange(new byte[] { 0x0A, 0x0A, 0x0A });
        body.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 }); // partial cut
        return body.ToArray();
    }

    /// <summary>
    /// The first line becomes a centered double-size title clipped to half the width (16 or 21),
    /// and later lines wrap at 32 or 42 columns. Empty strings print as blank lines, but
    /// whitespace-only lines reach Wrap, which yields nothing, so they vanish.
    /// </summary>
    public static byte[] BuildSlip(IReadOnlyList<string> lines, bool paper58)
    {
        var wide = paper58 ? 32 : 42;
        var body = new List<byte>();
        body.AddRange(new byte[] { 0x1B, 0x40 });
        body.AddRange(new byte[] { 0x1B, 0x74, 0x00 });
        var first = true;
        foreach (var line in lines)
        {
            if (first)
            {
                Center(body, true);
                Double(body, true);
                Line(body, Clip(line, Math.Max(8, wide / 2)));
                Double(body, false);
                Center(body, false);
                first = false;
                continue;
            }
            if (string.IsNullOrEmpty(line))
            {
                Line(body, string.Empty);
                continue;
            }
            foreach (var chunk in Wrap(line, wide))
                Line(body, chunk);
        }
        body.AddRange(new byte[] { 0x0A, 0x0A, 0x0A });
        body.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
        return body.ToArray();
    }
    public static byte[] DrawerPulse() =>
        new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    /// <summary>
    /// Sums the lengths, allocates once and copies the chunks in argument order; no arguments give
    /// an empty array, and a null chunk throws.
    /// </summary>
    public static byte[] Combine(params byte[][] chunks)
    {
        var total = chunks.Sum(c => c.Length);
        var result = new byte[total];
        var offset = 0;
        foreach (var chunk in chunks)
        {
            Buffer.BlockCopy(chunk, 0, result, offset, chunk.Length);
            offset += chunk.Length;
        }
        return result;
    }

    private static void Center(List<byte> body, bool on) =>
        body.AddRange(new byte[] { 0x1B, 0x61, (byte)(on ? 1 : 0) });

    private static (int wide, int medium) Columns(bool paper58, string size)
    {
        var s = ReceiptFontSizes.Normalize(size);
        if (paper58)
        {
            return s switch
            {
                "SMALL" => (36, 32),
                "LARGE" => (26, 22),
                _ => (30, 26)
            };
        }
        return s switch
        {
            "SMALL" => (48, 44),
            "LARGE" => (34, 30),
            _ => (40, 36)
        };
    }

    /// <summary>
    /// SMALL writes 1 in the font-select command and other sizes write 0. The scale byte, written
    /// with the same command Double uses, is 0x11 for titles, 0x01 for LARGE and 0 otherwise.
    /// </summary>
    private static void SelectSize(List<byte> body, string size, bool title)
    {
        var s = ReceiptFontSizes.Normalize(size);
        body.AddRange(new byte[] { 0x1B, 0x4D, (byte)(s == "SMALL" ? 1 : 0) });
        var scale = title ? (byte)0x11 : s == "LARGE" ? (byte)0x01 : (byte)0;
        body.AddRange(new byte[] { 0x1D, 0x21, scale });
    }

    private static void Double(List<byte> body, bool on) =>
        body.AddRange(new byte[] { 0x1D, 0x21, (byte)(on ? 0x11 : 0x00) });

    /// <summary>
    /// Sanitize replaces non-ASCII characters and trims both ends, so the ASCII encoding loses
    /// nothing further and edge spaces are gone before the line feed.
    /// </summary>
    private static void Line(List<byte> body, string text)
    {
        body.AddRange(Encoding.ASCII.GetBytes(Sanitize(text)));
        body.Add(0x0A);
    }

    private static void Rule(List<byte> body, int width) => Line(body, new string('-', width));

    private static void AppendTicketCode(List<byte> body, SalonSettings settings, string orderNumber, int width)
    {
        if (!ReceiptTicketCodes.IsEnabled(settings.ReceiptCodeFormat) ||
            string.IsNullOrWhiteSpace(orderNumber))
            return;
        Center(body, true);
        Line(body, Clip("Scan to return / exchange", width));
        body.AddRange(ReceiptTicketCodeEncoder.EscPos(orderNumber, settings.ReceiptCodeFormat));
        Line(body, Clip(orderNumber, width));
        Center(body, false);
    }

    /// <summary>
    /// Left text is clipped to leave room for the right text plus one space, and the gap is at
    /// least one space. For example, width 20 with a 23-character label and "12.50" clips the label
    /// to 14 and leaves a one-space gap; right text longer than the width still overruns.
    /// </summary>
    private static string PadPair(string left, string right, int width)
    {
        left = Clip(left, Math.Max(1, width - right.Length - 1));
        var gap = Math.Max(1, width - left.Length - right.Length);
        return left + new string(' ', gap) + right;
    }

    /// <summary>
    /// Greedy word wrap: width is raised to at least 8, CRLF becomes LF, and each paragraph is
    /// sanitized and packed word by word, with an empty paragraph yielding one blank line. A word
    /// longer than the width first flushes the current line and is then cut into width-sized
    /// pieces, e.g. width 8 turns "hello wonderful" into "hello", "wonderfu", "l".
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        width = Math.Max(8, width);
    var normalized = (text ?? string.Empty).Replace("\r\n", "\n");
    // Blank or whitespace-only text yields no lines at all, not even a blank line.
    if (string.IsNullOrWhiteSpace(normalized))
        yield break;
        foreach (var paragraph in normalized.Split('\n'))
        {
            var clean = Sanitize(paragraph);
            if (clean.Length == 0)
            {
                yield return string.Empty;
                continue;
            }
            var current = string.Empty;
            foreach (var word in clean.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var piece = word;
                while (piece.Length > width)
                {
                    if (current.Length > 0)
                    {
                        yield return current;
                        current = string.Empty;
                    }
                    yield return piece[..width];
                    piece = piece[width..];
                }
                if (piece.Length == 0)
                    continue;
                var candidate = current.Length == 0 ? piece : current + " " + piece;
                if (candidate.Length <= width)
                    current = candidate;
                else
                {
                    yield return current;
                    current = piece;
                }
            }
            if (current.Length > 0)
                yield return current;
        }
    }

    /// <summary>
    /// Null becomes empty, and a negative width clips to an empty string instead of throwing.
    /// </summary>
    private static string Clip(string text, int width)
    {
        var clean = Sanitize(text ?? string.Empty);
        return clean.Length <= width ? clean : clean[..Math.Max(0, width)];
    }

    /// <summary>
    /// Each character above 127 becomes "?", so a surrogate pair becomes two of them, and the
    /// result is then trimmed.
    /// </summary>
    private static string Sanitize(string text) =>
        new string(text.Select(ch => ch <= 127 ? ch : '?').ToArray()).Trim();
}
