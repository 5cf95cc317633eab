/*
 * Tests the product, sale and customer repositories directly, each test on its own freshly seeded
 * TestDb that it disposes. Two helpers build the rows: AddProductAsync stores a product through
 * ProductRepository, and NewSale builds an order with one line and one cash payment. Reads that
 * must come from the database use a second context from db.Open(), with a new gate, instead of the
 * context that wrote the rows.
 */
using dalsaNo.Models;
using dalsaNo.Repositories;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace dalsaNo.Tests.Data;

public class RepositoryTests
{
    /// <summary>
    /// Price 10 and cost 4 are fixed. The low default of 5 is the LowStockThreshold, so a quantity
    /// of 2 reads as low stock and 50 does not.
    /// </summary>
    static async Task<Product> AddProductAsync(TestDb db, string name, decimal qty, string? barcode = null, decimal low = 5m)
    {
        var product = new Product { Name = name, Price = 10m, Cost = 4m, Quantity = qty, Barcode = barcode, LowStockThreshold = low };
        return await new ProductRepository(db.Context, db.Gate).AddAsync(product);
    }

    /// <summary>
    /// Every money field is price × qty. With the defaults that is 10 × 2 = 20, which the first
    /// test reads back as the payment sum. The order number is "T-" plus six hex characters of a
    /// new Guid, so repeated sales in one test don't share a number. PaidAt is set only for Paid
    /// orders.
    /// </summary>
    static SaleOrder NewSale(Product product, OrderStatus status, decimal qty = 2m) => new()
    {
        OrderNumber = "T-" + Guid.NewGuid().ToString("N")[..6],
        Status = status,
        Subtotal = product.Price * qty,
        Total = product.Price * qty,
        PaidAt = status == OrderStatus.Paid ? DateTime.Now : null,
        Lines = { new SaleLine { ProductId = product.Id, ProductName = product.Name, Quantity = qty, UnitPrice = product.Price, LineTotal = product.Price * qty } },
        Payments = { new SalePayment { Method = PaymentMethod.Cash, Amount = product.Price * qty } },
    };

    [Fact]
    public async Task SaleReadsBackWithLinesAndPayments_AndDeletingItsProductKeepsTheLine()
    {
        using var db = new TestDb();
        var product = await AddProductAsync(db, "Gel Top Coat", 10m);
        var sales = new SaleRepository(db.Context, db.Gate);
        var order = await sales.AddAsync(NewSale(product, OrderStatus.Paid));

        // This is a separate context, so the lines and payments must be loaded from the database
        // by GetByNumberAsync and not taken from entities the writing context already tracks.
        using (var fresh = db.Open())
        {
            var read = await new SaleRepository(fresh, new()).GetByNumberAsync(order.OrderNumber);
            Assert.NotNull(read);
            Assert.Single(read!.Lines);
            Assert.Equal(20m, read.Payments.Sum(p => p.Amount));
        }

        // Sales history outlives the shelf: the database refuses the delete while a line points
        // at the product, and ClearShelfAsync repoints the line to the open item first.
        using (var other = db.Open())
        {
            var stale = await other.Products.FirstAsync(p => p.Id == product.Id);
            await Assert.ThrowsAsync<DbUpdateException>(() => new ProductRepository(other, new()).DeleteAsync(stale));
        }
        // ClearShelfAsync runs on the main context after the refused delete. The asserts then
        // check that the order still has its one line while the product row is gone.
        var products = new ProductRepository(db.Context, db.Gate);
        await products.ClearShelfAsync();
        Assert.Equal(1, await db.Context.SaleLines.CountAsync(l => l.SaleOrderId == order.Id));
        Assert.False(await db.Context.Products.AnyAsync(p => p.Id == product.Id));
    }

    [Fact]
    public async Task ShelfSearchLowStockAndHeldSales()
    {
        using var db = new TestDb();
        var polish = await AddProductAsync(db, "Ruby Polish", 2m, barcode: "012345678905");
        await AddProductAsync(db, "Acetone 16oz", 50m);
        var products = new ProductRepository(db.Context, db.Gate);

        // The lower-case query finds "Ruby Polish", so the search ignores case. The acetone row
        // must not match.
        Assert.Equal(polish.Id, Assert.Single(await products.SearchAsync("ruby")).Id);
        Assert.Equal(polish.Id, (await products.GetByBarcodeAsync("012345678905"))!.Id);
        Assert.Contains(await products.GetLowStockAsync(), p => p.Name == "Ruby Polish");
        Assert.DoesNotContain(await products.GetLowStockAsync(), p => p.Name == "Acetone 16oz");

        var sales = new SaleRepository(db.Context, db.Gate);
        // An Open order counts as held and a Paid one does not. Both have a quantity of 2, and
        // SumOpenQuantityAsync returns 2, so only the open order's line is counted.
        var held = await sales.AddAsync(NewSale(polish, OrderStatus.Open));
        await sales.AddAsync(NewSale(polish, OrderStatus.Paid));
        Assert.Equal(held.Id, Assert.Single(await sales.GetHeldAsync()).Id);
        Assert.Equal(2m, await sales.SumOpenQuantityAsync(polish.Id));
    }

    [Fact]
    // Also the customers screen's wallet add / take: the same repository call.
    public async Task WalletAdjustmentsWriteLedgerRowsAndFloorTheBalance()
    {
        using var db = new TestDb();
        var customers = new CustomerRepository(db.Context, db.Gate);
        var customer = await customers.AddAsync(new Customer { FullName = "Mai Tran", Phone = "7145550100" });

        await customers.AdjustWalletAsync(customer.Id, CustomerLedgerKind.Credit, 30m, "Top up");
        // Without the floor, +30 then −50 would leave −20. The balance stops at 0, but the ledger
        // still records both rows and keeps the −50 exactly as it was asked.
        await customers.AdjustWalletAsync(customer.Id, CustomerLedgerKind.Credit, -50m, "Spent");

        Assert.Equal(0m, (await customers.GetByIdAsync(customer.Id))!.StoreCredit);
        var ledger = await customers.GetLedgerAsync(customer.Id);
        Assert.Equal(2, ledger.Count);
        Assert.Contains(ledger, l => l.Amount == -50m);
    }
}
