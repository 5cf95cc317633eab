/*
 * Tests the rules for staff PINs, loyalty redemption, promotions, customer CSV transfer, the time
 * clock, staff removal and work schedules. Most tests build repositories directly on a fresh
 * TestDb. The clock and removal tests build the app's container through AppServices so that
 * sign-in, the clock and the profile view model work together. Temporary CSV files are deleted in
 * finally.
 */
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace dalsaNo.Tests.People;

public class PeopleTests
{
    [Fact]
    public async Task EmployeeSave_RefusesPinInUse_AndStoresNewPinHashed()
    {
        using var db = new TestDb();
        var employees = new EmployeeRepository(db.Context, db.Gate);
        var staff = await employees.GetAllAsync();

        // The seeded owner signs in with 1000, so the form refuses it; the suggestion is free.
        Assert.True(PasscodeHelper.IsTaken("1000", staff));
        // SuggestUnused returns a PIN that IsTaken rejects for no current employee.
        var pin = PasscodeHelper.SuggestUnused(staff);
        Assert.False(PasscodeHelper.IsTaken(pin, staff));

        await employees.AddAsync(new Employee { FullName = "Ann Lee", PasscodeHash = PasscodeHelper.Hash(pin), IsActive = true });

        var saved = await employees.GetByPasscodeHashAsync(PasscodeHelper.Hash(pin));
        Assert.Equal("Ann Lee", saved!.FullName);
        // Only the hash is stored, so the saved value must differ from the PIN typed in.
        Assert.NotEqual(pin, saved.PasscodeHash);
        // Editing Ann may keep her own PIN, but nobody else may take it.
        var now = await employees.GetAllAsync();
        // The third argument leaves that employee out of the check.
        Assert.False(PasscodeHelper.IsTaken(pin, now, saved.Id));
        Assert.True(PasscodeHelper.IsTaken(pin, now));
    }

    [Fact]
    public async Task RedeemPoints_MovesWholeDollarsToCredit_AndKeepsTheRemainder()
    {
        using var db = new TestDb();
        var customers = new CustomerRepository(db.Context, db.Gate);
        var c = await customers.AddAsync(new Customer { FullName = "Leo Diaz", LoyaltyPoints = 250m });

        // As CustomersViewModel.RedeemPointsAsync: money from the balance, points back from the money.
        var money = LoyaltyRules.ToMoney(c.LoyaltyPoints);
        // Trace: 250 points give 2 dollars of credit, and ToPoints(2) is 200. Taking 200 leaves 50
        // points, which ToMoney turns into 0.
        var points = LoyaltyRules.ToPoints(money);
        await customers.AdjustWalletAsync(c.Id, CustomerLedgerKind.Points, -points, "Redeemed to store credit");
        await customers.AdjustWalletAsync(c.Id, CustomerLedgerKind.Credit, money, "From loyalty points");

        var after = await customers.GetByIdAsync(c.Id);
        Assert.Equal(2m, after!.StoreCredit);
        Assert.Equal(50m, after.LoyaltyPoints);
        Assert.Equal(0m, LoyaltyRules.ToMoney(after.LoyaltyPoints));
    }

    [Fact]
    public async Task PercentOffPromotion_SavedAndReadBack_AppliesToCart()
    {
        using var db = new TestDb();
        var promos = new PromotionRepository(db.Context, db.Gate);
        var saved = await promos.AddAsync(new Promotion
        {
            Name = "Spring", Code = "SPRING", Kind = PromotionKind.PercentOff, DiscountPercent = 10m,
            MinSubtotal = 30m, MaxDiscount = 5m, ScopeBrand = "Acme",
        });

        var promo = await promos.GetByIdAsync(saved.Id);
        // Each line is quantity, unit price and brand, so the Acme line is 2 × 15 = 30.
        PromoLine[] cart = [new(2m, 15m, "Acme"), new(1m, 10m, "Other")];
        // Only the Acme lines count: 10% of 30.00.
        Assert.Equal(3.00m, PromotionOffer.Compute(promo!, 40m, cart));
        // Under the minimum the offer does not fire; over the cap it stops at the cap.
        Assert.Equal(0m, PromotionOffer.Compute(promo!, 20m, [new(1m, 20m, "Acme")]));
        // Trace: 3 × 30 = 90 and 10% of that is 9, which MaxDiscount caps at 5. On the earlier
        // line, a subtotal of 20 is below MinSubtotal 30, so the result is 0.
        Assert.Equal(5m, PromotionOffer.Compute(promo!, 90m, [new(3m, 30m, "Acme")]));
    }

    [Fact]
    public async Task CustomersExportedToCsv_ImportBackIntoAnotherRegister()
    {
        var file = Path.Combine(Path.GetTempPath(), $"customers-{Guid.NewGuid():N}.csv");
        try
        {
            using (var source = new TestDb())
            {
                var customers = new CustomerRepository(source.Context, source.Gate);
                // The comma in the name, the quotes and the CRLF in the note all test the CSV
                // quoting on the way out and back in.
                await customers.AddAsync(new Customer { FullName = "Ava, Stone", Phone = "5550100200", StoreCredit = 12.5m, Tier = CustomerTier.Vip, Notes = "Likes pink\r\nAllergic to acetone" });
                await customers.AddAsync(new Customer { FullName = "Ben \"B\" Cole", Email = "ben@example.com", LoyaltyPoints = 40m });
                // The file is exported from one database and imported into a second, separate one.
                await new CustomerTransferService(customers).ExportFileAsync(file);
            }

            using var target = new TestDb();
            var repo = new CustomerRepository(target.Context, target.Gate);
            await new CustomerTransferService(repo).ImportFileAsync(file);

            var all = await repo.ListAllAsync();
            var ava = Assert.Single(all, c => c.FullName == "Ava, Stone");
            Assert.Equal(12.5m, ava.StoreCredit);
            Assert.Equal(CustomerTier.Vip, ava.Tier);
            // The two-line note comes back on one line, not cut into a second customer.
            Assert.Equal("Likes pink Allergic to acetone", ava.Notes);
            Assert.Equal(40m, Assert.Single(all, c => c.FullName == "Ben \"B\" Cole").LoyaltyPoints);

            // A spreadsheet keeps a line break inside a quoted cell; that customer still reads as one row.
            await File.WriteAllTextAsync(file, "FullName,Address,Phone\r\nCara Diaz,\"12 Elm St\r\nApt 4\",5550100300\r\n");
            await new CustomerTransferService(repo).ImportFileAsync(file);
            Assert.Equal("5550100300", Assert.Single(await repo.ListAllAsync(), c => c.FullName == "Cara Diaz").Phone);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task ClockOutOnTheProfileThenIn_ShowsTheClockMessage_ClosesAndReopensTodaysPunch()
    {
        using var db = new TestDb();
        var services = new ServiceCollection();
        AppServices.ConfigureServices(services, (new SalonCheckinApiOptions(), new AppUpdateOptions(), new MotionOptions()), db.Path);
        using var provider = services.BuildServiceProvider();
        var auth = provider.GetRequiredService<IAuthService>();
        var clock = provider.GetRequiredService<ITimeClockService>();
        // The seeded owner signs in, which also clocks the owner in.
        await auth.ArriveByPasscodeAsync("1000", StaffLoginIntent.ScanTicket);
        var id = auth.CurrentEmployee!.Id;

        // Signing in clocked the owner in, so the kiosk clock reports it without a second punch.
        Assert.Equal((true, "Already clocked in."), await clock.ClockInAsync(id));
        // Profile → Clock out keeps the clock's own message on show.
        var profile = provider.GetRequiredService<EmployeeProfileViewModel>();
        await profile.ClockOutCommand.ExecuteAsync(null);
        Assert.Equal("Clocked out.", profile.StatusMessage);
        // The first clock-out sets today's LogoutTime. The second finds no open punch.
        Assert.NotNull(auth.CurrentDailyStatus?.LogoutTime);
        await profile.ClockOutCommand.ExecuteAsync(null);
        Assert.Equal("Not clocked in.", profile.StatusMessage);

        Assert.Equal((true, "Clocked in."), await clock.ClockInAsync(id));
        var today = await provider.GetRequiredService<Repositories.Interfaces.IEmployeeRepository>().GetDailyStatusAsync(id, DateTime.Today);
        // Clocking in again reopens today's row by clearing LogoutTime instead of leaving it
        // closed.
        Assert.Null(today!.LogoutTime);
    }

    [Fact]
    public async Task DeleteEmployee_KeepsTheirSale_LocksTheirPasscode_AndListsThemAsRemoved()
    {
        using var db = new TestDb();
        var services = new ServiceCollection();
        AppServices.ConfigureServices(services, (new SalonCheckinApiOptions(), new AppUpdateOptions(), new MotionOptions()), db.Path);
        using var provider = services.BuildServiceProvider();
        var employees = provider.GetRequiredService<Repositories.Interfaces.IEmployeeRepository>();
        var mai = await employees.AddAsync(new Employee { FullName = "Mai", Role = EmployeeRole.Technician, PasscodeHash = PasscodeHelper.Hash("2468") });
        db.Context.SaleOrders.Add(new SaleOrder { OrderNumber = "T-0001", EmployeeId = mai.Id, Status = OrderStatus.Paid, Total = 5m, PaidAt = DateTime.Now });
        await db.Context.SaveChangesAsync();

        // The employee row is kept and marked inactive, so the sale keeps its EmployeeId. The
        // removal is also recorded by SyncId in the settings.
        await employees.DeleteStaffAsync(mai.Id);

        using var check = db.Open();
        Assert.Equal(mai.Id, check.SaleOrders.Single(o => o.OrderNumber == "T-0001").EmployeeId);
        Assert.False(check.Employees.Single(e => e.Id == mai.Id).IsActive);
        // The old passcode 2468 no longer signs anyone in.
        Assert.False((await provider.GetRequiredService<IAuthService>().ArriveByPasscodeAsync("2468", StaffLoginIntent.ScanTicket)).Ok);
        Assert.Contains(mai.SyncId, Services.StationSync.StationEmployeeRemoval.Parse(check.SalonSettings.Single().RemovedEmployeeSyncIdsJson));
    }

    [Fact]
    public void WorkWeek_SavedAsTheEmployeeFormDoes_ReadsBackItsDaysOffAndTimes()
    {
        var open = new TimeSpan(9, 0, 0);
        var close = new TimeSpan(19, 0, 0);
        // With no saved JSON, all seven days take the store's open and close hours.
        var week = TechnicianWorkSchedule.Parse(null, open, close);
        Assert.Equal(7, week.Count);
        Assert.All(week, d => Assert.Equal(("09:00", "19:00", true), (d.Open, d.Close, d.Working)));

        // Typed times are stored in 24-hour form; Sunday off.
        Assert.True(BusinessHoursSchedule.TryParseTime("10am", out var late));
        Assert.True(BusinessHoursSchedule.TryParseTime("5:30 pm", out var early));
        week[0].Working = false;
        week[1].Open = BusinessHoursSchedule.Format(late);
        week[1].Close = BusinessHoursSchedule.Format(early);

        // A round trip through ToJson must keep both the day off and the changed hours.
        var back = TechnicianWorkSchedule.Parse(TechnicianWorkSchedule.ToJson(week), open, close);
        Assert.False(back[0].Working);
        Assert.Equal(("10:00", "17:30"), (back[1].Open, back[1].Close));
        Assert.Equal("5:30 PM", BusinessHoursSchedule.FormatAmPm(early));
        // Unreadable JSON falls back to the store's hours.
        Assert.All(TechnicianWorkSchedule.Parse("{bad", open, close), d => Assert.Equal("19:00", d.Close));
    }
}
