/*
 * Prints a sale receipt, an optional letter-size invoice copy and plain text slips to the
 * configured printers, and reports each outcome as a short message string instead of throwing.
 * PrintAfterCheckoutAsync reads the settings and then skips, asks the kiosk user or prints, and
 * appends any invoice result. Receipts and invoices both go through RunPrint, and pick lists go
 * through PrintSlip. Each first tries raw ESC/POS bytes for non-letter paper on printers that
 * accept them, then falls back to a Windows driver job. For receipts that job is drawn page by
 * page by ReceiptJob, and for slips by TextSlipJob. RunPrint and PrintSlip re-enter themselves on
 * the WPF dispatcher thread when called from another thread.
 */
using System.Windows;
using System.Windows.Media;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Printing;
using System.Drawing.Printing;

namespace dalsaNo.Services;

public sealed class ReceiptPrintService : IReceiptPrintService
{
    private readonly ISalonSettingsRepository _settings;
    private readonly IKioskConfirmService _confirm;

    public ReceiptPrintService(ISalonSettingsRepository settings, IKioskConfirmService confirm)
    {
        _settings = settings;
        _confirm = confirm;
    }

    /// <summary>
    /// The result always starts with the receipt outcome, and a non-blank invoice message is
    /// appended after a single space.
    /// </summary>
    public async Task<string?> PrintAfterCheckoutAsync(SaleOrder order)
    {
        // ConfigureAwait(true) resumes on the captured context, so the confirm dialog and the
        // print calls below run where the caller awaited.
        var settings = await _settings.GetAsync().ConfigureAwait(true);
        // Only NONE and ASK are checked below, and any other normalized type prints without
        // asking.
        var type = ReceiptTypes.Normalize(settings.ReceiptType, settings.ReceiptPrinterName);

        string primary;
        // The Screen-only check comes before the missing-printer check, so the message points at
        // the receipt type first.
        if (type == "NONE")
            primary = "Receipt not printed — Settings → Receipts is Screen only. Pick Ask or Print automatically, choose a printer, then Save.";
        else if (string.IsNullOrWhiteSpace(settings.ReceiptPrinterName))
            primary = "Receipt not printed — pick a printer in Settings → Receipts, then Save.";
        else if (type == "ASK")
        {
            var go = await _confirm
                .ConfirmAsync("Receipt", $"Print receipt {order.OrderNumber}?", "Print", "Skip")
                .ConfigureAwait(true);
            // Choosing Skip still lets the invoice copy below run.
            primary = go ? Print(order, settings) : "Receipt skipped.";
        }
        else primary = Print(order, settings);

        // The invoice copy is tried in every branch, even when the receipt was not printed,
        // because it uses its own saved printer.
        var invoice = PrintInvoiceCopy(order, settings);
        return string.IsNullOrWhiteSpace(invoice) ? primary : $"{primary} {invoice}";
    }

    /// <summary>
    /// Returns null when no invoice printer is saved or the order does not want a letter invoice,
    /// and the caller then appends nothing. Any exception becomes a message instead of breaking
    /// checkout.
    /// </summary>
    private static string PrintInvoiceCopy(SaleOrder order, SalonSettings settings)
    {
        var inv = SavedPrinters.Invoice(settings);
        if (inv is null || !SavedPrinters.WantsLetterInvoice(order))
            return null;
        try
        {
            // Passing LETTER as the paper override makes RunPrint skip the ESC/POS path and render
            // one copy through the driver.
            return RunPrint(order, settings, inv, 1, "INVOICE", "LETTER");
        }
        catch (Exception ex)
        {
            return $"Invoice print failed: {ex.Message}";
        }
    }

    /// <summary>
    /// A null or blank banner marks a normal customer receipt, and only then is a store copy added.
    /// </summary>
    public string Print(SaleOrder order, SalonSettings settings, string banner = null)
    {
        var printer = settings.ReceiptPrinterName?.Trim();
        if (string.IsNullOrWhiteSpace(printer))
            return "Pick a receipt printer first.";
        try
        {
            // Zero or negative copy counts become 1 and larger ones are capped at 3, so 0 gives 1,
            // 2 stays 2 and 5 gives 3.
            var copies = Math.Clamp(settings.ReceiptCopies <= 0 ? 1 : settings.ReceiptCopies, 1, 3);
            var first = RunPrint(order, settings, printer, copies, banner);
            // The store copy is a separate job labelled STORE COPY, and because it has a banner
            // RunPrint does not add a drawer pulse to it.
            if (settings.PrintStoreCopy && string.IsNullOrWhiteSpace(banner))
            {
                var store = RunPrint(order, settings, printer, 1, "STORE COPY");
                // Success is detected by the "Printed" prefix, so a store-copy failure message
                // replaces the customer copy's success message.
                if (!store.StartsWith("Printed", StringComparison.OrdinalIgnoreCase))
                    return store;
            }
            return first;
        }
        catch (Exception ex)
        {
            // Only driver-path errors reach here, because RunPrint's ESC/POS branch catches its
            // own exceptions.
            return $"Print failed: {ex.Message}";
        }
    }

    /// <summary>Prints a list of text lines as one job.</summary>
    public string PrintSlip(string documentName, IReadOnlyList<string> lines, SalonSettings settings)
    {
        // Off the UI thread, the whole call is re-run synchronously on the WPF dispatcher and its
        // message is returned. When no Application exists, it runs on the current thread.
        if (System.Windows.Application.Current?.Dispatcher is { } appDispatcher && !appDispatcher.CheckAccess())
            return appDispatcher.Invoke(() => PrintSlip(documentName, lines, settings));

        var printer = settings.ReceiptPrinterName?.Trim();
        if (string.IsNullOrWhiteSpace(printer))
            return "Pick a receipt printer in Settings → Receipts, then Save.";
        if (lines.Count == 0)
            return "Nothing to print.";

        // A blank document name falls back to "Pick list", and the name is used both as the job
        // name and in the success message.
        var docName = string.IsNullOrWhiteSpace(documentName) ? "Pick list" : documentName.Trim();
        try
        {
            var paper = ReceiptPapers.Normalize(settings.ReceiptPaper);
            // Raw ESC/POS is tried only for non-letter paper on printers that CanUseEscPos
            // accepts.
            if (paper != "LETTER" && PrinterTarget.CanUseEscPos(printer))
            {
                try
                {
                    // The second argument selects the narrow layout when the paper is THERMAL58.
                    var ticket = EscPosReceiptEncoder.BuildSlip(lines, paper == "THERMAL58");
                    // A ticket under 16 bytes is treated as empty, and the throw sends control to
                    // the catch so the driver path prints instead.
                    if (ticket.Length < 16)
                        throw new InvalidOperationException("Pick list was empty.");
                    WinRawPrinter.Send(printer, ticket);
                    return $"Printed pick list {docName} on {printer}.";
                }
                catch (Exception)
                {
                    /* use Windows driver path below */
                }
            }

            using var pd = new PrintDocument();
            // Bind returns an error message, or null when the printer was attached to the
            // document.
            var error = WindowsPrinterJob.Bind(pd, printer);
            if (error != null)
                return error;

            pd.DocumentName = docName;
            // Virtual printers always get LETTER paper, whatever the receipt paper setting says.
            var driverPaper = PrinterTarget.IsVirtual(printer) ? "LETTER" : paper;
            WindowsPrinterJob.ApplyReceiptPaper(pd, driverPaper);

            var job = new TextSlipJob(lines, settings);
            // The handler is detached in the finally block, so the job is released from the
            // document even when Print throws.
            pd.PrintPage += job.OnPrintPage;
            try
            {
                // Print raises PrintPage repeatedly until the handler sets HasMorePages to false.
                pd.Print();
            }
            finally
            {
                pd.PrintPage -= job.OnPrintPage;
            }
            return $"Printed pick list {docName} on {printer}.";
        }
        catch (Exception ex)
        {
            return $"Print failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns a "Printed …" message or Bind's error. Exceptions from the driver path propagate,
    /// and Print and PrintInvoiceCopy turn them into messages. The copy count is clamped to 1–3 on
    /// both paths.
    /// </summary>
    private static string RunPrint(SaleOrder order, SalonSettings settings, string printer, int copies, string banner,
        string paperOverride = null)
    {
        if (System.Windows.Application.Current?.Dispatcher is { } appDispatcher && !appDispatcher.CheckAccess())
            return appDispatcher.Invoke(() => RunPrint(order, settings, printer, copies, banner, paperOverride));

        // The paper override wins over the saved receipt paper, which is how the invoice forces
        // LETTER.
        var paper = ReceiptPapers.Normalize(paperOverride ?? settings.ReceiptPaper);
        if (paper != "LETTER" && PrinterTarget.CanUseEscPos(printer))
        {
            try
            {
                var ticket = EscPosReceiptEncoder.Build(order, settings, banner);
                // A null ticket or one under 32 bytes counts as empty and falls through to the
                // driver path.
                if (ticket is null || ticket.Length < 32)
                    throw new InvalidOperationException("Receipt data was empty.");
                // The drawer pulse is added only when the setting is on, the order has a positive
                // cash amount and there is no banner. This keeps store copies and invoices from
                // opening the drawer.
                if (settings.KickDrawer && SalePayMix.Amount(order, PaymentMethod.Cash) > 0m &&
                    string.IsNullOrWhiteSpace(banner))
                {
                    ticket = EscPosReceiptEncoder.Combine(ticket, EscPosReceiptEncoder.DrawerPulse());
                }
                // Each ESC/POS copy is sent as its own raw job containing the same bytes.
                var copiesEsc = Math.Clamp(copies, 1, 3);
                for (var i = 0; i < copiesEsc; i++)
                    WinRawPrinter.Send(printer, ticket);
                // A bannered print reports the banner, for example "Printed STORE COPY on …", and
                // otherwise the order number.
                return string.IsNullOrWhiteSpace(banner)
                    ? $"Printed {order.OrderNumber} on {printer}."
                    : $"Printed {banner} on {printer}.";
            }
            catch (Exception)
            {
                /* ESC/POS failed — use Windows driver render path below */
            }
        }

        using var pd = new PrintDocument();
        var error = WindowsPrinterJob.Bind(pd, printer);
        if (error != null)
            return error;

        // On the driver path, copies are requested through PrinterSettings instead of by repeating
        // the job.
        pd.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 3);
        pd.DocumentName = string.IsNullOrWhiteSpace(order.OrderNumber) ? "Receipt" : order.OrderNumber;
        var driverPaper = PrinterTarget.IsVirtual(printer) ? "LETTER" : paper;
        WindowsPrinterJob.ApplyReceiptPaper(pd, driverPaper);

        var job = new ReceiptJob(order, settings, banner);
        pd.PrintPage += job.OnPrintPage;
        try
        {
            pd.Print();
        }
        finally
        {
            pd.PrintPage -= job.OnPrintPage;
        }
        return string.IsNullOrWhiteSpace(banner)
            ? $"Printed {order.OrderNumber} on {printer}."
            : $"Printed {banner} on {printer}.";
    }

    /// <summary>
    /// One instance lives for one driver job and keeps state between PrintPage calls. The lines are
    /// built once, the index resumes where the last page stopped, and the logo is drawn only on the
    /// first page.
    /// </summary>
    private sealed class ReceiptJob
    {
        private readonly SaleOrder _order;
        private readonly SalonSettings _settings;
        private readonly string _banner;
        /// <summary>
        /// Index of the next line to draw. It is never reset, so each page continues from the
        /// previous one.
        /// </summary>
        private int _lineIndex;
        private List<string> _lines;
        private bool _logoDrawn;

        public ReceiptJob(SaleOrder order, SalonSettings settings, string banner)
        {
            _order = order;
            _settings = settings;
            _banner = banner;
        }

        /// <summary>
        /// Each page recomputes the layout from the content box, draws as many lines as fit, and
        /// sets HasMorePages. The ticket code is drawn only after the last line.
        /// </summary>
        public void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            var g = e.Graphics;
            // Without a Graphics object nothing can be drawn, so the job ends.
            if (g is null)
            {
                e.HasMorePages = false;
                return;
            }

            var box = WindowsPrinterJob.ContentBox(e);
            var paperKind = ReceiptPapers.Normalize(_settings.ReceiptPaper);
            // Thermal papers get 10-unit side margins and the width never drops below 80. A
            // 180-wide box gives 160, and a 90-wide box gives 80.
            var sideMargin = paperKind == "LETTER" ? 0f : 10f;
            var width = Math.Max(80f, box.Width - sideMargin * 2f);
            var left = box.Left + sideMargin;
            // The base size depends on the paper and is multiplied by the font-size scale. With
            // THERMAL58 and a scale of 1.25, body text is 10pt and the title is 12.5pt.
            var baseFont = paperKind == "THERMAL58" ? 8f : paperKind == "LETTER" ? 11f : 9.5f;
            var fontSize = baseFont * ReceiptFontSizes.Scale(_settings.ReceiptFontSize);

            using var titleFont = new System.Drawing.Font("Consolas", fontSize + 2.5f, System.Drawing.FontStyle.Bold);
            using var bodyFont = new System.Drawing.Font("Consolas", fontSize, System.Drawing.FontStyle.Regular);
            using var boldFont = new System.Drawing.Font("Consolas", fontSize, System.Drawing.FontStyle.Bold);
            using var sloganFont = new System.Drawing.Font("Consolas", fontSize, System.Drawing.FontStyle.Italic);

            // Lines are wrapped once with the first page's Graphics, font and width, and later
            // pages reuse that list.
            _lines ??= BuildLines(g, bodyFont, width);
            float y = box.Top;
            var bottom = box.Bottom;

            if (!_logoDrawn)
            {
                y = DrawLogo(g, left, y, width);
                _logoDrawn = true;
            }

            while (_lineIndex < _lines.Count)
            {
                var line = _lines[_lineIndex];
                // The first line uses the title font, lines starting with "---" or "TOTAL" are
                // bold, and a line equal to the trimmed slogan is italic. A slogan only matches
                // when it fits on one wrapped line.
                var font = _lineIndex == 0
                    ? titleFont
                    : line.StartsWith("---", StringComparison.Ordinal)
                      || line.StartsWith("TOTAL", StringComparison.Ordinal)
                        ? boldFont
                        : line == (_settings.ReceiptSlogan ?? string.Empty).Trim()
                            ? sloganFont
                            : bodyFont;

                // Measuring with the width as a layout limit includes any extra height from
                // DrawString's own wrapping.
                var measured = g.MeasureString(line, font, (int)width);
                // When a line would pass the bottom the page ends and the same index resumes on
                // the next page. The very first line is drawn even if it overflows.
                if (y + measured.Height > bottom && _lineIndex > 0)
                {
                    e.HasMorePages = true;
                    return;
                }

                g.DrawString(line, font, System.Drawing.Brushes.Black,
                    new System.Drawing.RectangleF(left, y, width, measured.Height));
                y += measured.Height + 1f;
                _lineIndex++;
            }

            // Any error while drawing the ticket code is swallowed, so the receipt still finishes.
            y = DrawTicketCodeSafe(g, left, y, width, bottom);

            e.HasMorePages = false;
        }

        private float DrawTicketCodeSafe(System.Drawing.Graphics g, float left, float y, float width, float bottom)
        {
            try
            {
                return DrawTicketCode(g, left, y, width, bottom);
            }
            catch (Exception)
            {
                return y;
            }
        }

        /// <summary>
        /// Returns the y position below the logo, or the unchanged y when there is no path, no
        /// file, or any load or draw error.
        /// </summary>
        private float DrawLogo(System.Drawing.Graphics g, float left, float y, float width)
        {
            var path = _settings.ReceiptLogoPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return y;
            try
            {
                // FromFile keeps the file open for the lifetime of the image — Save would fail after print.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The image is loaded from a shared-read stream that is closed when the method
                // ends.
                using var image = System.Drawing.Image.FromStream(fs);
                // The logo fits within 62% of the width and 0.7 × DpiY in height, with at least
                // 36, keeping its aspect ratio. For example, width 160, a 400×200 image and DpiY
                // 100 give a scale of min(0.248, 0.35) = 0.248, a 99.2×49.6 logo, and a left
                // offset of 30.4.
                var maxW = width * 0.62f;
                var maxH = Math.Max(36f, g.DpiY * 0.7f);
                var scale = Math.Min(maxW / image.Width, maxH / image.Height);
                var drawW = image.Width * scale;
                var drawH = image.Height * scale;
                var x = left + (width - drawW) / 2f;
                g.DrawImage(image, x, y, drawW, drawH);
                return y + drawH + 8f;
            }
            catch
            {
                return y;
            }
        }

        /// <summary>
        /// QR codes are square, min(140, 42% of width), while other formats are 56 high and 92% of
        /// the width. At width 160 a QR code is 67.2×67.2.
        /// </summary>
        private float DrawTicketCode(System.Drawing.Graphics g, float left, float y, float width, float bottom)
        {
            if (!ReceiptTicketCodes.IsEnabled(_settings.ReceiptCodeFormat))
                return y;
            var format = ReceiptTicketCodes.Normalize(_settings.ReceiptCodeFormat);
            var height = format == "QR" ? Math.Min(140f, width * 0.42f) : 56f;
            var barWidth = format == "QR" ? height : width * 0.92f;
            // When the code plus 18 units of spacing does not fit, it is left out rather than
            // starting another page.
            if (y + height + 18f > bottom)
                return y;
            // A null bitmap from the encoder means nothing is drawn, and the bitmap is disposed
            // after drawing.
            using var pattern = ReceiptTicketCodeEncoder.Bitmap(_order.OrderNumber, format, (int)barWidth, (int)height);
            if (pattern is null)
                return y;
            var x = left + (width - barWidth) / 2f;
            g.DrawImage(pattern, x, y + 4f, barWidth, height);
            return y + height + 8f;
        }

        /// <summary>
        /// Builds every text line once, in print order: header, order details, item rows, totals,
        /// payments and notices, cash and change, footer and policy. Separators are sized by
        /// DashCount, and two-column lines come from PadRightFit.
        /// </summary>
        private List<string> BuildLines(System.Drawing.Graphics g, System.Drawing.Font font, float width)
        {
            var lines = new List<string>();
            var name = string.IsNullOrWhiteSpace(_settings.SalonName) ? "brameTia POS" : _settings.SalonName.Trim();
            AddWrapped(lines, g, font, width, name);
            if (!string.IsNullOrWhiteSpace(_settings.ReceiptSlogan))
                AddWrapped(lines, g, font, width, _settings.ReceiptSlogan.Trim());
            if (!string.IsNullOrWhiteSpace(_banner))
                AddWrapped(lines, g, font, width, _banner.Trim());
            // Order notes are printed only on bannered prints.
            if (!string.IsNullOrWhiteSpace(_banner) && !string.IsNullOrWhiteSpace(_order.Notes))
                AddWrapped(lines, g, font, width, _order.Notes.Trim());
            if (!string.IsNullOrWhiteSpace(_settings.Address))
                AddWrapped(lines, g, font, width, _settings.Address.Trim());
            if (!string.IsNullOrWhiteSpace(_settings.Phone))
                AddWrapped(lines, g, font, width, _settings.Phone.Trim());
            lines.Add(new string('-', DashCount(g, font, width)));
            lines.Add(_order.OrderNumber);
            if (_settings.ShowDateTimeOnReceipt)
                lines.Add((_order.PaidAt ?? _order.CreatedAt).ToString("g"));
            var cashier = _order.Employee?.FullName;
            if (_settings.ShowCashierOnReceipt && !string.IsNullOrWhiteSpace(cashier))
                lines.Add("Cashier: " + cashier);
            var cust = _order.Customer?.FullName;
            if (!string.IsNullOrWhiteSpace(cust))
                lines.Add("Customer: " + cust);
            lines.Add(new string('-', DashCount(g, font, width)));

            // Each grouped row gives its wrapped quantity and name, then a right-aligned amount
            // line with any discount in brackets.
            var printRows = ReceiptLineGrouper.Build(_order.Lines, _settings);
            foreach (var row in printRows)
            {
                AddWrapped(lines, g, font, width, row.QtyText + "  " + row.Name);
                var money = row.Amount.ToString("C");
                if (row.Discount > 0m)
                    money += $"  (-{row.Discount:C})";
                // An empty left part makes PadRightFit push the amount to the right edge.
                lines.Add(PadRightFit(g, font, width, string.Empty, money));
            }

            if (ReceiptLineGrouper.HasGrouped(printRows))
            {
                AddWrapped(lines, g, font, width,
                    "Shades stay on this register. Scan this receipt to return or exchange one bottle.");
            }
            // Lines is null-checked here before looking for manual items.
            if (_order.Lines is not null && _order.Lines.Any(l => l.IsManual))
                lines.Add("M = typed / manual item");
            lines.Add(new string('-', DashCount(g, font, width)));
            lines.Add(PadRightFit(g, font, width, "Subtotal", _order.Subtotal.ToString("C")));
            // The discount and tax lines appear only when their totals are positive.
            if (_order.DiscountTotal > 0m)
                lines.Add(PadRightFit(g, font, width, "Discount", $"-{_order.DiscountTotal:C}"));
            if (_order.TaxTotal > 0m)
                lines.Add(PadRightFit(g, font, width, $"Tax {_settings.TaxRatePercent:0.##}%", _order.TaxTotal.ToString("C")));
            lines.Add(PadRightFit(g, font, width, "TOTAL", _order.Total.ToString("C")));
            if (_order.TaxExempt)
                lines.Add("TAX EXEMPT" + (string.IsNullOrWhiteSpace(_order.TaxExemptNumber) ? string.Empty : "  " + _order.TaxExemptNumber));

            var pays = SalePayMix.Effective(_order);
            foreach (var p in pays)
            {
                // The label is the method name, plus the gift card code when one is present.
                var label = string.IsNullOrWhiteSpace(p.GiftCardCode)
                    ? CheckoutPayments.Name(p.Method)
                    : CheckoutPayments.Name(p.Method) + " " + p.GiftCardCode;
                lines.Add(PadRightFit(g, font, width, label, p.Amount.ToString("C")));
            }

            // The card notice is skipped when any card payment already carries a note.
            if (!pays.Any(p => p.Method == PaymentMethod.Card && !string.IsNullOrWhiteSpace(p.Note)))
            {
                if (_order.PaymentMethod == PaymentMethod.Card || SalePayMix.Amount(_order, PaymentMethod.Card) > 0m)
                    AddWrapped(lines, g, font, width, "Card is recorded on this ticket. The terminal still takes the card.");
            }

            if (CheckoutPayments.IsPhonePay(_order.PaymentMethod) ||
                pays.Any(p => CheckoutPayments.IsPhonePay(p.Method)))
            {
                AddWrapped(lines, g, font, width, "Customer paid by phone. Cashier confirmed the transfer.");
            }

            var cash = pays.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
            // Cash received and change print for a single cash payment with a positive tender, and
            // otherwise whenever change is due.
            if (pays.Count <= 1 && cash > 0m && _order.Tendered > 0m)
            {
                lines.Add(PadRightFit(g, font, width, "Cash received", _order.Tendered.ToString("C")));
                lines.Add(PadRightFit(g, font, width, "Change", _order.ChangeDue.ToString("C")));
            }
            else if (_order.ChangeDue > 0m)
            {
                lines.Add(PadRightFit(g, font, width, "Cash received", _order.Tendered.ToString("C")));
                lines.Add(PadRightFit(g, font, width, "Change", _order.ChangeDue.ToString("C")));
            }
            // A blank line separates the footer, and the policy, from the lines above.
            if (!string.IsNullOrWhiteSpace(_settings.ReceiptFooter))
            {
                lines.Add(string.Empty);
                AddWrapped(lines, g, font, width, _settings.ReceiptFooter.Trim());
            }
            if (_settings.ReceiptPolicyEnabled && !string.IsNullOrWhiteSpace(_settings.ReceiptPolicyText))
            {
                lines.Add(string.Empty);
                lines.Add(new string('-', DashCount(g, font, width)));
                AddWrapped(lines, g, font, width, _settings.ReceiptPolicyText.Trim());
            }

            return lines;
        }

        private static void AddWrapped(List<string> lines, System.Drawing.Graphics g, System.Drawing.Font font, float width, string text)
        {
            foreach (var wrapped in Wrap(g, font, width, text))
                lines.Add(wrapped);
        }

        /// <summary>
        /// Normalizes CRLF to LF, keeps blank paragraphs as empty lines, and wraps each paragraph
        /// greedily by measured width. Runs of spaces collapse, and whitespace-only text yields no
        /// lines.
        /// </summary>
        private static IEnumerable<string> Wrap(
            System.Drawing.Graphics g, System.Drawing.Font font, float width, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                yield break;
            foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(paragraph))
                {
                    yield return string.Empty;
                    continue;
                }

                var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var current = string.Empty;
                // The limit keeps 6 units of slack and never falls below 40, so width 160 gives
                // 154 and width 30 gives 40.
                var limit = Math.Max(40f, width - 6f);
                foreach (var word in words)
                {
                    foreach (var piece in BreakWide(g, font, limit, word))
                    {
                        var candidate = current.Length == 0
                            ? piece
                            : current + " " + piece;
                        // If adding the piece still fits, the line grows. Otherwise the current
                        // line is emitted and the piece starts a new one.
                        if (g.MeasureString(candidate, font).Width <= limit)
                            current = candidate;
                        else
                        {
                            if (current.Length > 0)
                                yield return current;
                            current = piece;
                        }
                    }
                }
                if (current.Length > 0)
                    yield return current;
            }
        }

        /// <summary>Fit one long token (URL, SKU) inside thermal column width.</summary>
        private static IEnumerable<string> BreakWide(
            System.Drawing.Graphics g, System.Drawing.Font font, float width, string word)
        {
            // A word that fits is returned whole. Otherwise it is cut into the longest measured
            // runs of characters that fit.
            if (g.MeasureString(word, font).Width <= width)
            {
                yield return word;
                yield break;
            }

            var chunk = string.Empty;
            foreach (var ch in word)
            {
                var next = chunk + ch;
                // The first character of a chunk is always accepted, so a single over-wide
                // character still makes progress.
                if (chunk.Length > 0 && g.MeasureString(next, font).Width > width)
                {
                    yield return chunk;
                    chunk = ch.ToString();
                    continue;
                }
                chunk = next;
            }
            if (chunk.Length > 0)
                yield return chunk;
        }

        /// <summary>
        /// A width of 160 with a 6.5-wide dash gives 24 dashes. The count is clamped to 8–48, and a
        /// zero-width dash gives 24.
        /// </summary>
        private static int DashCount(System.Drawing.Graphics g, System.Drawing.Font font, float width)
        {
            var dash = g.MeasureString("-", font).Width;
            if (dash <= 0f)
                return 24;
            return Math.Clamp((int)(width / dash), 8, 48);
        }

        /// <summary>
        /// When both parts fit with two spaces, the gap is filled with as many spaces as fit, from
        /// 1 to 40. With width 160, text width 100 and a 6-wide space, that is 10. Otherwise the
        /// parts are joined by one space and DrawString wraps them.
        /// </summary>
        private static string PadRightFit(
            System.Drawing.Graphics g, System.Drawing.Font font, float width, string left, string right)
        {
            if (g.MeasureString(left + "  " + right, font).Width <= width)
            {
                var space = g.MeasureString(" ", font).Width;
                if (space <= 0f)
                    return left + "  " + right;
                var used = g.MeasureString(left + right, font).Width;
                var spaces = Math.Max(1, (int)((width - used) / space));
                return left + new string(' ', Math.Min(spaces, 40)) + right;
            }
            return string.IsNullOrEmpty(left) ? right : left + " " + right;
        }
    }

    /// <summary>Simple one-job text print for lists (not financial receipts).</summary>
    private sealed class TextSlipJob
    {
        /// <summary>
        /// The slip lines are read by index and not copied.
        /// </summary>
        private readonly IReadOnlyList<string> _lines;
        private readonly SalonSettings _settings;
        /// <summary>
        /// Persists across pages, so each page resumes where the previous one stopped.
        /// </summary>
        private int _lineIndex;

        public TextSlipJob(IReadOnlyList<string> lines, SalonSettings settings)
        {
            _lines = lines;
            _settings = settings;
        }

        /// <summary>
        /// Uses the same layout and page-break rules as ReceiptJob but draws no logo or code. The
        /// first line gets a title font 3pt larger, and lines starting with "Total" are bold.
        /// </summary>
        public void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            var g = e.Graphics;
            if (g is null)
            {
                e.HasMorePages = false;
                return;
            }

            var box = WindowsPrinterJob.ContentBox(e);
            var paperKind = ReceiptPapers.Normalize(_settings.ReceiptPaper);
            var sideMargin = paperKind == "LETTER" ? 0f : 10f;
            var width = Math.Max(80f, box.Width - sideMargin * 2f);
            var left = box.Left + sideMargin;
            var baseFont = paperKind == "THERMAL58" ? 8f : paperKind == "LETTER" ? 11f : 9.5f;
            var fontSize = baseFont * ReceiptFontSizes.Scale(_settings.ReceiptFontSize);

            using var titleFont = new System.Drawing.Font("Consolas", fontSize + 3f, System.Drawing.FontStyle.Bold);
            using var bodyFont = new System.Drawing.Font("Consolas", fontSize, System.Drawing.FontStyle.Regular);
            using var boldFont = new System.Drawing.Font("Consolas", fontSize, System.Drawing.FontStyle.Bold);

            float y = box.Top;
            var bottom = box.Bottom;
            while (_lineIndex < _lines.Count)
            {
                var line = _lines[_lineIndex];
                var font = _lineIndex == 0 || line.StartsWith("Total", StringComparison.Ordinal)
                    ? _lineIndex == 0 ? titleFont : boldFont
                    : bodyFont;
                // An empty line is drawn as a space so it still takes up one line of height.
                var text = string.IsNullOrEmpty(line) ? " " : line;
                var measured = g.MeasureString(text, font, (int)width);
                if (y + measured.Height > bottom && _lineIndex > 0)
                {
                    e.HasMorePages = true;
                    return;
                }

                g.DrawString(text, font, System.Drawing.Brushes.Black,
                    new System.Drawing.RectangleF(left, y, width, measured.Height));
                y += measured.Height + 1f;
                _lineIndex++;
            }

            e.HasMorePages = false;
        }
    }
}
