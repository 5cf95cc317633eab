/*
 * Defines the local SQLite model. OnModelCreating pins each entity to a table named after its
 * DbSet property. It then sets the relationships and delete rules, so deleting a customer,
 * employee or category clears the reference rather than the row that points at it, while sales
 * lines block deleting their product. EF builds this model once and caches it for the context
 * type.
 */
using dalsaNo.Models;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Data;

/// <summary>
/// The register's local SQLite database. SeedData creates and upgrades the file.
/// </summary>
public class SalonDbContext : DbContext
{
    /// <summary>
    /// The options come from AppServices, which points the context at the SQLite connection for the
    /// database path.
    /// </summary>
    public SalonDbContext(DbContextOptions<SalonDbContext> options) : base(options) { }

    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerLedger> CustomerLedgers => Set<CustomerLedger>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeDailyStatus> EmployeeDailyStatuses => Set<EmployeeDailyStatus>();
    public DbSet<SaleOrder> SaleOrders => Set<SaleOrder>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SalePayment> SalePayments => Set<SalePayment>();
    public DbSet<InventoryAdjustment> InventoryAdjustments => Set<InventoryAdjustment>();
    public DbSet<Promotion> Promotions => Set<Promotion>();
    public DbSet<Campaign> Campaigns => Set<Campaign>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<SalonSettings> SalonSettings => Set<SalonSettings>();
    public DbSet<GiftCard> GiftCards => Set<GiftCard>();
    public DbSet<GiftCardLedger> GiftCardLedgers => Set<GiftCardLedger>();
    public DbSet<CatalogProduct> CatalogProducts => Set<CatalogProduct>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<DrawerClose> DrawerCloses => Set<DrawerClose>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Each name must equal a DbSet property name here. If a name has no matching property,
        // GetProperty returns null and building the model throws.
        foreach (var name in new[] { "Products", "ProductCategories", "Customers", "CustomerLedgers", "Employees",
                     "EmployeeDailyStatuses", "SaleOrders", "SaleLines", "SalePayments", "InventoryAdjustments",
                     "Promotions", "Campaigns", "AuditLogs", "SalonSettings", "GiftCards", "GiftCardLedgers",
                     "CatalogProducts", "PurchaseOrders", "PurchaseOrderLines", "DrawerCloses" })
        {
            // The entity type is the generic argument of the DbSet property, so Products maps
            // Product to the table "Products".
            var type = GetType().GetProperty(name)!.PropertyType.GetGenericArguments()[0];
            modelBuilder.Entity(type).ToTable(name);
        }

        // These two properties exist only on the object and get no columns.
        modelBuilder.Entity<ProductCategory>().Ignore(c => c.DisplayName).Ignore(c => c.AssignLabel);
        // The category is optional. Deleting a category sets its products' CategoryId to null
        // instead of deleting the products.
        modelBuilder.Entity<Product>().HasOne(p => p.Category).WithMany(c => c.Products)
            .HasForeignKey(p => p.CategoryId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);

        // An order keeps its row when its customer or employee is deleted; only the reference is
        // cleared.
        modelBuilder.Entity<SaleOrder>().HasOne(o => o.Customer).WithMany()
            .HasForeignKey(o => o.CustomerId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<SaleOrder>().HasOne(o => o.Employee).WithMany()
            .HasForeignKey(o => o.EmployeeId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);
        // Lines and payments require an order and no delete rule is given, so EF's default for a
        // required relationship applies and they are deleted with their order.
        modelBuilder.Entity<SaleOrder>().HasMany(o => o.Lines).WithOne(l => l.SaleOrder)
            .HasForeignKey(l => l.SaleOrderId).IsRequired();
        modelBuilder.Entity<SaleOrder>().HasMany(o => o.Payments).WithOne(p => p.SaleOrder)
            .HasForeignKey(p => p.SaleOrderId).IsRequired();
        // Sales history outlives a product: the delete is refused while lines point at it.
        modelBuilder.Entity<SaleLine>().HasOne(l => l.Product).WithMany()
            .HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);

        // No required flag or delete rule is set here, so EF decides both from the foreign key
        // property's type.
        modelBuilder.Entity<InventoryAdjustment>().HasOne(a => a.Product).WithMany()
            .HasForeignKey(a => a.ProductId);
        modelBuilder.Entity<InventoryAdjustment>().HasOne(a => a.Employee).WithMany()
            .HasForeignKey(a => a.EmployeeId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);
        // Audit entries survive the deletion of their employee, with EmployeeId cleared.
        modelBuilder.Entity<AuditLog>().HasOne(a => a.Employee).WithMany()
            .HasForeignKey(a => a.EmployeeId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);
        // Unlike the other employee links, this one names the inverse collection
        // Employee.DailyStatuses.
        modelBuilder.Entity<EmployeeDailyStatus>().HasOne(s => s.Employee).WithMany(e => e.DailyStatuses)
            .HasForeignKey(s => s.EmployeeId);
        // Gift cards outlive their customer; the customer link is cleared.
        modelBuilder.Entity<GiftCard>().HasOne(g => g.Customer).WithMany()
            .HasForeignKey(g => g.CustomerId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<GiftCardLedger>().HasOne(l => l.GiftCard).WithMany()
            .HasForeignKey(l => l.GiftCardId);
        // Purchase order lines attach through Order and PurchaseOrderId, with EF's conventions for
        // the delete rule.
        modelBuilder.Entity<PurchaseOrder>().HasMany(o => o.Lines).WithOne(l => l.Order)
            .HasForeignKey(l => l.PurchaseOrderId);
    }
}
