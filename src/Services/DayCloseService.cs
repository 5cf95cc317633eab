/*
 * Closes the current business day's cash drawer. After a permission check it loads settings and
 * today's paid orders, then asks for four keypad amounts in a fixed order. From these it works out
 * the expected cash and the over/short, prints a Z tape, and saves the result to settings and to a
 * drawer-close record. It then runs a backup and, if configured, a payroll push. A null from any
 * prompt ends the close with false before anything is printed or saved, while a print failure is
 * logged and the save still goes ahead.
 */
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Models;
using dalsaNo.Helpers;

namespace dalsaNo.Services;

/// <summary>Closes today's drawer: counts cash, prints the Z tape, saves the close and backs up the register.</summary>
public sealed class DayCloseService : IDayCloseService
{
    private readonly ISaleRepository _sales;
    private readonly ISalonSettingsRepository _settings;
    private readonly IReportPrintService _reports;
    private readonly ICloudPayrollSyncService _payroll;
    private readonly IRegisterBackupService _backup;
    private readonly IAuthService _auth;
    private readonly IKioskPadService _pad;
    private readonly IDrawerCloseRepository _drawer;

    public DayCloseService(ISaleRepository sales, ISalonSettingsRepository settings,
        IReportPrintService reports, ICloudPayrollSyncService payroll, IRegisterBackupService backup,
        IAuthService auth, IKioskPadService pad, IDrawerCloseRepository drawer)
    {
        _sales = sales;
        _settings = settings;
        _reports = reports;
        _payroll = payroll;
        _backup = backup;
        _auth = auth;
        _pad = pad;
        _drawer = drawer;
    }

    public async Task<(bool Ok, string Message)> CloseTodayAsync(CancellationToken cancellationToken = default)
    {
        if (!_auth.CanCloseDay)
            return (false, "Ask an owner or manager to close the day.");

        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // `from` is local midnight and `to` is the next midnight, so the query covers one calendar
        // day.
        var from = DateTime.Today;
        var to = from.AddDays(1);
        var orders = await _sales.GetRangeAsync(from, to).ConfigureAwait(false);
        // Only Paid orders feed the ticket count, the per-method lines, the total and the
        // cash-in-drawer figure.
        var tickets = orders.Where(o => o.Status == OrderStatus.Paid).ToList();

        var cash = tickets.Sum(SalePayMix.CashInDrawer);

        // The default is the float saved by the previous close, which is written back further
        // down, so each close suggests the last one's float. The prompts resume with
        // ConfigureAwait(true), while the data calls use false.
        var opening = await _pad.PromptAmountAsync("Opening float",
            "Cash that was in the drawer before today's sales.",
            settings.OpeningFloat, cancellationToken).ConfigureAwait(true);
        if (opening is null) return (false, "Close cancelled — enter the opening float.");

        var paidIn = await _pad.PromptAmountAsync("Paid in",
            "Cash added to the drawer today that was not a sale. Enter 0 if none.",
            0m, cancellationToken).ConfigureAwait(true);
        if (paidIn is null) return (false, "Close cancelled — enter paid in, or 0.");

        var paidOut = await _pad.PromptAmountAsync("Paid out",
            "Cash removed from the drawer today that was not change. Enter 0 if none.",
            0m, cancellationToken).ConfigureAwait(true);
        if (paidOut is null) return (false, "Close cancelled — enter paid out, or 0.");

        var expected = DrawerExpected.Cash(opening.Value, cash, paidIn.Value, paidOut.Value);
        // The count prompt defaults to `expected`, so a cashier who accepts the default records
        // the drawer as matching the expected figure.
        var counted = await _pad.PromptAmountAsync("Count the drawer",
            $"Expected cash is {expected:C} (float {opening.Value:C} + sales {cash:C} + paid in {paidIn.Value:C} − paid out {paidOut.Value:C}). Enter the cash in the drawer.",
            expected, cancellationToken).ConfigureAwait(true);
        if (counted is null) return (false, "Close cancelled — enter the counted cash to finish.");

        var variance = DrawerExpected.Variance(counted.Value, expected);
        var cashier = _auth.CurrentEmployee?.FullName ?? "Owner";

        var lines = new List<string>
        {
            settings.SalonName,
            "DAY CLOSE / Z TAPE",
            from.ToString("D"),
            $"Closed by {cashier} at {DateTime.Now:t}",
            "--------------------------------",
            $"Tickets     {tickets.Count}"
        };

        // Enum values are walked in numeric order, so the tape lists methods in the same sequence
        // every day.
        foreach (PaymentMethod method in Enum.GetValues<PaymentMethod>().OrderBy(m => (int)m))
        {
            var amount = tickets.Sum(o => SalePayMix.Amount(o, method));
            // A method with no sales is skipped, except Cash and Card, which always print even at
            // zero.
            if (amount <= 0 && method != PaymentMethod.Cash && method != PaymentMethod.Card) continue;
            // The star ties Card to the footnote printed at the bottom of the tape.
            var nameOut = method == PaymentMethod.Card ? "Card*" : CheckoutPayments.Name(method);
            // Padding to 11 plus a space gives 12 characters, which lines the amounts up with
            // fixed labels such as "TOTAL       ".
            lines.Add($"{nameOut.PadRight(11)} {amount:C}");
        }

        lines.Add($"TOTAL       {tickets.Sum(o => o.Total):C}");
        lines.Add("--------------------------------");
        lines.Add($"Open float  {opening.Value:C}");
        lines.Add($"Cash sales  {cash:C}");
        lines.Add($"Paid in     {paidIn.Value:C}");
        lines.Add($"Paid out    {paidOut.Value:C}");
        lines.Add($"Expected    {expected:C}");
        lines.Add($"Counted     {counted.Value:C}");
        lines.Add($"Over / short {variance:C}");
        lines.Add("* Card / Zelle / Cash App / Venmo are recorded on tickets, not sent by this register.");

        string print;
        try
        {
            // The tape is labelled Z- followed by the business date as yyyyMMdd.
            print = _reports.Print(lines, settings, $"Z-{from:yyyyMMdd}", null);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Day close print");
            // This text becomes the start of the returned message in place of the print service's
            // result.
            print = "Z tape did not print. Close still saved.";
        }

        // Settings are saved whether or not the tape printed.
        settings.LastDayCloseAt = DateTime.Now;
        settings.OpeningFloat = opening.Value;
        settings.LastDrawerExpected = expected;
        settings.LastDrawerCounted = counted.Value;
        settings.LastDrawerVariance = variance;
        await _settings.UpdateAsync(settings).ConfigureAwait(false);

        await _drawer.AddAsync(new DrawerClose
        {
            BusinessDate = from,
            OpeningFloat = opening.Value,
            CashSales = cash,
            PaidIn = paidIn.Value,
            PaidOut = paidOut.Value,
            Expected = expected,
            Counted = counted.Value,
            Variance = variance,
            ClosedBy = cashier,
            ClosedAt = DateTime.Now
        }).ConfigureAwait(false);

        // The backup runs after both saves, so it includes this close.
        var (backupOk, backupMsg) = await _backup.BackupNowAsync(cancellationToken).ConfigureAwait(false);

        string laborNote = string.Empty;
        // The push happens only when sync is enabled and the schedule equals "DayClose", ignoring
        // case. Otherwise `laborNote` stays empty and adds nothing to the message.
        if (settings.CloudPayrollSyncEnabled
            && string.Equals(settings.CloudPayrollPushSchedule, "DayClose", StringComparison.OrdinalIgnoreCase))
        {
            var (pushOk, pushMsg) = await _payroll.PushNowAsync(cancellationToken).ConfigureAwait(false);
            laborNote = pushOk ? " Labor package pushed." : $" Labor: {pushMsg}";
        }

        var backupNote = backupOk ? " Register backed up." : $" Backup: {backupMsg}";
        // A positive variance is reported as over and a negative one as short, shown as its
        // absolute value. For example, -5 gives " Drawer short" followed by 5 in currency format.
        var reconcile = variance == 0
            ? " Drawer even."
            : variance > 0
                ? $" Drawer over {variance:C}."
                : $" Drawer short {Math.Abs(variance):C}.";
        // Each note begins with a space, so the parts join into one sentence-style message after
        // the print result.
        return (true, $"{print}{reconcile}{backupNote}{laborNote}");
    }
}
