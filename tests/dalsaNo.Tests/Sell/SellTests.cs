/*
 * Each test makes its own TestDb and reaches the sell code in one of two ways: it builds
 * repositories straight on db.Context and db.Gate, or it resolves them from the program's own
 * AppServices wiring. It then runs the steps and reads the saved rows back through a second
 * context from db.Open(), so each assertion sees what reached the database and not objects still
 * held in memory. TwoProductsAsync, Line and Ticket supply the fixed prices, stock and tickets
 * that all the expected numbers come from. Pad, Yes and Stub stand in for the kiosk dialogs and
 * the sign-in session.
 */
using System.Reflection;
using System.Text;
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Printing;
using dalsaNo.Services.Storefront;
using dalsaNo.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using Xunit;

namespace dalsaNo.Tests.Sell;

/// <summary>
/// The sell jobs through the code SellViewModel calls, in the order it calls it: cart lines
/// (CartLine), the ticket (as BuildOrder/PayTicketAsync write it), the cap and manager gate,
/// promotions, returns, held tickets and the receipt. SellViewModel itself builds a WPF
/// CollectionView in its constructor, which cannot load here.
/// </summary>
public class SellTests
{
    [Fact]
    public async Task CashCheckoutOfTwoProducts_WritesSaleLinesPaymentAndStock()
    {
        using var db = new TestDb();
        // One context and gate back all three repositories, so the sale, the stock counts and the
        // adjustments land in the same database.
        var (products, sales, stock) = (new ProductRepository(db.Context, db.Gate), new SaleRepository(db.Context, db.Gate), new InventoryRepository(db.Context, db.Gate));
        var (polish, file) = await TwoProductsAsync(products);
        // Priced from the catalogue: 1 × 10 + 2 × 4.50 = 19, which is the paid amount and the
        // expected total.
        var cart = new[] { Line(polish, 1m), Line(file, 2m) };

        var order = Ticket(cart, new SalePayment { Method = PaymentMethod.Cash, Amount = 19m });
        order.Tendered = 20m;
        // A 20 tendered against 19 leaves 1 change, so the drawer keeps only the 19 of the sale.
        order.ChangeDue = 1m;
        foreach (var line in cart)
        {
            // Stock moves one line at a time, with an adjustment row per line tagged with the
            // order number, before the ticket itself is saved.
            await products.AdjustQuantityAsync(line.Product.Id, -line.Quantity);
            await stock.AddAsync(new InventoryAdjustment { ProductId = line.Product.Id, Reason = InventoryReason.Sale, QuantityDelta = -line.Quantity, Note = order.OrderNumber });
        }
        await sales.AddAsync(order);

        using var check = db.Open();
        var saved = await check.SaleOrders.Include(o => o.Lines).Include(o => o.Payments).SingleAsync(o => o.OrderNumber == order.OrderNumber);
        Assert.Equal(OrderStatus.Paid, saved.Status);
        Assert.Equal(19m, saved.Total);
        Assert.Equal(2, saved.Lines.Count);
        Assert.Equal(19m, SalePayMix.CashInDrawer(saved));
        // Stock was 5 and 3 when seeded: 5 − 1 = 4 top coats and 3 − 2 = 1 nail file.
        Assert.Equal(4m, (await check.Products.SingleAsync(p => p.Id == polish.Id)).Quantity);
        Assert.Equal(1m, (await check.Products.SingleAsync(p => p.Id == file.Id)).Quantity);
        Assert.Equal(2, await check.InventoryAdjustments.CountAsync(a => a.Reason == InventoryReason.Sale));
    }

    [Fact]
    public async Task DiscountPastCashierCap_IsRefusedWithoutManagerPin()
    {
        using var db = new TestDb();
        var staff = new EmployeeRepository(db.Context, db.Gate);
        await staff.AddAsync(new Employee { FullName = "Cashier", Role = EmployeeRole.Receptionist, PasscodeHash = PasscodeHelper.Hash("2222") });
        var pad = new Pad();
        // The stub auth service answers default values, so no one is signed in and the gate can
        // only open on a PIN typed on the pad.
        var manager = new ManagerOverrideService(Stub.Of<IAuthService>(), pad, staff, new SalonSettingsRepository(db.Context, db.Gate));

        // 25 off a 100 ticket against a 10% cap.
        var percent = DiscountCap.PercentOf(25m, 100m);
        // The test expects 25 off 100 to go over a 10 percent cap and 5 off 100 to stay under it.
        Assert.True(DiscountCap.NeedsManager(10m, percent));
        Assert.False(DiscountCap.NeedsManager(10m, DiscountCap.PercentOf(5m, 100m)));

        Assert.False(await manager.TryForcedAsync("cap"));          // no PIN typed
        pad.Pin = "2222";
        Assert.False(await manager.TryForcedAsync("cap"));          // a cashier's PIN
        pad.Pin = "1000";
        Assert.True(await manager.TryForcedAsync("cap"));           // the seeded owner
    }

    [Fact]
    public async Task ManagerPinSettingOff_OpensTheSoftGateButNotTheMoneyGate()
    {
        using var db = new TestDb();
        var services = new ServiceCollection();
        AppServices.ConfigureServices(services, (new SalonCheckinApiOptions(), new AppUpdateOptions(), new MotionOptions()), db.Path);
        var pad = new Pad();
        // Added after ConfigureServices, so it is the last IKioskPadService registration, and that
        // is the one GetRequiredService hands to the override service.
        services.AddSingleton<IKioskPadService>(pad);
        using var provider = services.BuildServiceProvider();
        var (manager, settings) = (provider.GetRequiredService<IManagerOverrideService>(), provider.GetRequiredService<ISalonSettingsRepository>());

        Assert.False(await manager.TryAsync("void"));                // on by default: the pad asks, no PIN typed
        // Pin is still null, so the one prompt returns nothing and the request is refused.
        Assert.Equal(1, pad.Prompts);

        var saved = await settings.GetAsync();
        saved.ManagerPinRequired = false;                             // as Settings saves the unticked box
        await settings.UpdateAsync(saved);
        // With the setting off the soft gate opens without a prompt, so the count stays at 1.
        Assert.True(await manager.TryAsync("void"));
        Assert.Equal(1, pad.Prompts);
        Assert.False(await manager.TryForcedAsync("cap"));            // the money gate still asks
        Assert.Equal(2, pad.Prompts);
    }

    [Fact]
    public async Task PromotionCode_AppliesToTheCartAndCountsItsUse()
    {
        using var db = new TestDb();
        var promos = new PromotionRepository(db.Context, db.Gate);
        var products = new ProductRepository(db.Context, db.Gate);
        var (polish, file) = await TwoProductsAsync(products);
        // The window runs from yesterday to five days ahead, so the promotion is live today.
        await promos.AddAsync(new Promotion { Name = "Spring", Code = "SPRING10", Kind = PromotionKind.PercentOff, DiscountPercent = 10m, StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddDays(5) });
        var cart = new[] { Line(polish, 1m), Line(file, 2m) };

        // The lookup uses the lower-case code against the stored SPRING10, so the test expects
        // code matching to ignore case.
        var promo = await promos.GetByCodeAsync("spring10");
        Assert.NotNull(promo);
        // The unit price is rebuilt from the line total, giving 10 / 1 = 10 and 9 / 2 = 4.50.
        var lines = cart.Select(l => new PromoLine(l.Quantity, l.LineTotal / l.Quantity, l.Product.Brand, l.Product.CategoryId)).ToList();
        // Ten percent of the 19 cart is 1.90.
        Assert.Equal(1.90m, PromotionOffer.Compute(promo!, cart.Sum(l => l.LineTotal), lines));

        // The use count is read back from a fresh context, so the increment must have been saved.
        await promos.RecordUseAsync(promo!.Id);
        using var check = db.Open();
        Assert.Equal(1, (await check.Promotions.SingleAsync(p => p.Id == promo.Id)).UsedCount);
    }

    [Fact]
    public async Task ReturnOfPickedLine_RestocksAndCreditsTheCustomer()
    {
        using var db = new TestDb();
        var (products, sales, customers) = (new ProductRepository(db.Context, db.Gate), new SaleRepository(db.Context, db.Gate), new CustomerRepository(db.Context, db.Gate));
        var settings = new SalonSettingsRepository(db.Context, db.Gate);
        var (polish, file) = await TwoProductsAsync(products);
        var ana = await customers.AddAsync(new Customer { FullName = "Ana Lopez", Phone = "5551234567" });
        var sold = Ticket(new[] { Line(polish, 1m), Line(file, 2m) }, new SalePayment { Method = PaymentMethod.Cash, Amount = 19m });
        sold.CustomerId = ana.Id;
        // Ticket touches no stock, so the nail file still stands at its seeded 3 when the return
        // starts.
        await sales.AddAsync(sold);

        // The row is built from the ticket as read back from the repository, which is how the
        // return screen loads a sold order.
        var row = EmployeeTicketRow.From((await sales.GetByIdAsync(sold.Id))!);
        var fileRow = row.Lines.Single(l => l.Name.StartsWith("Nail file"));
        fileRow.IsSelected = true;                                   // as ToggleReturnLine: all that is left
        // Both nail files are picked, so the credit is 2 × 4.50 = 9.
        Assert.Equal(2m, fileRow.ReturnQty);
        Assert.Equal(9m, row.SelectedCredit);

        // The Yes confirm service answers every receipt question, so the return never waits on a
        // dialog.
        var returns = new SaleReturnService(sales, products, new InventoryRepository(db.Context, db.Gate), customers,
            Stub.Of<IAuthService>(), new ReceiptPrintService(settings, new Yes()), settings, new AuditService(db.Context, db.Gate));
        var (ok, message, credit) = await returns.ReturnAsync(row.Order, addStoreCredit: true, exchange: false, row.SelectedPicks(), "Wrong color");

        Assert.True(ok, message);
        Assert.Equal(row.SelectedCredit, credit);
        using var check = db.Open();
        // The 2 returned files go back on the shelf: 3 + 2 = 5.
        Assert.Equal(5m, (await check.Products.SingleAsync(p => p.Id == file.Id)).Quantity);
        Assert.Equal(9m, (await check.Customers.SingleAsync(c => c.Id == ana.Id)).StoreCredit);
        // The top coat line is still sold, so the order is only partly refunded.
        Assert.Equal(OrderStatus.PartialRefund, (await check.SaleOrders.SingleAsync(o => o.Id == sold.Id)).Status);
    }

    [Fact]
    public async Task HeldSale_ResumesWithItsLinesAndPaysOnTheSameTicket()
    {
        using var db = new TestDb();
        var (products, sales) = (new ProductRepository(db.Context, db.Gate), new SaleRepository(db.Context, db.Gate));
        var (polish, _) = await TwoProductsAsync(products);
        var held = Ticket(new[] { Line(polish, 2m) });
        // Ticket always writes Paid, so a held sale has to be set back to Open here.
        held.Status = OrderStatus.Open;                               // HoldSaleAsync: BuildOrder(OrderStatus.Open)
        await sales.AddAsync(held);

        // Other carts see the units as taken; the resumed ticket itself does not.
        Assert.Equal(2m, await sales.SumOpenQuantityAsync(polish.Id));
        // Passing the held ticket's own id leaves its 2 units out of the count, so the resumed
        // cart is not blocked by its own hold.
        Assert.Equal(0m, await sales.SumOpenQuantityAsync(polish.Id, held.Id));
        var listed = Assert.Single(await sales.GetHeldAsync());
        Assert.StartsWith("2 items", new PausedSaleChip(listed).Detail);

        var resumed = (await sales.GetByIdAsync(listed.Id))!;
        var cart = resumed.Lines.Select(l => new CartLine { Product = polish, Quantity = l.Quantity, UnitPrice = l.UnitPrice }).ToList();
        var paid = Ticket(cart, new SalePayment { Method = PaymentMethod.Card, Amount = 20m, Note = "Credit card" });
        // Copying the id and order number makes UpdateAsync overwrite the held ticket in place, so
        // the database still holds a single order afterwards.
        paid.Id = resumed.Id;
        paid.OrderNumber = resumed.OrderNumber;
        await sales.UpdateAsync(paid);

        // Once paid, the ticket drops out of the held list.
        Assert.Empty(await sales.GetHeldAsync());
        using var check = db.Open();
        var one = await check.SaleOrders.Include(o => o.Lines).SingleAsync();
        Assert.Equal(OrderStatus.Paid, one.Status);
        Assert.Equal(2m, one.Lines.Single().Quantity);
    }

    [Fact]
    public void SplitTenderReceipt_TotalsByMethod_AndEscPosHoldsLinesAndTotals()
    {
        using var db = new TestDb();
        // The settings row is changed in memory and never saved; the encoder reads the object it
        // is handed.
        var settings = db.Context.SalonSettings.Single();
        settings.ReceiptPaper = "THERMAL80";
        // These products are never saved and are given ids by hand, since the receipt only reads
        // what the order carries.
        var polish = new Product { Id = 1, Name = "Top coat", Sku = "TC-1", Price = 10m };
        var file = new Product { Id = 2, Name = "Nail file", Sku = "NF-2", Price = 4.5m };
        var order = Ticket(new[] { Line(polish, 1m), Line(file, 2m) },
            new SalePayment { Method = PaymentMethod.Cash, Amount = 12m },
            new SalePayment { Method = PaymentMethod.Card, Amount = 7m, Note = "Visa 4242" });
        order.Tendered = 15m;
        // 15 tendered in cash less 3 change leaves the 12 cash share; 12 + 7 = 19 is the ticket
        // total.
        order.ChangeDue = 3m;

        Assert.Equal(12m, SalePayMix.Amount(order, PaymentMethod.Cash));
        Assert.Equal(7m, SalePayMix.Amount(order, PaymentMethod.Card));
        Assert.Equal(order.Total, SalePayMix.Effective(order).Sum(p => p.Amount));

        // The receipt bytes are read as ASCII and searched only for plain ASCII text, so printer
        // control bytes do not get in the way of the checks.
        var text = Encoding.ASCII.GetString(EscPosReceiptEncoder.Build(order, settings, null!));
        Assert.Contains("Top coat", text);
        Assert.Contains("Nail file", text);
        // The nail file line prints its quantity and unit price with two decimals.
        Assert.Contains("2 x 4.50", text);
        Assert.Contains("19.00", text);
        Assert.Contains("12.00", text);
        Assert.Contains("7.00", text);
        Assert.Contains("Change", text);
    }

    [Fact]
    public async Task CardOnTheStripeReader_IsApprovedWithAReceiptNote()
    {
        var standIn = await StandInServer.StandIn.StartAsync();
        try
        {
            var cards = new StripeTerminalClient(new StripeTerminalOptions { ApiBase = standIn.BaseUrl(), TimeoutSeconds = 10 });
            // With no reader id the collection must fail before any money is taken.
            var missing = await cards.CollectAsync("sk_test_1", null, 12.34m, "Store", null, CancellationToken.None);
            Assert.False(missing.Ok);

            var result = await cards.CollectAsync("sk_test_1", "tmr_desk", 12.34m, "Store", null, CancellationToken.None);
            Assert.True(result.Ok, result.Message);
            Assert.Contains("pi_", result.ReceiptNote);
        }
        finally
        {
            await standIn.StopAsync();
            await standIn.DisposeAsync();
        }
    }

    [Fact]
    public async Task GiftCard_SoldAtPay_IsIssued_ThenRedeemedUpToItsBalance()
    {
        using var db = new TestDb();
        var gifts = new GiftCardService(db.Context, db.Gate);
        var card = await gifts.IssueAsync(25m, null, null);          // PayTicketAsync: a GIFT line issues a card
        Assert.StartsWith("GC", card.Code);
        Assert.Equal("GIFTCARD:" + card.Code, new QrCodeService().CreateGiftCardPayload(card.Code));   // the prefix HandleScannedCodeAsync strips

        // Redeeming with the lower-case code must still find the card; 20 of the 25 is taken.
        Assert.True((await gifts.RedeemAsync(card.Code.ToLowerInvariant(), 20m, null)).Ok);
        var over = await gifts.RedeemAsync(card.Code, 10m, null);    // only 5 left
        Assert.False(over.Ok);
        // The refused 10 took nothing, so the balance is still 25 − 20 = 5.
        Assert.Equal(5m, (await gifts.GetByCodeAsync(card.Code))!.Balance);
    }

    [Fact]
    public async Task PaidSaleToASearchedCustomer_LeavesLaterSalesAndCustomerSavesWorking()
    {
        using var db = new TestDb();
        var services = new ServiceCollection();
        AppServices.ConfigureServices(services, (new SalonCheckinApiOptions(), new AppUpdateOptions(), new MotionOptions()), db.Path);
        using var provider = services.BuildServiceProvider();
        var (auth, customers, sales) = (provider.GetRequiredService<IAuthService>(), provider.GetRequiredService<ICustomerRepository>(), provider.GetRequiredService<ISaleRepository>());
        // Arriving with the seeded 1000 passcode signs a staff member in, so auth.CurrentEmployee
        // has a value for the next steps.
        await auth.ArriveByPasscodeAsync("1000", StaffLoginIntent.ScanTicket);
        var (polish, _) = await TwoProductsAsync(provider.GetRequiredService<IProductRepository>());
        var linh = await customers.AddAsync(new Customer { FullName = "Linh Tran", Phone = "5559876543" });

        var order = Ticket(new[] { Line(polish, 1m) }, new SalePayment { Method = PaymentMethod.Cash, Amount = 10m });
        order.CustomerId = linh.Id;
        await sales.AddAsync(order);
        // The employee and the customer found by the search are objects loaded by other calls.
        // They are hung on an order that is already saved, and that is the state the later saves
        // must survive.
        order.Employee = auth.CurrentEmployee;                        // as PayTicketAsync does after the save
        order.Customer = (await customers.SearchAsync("Linh")).First();

        var next = await sales.AddAsync(Ticket(new[] { Line(polish, 1m) }, new SalePayment { Method = PaymentMethod.Cash, Amount = 10m }));
        var mai = await customers.AddAsync(new Customer { FullName = "Mai Pham", Phone = "5551112222" });
        // Rising ids show that both later inserts really succeeded.
        Assert.True(next.Id > order.Id);
        Assert.True(mai.Id > linh.Id);
    }

    [Fact]
    public async Task WebPickupLineOfTwoOnCatalogueSale_KeepsTheTicketPrice()
    {
        using var db = new TestDb();
        var products = new ProductRepository(db.Context, db.Gate);
        // The barcode is set equal to the SKU so that GetByBarcodeAsync can find the product from
        // the pickup line's Sku.
        await products.AddAsync(new Product { Name = "Cuticle oil", Sku = "CO-1", Barcode = "CO-1", Price = 8m, CompareAtPrice = 10m, Quantity = 5m, IsActive = true });
        var line = Assert.Single(WebPickupCart.Plan(new StorefrontPickupOrder { Lines = [new StorefrontPickupLine { Sku = "CO-1", Name = "Cuticle oil", Quantity = 2, UnitPrice = 8m }] }));

        // As ChargeWebPickupOrderAsync rings a matched line.
        var cartLine = new CartLine
        {
            Product = (await products.GetByBarcodeAsync(line.Sku, false))!,
            UnitPrice = line.UnitPrice,
            PriceOverridden = true,
            KeepTicketPrice = true,
            CatalogDiscountLocked = true,
            Quantity = line.Quantity,
        };
        // 16 is 2 × 8, the ticket price; the compare-at 10 brings no further catalogue discount.
        Assert.Equal(16m, cartLine.LineTotal);
    }

    [Fact]
    public void QuantityChange_KeepsPhonePriceAndKeyedDiscount_ResumedLineFollowsItsOwnDiscount()
    {
        // As the phone ticket rings a line: register price 10, phone price 9.50, two of them.
        var phone = new CartLine { Product = new Product { Name = "Top coat", Price = 10m }, UnitPrice = 9.5m, PriceOverridden = true, KeepTicketPrice = true, CatalogDiscountLocked = true, Quantity = 2m };
        // The kept phone price gives 2 × 9.50 = 19, not the register's 2 × 10.
        Assert.Equal(19m, phone.LineTotal);

        // Price 8 against a compare-at 10: 2 off each. Item $5 off at one, as ApplyDiscountAsync sets it, then +.
        var oil = new Product { Name = "Cuticle oil", Price = 8m, CompareAtPrice = 10m };
        var keyed = Line(oil, 1m);
        keyed.CatalogDiscountLocked = true;
        keyed.LineDiscount = 5m;
        keyed.Quantity += 1m;
        // The unit price stays at the compare-at 10, so 2 × 10 = 20 less the keyed 5 gives 15.
        // Doubling the catalogue 2 off each would give 16 instead.
        Assert.Equal(15m, keyed.LineTotal);

        // As LoadCartFromOrderAsync rebuilds a held line of one (no compare-at, its saved 2 off), then +.
        var resumed = new CartLine { Product = new Product { Name = "Cuticle oil", Price = 10m }, Quantity = 1m, UnitPrice = 10m, LineDiscount = 2m, CatalogOffEach = 2m };
        resumed.Quantity += 1m;
        // The line keeps its own 2 off each: 2 × 10 − 2 × 2 = 16.
        Assert.Equal(16m, resumed.LineTotal);

        // A fresh line of two, and the same line coming off wholesale, keep the catalogue discount.
        var fresh = Line(oil, 2m);
        // A catalogue line of two comes to 2 × 10 − 2 × 2 = 16.
        Assert.Equal(16m, fresh.LineTotal);
        fresh.Reprice(true);
        fresh.Reprice(false);
        // Going to the wholesale price and back again restores the same 16.
        Assert.Equal(16m, fresh.LineTotal);

        // A plain catalogue line, same price and no discount: the cart row still hears its total move.
        var plain = Line(new Product { Name = "Nail file", Price = 4m }, 1m);
        var heard = new List<string?>();
        plain.PropertyChanged += (_, e) => heard.Add(e.PropertyName);
        plain.Quantity = 3m;
        // Nothing but the quantity changes, yet the LineTotal notice must still be raised so the
        // cart row redraws.
        Assert.Contains(nameof(CartLine.LineTotal), heard);
    }

    // ── helpers ───────────────────────────────────────────────────────────

    private static async Task<(Product polish, Product file)> TwoProductsAsync(IProductRepository products) => (
        await products.AddAsync(new Product { Name = "Top coat", Sku = "TC-1", Barcode = "100001", Price = 10m, Quantity = 5m, IsActive = true, Taxable = true }),
        await products.AddAsync(new Product { Name = "Nail file", Sku = "NF-2", Barcode = "100002", Price = 4.5m, Quantity = 3m, IsActive = true, Taxable = true }));

    /// <summary>A cart line as TryAddProductAsync makes it: priced from the catalogue.</summary>
    private static CartLine Line(Product product, decimal qty)
    {
        // Only the product and quantity are set here, so the price and any catalogue discount come
        // from Reprice.
        var line = new CartLine { Product = product, Quantity = qty };
        // false asks for the catalogue (not wholesale) price, as the test comments on wholesale
        // use it.
        line.Reprice(false);
        return line;
    }

    /// <summary>The ticket as SellViewModel.BuildOrder writes it (no tax on this register).</summary>
    private static SaleOrder Ticket(IEnumerable<CartLine> cart, params SalePayment[] payments)
    {
        var lines = cart.ToList();
        // The order number takes the POS-REG- prefix plus the first 12 hex digits of a new Guid,
        // 20 characters in all, so every ticket gets its own number. Totals are summed from the
        // cart lines, so Total is exactly the sum of the line totals.
        var order = new SaleOrder
        {
            OrderNumber = $"POS-REG-{Guid.NewGuid():N}"[..20],
            Status = OrderStatus.Paid,
            Subtotal = lines.Sum(l => l.Gross),
            DiscountTotal = lines.Sum(l => l.LineDiscount),
            Total = lines.Sum(l => l.LineTotal),
            PaymentMethod = payments.Length > 0 ? payments[0].Method : PaymentMethod.Cash,
            PaidAt = DateTime.Now,
        };
        // Each sale line copies the cart line's price, discount and total, so the saved lines add
        // up to the order totals.
        foreach (var l in lines)
            order.Lines.Add(new SaleLine { ProductId = l.Product.Id, ProductName = l.Product.Name, Sku = l.Product.Sku, Quantity = l.Quantity, UnitPrice = l.UnitPrice, LineDiscount = l.LineDiscount, LineTotal = l.LineTotal });
        // Payments are added as given, and none are added for a held ticket.
        foreach (var p in payments) order.Payments.Add(p);
        return order;
    }

    /// <summary>
    /// Hands back whatever Pin holds and counts each PIN prompt, so a test can check whether a gate
    /// asked at all.
    /// </summary>
    private sealed class Pad : IKioskPadService
    {
        public string? Pin { get; set; }
        public int Prompts { get; private set; }
        public Task<string?> PromptPinAsync(string title, string message, CancellationToken cancellationToken = default) { Prompts++; return Task.FromResult(Pin); }
        /// <summary>
        /// The amount and count prompts answer with their suggested value and are not counted.
        /// </summary>
        public Task<decimal?> PromptAmountAsync(string title, string message, decimal? suggested = null, CancellationToken cancellationToken = default) => Task.FromResult(suggested);
        public Task<int?> PromptCountAsync(string title, string message, int suggested, CancellationToken cancellationToken = default) => Task.FromResult<int?>(suggested);
    }

    /// <summary>
    /// Every confirmation comes back Yes and every notice is acknowledged at once, so no step waits
    /// on a cashier.
    /// </summary>
    private sealed class Yes : IKioskConfirmService
    {
        public Task<bool> ConfirmAsync(string title, string message, string yesText, string noText, CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<KioskConfirmResult> ChooseAsync(string title, string message, string yesText, string noText, string cancelText, CancellationToken cancellationToken = default) => Task.FromResult(KioskConfirmResult.Yes);
        public Task AcknowledgeAsync(string title, string message, string okText = "OK", CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>An interface whose every member answers its default (nobody signed in).</summary>
    public class Stub : DispatchProxy
    {
        public static T Of<T>() where T : class => Create<T, Stub>();

        /// <summary>
        /// Any member of the proxied interface lands here. Its answer depends only on the return
        /// type, and the arguments are ignored.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            // Void members are caught first, so Activator is never asked to build a void below.
            if (type == typeof(void)) return null;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                // Task.FromResult is made generic over the inner type by reflection, so a
                // Task<bool> resolves to false and a Task of a reference type resolves to null.
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner)
                    .Invoke(null, new[] { inner.IsValueType ? Activator.CreateInstance(inner) : null });
            }
            // Value types get their default, such as 0 or false, and reference types get null,
            // which is how a stub session reports that no one is signed in.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
