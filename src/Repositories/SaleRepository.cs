/*
 * Stores and reads salon sale orders, together with their lines and payments, through one Entity
 * Framework context. Every public method does its work inside a _gate.RunAsync callback. Writes
 * save and then detach the saved graph, so the context keeps no order tracked between calls, and
 * read methods query with AsNoTracking. An update deletes and re-adds all of an order's lines and
 * payments. A ticket lookup tries an order Id first, then an exact order number, then a substring
 * match.
 */
using Microsoft.EntityFrameworkCore;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;

namespace dalsaNo.Repositories
{
    public class SaleRepository : ISaleRepository
    {
        /// <summary>
        /// Only touched from inside _gate.RunAsync callbacks, and kept free of tracked orders by
        /// Detach after each write.
        /// </summary>
        private readonly SalonDbContext _db;
        private readonly SalonDbGate _gate;

        public SaleRepository(SalonDbContext db, SalonDbGate gate)
        {
            _db = db;
            _gate = gate;
        }

        /// <summary>
        /// EF adds the order's Lines and Payments along with it. The caller gets back the same
        /// instance, now untracked, carrying whatever key values SaveChanges set.
        /// </summary>
        public Task<SaleOrder> AddAsync(SaleOrder order) =>
            _gate.RunAsync(async () =>
            {
                await _db.SaleOrders.AddAsync(order);
                await _db.SaveChangesAsync();
                Detach(order);
                return order;
            });

        /// <summary>
        /// Works as an upsert. The tracked copy is loaded with its children so they can be
        /// replaced; untracked reads from the other methods cannot be saved directly.
        /// </summary>
        public Task UpdateAsync(SaleOrder order) =>
            _gate.RunAsync(async () =>
            {
                var existing = await _db.SaleOrders
                    .Include(o => o.Lines)
                    .Include(o => o.Payments)
                    .FirstOrDefaultAsync(o => o.Id == order.Id);

                // No stored row has this Id, so the incoming graph is inserted the same way
                // AddAsync does it.
                if (existing == null)
                {
                    await _db.SaleOrders.AddAsync(order);
                    await _db.SaveChangesAsync();
                    Detach(order);
                    return;
                }

                // Scalars are copied one by one, so OrderNumber, CreatedAt and any SaleOrder
                // property not listed here keep their stored values.
                existing.CustomerId = order.CustomerId;
                existing.EmployeeId = order.EmployeeId;
                existing.Status = order.Status;
                existing.Subtotal = order.Subtotal;
                existing.DiscountTotal = order.DiscountTotal;
                existing.TaxTotal = order.TaxTotal;
                existing.Total = order.Total;
                existing.Tendered = order.Tendered;
                existing.ChangeDue = order.ChangeDue;
                existing.PaymentMethod = order.PaymentMethod;
                existing.IsWholesale = order.IsWholesale;
                existing.TaxExempt = order.TaxExempt;
                existing.TaxExemptNumber = order.TaxExemptNumber;
                existing.PromotionCode = order.PromotionCode;
                existing.Notes = order.Notes;
                existing.PaidAt = order.PaidAt;

                // ToList snapshots the children before Clear empties the collection. New SaleLine
                // objects are built from the incoming ones, so the caller's line entities are
                // never attached and their Id values are ignored.
                _db.SaleLines.RemoveRange(existing.Lines.ToList());
                existing.Lines.Clear();
                foreach (var line in order.Lines)
                {
                    existing.Lines.Add(new SaleLine
                    {
                        ProductId = line.ProductId,
                        ProductSyncId = line.ProductSyncId,
                        ProductName = line.ProductName,
                        Sku = line.Sku,
                        Brand = line.Brand,
                        ProductType = line.ProductType,
                        Quantity = line.Quantity,
                        UnitPrice = line.UnitPrice,
                        UnitCost = line.UnitCost,
                        LineDiscount = line.LineDiscount,
                        LineTotal = line.LineTotal
                    });
                }

                _db.SalePayments.RemoveRange(existing.Payments.ToList());
                existing.Payments.Clear();
                // Payments are rebuilt the same way as lines.
                foreach (var payment in order.Payments)
                {
                    // A blank SyncId gets a fresh Guid in "N" format (32 hex digits, no hyphens).
                    // A non-blank one is kept, so a payment's sync identity survives the rebuild.
                    existing.Payments.Add(new SalePayment
                    {
                        Method = payment.Method,
                        Amount = payment.Amount,
                        GiftCardCode = payment.GiftCardCode,
                        Note = payment.Note,
                        SyncId = string.IsNullOrWhiteSpace(payment.SyncId)
                            ? Guid.NewGuid().ToString("N")
                            : payment.SyncId
                    });
                }

                // Only the tracked copy is saved and detached. The caller's order object does not
                // receive the new child keys.
                await _db.SaveChangesAsync();
                Detach(existing);
            });

        // The saved order leaves the shared context, so what a screen sets on it afterwards
        // (order.Customer, order.Employee) never reaches a later save.
        private void Detach(SaleOrder order)
        {
            // Expects Lines and Payments to be non-null. ToList materialises the set before any
            // state changes, and the order itself is appended after its children.
            foreach (var entity in order.Lines.Cast<object>().Concat(order.Payments).Append(order).ToList())
                _db.Entry(entity).State = EntityState.Detached;
        }

        /// <summary>
        /// The result is untracked, so any edits to it must go back through UpdateAsync to be
        /// saved.
        /// </summary>
        public Task<SaleOrder?> GetByIdAsync(int id) =>
            _gate.RunAsync(() =>
                _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines)
                        .ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Customer)
                    .Include(o => o.Employee)
                    .FirstOrDefaultAsync(o => o.Id == id));

        /// <summary>
        /// Counts quantity already held on Open tickets for a product. Passing exceptOrderId leaves
        /// out the ticket being edited so its own lines are not counted twice.
        /// </summary>
        public Task<decimal> SumOpenQuantityAsync(int productId, int? exceptOrderId = null) =>
            _gate.RunAsync(async () =>
            {
                // A non-positive id returns 0 without querying.
                if (productId <= 0)
                    return 0m;

                var q = _db.SaleLines
                    .AsNoTracking()
                    .Where(l => l.ProductId == productId
                                && l.SaleOrder != null
                                && l.SaleOrder.Status == OrderStatus.Open);
                // A null or non-positive exceptOrderId means no ticket is excluded.
                if (exceptOrderId is > 0)
                    q = q.Where(l => l.SaleOrderId != exceptOrderId);

                // Quantities are summed as double inside the query and converted back to decimal.
                // An empty match sums to 0.
                return (decimal)await q.SumAsync(l => (double)l.Quantity).ConfigureAwait(false);
            });

        /// <summary>
        /// Open orders, newest first, limited to take rows.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> GetHeldAsync(int take = 40) =>
            _gate.RunAsync(async () =>
                await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Customer)
                    .Include(o => o.Lines)
                    .Include(o => o.Payments)
                    .Where(o => o.Status == OrderStatus.Open)
                    .OrderByDescending(o => o.CreatedAt)
                    .Take(take)
                    .ToListAsync() as IReadOnlyList<SaleOrder>);

        /// <summary>
        /// The newest Paid order by PaidAt, with CreatedAt breaking ties.
        /// </summary>
        public Task<SaleOrder?> GetLastPaidAsync() =>
            _gate.RunAsync(() =>
                _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines)
                    .Include(o => o.Payments)
                    .Include(o => o.Customer)
                    .Include(o => o.Employee)
                    .Where(o => o.Status == OrderStatus.Paid)
                    .OrderByDescending(o => o.PaidAt)
                    .ThenByDescending(o => o.CreatedAt)
                    .FirstOrDefaultAsync());

        /// <summary>
        /// Unlike the other list reads, this one applies no status filter.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> GetRecentAsync(int take = 50) =>
            _gate.RunAsync(async () =>
                await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines)
                        .ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Employee)
                    .Include(o => o.Customer)
                    .OrderByDescending(o => o.CreatedAt)
                    .Take(take)
                    .ToListAsync() as IReadOnlyList<SaleOrder>);

        // One gate visit for the whole desk snapshot: today's paid totals and
        // hour buckets, the weekly sum and the latest paid tickets. The weekly
        // sum is cast to double provider-side.
        public Task<DeskSnapshot> LoadDeskAsync(DateTime today, DateTime weekStart) =>
            _gate.RunAsync(async () =>
            {
                // Both windows are half-open and end at today + 1 day, so today is expected to be
                // a midnight value. A time part would shift the day window by that much.
                var todayEnd = today.AddDays(1);
                var paidToday = _db.SaleOrders
                    .AsNoTracking()
                    .Where(o => o.Status == OrderStatus.Paid
                             && o.CreatedAt >= today && o.CreatedAt < todayEnd);
                // Only CreatedAt and Total come back. These rows feed the day total, the count and
                // the hour buckets.
                var hours = await paidToday
                    .Select(o => new { o.CreatedAt, o.Total })
                    .ToListAsync();
                var weekly = await _db.SaleOrders
                    .AsNoTracking()
                    .Where(o => o.Status == OrderStatus.Paid
                             && o.CreatedAt >= weekStart && o.CreatedAt < todayEnd)
                    .SumAsync(o => (double)o.Total);
                // The eight latest Paid orders of any day, projected to three columns.
                var recentRows = await _db.SaleOrders
                    .AsNoTracking()
                    .Where(o => o.Status == OrderStatus.Paid)
                    .OrderByDescending(o => o.CreatedAt)
                    .Take(8)
                    .Select(o => new { o.OrderNumber, o.Total, o.PaymentMethod })
                    .ToListAsync();

                // Twelve hours, 08:00–19:59 local.
                var buckets = new decimal[12];
                foreach (var row in hours)
                {
                    // Example: an order at 13:45 adds to buckets[5] (13 − 8). One at 07:30 or
                    // 20:10 counts toward the day total and count but lands in no bucket.
                    var h = row.CreatedAt.Hour;
                    if (h is >= 8 and <= 19)
                        buckets[h - 8] += row.Total;
                }

                // These are partial SaleOrder objects: only OrderNumber, Total and PaymentMethod
                // are set, and everything else stays at its default.
                var recent = recentRows.Select(o => new SaleOrder
                    {
                        OrderNumber = o.OrderNumber,
                        Total = o.Total,
                        PaymentMethod = o.PaymentMethod
                    })
                    .ToList();

                // Arguments, in order: day total, day order count, weekly total, hour buckets,
                // recent tickets.
                return new DeskSnapshot(
                    hours.Sum(o => o.Total),
                    hours.Count,
                    (decimal)weekly,
                    buckets,
                    recent);
            });

        /// <summary>
        /// Paid orders with CreatedAt in [from, to), newest first. Lines come without their
        /// Product.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> GetReportRangeAsync(DateTime from, DateTime to) =>
            _gate.RunAsync(async () =>
            {
                var orders = _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines)
                    .Include(o => o.Payments)
                    .Include(o => o.Employee)
                    .Include(o => o.Customer)
                    .Where(o => o.CreatedAt >= from
                                && o.CreatedAt < to
                                && o.Status == OrderStatus.Paid)
                    .OrderByDescending(o => o.CreatedAt);

                return await orders.ToListAsync() as IReadOnlyList<SaleOrder>;
            });

        /// <summary>
        /// Same filter as GetReportRangeAsync, but each line also carries its Product.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> GetRangeAsync(DateTime from, DateTime to) =>
            _gate.RunAsync(async () =>
            {
                var orders = _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines)
                        .ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Employee)
                    .Include(o => o.Customer)
                    .Where(o => o.CreatedAt >= from
                                && o.CreatedAt < to
                                && o.Status == OrderStatus.Paid)
                    .OrderByDescending(o => o.CreatedAt);

                return await orders.ToListAsync() as IReadOnlyList<SaleOrder>;
            });

        /// <summary>
        /// Runs in two steps. It first collects the distinct ids of orders having a
        /// non-zero-quantity line for the product, then loads those orders excluding Open ones, up
        /// to take of them.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> GetProductHistoryAsync(int productId, int take = 400, string? productName = null) =>
            _gate.RunAsync(async () =>
            {
                // Needs at least one of productId or productName; otherwise it returns an empty
                // list without querying.
                if (productId <= 0 && string.IsNullOrWhiteSpace(productName))
                    return Array.Empty<SaleOrder>();

                // The name is matched case-insensitively after trimming. When both an id and a
                // name are given, a line must match both. Example: 5 and " Shampoo " keeps only
                // lines with ProductId 5 and name "shampoo".
                var name = (productName ?? "").Trim().ToLowerInvariant();
                var linesQuery = _db.SaleLines
                    .AsNoTracking()
                    .Where(l => l.Quantity != 0);
                if (productId > 0)
                    linesQuery = linesQuery.Where(l => l.ProductId == productId);
                if (name.Length > 0)
                    linesQuery = linesQuery.Where(l => l.ProductName != null && l.ProductName.ToLower() == name);

                var ids = await linesQuery
                    .Select(l => l.SaleOrderId)
                    .Distinct()
                    .ToListAsync();
                // With no matching lines, the second query is skipped.
                if (ids.Count == 0)
                    return Array.Empty<SaleOrder>();

                return await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines).ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Employee)
                    .Include(o => o.Customer)
                    .Where(o => o.Status != OrderStatus.Open && ids.Contains(o.Id))
                    .OrderByDescending(o => o.CreatedAt)
                    .Take(take)
                    .ToListAsync() as IReadOnlyList<SaleOrder>;
            });

        /// <summary>
        /// A non-positive customerId returns empty. Otherwise non-Open orders are ordered by
        /// PaidAt, falling back to CreatedAt when PaidAt is null.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> GetForCustomerAsync(int customerId, int take = 80) =>
            _gate.RunAsync(async () =>
            {
                if (customerId <= 0)
                    return Array.Empty<SaleOrder>();

                return await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines).ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Employee)
                    .Include(o => o.Customer)
                    .Where(o => o.CustomerId == customerId && o.Status != OrderStatus.Open)
                    .OrderByDescending(o => o.PaidAt ?? o.CreatedAt)
                    .Take(take)
                    .ToListAsync() as IReadOnlyList<SaleOrder>;
            });

        public Task<SaleOrder?> GetByNumberAsync(string? orderNumber) =>
            _gate.RunAsync(async () =>
            {
                // LookupValue must return a non-null string, since its Length is read. An empty
                // value yields null.
                var raw = ReceiptTicketCodes.LookupValue(orderNumber);
                if (raw.Length == 0)
                    return null;

                // "#120" is tried as order Id 120. If no order has that Id, the search moves on to
                // order numbers.
                if (int.TryParse(raw.TrimStart('#'), out var numericId) && numericId > 0)
                {
                    var byId = await _db.SaleOrders
                        .AsNoTracking()
                        .Include(o => o.Lines).ThenInclude(l => l.Product)
                        .Include(o => o.Payments)
                        .Include(o => o.Customer)
                        .Include(o => o.Employee)
                        .FirstOrDefaultAsync(o => o.Id == numericId);
                    if (byId is not null)
                        return byId;
                }

                var exact = await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines).ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Customer)
                    .Include(o => o.Employee)
                    .FirstOrDefaultAsync(o => o.OrderNumber == raw);
                if (exact is not null)
                    return exact;

                // Up to eight orders whose number contains the text, most recently paid first. A
                // single hit is returned as is.
                var needle = raw.ToLower();
                var candidates = await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines).ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Customer)
                    .Include(o => o.Employee)
                    .Where(o => o.OrderNumber.ToLower().Contains(needle))
                    .OrderByDescending(o => o.PaidAt)
                    .ThenByDescending(o => o.CreatedAt)
                    .Take(8)
                    .ToListAsync();
                if (candidates.Count == 1)
                    return candidates[0];

                // With several hits, the first whose number ends with the text wins. Example: "42"
                // picks "S-1042" over "S-4201". If none ends with it, the result is null.
                return candidates.FirstOrDefault(o =>
                    o.OrderNumber.EndsWith(raw, StringComparison.OrdinalIgnoreCase));
            });

        /// <summary>
        /// Loads the 400 most recent non-Open orders and filters them in memory, so older tickets
        /// cannot be found here.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> LookupTicketsAsync(string? query, int take = 24) =>
            _gate.RunAsync<IReadOnlyList<SaleOrder>>(async () =>
            {
                // take is clamped to 1–80.
                take = Math.Clamp(take, 1, 80);
                var raw = ReceiptTicketCodes.LookupValue(query);
                // Keeps only the digits, e.g. "#12-a" becomes "12", for the phone comparison.
                var digits = new string(raw.Where(char.IsDigit).ToArray());

                var candidates = await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines).ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Customer)
                    .Include(o => o.Employee)
                    .Where(o => o.Status != OrderStatus.Open)
                    .OrderByDescending(o => o.PaidAt)
                    .ThenByDescending(o => o.CreatedAt)
                    .Take(400)
                    .ToListAsync();

                IEnumerable<SaleOrder> matches = candidates;
                // With empty text, the newest take candidates are returned unfiltered.
                if (raw.Length > 0)
                {
                    matches = candidates.Where(o =>
                    {
                        // Each order is tested in turn against its number, then its Id, then the
                        // customer's phone digits, then the customer's full name.
                        if (!string.IsNullOrWhiteSpace(o.OrderNumber)
                            && o.OrderNumber.Contains(raw, StringComparison.OrdinalIgnoreCase))
                            return true;
                        if (int.TryParse(raw.TrimStart('#'), out var id) && o.Id == id)
                            return true;
                        if (MatchesPhone(o.Customer?.Phone, digits))
                            return true;
                        return !string.IsNullOrWhiteSpace(o.Customer?.FullName)
                               && o.Customer.FullName.Contains(raw, StringComparison.OrdinalIgnoreCase);
                    });
                }

                return matches.Take(take).ToList();
            });

        /// <summary>
        /// Works on each order's PaidAt, falling back to CreatedAt when PaidAt is null.
        /// </summary>
        public Task<IReadOnlyList<SaleOrder>> SearchReceiptsAsync(
            DateTime from, DateTime toExclusive, string? query, int take = 80) =>
            _gate.RunAsync(async () =>
            {
                // An empty or inverted range becomes one day starting at from.
                if (toExclusive <= from)
                    toExclusive = from.AddDays(1);
                // At most 800 rows are fetched. ReceiptSearch.Filter then applies the query text
                // and the clamped take of 1–200.
                take = Math.Clamp(take, 1, 200);

                var rows = await _db.SaleOrders
                    .AsNoTracking()
                    .Include(o => o.Lines).ThenInclude(l => l.Product)
                    .Include(o => o.Payments)
                    .Include(o => o.Customer)
                    .Include(o => o.Employee)
                    .Where(o => o.Status != OrderStatus.Open)
                    .Where(o =>
                        (o.PaidAt ?? o.CreatedAt) >= from
                        && (o.PaidAt ?? o.CreatedAt) < toExclusive)
                    .OrderByDescending(o => o.PaidAt ?? o.CreatedAt)
                    .Take(800)
                    .ToListAsync();

                return ReceiptSearch.Filter(rows, from, toExclusive, query, take);
            });

        /// <summary>
        /// Phone matching is left to ReceiptSearch.PhoneMatches with the digits-only query.
        /// </summary>
        private static bool MatchesPhone(string? phone, string digits) =>
            ReceiptSearch.PhoneMatches(phone, digits);
    }
}
