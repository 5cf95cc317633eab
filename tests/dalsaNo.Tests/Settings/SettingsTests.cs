/*
 * Tests the register's settings-related services against throwaway TestDb databases, one or two
 * per test, each disposed by its using statement. The tests cover saving settings with the PC
 * power schedule, export and import in three formats, backup and restore, MySQL transfer, LAN sync
 * between two in-process registers over loopback, device-seat limits, sample data and language
 * switching. The shared helpers wire up services: Transfer builds the data-transfer service,
 * SeedSaleAsync adds a small paid sale, Register builds a LAN sync service, and FreePort picks a
 * loopback port. Temp files and folders are removed in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using dalsaNo.Configuration;
using dalsaNo.Models;
using dalsaNo.Repositories;
using dalsaNo.Services;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.PcPower;
using dalsaNo.Services.StationSync;
using dalsaNo.Services.Subscription;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace dalsaNo.Tests.Settings;

public class SettingsTests
{
    /// <summary>
    /// A new service is built on each call, so a source and a target database each get their own,
    /// sharing only default cloud options and a bare HttpClient.
    /// </summary>
    private static PosDataTransferService Transfer(TestDb db) =>
        new(db.Context, db.Gate, new CloudRegistrationApiClient(new HttpClient(), new SalonCheckinApiOptions()), new AuditService(db.Context, db.Gate));

    /// <summary>
    /// Seeds one active product, one customer and one paid sale with a single line for it, which is
    /// enough for every table that the transfer tests check.
    /// </summary>
    private static async Task SeedSaleAsync(TestDb db)
    {
        var product = new Product { Name = "Gel Top Coat", Sku = "GTC-1", Price = 9.99m, Quantity = 5, IsActive = true };
        var customer = new Customer { FullName = "Ana Ruiz", Phone = "5550102020" };
        db.Context.AddRange(product, customer);
        // This first save is needed so that customer.Id and product.Id hold their stored keys
        // before the sale and its line refer to them.
        await db.Context.SaveChangesAsync();
        var sale = new SaleOrder { OrderNumber = "T-0001", CustomerId = customer.Id, Status = OrderStatus.Paid, Subtotal = 9.99m, Total = 9.99m, PaidAt = DateTime.Now };
        sale.Lines.Add(new SaleLine { ProductId = product.Id, ProductName = product.Name, Sku = product.Sku, Quantity = 1, UnitPrice = 9.99m, LineTotal = 9.99m });
        db.Context.SaleOrders.Add(sale);
        await db.Context.SaveChangesAsync();
    }

    [Fact]
    public async Task SettingsSave_AsSaveAsyncDoes_ReadsBackFromTheDatabase_AndAppliesThePowerSchedule()
    {
        using var db = new TestDb();
        var repo = new SalonSettingsRepository(db.Context, db.Gate);
        // SaveAsync: read the row, apply the form onto it, persist, then apply the PC power schedule.
        var s = await repo.GetAsync();
        s.SalonName = "Lily Nail Supply";
        s.TaxRatePercent = 8.25m;
        s.ScheduledShutdownEnabled = true;
        s.ScheduledShutdownTime = "22:15";
        s.PowerOffMode = "Shutdown";
        // Day 0 is marked CLOSED; read as a DayOfWeek, 0 is Sunday, which is why Sunday must be
        // missing from ActiveDays below.
        s.BusinessHoursJson = "[{\"Day\":0,\"DayType\":\"CLOSED\",\"Open\":\"09:00\",\"Close\":\"19:00\"}]";
        await repo.UpdateAsync(s);
        // Apply returns a note rather than throwing, so the test can run on any OS and check the
        // note only off Windows.
        var note = new PcPowerService(repo).Apply(PcPowerService.FromSettings(s));

        // A fresh context with AsNoTracking reads the stored row, so the asserts cannot pass on
        // the values still held in s.
        using var fresh = db.Open();
        var back = await fresh.SalonSettings.AsNoTracking().SingleAsync();
        Assert.Equal(("Lily Nail Supply", 8.25m), (back.SalonName, back.TaxRatePercent));
        // The schedule is rebuilt from the reloaded row, so "22:15" and "Shutdown" must survive
        // the round trip to give 22:15:00 and a non-sleep mode.
        var power = PcPowerService.FromSettings(back);
        Assert.True(power.ScheduledShutdownEnabled);
        Assert.Equal(new TimeSpan(22, 15, 0), power.ShutdownTime);
        Assert.False(power.IsSleep);
        Assert.DoesNotContain(DayOfWeek.Sunday, power.ActiveDays!);
        if (!OperatingSystem.IsWindows())
            Assert.Contains("only Windows", note);
    }

    [Fact]
    public void WakeTask_WakesThePcToRun_DailyAtTheWakeTime()
    {
        // The XML is parsed back, and its elements are looked up in the Windows Task Scheduler
        // namespace; Single() fails if any of them appears twice or not at all.
        var task = System.Xml.Linq.XDocument.Parse(PcPowerService.WakeTaskXml(new TimeSpan(8, 45, 0)));
        System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        Assert.Equal("true", task.Descendants(ns + "WakeToRun").Single().Value);
        // StartBoundary is a date-time, so only the time part is checked: 8:45 must be written as
        // T08:45:00, and a DaysInterval of 1 means it repeats every day.
        Assert.EndsWith("T08:45:00", task.Descendants(ns + "StartBoundary").Single().Value);
        Assert.Equal("1", task.Descendants(ns + "DaysInterval").Single().Value);
    }

    /// <summary>
    /// Runs once for each export format, and the extension given with each format names the file.
    /// </summary>
    [Theory]
    [InlineData(PosDataFormats.Package, ".dalsanobak")]
    [InlineData(PosDataFormats.Json, ".json")]
    [InlineData(PosDataFormats.Sqlite, ".db")]
    public async Task ExportedRegister_ImportsIntoAnEmptyOne(string format, string extension)
    {
        using var source = new TestDb();
        await SeedSaleAsync(source);
        // The N format gives the GUID as 32 hex digits, so each run writes to its own temp file.
        var path = Path.Combine(Path.GetTempPath(), $"dalsano-{Guid.NewGuid():N}{extension}");
        try
        {
            var exported = await Transfer(source).ExportAsync(format, path);
            Assert.True(exported.Ok, exported.Message);

            using var target = new TestDb();
            // The target is a new, empty database, so replace: true imports into nothing and the
            // counts must then match the source exactly.
            var result = await Transfer(target).ImportAsync(path, replace: true);
            Assert.True(result.Ok, result.Message);
            Assert.True(await target.Context.Products.AnyAsync(p => p.Sku == "GTC-1"));
            Assert.True(await target.Context.Customers.AnyAsync(c => c.FullName == "Ana Ruiz"));
            Assert.True(await target.Context.SaleOrders.AnyAsync(o => o.OrderNumber == "T-0001"));
            Assert.Equal(await source.Context.Products.CountAsync(), await target.Context.Products.CountAsync());

            // Merged again after each register adds its own shelf: the product keeps its shelf,
            // which the target numbers differently.
            var tips = new ProductCategory { Name = "Press-on Tips" };
            // The category is saved before it is assigned so that tips.Id holds its stored key.
            source.Context.Add(tips);
            await source.Context.SaveChangesAsync();
            source.Context.Products.Single(p => p.Sku == "GTC-1").CategoryId = tips.Id;
            await source.Context.SaveChangesAsync();
            // The target gets its own category first, so the two registers number their categories
            // differently. The check by name below fails if the import copies the raw CategoryId
            // onto a different category.
            target.Context.Add(new ProductCategory { Name = "Nail Art" });
            await target.Context.SaveChangesAsync();
            // The same path is exported to again, this time to be merged with replace: false
            // instead of replacing everything.
            Assert.True((await Transfer(source).ExportAsync(format, path)).Ok);
            Assert.True((await Transfer(target).ImportAsync(path, replace: false)).Ok);
            var merged = await target.Context.Products.AsNoTracking().Include(p => p.Category).SingleAsync(p => p.Sku == "GTC-1");
            Assert.Equal("Press-on Tips", merged.Category?.Name);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task BackupNow_ThenRestoreLatest_BringsBackTheBackedUpRegister()
    {
        using var db = new TestDb();
        await SeedSaleAsync(db);
        var repo = new SalonSettingsRepository(db.Context, db.Gate);
        var folder = Path.Combine(Path.GetTempPath(), $"dalsano-bk-{Guid.NewGuid():N}");
        try
        {
            var s = await repo.GetAsync();
            // BackupNowAsync takes its folder from the saved settings, so the folder has to be
            // stored through the repository first.
            s.BackupFolder = folder;
            await repo.UpdateAsync(s);
            var (ok, message) = await new RegisterBackupService(db.Context, db.Gate, repo).BackupNowAsync();
            Assert.True(ok, message);

            // The rename happens after the backup, so only a real restore can bring back the
            // original name.
            db.Context.Products.Single(p => p.Sku == "GTC-1").Name = "Renamed after backup";
            await db.Context.SaveChangesAsync();
            var restored = await Transfer(db).RestoreLatestFolderAsync(folder);
            Assert.True(restored.Ok, restored.Message);
            // A new context is used because db.Context still tracks the renamed product and could
            // return it from memory.
            using var fresh = db.Open();
            Assert.Equal("Gel Top Coat", (await fresh.Products.SingleAsync(p => p.Sku == "GTC-1")).Name);
        }
        finally
        {
            // Clearing the SQLite connection pools releases any file handles on the backup, so the
            // folder can be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task MySqlTransfer_PullsBackIntoAnEmptyRegister()
    {
        // Runs against the MariaDB server .ci/run starts; skipped without one.
        var cs = Environment.GetEnvironmentVariable("DALSANO_MYSQL");
        // With no connection string set, the test returns early and passes.
        if (string.IsNullOrWhiteSpace(cs))
            return;
        // The connection string is parsed into the login fields; Port is cast to int from the
        // builder's unsigned port.
        var b = new MySqlConnector.MySqlConnectionStringBuilder(cs);
        var login = new PosSqlLogin
        {
            Engine = PosTransferTargets.MySql, Server = b.Server, Port = (int)b.Port, Database = b.Database,
            Username = b.UserID, Password = b.Password
        };
        using var source = new TestDb();
        await SeedSaleAsync(source);
        var sent = await Transfer(source).TransferToSqlServerAsync(login);
        Assert.True(sent.Ok, sent.Message);

        using var target = new TestDb();
        // The pull goes into a second, empty register, so the product and customer can only come
        // from the server.
        var pulled = await Transfer(target).PullFromSqlServerAsync(login, replace: true);
        Assert.True(pulled.Ok, pulled.Message);
        Assert.True(await target.Context.Products.AnyAsync(p => p.Sku == "GTC-1"));
        Assert.True(await target.Context.Customers.AnyAsync(c => c.FullName == "Ana Ruiz"));

        // Another POS's tables, mapped in the import dialog's view model and imported.
        using var mapped = new TestDb();
        // The view model is given the same server tables as if they belonged to another POS.
        // LoadAsync must map one included table onto local Products before ImportCommand runs.
        var map = new dalsaNo.ViewModels.PosImportMapViewModel(Transfer(mapped), login, replaceOnImport: false);
        await map.LoadAsync();
        Assert.Contains(map.Maps, m => m.Include && m.Destination?.Key == PosLocalTables.Products);
        await map.ImportCommand.ExecuteAsync(null);
        // StatusMessage is shown as the failure text, so a failed import explains itself.
        Assert.True(await mapped.Context.Products.AnyAsync(p => p.Sku == "GTC-1"), map.StatusMessage);
    }

    [Fact]
    public async Task LanSync_OnLoopback_CopiesAProductToTheOtherRegister()
    {
        using var main = new TestDb();
        using var station = new TestDb();
        // The product is stamped an hour in the past so that the later edits are newer than it.
        main.Context.Products.Add(new Product { Name = "LAN Cuticle Oil", Sku = "LAN-1", Price = 4.50m, Quantity = 3, IsActive = true, UpdatedAt = DateTime.UtcNow.AddHours(-1) });
        await main.Context.SaveChangesAsync();

        int port = FreePort();
        // Server and client each listen on their own free port; only the server is started, and
        // the client connects to it directly.
        using var server = Register(main, port);
        using var client = Register(station, FreePort());
        server.BeaconAddress = System.Net.IPAddress.Loopback;
        server.Start();
        Assert.True(server.IsListening);

        Assert.True(await client.SyncWithAsync("127.0.0.1", port));
        Assert.True(await station.Context.Products.AnyAsync(p => p.Sku == "LAN-1" && p.Name == "LAN Cuticle Oil"));
        // One successful sync records the server as the client's only peer.
        Assert.Single(client.Peers);

        // The station edits its copy, then the main register sells two, one after the other: both moves land.
        var copy = await station.Context.Products.SingleAsync(p => p.Sku == "LAN-1");
        // The station's copy is edited at −30 minutes, which is newer than the product row but
        // older than both sales below.
        copy.UpdatedAt = DateTime.UtcNow.AddMinutes(-30);
        await station.Context.SaveChangesAsync();
        var sold = await main.Context.Products.SingleAsync(p => p.Sku == "LAN-1");
        // Two Sale adjustments of −1 at −10 and −9 minutes: 3 − 1 − 1 = 1, which is expected only
        // if both are applied and neither replaces the other.
        for (var minute = -10; minute <= -9; minute++)
            main.Context.InventoryAdjustments.Add(new InventoryAdjustment
            {
                ProductId = sold.Id, ProductSyncId = sold.SyncId, Reason = InventoryReason.Sale, QuantityDelta = -1, CreatedAt = DateTime.UtcNow.AddMinutes(minute)
            });
        await main.Context.SaveChangesAsync();
        Assert.True(await client.SyncWithAsync("127.0.0.1", port));
        // The check opens a new context on the station, so it reads what the sync wrote rather
        // than the tracked copy.
        using var check = station.Open();
        Assert.Equal(1m, (await check.Products.SingleAsync(p => p.Sku == "LAN-1")).Quantity);
    }

    [Fact]
    public async Task LanSync_RefusesAnotherStoresRegister()
    {
        using var main = new TestDb();
        using var station = new TestDb();
        var settings = await main.Context.SalonSettings.SingleAsync();
        settings.CloudSalonId = "store-a";
        var other = await station.Context.SalonSettings.SingleAsync();
        other.CloudSalonId = "store-b";
        await main.Context.SaveChangesAsync();
        await station.Context.SaveChangesAsync();
        main.Context.Products.Add(new Product { Name = "Not shared", Sku = "NS-1", Price = 1m, IsActive = true });
        await main.Context.SaveChangesAsync();

        int port = FreePort();
        using var server = Register(main, port);
        using var client = Register(station, FreePort());
        server.BeaconAddress = System.Net.IPAddress.Loopback;
        server.Start();

        // The two registers are linked to different stores, store-a and store-b, so the sync must
        // fail.
        Assert.False(await client.SyncWithAsync("127.0.0.1", port));
        // Nor does a register that is linked to no store copy a linked one.
        other.CloudSalonId = null;
        await station.Context.SaveChangesAsync();
        Assert.False(await client.SyncWithAsync("127.0.0.1", port));
        Assert.False(await station.Context.Products.AnyAsync(p => p.Sku == "NS-1"));
    }

    [Fact]
    public async Task LanSync_SwitchedOff_ANudgeFromAJoiningRegisterMergesNothing()
    {
        using var main = new TestDb();
        using var station = new TestDb();
        var settings = await main.Context.SalonSettings.SingleAsync();
        // Only the main register has LAN sync switched off; the station keeps its default.
        settings.StationLanSyncEnabled = false;
        await main.Context.SaveChangesAsync();
        station.Context.Products.Add(new Product { Name = "Nudged Polish", Sku = "NUDGE-1", Price = 6m, Quantity = 2, IsActive = true });
        await station.Context.SaveChangesAsync();

        int port = FreePort();
        using var server = Register(main, port);
        using var client = Register(station, FreePort());
        // Both registers are started with loopback beacons, so each one runs its own background
        // beacon besides the direct sync.
        server.BeaconAddress = client.BeaconAddress = System.Net.IPAddress.Loopback;
        server.Start();
        client.Start();
        // Each register's first beacon reads its settings at the desk, which a copy gives way to.
        await Task.Delay(500);
        // The joining register copies the main one, then nudges it to pull back.
        Assert.True(await client.SyncWithAsync("127.0.0.1", port));
        await client.NudgeAfterJoinAsync();
        // The nudge is handled in the background, so the test waits before checking that nothing
        // was merged.
        await Task.Delay(1500);
        // This context is opened on the main register, because that is where a merge would land.
        using var check = main.Open();
        Assert.False(await check.Products.AnyAsync(p => p.Sku == "NUDGE-1"));

        // Switched back on, the same nudge merges.
        settings.StationLanSyncEnabled = true;
        await main.Context.SaveChangesAsync();
        await client.NudgeAfterJoinAsync();
        // The test polls up to 50 times at 100 ms each, about 5 seconds in all, so it ends as soon
        // as the product appears.
        for (var wait = 0; wait < 50 && !await check.Products.AnyAsync(p => p.Sku == "NUDGE-1"); wait++)
            await Task.Delay(100);
        Assert.True(await check.Products.AnyAsync(p => p.Sku == "NUDGE-1"));
    }

    [Fact]
    public async Task LanSync_ASecondRegisterBeyondTheDeviceLimit_CannotOperate()
    {
        // Neither register is linked to a store account: they still sync, so they still count as seats.
        using var main = new TestDb();
        using var station = new TestDb();

        int port = FreePort();
        // The client keeps a handle on its subscription access, so the limit can be raised later
        // without a new sync.
        var access = new WorkspaceSubscriptionAccess();
        using var server = Register(main, port);
        using var client = new StationLanSyncService(station.Context, station.Gate, new SalonSettingsRepository(station.Context, station.Gate),
            new DeviceIdentityService(), access, FreePort());
        server.BeaconAddress = System.Net.IPAddress.Loopback;
        server.Start();
        // Before any sync, the client counts only itself and so is within the limit.
        Assert.True(client.CanOperate);

        Assert.True(await client.SyncWithAsync("127.0.0.1", port));
        // After the sync, both registers count as seats: 2 used against the default of 1 allowed.
        Assert.Equal((2, 1), (client.DevicesUsed, client.DevicesAllowed));
        Assert.False(client.CanOperate);
        Assert.Contains("allows 1", client.StatusText);
        // Raising the limit to 3 restores CanOperate at once, with no new sync.
        access.Apply(new SalonSubscriptionProfile { DevicesAllowed = 3 });
        Assert.True(client.CanOperate);
    }

    [Fact]
    public async Task SetupWithSampleData_SeedsProducts()
    {
        using var db = new TestDb();
        var repo = new SalonSettingsRepository(db.Context, db.Gate);
        var role = new StationRoleService(new DeviceIdentityService(), new CloudSessionStore(), repo,
            new CloudRegistrationApiClient(new HttpClient(), new SalonCheckinApiOptions()));
        var sample = new SampleDataService(db.Context, new AuditService(db.Context, db.Gate), db.Gate, role);
        // The starting count is taken so the test can prove that products were added, whatever the
        // empty database already holds.
        int before = await db.Context.Products.CountAsync();

        await sample.InstallAsync();

        Assert.True(await sample.HasSampleDataAsync());
        Assert.True(await db.Context.Products.CountAsync() > before);

        // Removed, then installed again: the demo offers are not left behind to be added twice.
        Assert.True((await sample.RemoveAsync()).Success);
        await sample.InstallAsync();
        Assert.Equal(1, await db.Context.Promotions.CountAsync(p => p.Code == "WELCOME10"));
    }

    [Fact]
    public void LanguageChosenInSettings_AnswersInThatLanguage()
    {
        var loc = new LanguageService();
        // As SettingsViewModel.SaveAsync does with the chosen code.
        loc.SetLanguage("vi");
        // The second argument is put into the Vietnamese text for the key, which shows that
        // formatting works after a switch.
        Assert.Equal("Đã xóa Mai.", loc.T("EmployeeDeleted", "Mai"));
        loc.SetLanguage("es");
        Assert.Equal("Lunes", loc.T("DayMonday"));
        loc.SetLanguage("en");
        Assert.Equal("Monday", loc.T("DayMonday"));
        // An unknown key comes back as the key itself rather than empty text or an error.
        Assert.Equal("NoSuchKey", loc.T("NoSuchKey"));
    }

    /// <summary>
    /// Each register gets its own device identity and its own subscription access, so two registers
    /// in one process count as separate devices.
    /// </summary>
    private static StationLanSyncService Register(TestDb db, int port) =>
        new(db.Context, db.Gate, new SalonSettingsRepository(db.Context, db.Gate), new DeviceIdentityService(), new WorkspaceSubscriptionAccess(), port);

    private static int FreePort()
    {
        // Binding to port 0 makes the OS pick a free loopback port; the port is read back and the
        // listener stopped so the service can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
