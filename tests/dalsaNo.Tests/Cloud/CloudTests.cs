using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.StationSync;
using dalsaNo.Services.Storefront;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels;
using StandInServer;
using StbImageSharp;
using Xunit;

namespace dalsaNo.Tests.Cloud;

/// <summary>The app's cloud clients against the stand-in server, each job in the order the screens run it.</summary>
[Collection("Cloud")]
public sealed class CloudTests : IClassFixture<StandInFixture>
{
    /// <summary>
    /// xUnit creates one StandInFixture for the whole class and passes it to every test, so all
    /// tests share one server and its state keeps growing from test to test.
    /// </summary>
    private readonly StandInFixture _server;

    public CloudTests(StandInFixture server) => _server = server;

    /// <summary>The code the stand-in "texted" for the store (it logs it; tests read it from its state).</summary>
    private string LastOtp(string storeId)
    {
        // Last with a predicate throws when the store has no code yet, so this must follow a
        // request call. Taking the last match gives the newest code when a store asks more than
        // once, as the backup test does for export and then import.
        var state = _server.App.State();
        lock (state.Gate)
            return state.Otps.Last(o => o.StoreId == storeId).Code;
    }

    [Fact]
    public async Task CreateAccount_VerifiesPhone_RegistersOwnerAndDevice_AndUnpaidStoreIsReadOnly()
    {
        const string store = "create-1", phone = "5550101010";
        using var reg = new Register(_server.Url);
        var api = reg.Get<CloudRegistrationApiClient>();

        // As CloudRegisterViewModel.SendOtp and CreateAccount.
        var identity = reg.Get<DeviceIdentityService>().LoadOrCreate(store);
        // The body carries the challengeId that verification needs along with the code.
        // Assert.True shows the body as the failure message if the request is refused.
        var (sent, _, otpBody) = await api.RequestActivationOtpAsync(store, identity.DeviceId, phone);
        Assert.True(sent, otpBody);
        var verified = await api.VerifyActivationOtpAsync(CloudRegistrationApiClient.ReadJsonString(otpBody, "challengeId")!, LastOtp(store));
        Assert.NotNull(CloudRegistrationApiClient.ReadJsonString(verified!, "verificationToken"));
        // The PIN set for the owner here is the one LoginAsync presents next. The token from that
        // login is saved before the device is registered with it.
        Assert.True((await api.RegisterStoreOwnerAsync(store, "owner", phone, "4321", "Nail Supply Co")).Ok);
        var token = CloudRegistrationApiClient.ReadJsonString((await api.LoginAsync(store, "owner", "4321"))!, "token")!;
        reg.Get<CloudSessionStore>().SaveAuthToken(token);
        Assert.True((await api.RegisterDeviceAsync(token, identity)).Ok);

        // The token outlives a restart, and the cloud lists this PC as the store's main register.
        Assert.True(CloudJwt.IsUsable(new CloudSessionStore().AuthToken));
        var (_, _, devices) = await api.GetAuthorizedAsync("api/devices?thisDeviceId=" + identity.DeviceId, token);
        // This matches raw JSON text, so it relies on the server writing the property and its
        // boolean with no spaces between them.
        Assert.Contains("\"thisDeviceIsMain\":true", devices);

        // As SalonSubscriptionCoordinator.SyncAsync: the store has no paid plan, so the evaluator keeps it read-only.
        var profile = reg.Get<SubscriptionStateStore>().Load();
        // Apply returns whether the status payload could be mapped onto the stored profile. The
        // workspace access is then handed that updated profile.
        Assert.True(SubscriptionPayloadMapper.Apply(profile, (await reg.Get<SubscriptionApiClient>().GetStatusAsync(store))!));
        var workspace = reg.Get<WorkspaceSubscriptionAccess>();
        workspace.Apply(profile);
        Assert.Equal(FeatureAccessMode.ReadOnly, workspace.Mode);
        Assert.False(workspace.AllowsMutation);
    }

    [Fact]
    public async Task LinkAccount_OnASecondRegister_SignsInWithTheSmsCode_ButTheOnlySeatIsTaken()
    {
        const string store = "link-1", phone = "5550102020";
        // This store is seeded with a phone because the link flow below asks for an SMS login code
        // by store, phone and user. The main register then signs in and registers its device
        // first, so it holds the store's only seat before the second register tries.
        await _server.SeedStoreAsync(store, phone);
        using var main = new Register(_server.Url);
        await main.SignInAsync(store);
        var mainId = main.Get<DeviceIdentityService>().LoadOrCreate(store);
        Assert.True((await main.Get<CloudRegistrationApiClient>().RegisterDeviceAsync(main.Get<CloudSessionStore>().AuthToken!, mainId)).Ok);

        // As CloudRegisterViewModel.SendOtp (link mode) and LinkExisting.
        using var second = new Register(_server.Url);
        var api = second.Get<CloudRegistrationApiClient>();
        Assert.True((await api.RequestPosLoginOtpAsync(store, phone, "owner")).Ok);
        var (verified, _, otpBody) = await api.VerifyPosLoginOtpAsync(store, phone, LastOtp(store));
        Assert.True(verified, otpBody);
        Assert.Equal(store, CloudRegistrationApiClient.ReadJsonString(otpBody, "storeId"));
        second.Get<CloudSessionStore>().SaveAuthToken(CloudRegistrationApiClient.ReadJsonString((await api.LoginAsync(store, "owner", "4321"))!, "token")!);

        var identity = second.Get<DeviceIdentityService>().LoadOrCreate(store);
        // Two registers on the same store get different device ids, which is what lets the server
        // count the second one as another device.
        Assert.NotEqual(mainId.DeviceId, identity.DeviceId);
        // No plan: one seat, so this PC is an extra station (TryRegisterDeviceAsync's device_limit branch).
        var (ok, status, body) = await api.RegisterDeviceAsync(second.Get<CloudSessionStore>().AuthToken!, identity);
        // The refusal is checked three ways, by flag, HTTP status and JSON code, since the app
        // picks its branch from the code.
        Assert.False(ok);
        Assert.Equal(409, status);
        Assert.Equal("device_limit", CloudRegistrationApiClient.ReadJsonString(body, "code"));
    }

    [Fact]
    public async Task Storefront_PublishesTheShelf_AndAPickupOrderGoesReadyThenPaid()
    {
        const string store = "front-1";
        await _server.SeedStoreAsync(store);
        using var reg = new Register(_server.Url);
        await reg.SignInAsync(store);
        // The product is added before publishing so that the shelf the server receives lists the
        // SKU that the posted order names below.
        await reg.Get<IProductRepository>().AddAsync(new Product { Name = "Gel Red", Sku = "GEL-RED", Price = 9.5m, Quantity = 4 });
        var front = reg.Get<IStorefrontSyncService>();

        var (published, message) = await front.PublishNowAsync();
        Assert.True(published, message);

        (await _server.Http.PostAsJsonAsync($"{_server.Url}/stand-in/storefront/{store}/orders",
            new { customerName = "Mia Park", phone = "5550100100", delivery = "Pickup", lines = new[] { new { sku = "GEL-RED", quantity = 2 } } }))
            .EnsureSuccessStatusCode();
        // Worked total: 2 × 9.5 = 19, the value the client reports for the single open pickup
        // order. Ready is marked before paid, and the server's order afterwards has both a ready
        // time and the paid flag.
        var order = Assert.Single(await front.GetOpenPickupOrdersAsync());
        Assert.Equal(19m, order.Total);
        Assert.True((await front.MarkPickupReadyAsync(order.OrderNumber)).Ok);
        Assert.True((await front.MarkOnlinePaidAsync(order.OrderNumber)).Ok);

        var state = _server.App.State();
        lock (state.Gate)
        {
            var placed = state.Storefronts[store].Orders.Single();
            Assert.NotNull(placed.ReadyNotifiedUtc);
            Assert.True(placed.Paid);
        }
    }

    [Fact]
    public async Task SmsReceipt_IsTexted_AndAnEmptyWalletIsReported()
    {
        const string store = "sms-1";
        await _server.SeedStoreAsync(store);
        using var reg = new Register(_server.Url);
        await reg.SignInAsync(store);
        var receipts = reg.Get<IReceiptSmsService>();
        var order = new SaleOrder { OrderNumber = "S1001", Total = 12m, PaidAt = DateTime.Now };
        var customer = new Customer { FullName = "Mia Park", Phone = "(555) 010-0100" };

        Assert.Equal((true, "Receipt texted."), await receipts.TrySendAsync(order, customer));

        // The stand-in answers 402 once the credits run out; the cashier sees why.
        (await _server.Http.PostAsJsonAsync(_server.Url + "/stand-in/sms/credits", new { storeId = store, credits = 0 })).EnsureSuccessStatusCode();
        var (sent, note) = await receipts.TrySendAsync(order, customer);
        Assert.False(sent);
        Assert.Contains("credit", note, StringComparison.OrdinalIgnoreCase);

        // Single proves that only the first send left a message for this store. Its "+15550100100"
        // shows that the formatted "(555) 010-0100" was turned into digits with a +1 prefix.
        var state = _server.App.State();
        lock (state.Gate)
            Assert.Equal("+15550100100", state.SentMessages.Single(m => m.StoreId == store).To);
    }

    [Fact]
    public async Task StoreSync_CarriesANewProductFromOneRegisterToTheOther()
    {
        const string store = "sync-1";
        await _server.SeedStoreAsync(store);
        using var a = new Register(_server.Url);
        using var b = new Register(_server.Url);
        await a.SignInAsync(store);
        await b.SignInAsync(store);

        // AddAsync returns the saved product, and its Id and SyncId tie the opening stock move to
        // it.
        var added = await a.Get<IProductRepository>().AddAsync(new Product { Name = "Top Coat", Sku = "TOP-1", Price = 7m, Quantity = 3 });
        // Its opening stock move rides in the same snapshot as the product B does not have yet.
        await a.Get<IInventoryRepository>().AddAsync(new InventoryAdjustment
        {
            ProductId = added.Id, ProductSyncId = added.SyncId, Reason = InventoryReason.Receive, QuantityDelta = 3, QuantityAfter = 3
        });
        // "Sync now" on each register: the registers on the Wi-Fi (none here), then the store's cloud pass.
        await a.Get<ISyncService>().SyncNowAsync();
        // A syncs first so that its snapshot is on the cloud when B's pass runs. With the calls
        // swapped, B would pull before the product was there.
        await b.Get<ISyncService>().SyncNowAsync();

        var moved = (await b.Get<IProductRepository>().GetAllAsync()).Single(p => p.Sku == "TOP-1");
        // Comparing one tuple shows name, price and quantity together when any of them differs.
        Assert.Equal(("Top Coat", 7m, 3m), (moved.Name, moved.Price, moved.Quantity));
    }

    [Fact]
    public async Task StationSetup_SavedByTheMainRegister_IsAppliedOnAJoinedOne()
    {
        const string store = "setup-1";
        await _server.SeedStoreAsync(store);
        using var main = new Register(_server.Url);
        using var joined = new Register(_server.Url);
        await main.SignInAsync(store);
        await joined.SignInAsync(store);

        var settings = await main.Get<ISalonSettingsRepository>().GetAsync();
        settings.SalonName = "Nail Supply Co";
        await main.Get<ISalonSettingsRepository>().UpdateAsync(settings);
        await main.Get<IStationSetupCloudService>().PublishIfMainAsync();

        // As CloudRegisterViewModel.LinkExisting when the main register is not on this Wi-Fi.
        joined.Get<DeviceIdentityService>().MarkJoinedStation(store);
        // TryApplyAsync returns whether a published setup was applied. The salon name read
        // afterwards shows that it reached the joined register's own settings.
        Assert.True(await joined.Get<IStationSetupCloudService>().TryApplyAsync(store));
        Assert.Equal("Nail Supply Co", (await joined.Get<ISalonSettingsRepository>().GetAsync()).SalonName);
    }

    [Fact]
    public async Task CustomerBackup_SavedWithTheOwnerCode_IsRestoredOnAnotherRegister()
    {
        const string store = "backup-1", name = "Nail Supply Co";
        await _server.SeedStoreAsync(store);
        using var a = new Register(_server.Url);
        // Neither register signs in here. The backup flow names the store and salon and proves
        // itself with an owner code per purpose instead.
        await a.Get<ICustomerRepository>().AddAsync(new Customer { FullName = "Mia Park", Phone = "5550100100", LoyaltyPoints = 40 });

        // As CustomersViewModel.TransferCloudAsync: export on this register…
        var file = Path.Combine(a.Home, "customers.json");
        await a.Get<ICustomerTransferService>().ExportFileAsync(file);
        var backup = a.Get<ICustomerBackupClient>();
        Assert.True((await backup.RequestOtpAsync(store, name, "export")).ok);
        // The ticket from the export verification is what the upload is given. The import below
        // requests and verifies its own code with the purpose "import" and downloads with that
        // ticket.
        var (_, _, ticket) = await backup.VerifyOtpAsync(store, name, "export", LastOtp(store));
        Assert.True((await backup.UploadAsync(store, name, ticket, file)).ok);

        // …and import on a new one with a fresh owner code.
        using var b = new Register(_server.Url);
        var restore = b.Get<ICustomerBackupClient>();
        Assert.True((await restore.RequestOtpAsync(store, name, "import")).ok);
        var (verified, message, importTicket) = await restore.VerifyOtpAsync(store, name, "import", LastOtp(store));
        Assert.True(verified, message);
        // DownloadAsync yields a file path that ImportFileAsync reads. The 40 loyalty points
        // surviving the round trip show the file carries more than name and phone.
        var (ok, _, back) = await restore.DownloadAsync(store, name, importTicket);
        Assert.True(ok);
        await b.Get<ICustomerTransferService>().ImportFileAsync(back);
        Assert.Equal(40m, (await b.Get<ICustomerRepository>().GetAllAsync()).Single(c => c.FullName == "Mia Park").LoyaltyPoints);
    }

    [Fact]
    public async Task SupplyHandoff_TheReceiptCodeLoadsThePhoneTicket_AndPayCompletesIt()
    {
        const string store = "supply-1";
        await _server.SeedStoreAsync(store);
        using var reg = new Register(_server.Url);
        await reg.SignInAsync(store);
        var rung = await (await _server.Http.PostAsJsonAsync($"{_server.Url}/stand-in/supply-station/{store}/orders",
            new { customerName = "Mia Park", discount = 1m, lines = new[] { new { sku = "GEL-RED", name = "Gel Red", unitPrice = 9.5m, quantity = 2 } } }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();

        // As SellViewModel: the scanned code loads the ticket, Pay completes it on the cloud.
        Assert.True(SupplyStationHandoffService.TryParse(rung!["code"]!.GetValue<string>(), out var storeId, out var orderId, out _));
        var handoff = reg.Get<SupplyStationHandoffService>();
        var ticket = await handoff.LoadAsync(storeId, orderId);
        var line = Assert.Single(ticket.Lines);
        Assert.Equal(("Mia Park", 1m, "GEL-RED", 9.5m, 2m), (ticket.CustomerName, ticket.Discount, line.Sku, line.UnitPrice, line.Quantity));
        // Worked total: 2 × 9.5 = 19 less the discount of 1 gives the 18 passed here, which the
        // server must record as the Completed order's paid total.
        await handoff.CompleteAsync(storeId, orderId, 18m, "Cash", ticket.Lines);

        var state = _server.App.State();
        lock (state.Gate)
            Assert.Equal(("Completed", 18m), (state.SupplyOrders[store].Single().Status, state.SupplyOrders[store].Single().PaidTotal));
    }

    [Fact]
    public async Task PayrollPush_PutsTheLaborPackageOnTheCloud()
    {
        const string store = "payroll-1";
        await _server.SeedStoreAsync(store);
        using var reg = new Register(_server.Url);
        await reg.SignInAsync(store);

        // As day close / Settings "Push now".
        var (ok, message) = await reg.Get<ICloudPayrollSyncService>().PushNowAsync();
        Assert.True(ok, message);
        // A successful push leaves a status starting with "OK" in settings, and the stored blob,
        // read as UTF-8, must contain a "technicians" key.
        Assert.StartsWith("OK", (await reg.Get<ISalonSettingsRepository>().GetAsync()).CloudPayrollLastPushStatus);
        var state = _server.App.State();
        lock (state.Gate)
            Assert.Contains("\"technicians\"", Encoding.UTF8.GetString(state.PayrollBlobs[store].Bytes));
    }

    [Fact]
    public async Task CampaignSend_TextsEachOptedInCustomerOnce()
    {
        const string store = "blast-1";
        await _server.SeedStoreAsync(store);
        using var reg = new Register(_server.Url);
        await reg.SignInAsync(store);
        var customers = reg.Get<ICustomerRepository>();
        await customers.AddAsync(new Customer { FullName = "Mia Park", Phone = "5550100101" });
        await customers.AddAsync(new Customer { FullName = "Ann Lee", Phone = "5550100102" });
        // Only the third customer turns marketing off. The other two keep the default, and the
        // test relies on that default being opted in.
        await customers.AddAsync(new Customer { FullName = "Bo Tran", Phone = "5550100103", MarketingOptIn = false });
        await reg.Get<ICampaignRepository>().AddAsync(new Campaign { Name = "Spring", Message = "10% off this week." });

        // As the Marketing screen: open it, then Send on the campaign.
        var marketing = reg.Get<MarketingViewModel>();
        // Refresh must run before Send so that CampaignsList holds the campaign. Single throws if
        // it does not.
        await marketing.RefreshCommand.ExecuteAsync(null);
        await marketing.SendCommand.ExecuteAsync(marketing.CampaignsList.Single());

        // Order sorts the numbers so send order does not matter. Exact equality also fails if
        // anyone is texted twice, and SentCount must match the two sends.
        var state = _server.App.State();
        lock (state.Gate)
            Assert.Equal(["+15550100101", "+15550100102"], state.SentMessages.Where(m => m.StoreId == store).Select(m => m.To).Order());
        Assert.Equal(2, (await reg.Get<ICampaignRepository>().GetAllAsync()).Single().SentCount);
    }

    [Fact]
    public async Task InventorySnap_AJpegPhoto_ComesBackCutOutAsPng()
    {
        using var reg = new Register(_server.Url);
        reg.Api.PhotoRoomSegmentUrl = _server.Url + "/v1/segment";
        var settings = reg.Get<ISalonSettingsRepository>();
        var s = await settings.GetAsync();
        s.PhotoRoomApiKey = "test-key";
        await settings.UpdateAsync(s);

        // As SnapProductPhotoAsync: the camera saves a .jpg (here a dark square on white) in the product folder.
        var pixels = new byte[40 * 30 * 3];
        for (var y = 0; y < 30; y++)
            for (var x = 0; x < 40; x++)
                pixels.AsSpan((y * 40 + x) * 3, 3).Fill(x is >= 10 and < 30 && y is >= 8 and < 22 ? (byte)40 : (byte)255);
        var snap = PhotoRoomService.NewImagePath("Gel Top", ".jpg");
        await using (var file = File.Create(snap))
            new StbImageWriteSharp.ImageWriter().WriteJpg(pixels, 40, 30, StbImageWriteSharp.ColorComponents.RedGreenBlue, file, 90);

        var result = await reg.Get<IPhotoRoomService>().RemoveBackgroundAsync(snap);
        Assert.True(result.Ok, result.Message);
        // The result is decoded as RGBA, four bytes per pixel, so byte 3 is the top-left pixel's
        // alpha. It must be 0 because that white background was cut away. Byte (15·40+20)·4+3 =
        // 2483 is the alpha at x 20, y 15 inside the square, and it must be 255.
        var cut = ImageResult.FromMemory(File.ReadAllBytes(result.Path!), ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((0, 255), (cut.Data[3], cut.Data[(15 * 40 + 20) * 4 + 3]));
    }
}
