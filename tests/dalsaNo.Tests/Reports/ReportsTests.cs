/*
 * Drives the reports screen and its related services against a temporary database seeded by
 * ReportDay. NewReports builds the view model from real repositories that share the test's context
 * and gate, and uses Fake for the UI-side services. Each test refreshes or runs a command and then
 * checks figures worked out from the four seeded tickets. The day-close tests feed typed amounts
 * through a queue, and the labor test builds its own time records.
 */
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Payroll;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels;
using Xunit;

namespace dalsaNo.Tests.Reports;

public class ReportsTests
{
    /// <summary>
    /// Any faked service a test does not set up answers false, null or a completed task.
    /// </summary>
    private static ReportsViewModel NewReports(TestDb db, IAuthService? auth = null, IKioskPadService? pad = null)
    {
        var sales = new SaleRepository(db.Context, db.Gate);
        var employees = new EmployeeRepository(db.Context, db.Gate);
        var settings = new SalonSettingsRepository(db.Context, db.Gate);
        // Every confirmation answers yes. The receipt printer and the view model share this one
        // instance.
        var confirm = Fake.Of<IKioskConfirmService>(("ConfirmAsync", _ => Task.FromResult(true)));
        var session = new CloudSessionStore();
        // A caller-supplied auth answers only the members it names. Every other flag it exposes
        // reads false.
        auth ??= Fake.Of<IAuthService>(("get_IsOwnerOrManager", _ => true), ("get_CanCloseDay", _ => true));
        return new ReportsViewModel(sales, new ProductRepository(db.Context, db.Gate), employees,
            new InventoryRepository(db.Context, db.Gate), settings, new ReportPrintService(),
            new ReceiptPrintService(settings, confirm), confirm, Fake.Of<IAppToastService>(), new SmsStoreWalletClient(), session,
            new BillingPortalLauncher(session, new CloudRegistrationApiClient(new HttpClient(), new SalonCheckinApiOptions()), settings),
            auth, new AuditService(db.Context, db.Gate), new PayrollLaborExportService(employees, sales, settings),
            Fake.Of<IDayCloseService>(), pad ?? Fake.Of<IKioskPadService>());
    }

    [Fact]
    public async Task Today_report_totals_each_employee_product_and_payment_method()
    {
        using var db = new TestDb();
        var day = await ReportDay.SeedAsync(db);
        var vm = NewReports(db);
        await vm.RefreshCommand.ExecuteAsync(null);

        // Revenue is 20 + 15 + 15 + 10 = 60 over four tickets. Cash is 20 + 5 = 25, card 10, check
        // 15, and the Zelle 10 lands in OtherPayTotal.
        Assert.Equal((60m, 4), (vm.Revenue, vm.TicketCount));
        Assert.Equal((25m, 10m, 15m, 10m), (vm.CashTotal, vm.CardTotal, vm.CheckTotal, vm.OtherPayTotal));
        Assert.Equal(36m, vm.Profit); // cost 4 polish × 4 + 4 files × 2

        vm.SetEmployeeViewCommand.Execute("ByEmployee");
        var ann = vm.EmployeeRows.Single(r => r.EmployeeId == day.Ann.Id);
        var bob = vm.EmployeeRows.Single(r => r.EmployeeId == day.Bob.Id);
        // Ann's 35 is 20 + 15, split cash 25 and card 10. Bob's 25 includes the Zelle 10, which
        // shows in none of the cash, card or check columns.
        Assert.Equal((2, 35m, 25m, 10m, 0m), (ann.Tickets, ann.Total, ann.Cash, ann.Card, ann.Check));
        Assert.Equal((2, 25m, 0m, 0m, 15m), (bob.Tickets, bob.Total, bob.Cash, bob.Card, bob.Check));

        var polish = vm.ProductRows.Single(r => r.ProductId == day.Polish.Id);
        var file = vm.ProductRows.Single(r => r.ProductId == day.File.Id);
        // Four polishes earn 4 × 10 = 40. The test expects stock on hand to read the seeded 50.
        Assert.Equal((4m, 40m, 50m), (polish.QtySold, polish.Amount, polish.StockOnHand));
        Assert.Equal((4m, 20m), (file.QtySold, file.Amount));
    }

    [Fact]
    public async Task A_cashiers_tickets_open_to_a_receipt_preview_with_its_lines()
    {
        using var db = new TestDb();
        var day = await ReportDay.SeedAsync(db);
        var vm = NewReports(db);
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SetEmployeeViewCommand.Execute("ByEmployee");

        // Ann's list holds T-1 (20) and T-2 (15), which gives 2 tickets and 35.
        vm.OpenTicketsCommand.Execute(vm.EmployeeRows.Single(r => r.EmployeeId == day.Ann.Id));
        Assert.Equal((2, 35m), (vm.TicketListCount, vm.TicketListTotal));
        await vm.OpenTicketDetailCommand.ExecuteAsync(vm.PeriodTickets.Single(t => t.OrderNumber == "T-2"));

        Assert.True(vm.IsTicketDetailOpen);
        // The count uses name prefixes, so other receipt lines are not counted. T-2 has one Polish
        // line and one File line.
        Assert.Equal(2, vm.ReceiptPreview!.Lines.Count(l => l.Name.StartsWith("Polish") || l.Name.StartsWith("File")));
        Assert.Equal((15m, "Ann"), (vm.ReceiptPreview.Total, vm.ReceiptPreview.CashierName));
    }

    [Fact]
    public async Task A_cashier_after_the_owner_does_not_stay_on_the_profit_tab()
    {
        using var db = new TestDb();
        // The fake's lambda reads this captured local on every call, so flipping it changes the
        // answer without a new fake.
        var owner = true;
        var vm = NewReports(db, Fake.Of<IAuthService>(("get_IsOwnerOrManager", _ => owner)));
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SetTabCommand.Execute("Profit");
        Assert.True(vm.IsProfitTab);

        owner = false; // the owner signs out, a cashier signs in
        await vm.RefreshCommand.ExecuteAsync(null);

        // Once the user is no longer owner or manager, the refresh moves the tab off Profit to
        // Employees.
        Assert.Equal("Employees", vm.ReportTab);
    }

    [Fact]
    public void Each_person_who_signs_in_lands_on_their_own_tab()
    {
        using var db = new TestDb();
        var technician = false;
        // The handler is caught through add_AuthChanged when the view model subscribes. If
        // construction did not subscribe, changed would stay null and the call below would throw.
        EventHandler? changed = null;
        var auth = Fake.Of<IAuthService>(("get_IsOwnerOrManager", _ => !technician), ("get_IsTechnician", _ => technician),
            ("get_CurrentEmployee", _ => new Employee()), ("add_AuthChanged", a => changed = (EventHandler)a![0]!));
        var vm = NewReports(db, auth);

        technician = true; // the owner signs out, a technician signs in
        changed!(auth, EventArgs.Empty);
        // A technician is moved to Labor. The next sign-in by an owner moves the tab back to
        // Employees.
        Assert.Equal("Labor", vm.ReportTab);

        technician = false; // and an owner after the technician
        changed(auth, EventArgs.Empty);
        Assert.Equal("Employees", vm.ReportTab);
    }

    [Fact]
    public async Task My_batch_counts_the_cashiers_own_cash_and_logs_the_gap()
    {
        using var db = new TestDb();
        var day = await ReportDay.SeedAsync(db); // Ann took 25 in cash
        // The flag is saved before the view model is built, so the batch sees Ann as allowed.
        day.Ann.AllowOwnBatch = true;
        await new EmployeeRepository(db.Context, db.Gate).UpdateAsync(day.Ann);
        var vm = NewReports(db, Fake.Of<IAuthService>(("get_CurrentEmployee", _ => day.Ann)),
            Fake.Of<IKioskPadService>(("PromptAmountAsync", _ => Task.FromResult<decimal?>(20m))));

        await vm.OwnBatchCommand.ExecuteAsync(null);

        var log = (await new AuditService(db.Context, db.Gate).GetRecentAsync("OwnBatch")).Single();
        Assert.Equal(day.Ann.Id, log.EmployeeId);
        Assert.Contains("tickets 2", log.Details);
        Assert.Contains($"short {5m:C}", log.Details);
    }

    [Fact]
    public async Task Closing_the_day_records_expected_cash_and_variance()
    {
        using var db = new TestDb();
        await ReportDay.SeedAsync(db); // cash sales 25
        var settings = new SalonSettingsRepository(db.Context, db.Gate);
        // A unique backup folder lets the test assert exactly one .db file in it, and the folder
        // is deleted afterwards.
        var folder = Path.Combine(Path.GetTempPath(), $"dalsano-backup-{Guid.NewGuid():N}");
        var s = await settings.GetAsync();
        s.BackupFolder = folder;
        await settings.UpdateAsync(s);
        // Opening float 100, paid in 10, paid out 5 → expected 130; counted 125.
        var typed = new Queue<decimal?>(new decimal?[] { 100m, 10m, 5m, 125m });
        // Each prompt takes the next queued value. A fifth prompt would make Dequeue throw on the
        // empty queue.
        var pad = Fake.Of<IKioskPadService>(("PromptAmountAsync", _ => Task.FromResult(typed.Dequeue())));
        var auth = Fake.Of<IAuthService>(("get_CanCloseDay", _ => true));
        var close = new DayCloseService(new SaleRepository(db.Context, db.Gate), settings, new ReportPrintService(),
            Fake.Of<ICloudPayrollSyncService>(), new RegisterBackupService(db.Context, db.Gate, settings), auth, pad,
            new DrawerCloseRepository(db.Context, db.Gate));

        var (ok, message) = await close.CloseTodayAsync();

        Assert.True(ok, message);
        Assert.Contains("Drawer short", message);
        using var check = db.Open();
        var row = check.Set<DrawerClose>().Single();
        Assert.Equal((100m, 25m, 130m, 125m, -5m), (row.OpeningFloat, row.CashSales, row.Expected, row.Counted, row.Variance));
        // The variance is stored on the drawer-close row and is also copied into the salon
        // settings.
        Assert.Equal(-5m, (await settings.GetAsync()).LastDrawerVariance);
        Assert.Single(Directory.GetFiles(folder, "*.db"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Product_audit_lists_who_sold_it_and_each_ticket()
    {
        using var db = new TestDb();
        var day = await ReportDay.SeedAsync(db);
        // T-0 is paid ten days ago, so it falls outside today's report. It has no EmployeeId.
        var tenDaysAgo = DateTime.Now.AddDays(-10);
        await new SaleRepository(db.Context, db.Gate).AddAsync(new SaleOrder
        {
            OrderNumber = "T-0", Status = OrderStatus.Paid, CreatedAt = tenDaysAgo, PaidAt = tenDaysAgo, Total = 50m,
            Lines = { new SaleLine { ProductId = day.Polish.Id, ProductName = "Polish", Quantity = 5m, UnitPrice = 10m, LineTotal = 50m } },
        });
        var vm = NewReports(db);
        await vm.RefreshCommand.ExecuteAsync(null);

        await vm.OpenProductAuditCommand.ExecuteAsync(vm.ProductRows.Single(r => r.ProductId == day.Polish.Id));

        Assert.True(vm.IsProductAuditOpen);
        // Today's polish amounts are Ann 20 + 10 = 30 from T-1 and T-2, and Bob 10 from T-4. T-0
        // adds nothing here because it is outside the period.
        Assert.Equal(new[] { ("Ann", 30m), ("Bob", 10m) }, vm.ProductStaffRows.Select(r => (r.Name, r.Amount)));
        Assert.StartsWith("4 sold", vm.ProductAuditSold);
        // The lifetime figure adds T-0: 4 + 5 = 9 sold and 40 + 50 = 90.
        Assert.Equal($"9 sold all-time  ·  {90m:C}", vm.ProductAuditLifetime);
        // The trail includes T-0, unlike the staff rows. Sorting makes the check ignore the
        // trail's own order, and IsSale drops any entry that is not a sale.
        Assert.Equal(new[] { "T-0", "T-1", "T-2", "T-4" }, vm.ProductAuditTrail.Where(t => t.IsSale).Select(t => t.OrderNumber).Order());
    }

    [Fact]
    public async Task A_day_close_cancelled_at_the_count_saves_nothing()
    {
        using var db = new TestDb();
        var settings = new SalonSettingsRepository(db.Context, db.Gate);
        // The null at the fourth prompt cancels at the count step. With no seeded sales and a
        // faked backup service, only the drawer save is under test.
        var typed = new Queue<decimal?>(new decimal?[] { 100m, 0m, 0m, null });
        var pad = Fake.Of<IKioskPadService>(("PromptAmountAsync", _ => Task.FromResult(typed.Dequeue())));
        var close = new DayCloseService(new SaleRepository(db.Context, db.Gate), settings, new ReportPrintService(),
            Fake.Of<ICloudPayrollSyncService>(), Fake.Of<IRegisterBackupService>(), Fake.Of<IAuthService>(("get_CanCloseDay", _ => true)),
            pad, new DrawerCloseRepository(db.Context, db.Gate));

        var (ok, _) = await close.CloseTodayAsync();

        Assert.False(ok);
        using var check = db.Open();
        Assert.Empty(check.Set<DrawerClose>());
    }

    [Fact]
    public async Task Labor_board_takes_off_the_break_and_splits_overtime_by_week()
    {
        using var db = new TestDb();
        var staff = new EmployeeRepository(db.Context, db.Gate);
        var ann = await staff.AddAsync(new Employee { FullName = "Ann", HourlyRate = 20m });
        // Logins are at hour 8 and logouts at 17, or at 16 on the day a week later. That gives
        // five 9-hour days and then one 8-hour day.
        var monday = new DateTime(2026, 3, 2); // weeks start on Sunday (Mar 1, Mar 8)
        // Week one: five 9-hour days; week two: one 8-hour day.
        foreach (var date in Enumerable.Range(0, 5).Select(i => monday.AddDays(i)).Append(monday.AddDays(7)))
            await staff.UpsertDailyStatusAsync(new EmployeeDailyStatus
            {
                EmployeeId = ann.Id, Date = date, LoginTime = date.AddHours(8), LogoutTime = date.AddHours(date == monday.AddDays(7) ? 16 : 17),
            });
        // The 60-minute break applies only to the first day, which drops it from 9 to 8 hours.
        await staff.SetBreakMinutesAsync(ann.Id, monday, 60);
        var labor = new PayrollLaborExportService(staff, new SaleRepository(db.Context, db.Gate), new SalonSettingsRepository(db.Context, db.Gate));

        // The range starts the day before the first worked day and ends after the second week's
        // day, so it spans both weeks.
        var board = await labor.BuildPrintBoardAsync(monday.AddDays(-1), monday.AddDays(12));

        var row = board.Staff.Single(r => r.EmployeeId == ann.Id);
        Assert.Equal(8m, row.Days[0].Hours);
        // Week one is 45 − 1 = 44 hours, so 40 are regular and 4 are overtime. Week two adds 8
        // regular hours. The totals are 52, 48 and 4.
        Assert.Equal((52m, 48m, 4m), (row.Hours, row.RegularHours, row.OvertimeHours));
        Assert.Contains("Ann", LaborPrintDocument.ToCsv(board));
    }

    [Fact]
    public async Task Day_batch_csv_holds_every_sale_line()
    {
        using var db = new TestDb();
        var day = await ReportDay.SeedAsync(db);
        var orders = await new SaleRepository(db.Context, db.Gate).GetReportRangeAsync(DateTime.Today, DateTime.Today.AddDays(1));

        // TrimEnd removes the final newline so no empty row is left, and Skip(1) drops the header.
        var rows = DayBatchBuilder.ToCsv(orders).TrimEnd().Split('\n').Skip(1).ToList();

        // The four tickets have five lines between them, because T-2 has two lines.
        Assert.Equal(5, rows.Count); // T-2 has two lines
        foreach (var order in day.Orders)
            Assert.Contains(rows, r => r.StartsWith(order.OrderNumber + ","));
        // The T-3 row must show the product name, the SKU, quantity 3, unit price 5 and then two
        // amounts of 15. On failure, all rows are printed.
        Assert.True(rows.Any(r => r.StartsWith("T-3,") && r.Contains(",File,FIL-1,3,5,15,15,")), string.Join("|", rows));
    }
}
