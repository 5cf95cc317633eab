/*
 * Processes a return or exchange of some or all lines on a saved sale. ReturnAsync re-reads the
 * order and clamps each picked quantity. For each tracked catalog product it adds the units back
 * to stock and records an inventory adjustment. It then shrinks the order's lines and totals by
 * the returned share and may credit the customer's wallet. Finally it saves the order, writes
 * audit entries and prints a receipt of only the returned lines. Stock and wallet changes happen
 * before the order update, and audit entries are written after it.
 */
using System.Linq.Expressions;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Returns and exchanges restock like an adjustment, putting the units back
/// (<see cref="Models.InventoryReason.Return"/> / <see cref="Models.InventoryReason.Exchange"/>).
/// </summary>
public sealed class SaleReturnService : ISaleReturnService
{
    private readonly ISaleRepository _sales;
    private readonly IProductRepository _products;
    private readonly IInventoryRepository _adjustments;
    private readonly ICustomerRepository _customers;
    private readonly IAuthService _auth;
    private readonly IReceiptPrintService _receipts;
    private readonly ISalonSettingsRepository _settings;
    private readonly IAuditService _audit;

    public SaleReturnService(
        ISaleRepository sales,
        IProductRepository products,
        IInventoryRepository adjustments,
        ICustomerRepository customers,
        IAuthService auth,
        IReceiptPrintService receipts,
        ISalonSettingsRepository settings,
        IAuditService audit)
    {
        _sales = sales;
        _products = products;
        _adjustments = adjustments;
        _customers = customers;
        _auth = auth;
        _receipts = receipts;
        _settings = settings;
        _audit = audit;
    }

    /// <summary>
    /// A null lines list means the whole receipt; an empty list is rejected. The returned
    /// CreditIssued is the prorated refund value even when no wallet credit is added.
    /// </summary>
    public async Task<(bool Ok, string Message, decimal CreditIssued)> ReturnAsync(
        SaleOrder order,
        bool addStoreCredit,
        bool exchange = false,
        IReadOnlyList<ReturnLinePick>? lines = null,
        string? cashierReason = null,
        CancellationToken cancellationToken = default)
    {
        // Re-reading the order means a second return sees the saved status and the quantities left
        // by the first return. If the lookup finds nothing, the caller's copy is used instead.
        var fresh = await _sales.GetByIdAsync(order.Id).ConfigureAwait(false);
        var sale = fresh ?? order;

        // Blocking closed orders stops the same units from being restocked or credited twice.
        if (sale.Status is OrderStatus.Refunded or OrderStatus.Voided)
            return (false, $"{sale.OrderNumber} is already {sale.Status}.", 0m);

        if (lines is { Count: 0 })
            return (false, "Tap the items on this receipt to return or exchange.", 0m);

        var keep = sale.Lines.ToList();
        // With no explicit picks, every line that still has quantity is returned in full.
        var picks = lines is { Count: > 0 }
            ? lines
            : keep.Where(l => l.Quantity > 0).Select(l => new ReturnLinePick(l.Id, l.Quantity)).ToList();

        // The totals are captured before any line is changed, because the proration below depends
        // on them. originalLineSum is the base for the returned share.
        var originalTotal = sale.Total;
        var originalSubtotal = sale.Subtotal;
        var originalDiscount = sale.DiscountTotal;
        var originalTax = sale.TaxTotal;
        var originalLineSum = keep.Sum(l => l.LineTotal);

        var stockReason = exchange ? InventoryReason.Exchange : InventoryReason.Return;
        var moveLabel = exchange ? "Exchange" : "Return";
        var stockVerb = exchange ? "StockExchanged" : "StockReturned";
        var why = ReturnReasons.Normalize(cashierReason);
        // Each tuple holds a product with its stock before and after, for the per-SKU audit
        // entries.
        var audits = new List<(Product product, decimal before, decimal after)>();
        var returned = new List<SaleLine>();
        var skuCount = 0;
        var unitsBack = 0m;

        foreach (var pick in picks)
        {
            var line = keep.FirstOrDefault(l => l.Id == pick.LineId);
            // Unknown line ids and lines that are already fully returned are skipped without
            // error.
            if (line == null || line.Quantity <= 0) continue;

            // The quantity is clamped to the range 0 to the line quantity. On a line of 3, a pick
            // of 5 becomes 3, and a pick of -1 becomes 0 and is skipped.
            var qty = Math.Min(Math.Max(0m, pick.Quantity), line.Quantity);
            if (qty <= 0) continue;

            var perQty = line.LineTotal / line.Quantity;
            var perDisc = line.LineDiscount / line.Quantity;

            var back = new SaleLine
            {
                ProductId = line.ProductId,
                ProductSyncId = line.ProductSyncId,
                ProductName = line.ProductName,
                Sku = line.Sku,
                Quantity = qty,
                UnitPrice = line.UnitPrice,
                UnitCost = line.UnitCost,
                LineDiscount = Math.Round(perDisc * qty, 2),
                LineTotal = Math.Round(perQty * qty, 2)
            };
            returned.Add(back);

            // The line counts toward the credit whether or not it restocks. Stock moves only when
            // both the line and its resolved catalog product are tracked.
            if (StockInventory.Tracks(back))
            {
                var catalog = await ResolveCatalogProductAsync(back).ConfigureAwait(false);
                if (catalog is { } tracked && StockInventory.Tracks(tracked))
                {
                    await _products.AdjustQuantityAsync(tracked.Id, qty).ConfigureAwait(false);
                    var reloaded = await _products.GetByIdAsync(tracked.Id).ConfigureAwait(false);
                    // The quantity read after the increment is quantityAfter; if the re-read
                    // fails, it is rebuilt as the old stock plus qty.
                    var quantityAfter = reloaded?.Quantity ?? tracked.Quantity + qty;

                    await _adjustments.AddAsync(new InventoryAdjustment
                    {
                        ProductId = reloaded?.Id ?? tracked.Id,
                        ProductSyncId = reloaded?.SyncId ?? tracked.SyncId,
                        EmployeeId = _auth.CurrentEmployee?.Id,
                        Reason = stockReason,
                        QuantityDelta = qty,
                        QuantityAfter = quantityAfter,
                        Note = string.IsNullOrWhiteSpace(why)
                            ? $"{moveLabel} {sale.OrderNumber}"
                            : $"{moveLabel} {sale.OrderNumber} · {why}"
                    }).ConfigureAwait(false);

                    // The before value is derived as after minus qty, so it stays consistent even
                    // when the re-read failed.
                    audits.Add((reloaded ?? tracked, quantityAfter - qty, quantityAfter));
                    skuCount++;
                    unitsBack += qty;
                }
            }

            // The remaining totals are recomputed from the per-unit shares rather than by
            // subtraction. On the 30-over-3 example, 1 unit stays at 10.
            line.Quantity -= qty;
            line.LineTotal = Math.Round(perQty * line.Quantity, 2);
            line.LineDiscount = Math.Round(perDisc * line.Quantity, 2);
        }

        // This is reached when every pick was unknown, already empty or clamped to zero.
        if (returned.Count == 0)
            return (false, "Tap the items on this receipt to return or exchange.", 0m);

        // The small tolerance drops lines left with only decimal residue.
        keep.RemoveAll(l => l.Quantity <= 0.0001m);

        var creditPortion = returned.Sum(l => l.LineTotal);
        // The share is capped at 1. If the line sum is effectively zero, the whole order counts as
        // returned. With a line sum of 100, 25 returned and a total of 108.25, the share is 0.25
        // and the credit is 27.06.
        var proportion = originalLineSum > 0.0001m
            ? Math.Min(1m, creditPortion / originalLineSum)
            : 1m;
        // Near-full returns refund exactly the original total, so rounding cannot leave a stray
        // cent.
        var credit = proportion >= 0.999m
            ? originalTotal
            : Math.Round(originalTotal * proportion, 2);

        sale.Lines = keep;
        if (keep.Count == 0)
        {
            sale.Subtotal = 0m;
            sale.DiscountTotal = 0m;
            sale.TaxTotal = 0m;
            sale.Total = 0m;
            sale.Status = OrderStatus.Refunded;
        }
        else
        {
            // Scaling by the remaining share gives a total of 81.19 in the example above. Together
            // with the 27.06 credit it still adds up to 108.25.
            var ratio = 1m - proportion;
            sale.Subtotal = Math.Round(originalSubtotal * ratio, 2);
            sale.DiscountTotal = Math.Round(originalDiscount * ratio, 2);
            sale.TaxTotal = Math.Round(originalTax * ratio, 2);
            sale.Total = Math.Round(originalTotal * ratio, 2);
            sale.Status = OrderStatus.PartialRefund;
        }

        // Wallet credit applies only to returns, not exchanges, and needs a positive customer id
        // and a positive amount.
        if (addStoreCredit && !exchange && sale.CustomerId is { } cid && cid > 0 && credit > 0m)
        {
            await _customers.AdjustWalletAsync(
                cid, CustomerLedgerKind.Credit, credit,
                $"{moveLabel} {sale.OrderNumber}",
                _auth.CurrentEmployee?.Id,
                sale.Id).ConfigureAwait(false);
        }

        var note = keep.Count == 0
            ? $"{(exchange ? "Exchanged" : "Returned")} {DateTime.Now:g}"
            : $"{(exchange ? "Exchanged" : "Returned")} {returned.Sum(l => l.Quantity):0.##} item(s) {DateTime.Now:g}";
        if (!string.IsNullOrWhiteSpace(why))
            note += $" · {why}";
        // The new note is appended to any existing notes, so earlier return notes are kept.
        sale.Notes = string.IsNullOrWhiteSpace(sale.Notes) ? note : $"{sale.Notes} · {note}";
        // The order is saved after stock and wallet changes. A failure here leaves those changes
        // in place.
        await _sales.UpdateAsync(sale).ConfigureAwait(false);

        await WriteAuditTrailAsync(stockVerb, moveLabel, sale.OrderNumber, credit, skuCount, unitsBack, audits,
            addStoreCredit && !exchange, why).ConfigureAwait(false);

        var printOrder = BuildReturnPrint(sale, returned, credit, moveLabel, why);
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // The returned receipt text is appended to the result message below.
        var receipt = _receipts.Print(printOrder, settings, exchange ? "EXCHANGE" : "RETURN");

        var inventoryNote = unitsBack <= 0
            ? "No catalog stock to restock (open items stay off inventory)."
            : $"Put {unitsBack:0.##} back in inventory ({skuCount} SKU).";

        var partial = keep.Count == 0 ? "Whole receipt closed." : $"{keep.Count} item(s) still on the receipt.";
        return (true, $"{moveLabel} {sale.OrderNumber} · {credit:C}. {inventoryNote} {partial} {receipt}".Trim(), credit);
    }

    /// <summary>
    /// The printed order carries only the returned lines. Its Total is the prorated credit, and
    /// TaxTotal is whatever the credit exceeds the returned line sum by, floored at zero. For
    /// example, lines of 25 and a credit of 27.06 print 2.06. When a reason is given, it replaces
    /// the default note.
    /// </summary>
    private static SaleOrder BuildReturnPrint(SaleOrder source, IReadOnlyList<SaleLine> returned, decimal credit,
                                              string label, string? why)
    {
        return new SaleOrder
        {
            Id = source.Id,
            OrderNumber = source.OrderNumber,
            CustomerId = source.CustomerId,
            Customer = source.Customer,
            EmployeeId = source.EmployeeId,
            Employee = source.Employee,
            Status = OrderStatus.Refunded,
            Subtotal = returned.Sum(l => l.LineTotal),
            TaxTotal = Math.Max(0m, credit - returned.Sum(l => l.LineTotal)),
            Total = credit,
            PaymentMethod = source.PaymentMethod,
            PaidAt = DateTime.Now,
            Notes = string.IsNullOrWhiteSpace(why) ? $"{label} from {source.OrderNumber}" : $"Reason: {why}",
            Lines = returned.ToList(),
        };
    }

    /// <summary>
    /// Writes one summary entry, then one entry per restocked product. Each write is wrapped so
    /// that a logging failure goes to the crash log and never fails a return that is already saved.
    /// </summary>
    private async Task WriteAuditTrailAsync(string action, string label, string orderNumber, decimal credit,
                                            int skuCount, decimal units,
                                            IReadOnlyList<(Product product, decimal before, decimal after)> trail,
                                            bool storeCredit, string? why)
    {
        var who = _auth.CurrentEmployee?.Id;
        var creditNote = storeCredit ? $" · store credit {credit:C}" : $" · {credit:C}";
        var whyNote = string.IsNullOrWhiteSpace(why) ? string.Empty : " · " + why;
        try
        {
            await _audit.LogAsync(action,
                $"{label} {orderNumber}{whyNote} · {units:0.##} units / {skuCount} SKU back to inventory{creditNote}",
                who, null, orderNumber, "Receipt", "Paid",
                string.IsNullOrWhiteSpace(why) ? label : $"{label} · {why}").ConfigureAwait(false);
        }
        catch (Exception ex) { CrashLogService.Write(ex, $"{label} audit summary"); }

        foreach (var (product, before, after) in trail)
        {
            try
            {
                // The SKU identifies the product in the audit entry, falling back to the product
                // name when the SKU is blank.
                var field = string.IsNullOrWhiteSpace(product.Sku) ? product.Name : product.Sku;
                await _audit.LogAsync(action,
                    $"{product.Name} · {label} {orderNumber}{whyNote} · qty {before:0.##} → {after:0.##}",
                    who,
                    product.Id,
                    field,
                    "Qty",
                    before.ToString("0.##"),
                    after.ToString("0.##")).ConfigureAwait(false);
            }
            catch (Exception ex) { CrashLogService.Write(ex, $"{label} audit SKU"); }
        }
    }

    /// <summary>
    /// Looks the product up by id, then by sync id, then by SKU, returning the first match. The
    /// "OPEN" SKU is never matched by SKU, and null means no restock for that line.
    /// </summary>
    private async Task<Product?> ResolveCatalogProductAsync(SaleLine line)
    {
        if (line.ProductId > 0)
        {
            var byId = await _products.GetByIdAsync(line.ProductId).ConfigureAwait(false);
            if (byId != null) return byId;
        }

        if (!string.IsNullOrWhiteSpace(line.ProductSyncId))
        {
            var syncId = line.ProductSyncId;
            var bySync = (await _products
                    .FindAsync(p => p.SyncId == syncId)
                    .ConfigureAwait(false))
                .FirstOrDefault();
            if (bySync != null) return bySync;
        }

        if (!string.IsNullOrWhiteSpace(line.Sku) &&
            !string.Equals(line.Sku, "OPEN", StringComparison.OrdinalIgnoreCase))
        {
            return await _products.FindImportMatchAsync(null, line.Sku).ConfigureAwait(false);
        }

        return null;
    }
}
