using Microsoft.EntityFrameworkCore;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;

namespace dalsaNo.Repositories;

public class PurchaseOrderRepository : Repository<PurchaseOrder>, IPurchaseOrderRepository
{
    private const string OpenItemCloudId = "__OPEN_ITEM__";

    public PurchaseOrderRepository(SalonDbContext context, SalonDbGate gate)
        : base(context, gate) { }

    public Task<IReadOnlyList<PurchaseOrder>> GetRecentAsync(int take = 40) =>
        RunAsync<IReadOnlyList<PurchaseOrder>>(async () =>
            await DbSet.AsNoTracking()
                       .Include(o => o.Lines)
                       .OrderByDescending(o => o.CreatedAt)
                       .Take(take <= 0 ? 40 : take)
                       .ToListAsync());

    public Task<PurchaseOrder> StartAsync(string vendorName) =>
        RunAsync<PurchaseOrder>(async () =>
        {
            var order = new PurchaseOrder
            {
                OrderNumber = NextNumber(),
                VendorName = CleanVendor(vendorName),
                Status = PurchaseOrderStatus.Draft,
                CreatedAt = DateTime.Now,
            };
            await DbSet.AddAsync(order);
            await Context.SaveChangesAsync();
            return order;
        });

    /// <summary>
    /// Looks at the whole catalog for lines that should be ordering, groups them by the vendor
    /// they came from and drops each group into its own draft, because that is how the calls and
    /// emails to the suppliers actually have to be made.
    /// </summary>
    public Task<IReadOnlyList<PurchaseOrder>> CreateReorderDraftsAsync(string? brand = null) =>
        RunAsync<IReadOnlyList<PurchaseOrder>>(async () =>
        {
            var products = await Context.Products.AsNoTracking()
                .Where(p => p.IsActive
                          && p.CloudId != OpenItemCloudId
                          && p.Quantity <= p.LowStockThreshold)
                .OrderBy(p => p.Name)
                .ToListAsync();

            // The brand filter runs in memory after the query, because BrandCatalog.Same cannot be
            // translated to SQL; the 400 cap therefore applies after brand filtering.
            if (!string.IsNullOrWhiteSpace(brand))
                products = products.Where(p => BrandCatalog.Same(p.Brand, brand)).ToList();

            // A shop can easily have a few hundred lines running low. Cap the suggestion rather
            // than pouring every last one of them into a single order.
            products = products.Take(400).ToList();

            var reason = string.IsNullOrWhiteSpace(brand)
                ? "Reorder from low stock"
                : "Reorder " + BrandCatalog.Canonical(brand);

            var created = new List<PurchaseOrder>();
            // Blank and missing vendors fold into one "No vendor" draft, since grouping uses the
            // cleaned name.
            foreach (var group in products.GroupBy(p => CleanVendor(p.VendorName)))
            {
                var order = new PurchaseOrder
                {
                    OrderNumber = NextNumber(),
                    VendorName = group.Key,
                    Notes = reason,
                    Status = PurchaseOrderStatus.Draft,
                    CreatedAt = DateTime.Now,
                };

                foreach (var p in group)
                {
                    // Order the reorder quantity kept on each product, falling back to the
                    // low-stock line when none is set.
                    var qty = p.ReorderQty > 0 ? p.ReorderQty : Math.Max(1M, p.LowStockThreshold <= 0 ? 1M : p.LowStockThreshold);
                    order.Lines.Add(new PurchaseOrderLine
                    {
                        ProductId = p.Id,
                        ProductName = LineName(p),
                        Sku = p.Sku,
                        OrderedQty = qty,
                        UnitCost = p.Cost,
                    });
                }

                // Each group comes from at least one product, so this skip guards an empty group
                // only.
                if (order.Lines.Count == 0) continue;
                await DbSet.AddAsync(order);
                created.Add(order);
            }

            // Nothing is saved when no product is low, and an empty list is returned.
            if (created.Count > 0)
                await Context.SaveChangesAsync();

            return created;
        });

    public Task<(bool Ok, string Message)> AddProductAsync(int orderId, int productId, decimal qty) =>
        RunAsync<(bool Ok, string Message)>(async () =>
        {
            if (qty <= 0) return (false, "Enter a quantity to order.");

            var order = await DbSet.Include(o => o.Lines).FirstOrDefaultAsync(o => o.Id == orderId);
            if (order == null) return (false, "That purchase order was removed.");
            // Received and cancelled orders are closed, and adding to them is refused.
            if (order.Status is PurchaseOrderStatus.Received or PurchaseOrderStatus.Cancelled)
                return (false, "That order is already closed.");

            var product = await Context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null) return (false, "Pick a product first.");

            // Adding a second time tops the line up rather than creating a duplicate that would
            // be easy to miss when the truck arrives.
            var existing = order.Lines.FirstOrDefault(l => l.ProductId == productId);
            if (existing == null)
            {
                order.Lines.Add(new PurchaseOrderLine
                {
                    ProductId = product.Id,
                    ProductName = LineName(product),
                    Sku = product.Sku,
                    OrderedQty = qty,
                    UnitCost = product.Cost,
                });
            }
            else
            {
                // Only the quantity grows; the name, SKU and cost captured when the line was first
                // added stay unchanged.
                existing.OrderedQty += qty;
            }

            // An order that began without a vendor takes the vendor of the first product added.
            if (string.IsNullOrWhiteSpace(order.VendorName) || order.VendorName == "No vendor")
                order.VendorName = CleanVendor(product.VendorName);

            await Context.SaveChangesAsync();
            return (true, $"Added {qty:0.##} {product.Name} to {order.OrderNumber}.");
        });

    /// <summary>
    /// Closes a purchase order for real. Every line is posted onto its own product so it is
    /// reflected in the catalog rather than being a piece of paper sitting next to it.
    /// Partial deliveries just leave the order open.
    /// </summary>
    public Task<(bool Ok, string Message)> ReceiveOpenAsync(int orderId, int? employeeId) =>
        RunAsync<(bool Ok, string Message)>(async () =>
        {
            var order = await DbSet.Include(o => o.Lines).FirstOrDefaultAsync(o => o.Id == orderId);
            if (order == null) return (false, "That purchase order was removed.");
            if (order.Status is PurchaseOrderStatus.Received or PurchaseOrderStatus.Cancelled)
                return (false, "That order is already closed.");

            var open = order.Lines.Where(l => l.OpenQty > 0.0001M).ToList();
            if (open.Count == 0) return (false, "Nothing left to receive.");

            int posted = 0;
            foreach (var line in open)
            {
                var product = await Context.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId);
                // A product deleted since ordering is skipped; its line stays open and keeps the
                // order in Open status.
                if (product == null) continue;

                // The whole open quantity is posted at once, so a line is always fully received by
                // this pass. Example: ordered 12, received 5 earlier, gives 7 added to stock and
                // ReceivedQty becomes 12.
                var qty = line.OpenQty;
                product.Quantity += qty;
                // The shared "No vendor" placeholder never overwrites a vendor already stored on
                // the product.
                product.VendorName = order.VendorName == "No vendor" ? product.VendorName : order.VendorName;

                // A zero unit cost leaves the product's existing cost alone.
                if (line.UnitCost > 0)
                    product.Cost = line.UnitCost;

                // Only fills an unset reorder quantity, so a value chosen on the product is never
                // replaced by this order's size.
                if (product.ReorderQty <= 0)
                    product.ReorderQty = line.OrderedQty;

                product.UpdatedAt = DateTime.UtcNow;
                line.ReceivedQty += qty;

                // Each posting writes an adjustment with the quantity after the change, so stock
                // history can be traced back to this order number.
                Context.InventoryAdjustments.Add(new InventoryAdjustment
                {
                    ProductId = product.Id,
                    ProductSyncId = product.SyncId,
                    EmployeeId = employeeId,
                    Reason = InventoryReason.Receive,
                    QuantityDelta = qty,
                    QuantityAfter = product.Quantity,
                    Note = "PO " + order.OrderNumber,
                });
                posted++;
            }

            // Partially received ⇒ stays open on the follow-up list; otherwise signed off.
            bool stillOpen = order.Lines.Any(l => l.OpenQty > 0.0001M);
            order.Status = stillOpen ? PurchaseOrderStatus.Partial : PurchaseOrderStatus.Received;

            if (!stillOpen)
                order.ReceivedAt = DateTime.Now;

            // Stock, line quantities, adjustments and status are saved in a single call, so they
            // are committed together.
            await Context.SaveChangesAsync();
            return (true, $"Received {posted} line{(posted == 1 ? "" : "s")} on {order.OrderNumber}. Vendor and reorder qty were saved on those SKUs.");
        });

    private static string LineName(Product product)
    {
        var brand = BrandCatalog.Canonical(product.Brand);
        if (string.IsNullOrWhiteSpace(brand)) return product.Name;
        // Prefixes the canonical brand unless the name already starts with it, ignoring case, so
        // the brand is never repeated.
        return product.Name.StartsWith(brand, StringComparison.OrdinalIgnoreCase)
            ? product.Name
            : brand + " · " + product.Name;
    }

    /// <summary>
    /// Items without a vendor are filed under "No vendor".
    /// </summary>
    private static string CleanVendor(string? name)
    {
        var v = (name ?? string.Empty).Trim();
        return v.Length == 0 ? "No vendor" : v;
    }

    private static string NextNumber() =>
        $"PO-{DateTime.Now:yyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant()}";
}
