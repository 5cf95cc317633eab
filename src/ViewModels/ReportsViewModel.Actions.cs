/*
 * Drives the reports screen. RefreshAsync loads the store settings, the paid orders for the chosen
 * range and for the equal-length range just before it, product costs and active staff. It then
 * computes the sales, payment and profit totals, rebuilds every chart, and reloads labor and the
 * catalog audit. The print, batch, SMS and labor commands then work from the fields that refresh
 * leaves behind, such as _orders, _salon and the totals. Until a refresh has run, those commands
 * see whatever those fields held before.
 */
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Payroll;
using dalsaNo.ViewModels.Base;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;

namespace dalsaNo.ViewModels;

public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Order matters here: dates are settled first, then the settings, then both order ranges, then
    /// costs. Totals are computed only after that, and charts, labor and audit are built last from
    /// those totals.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        _deskStamp = DateTime.UtcNow;
        CloseTickets();
        // After a change of user, a tab the new person may not see (P&L, Audit) falls back to theirs,
        // and the role-gated buttons are raised again.
        if ((IsProfitTab && !ShowProfitTab) || (IsAuditTab && !ShowAuditTab) || (IsLaborTab && !ShowLaborNav))
            ReportTab = ShowMyPay ? "Labor" : "Employees";
        foreach (var name in new[] { nameof(ShowProfitTab), nameof(ShowAuditTab), nameof(ShowLaborNav), nameof(LaborNavTitle),
                     nameof(LaborNavCaption), nameof(LaborHint), nameof(ShowDayBatch), nameof(ShowLaborTools), nameof(ShowLaborEdit) })
            OnPropertyChanged(name);
        // Any named period is turned into concrete dates before the range is read, while Custom
        // keeps the dates the user typed.
        if (Period != "Custom")
        {
            ApplyPeriodDates();
        }

        // Swapping keeps the range ordered, so the day count and both range queries below never go
        // negative.
        if (FromDate > ToDate)
        {
            (FromDate, ToDate) = (ToDate, FromDate);
        }

        var settings = await _settings.GetAsync();
        _salon = settings;
        _weekStartsOn = WeekCalendar.Normalize(settings.WeekStartsOn);
        // A week range is recomputed once _weekStartsOn holds the stored setting, because the
        // first ApplyPeriodDates call ran before the settings were read.
        if (Period == "Week")
        {
            ApplyPeriodDates();
        }

        var rangeStart = FromDate.Date;
        // The end is exclusive: adding one day makes the whole ToDate day part of the range.
        var rangeEnd = ToDate.Date.AddDays(1);
        _orders = await _sales.GetReportRangeAsync(rangeStart, rangeEnd);

        // Counts the days inclusively, with a minimum of 1. Example: the 1st through the 7th gives
        // 7 days, so the prior range runs from the 24th of the month before up to the 1st,
        // exclusive, which is the seven days just before.
        var days = Math.Max(1, (ToDate.Date - FromDate.Date).Days + 1);
        var priorFrom = FromDate.Date.AddDays(-days);
        _priorOrders = await _sales.GetReportRangeAsync(priorFrom, rangeStart);

        var inventory = await _products.ReadShelfValueAsync();
        InventoryValue = inventory.Value;
        MissingCostCount = inventory.Missing;
        _openItemId = await _products.OpenItemIdAsync();
        _staff = await _employees.GetActiveAsync();
        // Only lines with no recorded unit cost that point to a real product need a current shelf
        // cost. Distinct makes the cost lookup ask for each product once.
        var lineProductIds = _orders.SelectMany(o => o.Lines)
            .Concat(_priorOrders.SelectMany(o => o.Lines))
            .Where(l => l.UnitCost <= 0 && l.ProductId > 0)
            .Select(l => l.ProductId)
            .Distinct()
            .ToList();
        var snapshot = await _products.CostsForAsync(lineProductIds);
        _shelfCost = new Dictionary<int, decimal>(snapshot);
        // The lazy product lists and their loaded flags are cleared so each view reloads for the
        // new range when it is next opened.
        _catalog = Array.Empty<Product>();
        _shelfListLoaded = false;
        _lowReport = Array.Empty<Product>();
        _agingReport = Array.Empty<Product>();
        _missingReport = Array.Empty<Product>();
        _lowLoaded = false;
        _agingLoaded = false;
        _missingLoaded = false;
        _lastSold = new Dictionary<int, DateTime>();

        await EnsureProductSliceAsync();
        // If the Missing cost view is already showing, it is loaded now instead of waiting for the
        // user to switch to it.
        if (PnlView == "Missing")
        {
            await EnsureMissingCostAsync();
        }

        Revenue = _orders.Sum(o => o.Total);
        TicketCount = _orders.Count;
        CashTotal = SumPay(PaymentMethod.Cash);
        CardTotal = SumPay(PaymentMethod.Card);
        CheckTotal = SumPay(PaymentMethod.Check);
        // Other pay is whatever the three named methods do not cover, floored at zero. Example:
        // total 100, cash 40, card 50, check 0 gives 10. If the payments add up to more than the
        // total, the result is 0.
        OtherPayTotal = Math.Max(0, _orders.Sum(o => o.Total) - CashTotal - CardTotal - CheckTotal);
        NetSales = _orders.SelectMany(o => o.Lines).Sum(l => l.LineTotal);
        CostTotal = _orders.SelectMany(o => o.Lines).Sum(LineCost);
        Profit = NetSales - CostTotal;
        // Net sales of zero or less give a 0 margin instead of dividing by zero. Example: net 200
        // and profit 50 give 25.0.
        MarginPercent = NetSales <= 0
            ? 0
            : Math.Round(Profit / NetSales * 100, 1);
        // A line counts as a loss only when its cost is known and positive and it sold below that
        // cost, so lines with no cost never count.
        LossCount = _orders.SelectMany(o => o.Lines)
            .Count(l =>
            {
                var cost = LineCost(l);
                return cost > 0 && l.LineTotal < cost;
            });

        var priorNet = _priorOrders.SelectMany(o => o.Lines).Sum(l => l.LineTotal);
        var priorCost = _priorOrders.SelectMany(o => o.Lines).Sum(LineCost);
        // Compares this period's profit with the profit of the equal-length period before it.
        // Example: profit 300 against a prior 500 - 320 = 180 gives +120.
        ProfitDelta = Profit - (priorNet - priorCost);

        StatusMessage = $"{TicketCount} paid tickets · {Revenue:C}";
        RaiseTitles();
        BuildPayChart();
        BuildTrendChart();
        BuildEmployeeVisuals();
        BuildProductVisuals();
        BuildPnLVisuals();
        await LoadLaborAsync();
        await LoadCatalogAuditAsync();
        // These two are raised by hand, since they depend on the staff and labor data loaded
        // above.
        OnPropertyChanged(nameof(CanRunOwnBatch));
        OnPropertyChanged(nameof(ShowOwnBatch));
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // The labor tab has its own print path. Every other tab prints the shared snapshot text.
        if (IsLaborTab)
        {
            await PrintLaborAsync();
            return;
        }

        var snapshot = BuildSnapshot();
        var lines = ReportTextBuilder.PrintLines(snapshot);
        var settings = await _settings.GetAsync();
        _salon = settings;
        var printer = SavedPrinters.InvoiceOrReceipt(settings);
        // With no invoice or receipt printer saved, the user must agree to use the Windows default
        // printer, and cancelling stops before anything prints.
        if (string.IsNullOrWhiteSpace(printer)
            && !await _confirm.ConfirmAsync(
                "Print report",
                "No invoice printer is saved. Print to the Windows default printer?",
                "Print",
                "Cancel"))
        {
            return;
        }

        var message = _printer.Print(lines, settings, snapshot.StoreName + " report", printer);
        StatusMessage = message;
        _toast.Show(message);
    }

    [RelayCommand]
    private Task QuickBatchAsync()
    {
        // A quick batch never closes the register and never offers a CSV file.
        return PrintBatchAsync(closeRegister: false, offerCsv: false);
    }

    [RelayCommand]
    private Task CloseDayBatchAsync()
    {
        // Only users allowed to close the day get past this check. The register itself is closed
        // only when the period is Today, so other periods print and offer a CSV without a close.
        if (!_auth.CanCloseDay)
        {
            StatusMessage = "Ask an owner or manager to close the day.";
            _toast.Show(StatusMessage);
            return Task.CompletedTask;
        }

        return PrintBatchAsync(closeRegister: Period == "Today", offerCsv: true);
    }

    [RelayCommand]
    private async Task OwnBatchAsync()
    {
        var signedIn = _auth.CurrentEmployee;
        // Own batches are for signed-in staff who cannot close the day, so owners and managers are
        // sent to the store batch.
        if (signedIn == null || _auth.CanCloseDay)
        {
            StatusMessage = "An owner or manager closes the store drawer.";
            _toast.Show(StatusMessage);
            return;
        }

        // The employee is read again so a recent change to AllowOwnBatch takes effect. If that
        // read finds nothing, the signed-in copy is used.
        var freshMe = await _employees.GetByIdAsync(signedIn.Id);
        var me = freshMe ?? signedIn;
        if (!me.AllowOwnBatch)
        {
            StatusMessage = "Ask the owner to allow your own batch.";
            _toast.Show(StatusMessage);
            return;
        }

        if (!await _confirm.ConfirmAsync(
                "Count your cash?",
                "Print your tickets for today and enter the cash you have. This does not close the store drawer. If the cash does not match, it is yours to explain.",
                "Count cash",
                "Cancel"))
        {
            return;
        }

        var day = DateTime.Today;
        // Covers today from local midnight up to, but not including, the next midnight, and keeps
        // only tickets rung up by this employee.
        var sales = await _sales.GetRangeAsync(day, day.AddDays(1));
        var tickets = sales.Where(o => o.EmployeeId == me.Id).ToList();
        var ownCash = tickets.Sum(SalePayMix.CashInDrawer);
        var ownCard = tickets.Sum(o => SalePayMix.Amount(o, PaymentMethod.Card));
        var ownCheck = tickets.Sum(o => SalePayMix.Amount(o, PaymentMethod.Check));
        var ownRevenue = tickets.Sum(o => o.Total);
        var ownOther = Math.Max(0, ownRevenue - ownCash - ownCard - ownCheck);
        var prompt = tickets.Count == 0
            ? "You have no paid tickets today. Enter the cash you are holding, or 0."
            : $"Your tickets today expect {ownCash:C} in cash. Enter the cash you have.";
        // The pad opens with the expected cash filled in, and a null answer means the user
        // cancelled.
        var counted = await _pad.PromptAmountAsync("Your cash", prompt, ownCash);
        if (counted is null)
        {
            StatusMessage = "Cash count cancelled.";
            _toast.Show(StatusMessage);
            return;
        }

        // A positive variance means over and a negative one means short. Example: expected 120 and
        // counted 115 give -5, which is reported as "short $5.00".
        var variance = counted.Value - ownCash;
        var settings = await _settings.GetAsync();
        _salon = settings;
        var store = string.IsNullOrWhiteSpace(settings.SalonName) ? "brameTia POS" : settings.SalonName.Trim();
        var printLines = DayBatchBuilder.PrintLines(
                store,
                "Today · " + me.FullName,
                tickets,
                ownRevenue,
                ownCash,
                ownCard,
                ownCheck,
                ownOther,
                "MY BATCH")
            .ToList();
        printLines.Add("------------------------------");
        printLines.Add($"Expected cash {ownCash:C}");
        printLines.Add($"Counted cash  {counted.Value:C}");
        printLines.Add($"Over / short  {variance:C}");
        printLines.Add(me.FullName + " is responsible for a difference.");
        printLines.Add("Store drawer stays open.");
        // No printer name is passed here, unlike the store batch and report prints.
        var message = _printer.Print(printLines, settings, me.FullName + " batch");
        var gap = variance == 0 ? "matches" : variance > 0 ? $"over {variance:C}" : $"short {Math.Abs(variance):C}";
        // The audit entry is written after the print call, whatever message that call returned.
        await _audit.LogAsync(
            "OwnBatch",
            $"{me.FullName} tickets {tickets.Count} expected {ownCash:C} counted {counted.Value:C} {gap}",
            me.Id);
        StatusMessage = $"{me.FullName} cash {gap}. {message}";
        _toast.Show(StatusMessage);
    }

    /// <summary>
    /// Prints the orders and totals from the last refresh. It is not a new query, so a stale
    /// refresh gives a stale batch.
    /// </summary>
    private async Task PrintBatchAsync(bool closeRegister, bool offerCsv)
    {
        CloseTickets();
        if (!await _confirm.ConfirmAsync(
                closeRegister ? "Close today's batch?" : "Print quick batch?",
                closeRegister
                    ? "Print every ticket line and the Z tape, then back up this register."
                    : "Print every ticket line for this period. The drawer stays open.",
                closeRegister ? "Close day" : "Print",
                "Cancel"))
        {
            return;
        }

        // This uses the store name from the settings already loaded. The settings are read again
        // below, before the printer check.
        var store = string.IsNullOrWhiteSpace(_salon.SalonName) ? "brameTia POS" : _salon.SalonName.Trim();
        var printLines = DayBatchBuilder.PrintLines(
            store,
            PeriodLabel,
            _orders,
            Revenue,
            CashTotal,
            CardTotal,
            CheckTotal,
            OtherPayTotal,
            "DAY BATCH");
        var lineCount = _orders.Sum(o => o.Lines.Count);
        var saved = false;
        if (offerCsv)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save day batch",
                Filter = "CSV|*.csv",
                FileName = $"day-batch-{FromDate:yyyyMMdd}.csv",
                AddExtension = true,
            };
            if (dialog.ShowDialog() == true)
            {
                // The CSV is written only if the user picks a file. Cancelling leaves saved false,
                // so the status text does not claim a save.
                await File.WriteAllTextAsync(dialog.FileName, DayBatchBuilder.ToCsv(_orders), Encoding.UTF8);
                saved = true;
            }
        }

        var settings = await _settings.GetAsync();
        _salon = settings;
        // Skipping the print still closes the register on a day close, so declining the default
        // printer does not stop the Z close.
        if (string.IsNullOrWhiteSpace(settings.ReceiptPrinterName)
            && !await _confirm.ConfirmAsync(
                "Print day batch",
                "No receipt printer is saved. Print every ticket line to the Windows default printer?",
                "Print",
                "Skip print"))
        {
            StatusMessage = saved
                ? $"Batch saved · {TicketCount} tickets · {lineCount} lines."
                : $"{TicketCount} paid tickets · {Revenue:C}";
            _toast.Show(StatusMessage);
            if (closeRegister)
            {
                await CloseRegisterAfterBatchAsync();
            }

            return;
        }

        var message = _printer.Print(printLines, settings, store + " day batch");
        StatusMessage = saved
            ? $"Batch saved · {TicketCount} tickets · {lineCount} lines. {message}"
            : message;
        if (closeRegister)
        {
            // The close message is added to the print message, and a single toast shows both.
            var zMessage = await CloseRegisterAfterBatchAsync();
            StatusMessage += " " + zMessage;
        }

        _toast.Show(StatusMessage);
    }

    private async Task<string> CloseRegisterAfterBatchAsync()
    {
        // Only the message from the day close is used, and the first tuple value is discarded.
        var (_, message) = await _dayClose.CloseTodayAsync();
        return message;
    }

    [RelayCommand]
    private async Task OpenSmsAsync()
    {
        CloseTickets();
        var settings = await _settings.GetAsync();
        _salon = settings;
        // The preview and the recipient list are built, and the panel opened, before any sign-in
        // check, so the panel always opens with a hint.
        SmsPreview = ReportTextBuilder.SmsBody(BuildSnapshot());
        BuildSmsTargets(settings);
        SmsCreditHint = "Uses the store SMS wallet on smswallet.example.";
        IsSmsOpen = true;

        // With no token the wallet is never queried, and the hint tells the user to sign in
        // instead.
        var token = _session.AuthToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            SmsCreditHint = "Sign in under Settings → Account before sending.";
            return;
        }

        try
        {
            var wallet = await _sms.GetWalletAsync(token);
            SmsCreditHint = wallet != null
                ? $"{wallet.CreditsRemaining} SMS credit{(wallet.CreditsRemaining == 1 ? string.Empty : "s")} left."
                : "Could not read SMS credit. Sign in again under Settings → Account.";
        }
        catch
        {
            SmsCreditHint = "Could not read SMS credit right now.";
        }
    }

    [RelayCommand]
    private void CloseSms()
    {
        IsSmsOpen = false;
    }

    [RelayCommand]
    private void PickSmsTarget(ReportSmsTarget? target)
    {
        if (target == null)
        {
            return;
        }

        // Keeps a single selection, compared by reference. Picking the blank "Other number" row
        // leaves SmsPhone as the user typed it.
        foreach (var row in SmsTargets)
        {
            row.IsSelected = ReferenceEquals(row, target);
        }

        if (!string.IsNullOrWhiteSpace(target.Phone))
        {
            SmsPhone = target.Phone;
        }
    }

    [RelayCommand]
    private void BuySmsCredit()
    {
        _billing.OpenSmsPurchase();
    }

    [RelayCommand]
    private async Task SendSmsAsync()
    {
        // The phone must normalize to E.164 before anything else is checked.
        if (!PhoneNumbers.TryNormalizeE164(SmsPhone, out var phoneE164))
        {
            StatusMessage = "Enter a valid 10-digit US phone, or +country code.";
            _toast.Show(StatusMessage);
            return;
        }

        var token = _session.AuthToken;
        var storeId = _salon.CloudSalonId?.Trim();
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(storeId))
        {
            StatusMessage = "Link the cloud account in Settings → Account to send SMS.";
            _toast.Show(StatusMessage);
            return;
        }

        // An edited preview is sent trimmed. If the preview is blank, the report text is built
        // again from the current totals.
        var body = string.IsNullOrWhiteSpace(SmsPreview)
            ? ReportTextBuilder.SmsBody(BuildSnapshot())
            : SmsPreview.Trim();
        if (!await _confirm.ConfirmAsync(
                "Send report SMS",
                $"Text this report to {PhoneNumbers.Display(phoneE164)}? This uses SMS credit.",
                "Send",
                "Cancel"))
        {
            return;
        }

        // The finally block clears IsBusy even if SendAsync throws, and such an exception is not
        // caught here.
        IsBusy = true;
        try
        {
            var result = await _sms.SendAsync(token, storeId, phoneE164, body);
            if (result.Success)
            {
                // A credit count of zero or less is not shown, so a success with no count reads
                // simply "SMS sent."
                StatusMessage = result.CreditsRemaining <= 0
                    ? "SMS sent."
                    : $"SMS sent. {result.CreditsRemaining} credit{(result.CreditsRemaining == 1 ? string.Empty : "s")} left.";
                SmsCreditHint = StatusMessage;
                IsSmsOpen = false;
                _toast.Show(StatusMessage);
                return;
            }

            StatusMessage = result.Error ?? "SMS failed.";
            SmsCreditHint = StatusMessage;
            _toast.Show(StatusMessage);
            // Running out of credit sends the user straight to the purchase page after the error
            // toast.
            if (result.OutOfCredit)
            {
                _billing.OpenSmsPurchase();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private ReportSnapshot BuildSnapshot()
    {
        // Cost, profit, margin and profit rows are zeroed or emptied unless the P&L tab is
        // visible. Audit text is included only when the audit tab is visible and is limited to the
        // first 40 entries.
        return new ReportSnapshot
        {
            StoreName = string.IsNullOrWhiteSpace(_salon.SalonName) ? "brameTia POS" : _salon.SalonName.Trim(),
            PeriodLabel = PeriodLabel,
            Tab = ReportTab,
            DetailTitle = IsAuditTab ? "Catalog change log" : IsProfitTab ? "Profit / loss" : IsProductsTab ? ProductChartTitle : EmployeeChartTitle,
            Revenue = Revenue,
            Profit = ShowProfitTab ? Profit : 0,
            Cost = ShowProfitTab ? CostTotal : 0,
            MarginPercent = ShowProfitTab ? MarginPercent : 0,
            IncludeCost = ShowProfitTab,
            Tickets = TicketCount,
            Cash = CashTotal,
            Card = CardTotal,
            Check = CheckTotal,
            OtherPay = OtherPayTotal,
            Employees = EmployeeRows.ToList(),
            Products = ProductRows.ToList(),
            Profits = ShowProfitTab ? ProfitRows.ToList() : new List<ProfitReportRow>(),
            Audits = ShowAuditTab
                ? CatalogAudit
                    .Take(40)
                    .Select(a => $"{a.WhenLabel}  {a.WhoLabel}  {a.ActionLabel}  {a.ChangeLabel}")
                    .ToList()
                : new List<string>(),
        };
    }

    private void BuildSmsTargets(SalonSettings settings)
    {
        var rows = new List<ReportSmsTarget>();
        // Skips blank phones, phones that will not normalize, and numbers already listed, compared
        // in normalized form, so the store phone wins over a staff member sharing it.
        void Add(string label, string? phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return;
            }

            if (!PhoneNumbers.TryNormalizeE164(phone, out var e164))
            {
                return;
            }

            if (rows.Any(r => r.Phone == e164))
            {
                return;
            }

            rows.Add(new ReportSmsTarget { Label = label, Phone = e164 });
        }

        // Rows keep this order: store, owner login, then each active employee.
        Add("Store", settings.Phone);
        Add("Owner login", settings.CloudPayrollPhone);
        foreach (var employee in _staff)
        {
            Add(employee.FullName, employee.Phone);
        }

        // The blank "Other number" row is always added last, so rows is never empty when the index
        // below is used.
        rows.Add(new ReportSmsTarget { Label = "Other number", Phone = string.Empty });
        // The first row with a phone is selected. If no row has one, the blank row is selected and
        // SmsPhone is cleared.
        var first = rows.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Phone));
        if (first != null)
        {
            first.IsSelected = true;
            SmsPhone = first.Phone;
        }
        else
        {
            rows[^1].IsSelected = true;
            SmsPhone = string.Empty;
        }

        SmsTargets = new ObservableCollection<ReportSmsTarget>(rows);
    }

    private async Task LoadLaborAsync()
    {
        var salonName = string.IsNullOrWhiteSpace(_salon.SalonName) ? "brameTia POS" : _salon.SalonName;
        _laborBoard = await _labor.BuildPrintBoardAsync(FromDate, ToDate, salonName);
        var staff = _laborBoard.Staff.AsEnumerable();
        // Anyone who is not an owner or manager sees only their own row. With no one signed in the
        // id is 0, which matches only rows whose EmployeeId is 0.
        if (!_auth.IsOwnerOrManager)
        {
            var mine = _auth.CurrentEmployee?.Id ?? 0;
            staff = staff.Where(row => row.EmployeeId == mine);
        }

        var rows = staff.ToList();
        LaborRows = new ObservableCollection<LaborPrintStaffRow>(rows);
        // Totals are summed from the filtered rows, so they match what the user sees and not the
        // whole board.
        LaborHours = rows.Sum(row => row.Hours);
        LaborSales = rows.Sum(row => row.Sales);
        LaborCommission = rows.Sum(row => row.Commission);
        LaborPeopleCount = rows.Count;
        OnPropertyChanged(nameof(HasLaborRows));
    }

    [RelayCommand]
    private async Task SaveBreakAsync(LaborPrintDayRow? day)
    {
        // Only owners and managers can save a break, and a null row is ignored.
        if (!_auth.IsOwnerOrManager || day == null)
        {
            return;
        }

        // Negative minutes are saved as 0. The board is then rebuilt so the hours reflect the new
        // break.
        await _employees.SetBreakMinutesAsync(day.EmployeeId, day.Date, Math.Max(0, day.BreakMinutes));
        await LoadLaborAsync();
        StatusMessage = $"Break saved · {Math.Max(0, day.BreakMinutes)} min.";
        _toast.Show(StatusMessage);
    }
}
