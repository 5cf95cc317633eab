using System.Reflection;
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.DataTransfer;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.StationSync;
using dalsaNo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using Xunit;

namespace dalsaNo.Tests.Inventory;

/// <summary>The inventory jobs on a seeded register, through the services as App's container joins them.</summary>
public sealed class InventoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own database and container.
    /// </summary>
    private readonly TestDb _db = new();
    private readonly ServiceProvider _services;

    public InventoryTests()
    {
        var services = new ServiceCollection();
        AppServices.ConfigureServices(services, (new SalonCheckinApiOptions(), new AppUpdateOptions(), new MotionOptions()), _db.Path);
        // No outside servers here: the sample catalogue and the station role answer as offline.
        services.AddSingleton(Fake<ISampleCatalogClient>.Create(("FindByBarcodeAsync", _ => NoRows()), ("FindByNameAsync", _ => NoRows())));
        // These singletons are added after ConfigureServices. The last registration for a service
        // type is the one GetRequiredService resolves, so these fakes win. "get_Current" is the
        // getter of the Current property as the proxy sees it.
        services.AddSingleton(Fake<IStationRoleService>.Create(
            ("get_Current", _ => StationRoleRules.Unknown()), ("RefreshAsync", _ => Task.FromResult(StationRoleRules.Unknown()))));
        _services = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // The container is disposed before the database its services write to.
        _services.Dispose();
        _db.Dispose();
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Every catalogue lookup gets an empty list, so no online match is ever offered.
    /// </summary>
    private static Task<IReadOnlyList<CatalogProduct>> NoRows() => Task.FromResult<IReadOnlyList<CatalogProduct>>([]);

    /// <summary>The screen as the container builds it, minus the camera, photo and dialog services (WPF).</summary>
    private async Task<InventoryViewModel> OpenScreenAsync()
    {
        // The owner signs in with the seeded passcode 1000 before the screen is built.
        await Get<IAuthService>().ArriveByPasscodeAsync("1000", StaffLoginIntent.ScanTicket);
        // The null! arguments fill the WPF-bound slots. Any path these tests take that reached one
        // of them would throw.
        var vm = new InventoryViewModel(Get<IProductRepository>(), Get<ICategoryRepository>(), Get<IInventoryRepository>(),
            Get<IAuthService>(), Get<IAuditService>(), null!, Get<IProductCatalogIoService>(), null!, null!, null!,
            Get<IProductLabelPrintService>(), null!, Get<ISalonSettingsRepository>(), null!, Get<IAppToastService>(),
            Get<IPurchaseOrderRepository>(), Get<IStationRoleService>(), null!, Get<CatalogWorkSession>(), null!);
        // The lists are loaded before any scan or edit is driven.
        await vm.RefreshCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public async Task AddEditDelete_AsSaveAsyncDoes_WritesAuditRowsAndTheOpeningMove()
    {
        // Replays by hand the steps SaveAsync takes for a create, an edit and a delete, so the
        // audit rows can be checked.
        var products = Get<IProductRepository>();
        var audit = Get<IAuditService>();

        // New product (SaveAsync with nothing selected): the row, its opening qty, its audit row.
        var p = await products.AddAsync(new Product { Name = "Gel Top Coat", Sku = "GTC-1", Price = 9m, Quantity = 4m });
        // The opening quantity goes in as a Receive move with delta and after both 4, matching the
        // product's starting Quantity.
        await Get<IInventoryRepository>().AddAsync(new InventoryAdjustment
        {
            ProductId = p.Id, ProductSyncId = p.SyncId, Reason = InventoryReason.Receive, QuantityDelta = 4m, QuantityAfter = 4m, Note = "Opening qty",
        });
        await audit.LogAsync("ProductCreated", ProductAudit.Created(p), null, p.Id, p.Sku, "SKU", "new", ProductAudit.Created(p));

        // Edit: snapshot before SaveEditorAsync, then the diff names the changed fields.
        var before = ProductAudit.Snapshot((await products.GetByIdAsync(p.Id))!);
        // Price goes from 9 to 11.5 and quantity from 4 to 6, so the diff must name Qty among the
        // changed fields.
        var after = await products.SaveEditorAsync(p.Id, e => { e.Price = 11.5m; e.Quantity = 6m; });
        var changes = ProductAudit.Diff(before, after!);
        Assert.Contains(changes, c => c.Field == "Qty");
        await audit.LogAsync("ProductUpdated", $"{after!.Name} · {ProductAudit.Summarize(changes)}", null, p.Id, p.Sku,
            string.Join(", ", changes.Select(c => c.Field)), changes[0].Before, changes[0].After);

        await audit.LogAsync("ProductDeleted", ProductAudit.Created(after), null, p.Id, p.Sku, "SKU", ProductAudit.Created(after), "deleted");
        await products.DeleteAsync((await products.GetByIdAsync(p.Id))!);

        Assert.Null(await products.GetByIdAsync(p.Id));
        var log = await audit.GetCatalogChangesAsync(take: 10);
        // Order() sorts the action names, so the check doesn't depend on the order the log returns
        // them in.
        Assert.Equal(["ProductCreated", "ProductDeleted", "ProductUpdated"], log.Where(l => l.ProductId == p.Id).Select(l => l.Action).Order());
        Assert.Equal(11.5m, after.Price);
    }

    [Fact]
    public async Task Scan_CachedCodeOffersTheCacheRow_UnknownCodeOpensAddWithTheCode()
    {
        // The code is only in the catalogue cache, not on the shelf.
        await Get<ICatalogProductRepository>().ReplaceAllAsync(
            [new CatalogProduct { Name = "Ballet Pink", Barcode = "4001234567890", MatchKey = "b:4001234567890" }]);
        var vm = await OpenScreenAsync();

        vm.ScanCode = "4001234567890";
        await vm.ScanBarcodeCommand.ExecuteAsync(null);
        // A code found only in the cache leaves the editor closed and offers that cache row as the
        // single hit.
        Assert.False(vm.IsEditing);
        Assert.Equal("Ballet Pink", Assert.Single(vm.CatalogHits).Name);

        vm.ScanCode = "0001112223334";
        await vm.ScanBarcodeCommand.ExecuteAsync(null);
        // A code found nowhere opens the "New product" editor with nothing selected. The scanned
        // code is copied into both the barcode and the SKU.
        Assert.True(vm.IsEditing);
        Assert.Null(vm.Selected);
        Assert.Equal("0001112223334", vm.EditBarcode);
        Assert.Equal("0001112223334", vm.EditSku);
        Assert.Equal("New product", vm.EditorTitle);
    }

    [Fact]
    public async Task Scan_KnownCodeOpensItsEditorOrCount_AndTheListPassAfterItKeepsTheProduct()
    {
        var p = await Get<IProductRepository>().AddAsync(new Product { Name = "Top Coat", Barcode = "4005550001112" });
        var vm = await OpenScreenAsync();

        vm.ScanCode = "4005550001112";
        await vm.ScanBarcodeCommand.ExecuteAsync(null);
        // The scan list waits 180 ms after the code box changes; an open editor must keep its product, or Save adds a copy.
        await Task.Delay(600);
        // After the delayed list pass, the editor that the known code opened must still hold the
        // same product.
        Assert.True(vm.IsEditing);
        Assert.Equal(p.Id, vm.Selected?.Id);

        // Count drawer: the scanned product stays picked for Apply count after the list pass.
        var q = await Get<IProductRepository>().AddAsync(new Product { Name = "Base Coat", Barcode = "4005550003334", Quantity = 7m });
        // The editor is closed first so the next scan lands in the count drawer.
        vm.CancelEditCommand.Execute(null);
        vm.OpenCountCommand.Execute(null);
        vm.ScanCode = "4005550003334";
        await vm.ScanBarcodeCommand.ExecuteAsync(null);
        await Task.Delay(600);
        // AdjustQty starts at the product's stored quantity of 7.
        Assert.Equal((q.Id, 7m), (vm.Selected?.Id, vm.AdjustQty));
    }

    [Fact]
    public async Task PhoneShelfCount_ReachesTheOpenEditor()
    {
        var products = Get<IProductRepository>();
        var p = await products.AddAsync(new Product { Name = "Nail Glue", Barcode = "4005550005556", Quantity = 2m });
        var vm = await OpenScreenAsync();
        vm.BeginEditCommand.Execute(p);

        // What StationLanSyncService does with a phone's count, then its ShelfCountApplied as the page handles it.
        var tracked = (await products.GetByIdAsync(p.Id))!;
        // StationShelf.Apply sets the tracked product to 9 and returns the move that is stored.
        // UpdateAsync then saves the product itself.
        await Get<IInventoryRepository>().AddAsync(StationShelf.Apply(tracked, new ShelfCountRequest { Reason = "Count", QuantityAfter = 9m }));
        await products.UpdateAsync(tracked);
        // The handler must refresh the open editor in place: it stays open on the same product,
        // shows 9, and the history gains the move.
        await vm.ApplyRemoteShelfCountAsync();

        Assert.True(vm.IsEditing);
        Assert.Equal((p.Id, 9m), (vm.Selected?.Id, vm.EditQty));
        Assert.Equal(9m, vm.History.First(h => h.ProductId == p.Id).QuantityAfter);
    }

    [Fact]
    public async Task ReceiveDrawer_ScanThenSixTwice_AddsTwelveAndKeepsTheProduct()
    {
        var p = await Get<IProductRepository>().AddAsync(new Product { Name = "Acetone 16 oz", Barcode = "4005550007778", Quantity = 3m });
        var vm = await OpenScreenAsync();

        vm.ScanCode = "4005550007778";
        await vm.ScanBarcodeCommand.ExecuteAsync(null);
        // The quantity arrives as the command's string parameter, so 3 + 6 + 6 = 15.
        await vm.QuickReceiveCommand.ExecuteAsync("6");
        await vm.QuickReceiveCommand.ExecuteAsync("6");

        Assert.Equal(p.Id, vm.Selected?.Id);
        using var fresh = _db.Open();
        // The total is read through a fresh context so it reflects what was saved.
        Assert.Equal(15m, (await new ProductRepository(fresh, new()).GetByIdAsync(p.Id))!.Quantity);
        // First() takes the second receive, delta 6 and after 15. The test relies on
        // GetRecentAsync listing the newest move first.
        var move = (await Get<IInventoryRepository>().GetRecentAsync()).First(m => m.ProductId == p.Id);
        Assert.Equal((InventoryReason.Receive, 6m, 15m), (move.Reason, move.QuantityDelta, move.QuantityAfter));
    }

    [Fact]
    public async Task PurchaseOrder_DraftedFromLowStock_ReceivingPostsTheStock()
    {
        var products = Get<IProductRepository>();
        var orders = Get<IPurchaseOrderRepository>();
        // Quantity 1 is under the threshold of 5, and ReorderQty 12 is the amount the draft
        // orders. Files at 50 stays out of any draft.
        var low = await products.AddAsync(new Product { Name = "Cuticle Oil", Quantity = 1m, LowStockThreshold = 5m, ReorderQty = 12m, VendorName = "Nail Supply Co" });
        await products.AddAsync(new Product { Name = "Files", Quantity = 50m, LowStockThreshold = 5m });

        var drafts = await orders.CreateReorderDraftsAsync();
        var draft = Assert.Single(drafts);
        Assert.Equal(low.Id, Assert.Single(draft.Lines).ProductId);

        var (ok, message) = await orders.ReceiveOpenAsync(draft.Id, null);
        Assert.True(ok, message);
        // Receiving adds the ordered 12 to the 1 on hand, giving 13.
        Assert.Equal(13m, (await products.GetByIdAsync(low.Id))!.Quantity);
        Assert.Equal(PurchaseOrderStatus.Received, (await orders.GetRecentAsync()).First(o => o.Id == draft.Id).Status);
        // At 13 the oil is above its threshold, so no new draft is made.
        Assert.Empty(await orders.CreateReorderDraftsAsync());
    }

    [Fact]
    public async Task CatalogImport_StopsOnStop_ReadsTheFile_AgainAddsNothing_ThenSeedsTheEmptyShelfWithShopNames()
    {
        var path = Path.Combine(Path.GetTempPath(), $"catalog-{Guid.NewGuid():N}.csv");
        var store = path + ".store.csv";
        // There are two named rows, one with a quoted comma and a "$12.50" price, and a third row
        // with no name that must be skipped.
        await File.WriteAllTextAsync(path, """
            Name,Sku,Barcode,Category,Brand,Price
            "Gel Polish, Ballet Pink",GP-1,4001234567890,Gel Polish,OPI,$12.50
            Cuticle Oil,CO-1,,Care,,6
            ,NONAME,123,Care,,1
            """);
        await File.WriteAllTextAsync(store, "Name,Barcode,Price\nBallet pink gel,4001234567890,14\n");
        try
        {
            var io = Get<IProductCatalogIoService>();
            // Stop on the busy bar: nothing is written, and the next load starts afresh.
            var work = Get<CatalogWorkSession>();
            // A stop is requested while the session is busy. The import reports Stopped and caches
            // nothing, and End then Begin clears the request for the next load.
            work.Begin();
            Assert.True(work.RequestStop());
            Assert.True((await io.ImportFromFileAsync(path)).Stopped);
            Assert.Equal(0, await io.CacheCountAsync());
            work.End();
            work.Begin();

            var first = await io.ImportFromFileAsync(path);
            // Trace: 2 named rows are counted and cached, and the nameless row is the 1 skipped.
            Assert.Equal((2, 2, 1), (first.Total, first.Cached, first.Skipped));
            Assert.Empty(first.Errors);
            // Importing the same file again caches nothing new.
            Assert.Equal(0, (await io.ImportFromFileAsync(path)).Cached);

            var hit = Assert.Single(await io.SearchCacheAsync("ballet"));
            // The "$" is stripped and 12.50 is read.
            Assert.Equal(12.50m, hit.Price);

            Assert.Equal(0, await io.ShelfCountAsync());
            // The store file adds its name and price to the matching barcode. Added is 2, so both
            // cached rows were put on the empty shelf.
            var seeded = await io.LoadEmptyShelfFromCacheAsync(store);
            Assert.True(seeded.Ok, seeded.Message);
            Assert.Equal(2, seeded.Added);
            var gel = (await Get<IProductRepository>().FindImportMatchAsync("4001234567890", ""))!;
            // The shelf row keeps the catalogue name and keeps the store's name as SearchAlias. It
            // takes the store price of 14 over 12.50, starts at quantity 0, and gets a category
            // from the "Gel Polish" column.
            Assert.Equal(("Gel Polish, Ballet Pink", "Ballet pink gel", 14m, 0m), (gel.Name, gel.SearchAlias, gel.Price, gel.Quantity));
            Assert.NotNull(gel.CategoryId);
        }
        finally
        {
            File.Delete(path);
            File.Delete(store);
        }
    }

    [Fact]
    public async Task CatalogExport_TwoLineDescription_ReadsBackAsOneRowWithItsPrice()
    {
        // The description has a line break.
        await Get<IProductRepository>().AddAsync(new Product { Name = "Gel Base", Price = 12.5m, Description = "Soak-off base.\nCures in 30 s." });
        var path = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.csv");
        try
        {
            await Get<IProductCatalogIoService>().ExportToFileAsync(path);
            var row = Assert.Single(PosDataTransferService.ParseCsvTable(await File.ReadAllTextAsync(path)));
            // The export writes the price as "12.5" and joins the two description lines with a
            // space, so the file reads back as one row.
            Assert.Equal(("Gel Base", "12.5", "Soak-off base. Cures in 30 s."), (row["Name"], row["Price"], row["Description"]));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task SampleSearch_MultiWordName_ReturnsTheCachedRows_AndAddPutsOneOnTheShelf()
    {
        // This server is separate from the container's offline fakes.
        var standIn = await StandIn.StartAsync();
        try
        {
            // The container's catalogue service, asking the stand-in sample catalogue.
            var io = new ProductCatalogIoService(Get<ICatalogProductRepository>(), Get<IProductRepository>(), Get<ICategoryRepository>(),
                new SampleCatalogClient(new SalonCheckinApiOptions { BaseUrl = standIn.BaseUrl() }), Get<ShelfPhotoAttemptStore>(), Get<CatalogWorkSession>());
            var hits = await io.SearchCacheAsync("acrylic powder");
            Assert.Equal(2, hits.Count);
            // The row is added by its cache id. The shelf product keeps the catalogue name and the
            // barcode, including its leading zero.
            var added = await io.AddCacheItemToStoreAsync(hits.Single(h => h.Name.StartsWith("Acrylic Liquid")).Id);
            Assert.Equal(("Acrylic Liquid Monomer 8 oz", "084511200104"), (added?.Name, added?.Barcode));
        }
        finally
        {
            await standIn.StopAsync();
            await standIn.DisposeAsync();
        }
    }

    [Fact]
    public async Task CatalogImport_FileHeadedTitleUpcRetail_ReadsItsRow()
    {
        var path = Path.Combine(Path.GetTempPath(), $"catalog-{Guid.NewGuid():N}.csv");
        // The header words Title, UPC and Retail must be read as name, barcode and price. The
        // barcode's leading zero has to survive as text.
        await File.WriteAllTextAsync(path, "Title,UPC,Retail\nGel Red 15 ml,084511200036,9.50\n");
        try
        {
            var io = Get<IProductCatalogIoService>();
            var result = await io.ImportFromFileAsync(path);
            Assert.Equal((1, 1, 0), (result.Total, result.Cached, result.Skipped));
            var hit = Assert.Single(await io.SearchCacheAsync("gel red"));
            Assert.Equal(("084511200036", 9.50m), (hit.Barcode, hit.Price));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>An interface answering the named members; every other member gives its default.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Answers are keyed by method name only, so overloads of one name share an answer.
        /// </summary>
        private readonly Dictionary<string, Func<object?[]?, object?>> _answers = new();

        public static T Create(params (string Member, Func<object?[]?, object?> Answer)[] answers)
        {
            // DispatchProxy builds the proxy typed as T. Casting it through object reaches this
            // Fake instance so its answers can be filled.
            var proxy = Create<T, Fake<T>>();
            foreach (var (member, answer) in answers)
                ((Fake<T>)(object)proxy)._answers[member] = answer;
            return proxy;
        }

        /// <summary>
        /// A named member runs its answer with the call's arguments. Any other value-type return
        /// gives that type's default, such as false or 0. Void and reference types give null,
        /// including Task, so every async member a test reaches needs an answer.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method != null && _answers.TryGetValue(method.Name, out var answer) ? answer(args)
            : method?.ReturnType is { IsValueType: true } type && type != typeof(void) ? Activator.CreateInstance(type)
            : null;
    }
}
