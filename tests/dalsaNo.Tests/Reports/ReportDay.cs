/*
 * Seeds a fixed day of four paid tickets by two cashiers through the real repositories, so report
 * tests can check exact totals. SeedAsync adds the staff and products first, because each ticket
 * needs their stored ids. SellAsync then builds and stores one order per ticket and keeps what the
 * repository returns.
 */
using dalsaNo.Models;
using dalsaNo.Repositories;

namespace dalsaNo.Tests.Reports;

/// <summary>Today's sales of two cashiers, written through the app's repositories.</summary>
public sealed class ReportDay
{
    /// <summary>
    /// These four entities are set only by SeedAsync and stay null until it has run.
    /// </summary>
    public Employee Ann { get; private set; } = null!;
    public Employee Bob { get; private set; } = null!;
    public Product Polish { get; private set; } = null!;
    public Product File { get; private set; } = null!;
    /// <summary>
    /// Holds the stored orders in the order they were sold, so Orders[0] is T-1.
    /// </summary>
    public List<SaleOrder> Orders { get; } = new();

    public static async Task<ReportDay> SeedAsync(TestDb db)
    {
        var day = new ReportDay();
        var staff = new EmployeeRepository(db.Context, db.Gate);
        var products = new ProductRepository(db.Context, db.Gate);
        // Ann has a 10% commission and Bob has none. Each ticket below sells at the product's
        // Price: Polish at 10 and File at 5.
        day.Ann = await staff.AddAsync(new Employee { FullName = "Ann", CommissionPercent = 10m });
        day.Bob = await staff.AddAsync(new Employee { FullName = "Bob" });
        day.Polish = await products.AddAsync(new Product { Name = "Polish", Sku = "POL-1", Price = 10m, Cost = 4m, Quantity = 50m });
        day.File = await products.AddAsync(new Product { Name = "File", Sku = "FIL-1", Price = 5m, Cost = 2m, Quantity = 50m });

        var sales = new SaleRepository(db.Context, db.Gate);
        // Ann: 2 polish in cash; 1 polish + 1 file split cash 5 / card 10. Bob: 3 files by check; 1 polish by Zelle.
        await day.SellAsync(sales, "T-1", day.Ann, new[] { (day.Polish, 2m) }, (PaymentMethod.Cash, 20m));
        await day.SellAsync(sales, "T-2", day.Ann, new[] { (day.Polish, 1m), (day.File, 1m) }, (PaymentMethod.Cash, 5m), (PaymentMethod.Card, 10m));
        await day.SellAsync(sales, "T-3", day.Bob, new[] { (day.File, 3m) }, (PaymentMethod.Check, 15m));
        await day.SellAsync(sales, "T-4", day.Bob, new[] { (day.Polish, 1m) }, (PaymentMethod.Zelle, 10m));
        return day;
    }

    private async Task SellAsync(SaleRepository sales, string number, Employee cashier,
        (Product Item, decimal Qty)[] items, params (PaymentMethod Method, decimal Amount)[] pays)
    {
        // The total comes only from the lines. For T-2 it is 10×1 + 5×1 = 15. The pays given are
        // stored as passed, and the order's single PaymentMethod is the first of them.
        var total = items.Sum(i => i.Item.Price * i.Qty);
        var order = new SaleOrder
        {
            OrderNumber = number, EmployeeId = cashier.Id, Status = OrderStatus.Paid, PaidAt = DateTime.Now,
            Subtotal = total, Total = total, PaymentMethod = pays[0].Method,
            Lines = items.Select(i => new SaleLine
            {
                ProductId = i.Item.Id, ProductName = i.Item.Name, Sku = i.Item.Sku, Quantity = i.Qty,
                UnitPrice = i.Item.Price, UnitCost = i.Item.Cost, LineTotal = i.Item.Price * i.Qty,
            }).ToList(),
            Payments = pays.Select(p => new SalePayment { Method = p.Method, Amount = p.Amount }).ToList(),
        };
        // The order is kept as the repository returns it, so later tests can read its stored
        // values.
        Orders.Add(await sales.AddAsync(order));
    }
}
