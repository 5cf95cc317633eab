/*
 * Stores and queries customer records through Entity Framework Core, and every public method
 * passes its work to the base class's RunAsync. Searching combines a text match with a separate
 * phone-number match. Both imports find existing customers by sync id, then normalised phone
 * digits, then email, using case-insensitive dictionaries built from one load of the table.
 * UpsertImportedAsync only matches by exact name as a last resort. ImportHistoryAsync needs the
 * customers to be saved already, since it loads them from the database to get their Ids. It then
 * attaches sales to them and adds opening-balance ledger rows for the customers passed in.
 * DeleteProfileAsync and AdjustWalletAsync each change one customer and its ledger in a single
 * save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;

namespace dalsaNo.Repositories;

public class CustomerRepository : Repository<Customer>, ICustomerRepository
{
    public CustomerRepository(Data.SalonDbContext context, Data.SalonDbGate gate)
        : base(context, gate)
    {
    }

    /// <summary>
    /// Returns every customer, active or not, as untracked entities sorted by FullName.
    /// </summary>
    public Task<IReadOnlyList<Customer>> ListAllAsync()
    {
        return RunAsync<IReadOnlyList<Customer>>(async () =>
            await DbSet.AsNoTracking().OrderBy(c => c.FullName).ToListAsync());
    }

    /// <summary>
    /// Returns how many rows were added, merged into an existing customer, or skipped for having a
    /// blank name. Nothing is written until the single SaveChangesAsync at the end, so the whole
    /// batch is saved together.
    /// </summary>
    public Task<(int Added, int Updated, int Skipped)> UpsertImportedAsync(
        IReadOnlyList<Customer> rows)
    {
        return RunAsync(async () =>
        {
            // Load once, index by sync-id / phone / email / name.
            var existing = await DbSet.ToListAsync();
            // Sync ids, emails and names compare case-insensitively. Phone keys hold only
            // normalised digits, so an ordinal comparison is enough.
            var bySync = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
            var byPhone = new Dictionary<string, Customer>(StringComparer.Ordinal);
            var byEmail = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
            foreach (Customer e in existing)
            {
                // IndexCustomer keeps the first customer seen for each key. When existing records
                // share a phone or email, the one loaded first receives the merges.
                IndexCustomer(bySync, byPhone, byEmail, byName, e);
            }

            int added = 0;
            int updated = 0;
            int skipped = 0;

            foreach (Customer row in rows)
            {
                // A null or whitespace name counts as Skipped and the row is ignored entirely.
                string name = (row.FullName ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    skipped++;
                    continue;
                }

                // The trimmed name is written back onto the caller's row object, which may itself
                // be added as the new entity below.
                row.FullName = name;

                Customer? match = null;
                string syncKey = (row.SyncId ?? string.Empty).Trim();
                if (syncKey.Length > 0)
                {
                    bySync.TryGetValue(syncKey, out match);
                }

                // Phone matching needs at least 7 digits after normalising. "555-1234" qualifies,
                // while an extension like "1234" never matches by phone.
                string phone = NormalizePhoneDigits(row.Phone);
                if (match is null && phone.Length >= 7)
                {
                    byPhone.TryGetValue(phone, out match);
                }

                string email = (row.Email ?? string.Empty).Trim();
                if (match is null && email.Length > 0)
                {
                    byEmail.TryGetValue(email, out match);
                }

                if (match is null)
                {
                    // Exact full-name match is a last resort.
                    byName.TryGetValue(name, out match);
                }

                if (match is null)
                {
                    // The incoming object itself becomes the new entity. Its Id is zeroed so the
                    // database assigns the key, and a blank SyncId gets a 32-character hex GUID.
                    row.Id = 0;
                    row.CreatedAt = DateTime.UtcNow;
                    row.UpdatedAt = DateTime.UtcNow;
                    if (string.IsNullOrWhiteSpace(row.SyncId))
                    {
                        row.SyncId = Guid.NewGuid().ToString("N");
                    }
                    DbSet.Add(row);
                    // Indexing the new row straight away means a later row in the same batch with
                    // the same sync id, phone, email or name merges into it. That later row then
                    // counts as Updated, not Added.
                    IndexCustomer(bySync, byPhone, byEmail, byName, row);
                    added++;
                    continue;
                }

                // Merge into the existing record: never blank out a field that
                // already has real data just because a later row is sparser.
                if (match.FullName.Contains('@') && !name.Contains('@'))
                {
                    match.FullName = name;
                }
                match.Phone = Prefer(match.Phone, row.Phone);
                match.Email = Prefer(match.Email, row.Email);
                match.Address = Prefer(match.Address, row.Address);
                match.Notes = Prefer(match.Notes, row.Notes);
                // Birthday is filled only when missing; an existing birthday is never overwritten.
                if (!match.Birthday.HasValue) match.Birthday = row.Birthday;
                // Balances take the larger of the two values, not their sum. Stored credit 20 with
                // imported 15 stays 20; imported 30 raises it to 30.
                if (row.LoyaltyPoints > match.LoyaltyPoints) match.LoyaltyPoints = row.LoyaltyPoints;
                if (row.StoreCredit > match.StoreCredit) match.StoreCredit = row.StoreCredit;
                if (row.HouseBalance > match.HouseBalance) match.HouseBalance = row.HouseBalance;
                if (row.CreditLimit > match.CreditLimit) match.CreditLimit = row.CreditLimit;
                // Tier only moves up from Regular. A customer already on a non-Regular tier keeps
                // it whatever the row says.
                if (row.Tier != CustomerTier.Regular && match.Tier == CustomerTier.Regular)
                {
                    match.Tier = row.Tier;
                }
                // Unlike the Prefer fields, any non-blank incoming tax-exempt number replaces the
                // stored one.
                if (!string.IsNullOrWhiteSpace(row.TaxExemptNumber))
                {
                    match.TaxExemptNumber = row.TaxExemptNumber.Trim();
                }
                // UpdatedAt is stamped and the row counts as Updated even when no field actually
                // changed.
                match.UpdatedAt = DateTime.UtcNow;
                updated++;
            }

            await Context.SaveChangesAsync();

            // After saving, only Customer entries are detached, including the caller's added row
            // objects. Later work on the same context therefore does not see these instances as
            // tracked.
            foreach (EntityEntry entry in Context.ChangeTracker.Entries<Customer>().ToList())
            {
                entry.State = EntityState.Detached;
            }

            return (added, updated, skipped);
        });
    }

    /// <summary>
    /// Uses the same trimming and 7-digit phone rule as the lookups in UpsertImportedAsync. The
    /// ContainsKey guards make the first customer indexed under each key win.
    /// </summary>
    private static void IndexCustomer(
        Dictionary<string, Customer> bySync,
        Dictionary<string, Customer> byPhone,
        Dictionary<string, Customer> byEmail,
        Dictionary<string, Customer> byName,
        Customer row)
    {
        string syncKey = (row.SyncId ?? string.Empty).Trim();
        if (syncKey.Length > 0 && !bySync.ContainsKey(syncKey))
        {
            bySync[syncKey] = row;
        }

        string phone = NormalizePhoneDigits(row.Phone);
        if (phone.Length >= 7 && !byPhone.ContainsKey(phone))
        {
            byPhone[phone] = row;
        }

        string email = (row.Email ?? string.Empty).Trim();
        if (email.Length > 0 && !byEmail.ContainsKey(email))
        {
            byEmail[email] = row;
        }

        string name = (row.FullName ?? string.Empty).Trim();
        if (name.Length > 0 && !byName.ContainsKey(name))
        {
            byName[name] = row;
        }
    }

    private static string? Prefer(string? current, string? incoming)
    {
        // Keep whatever is already on file whenever it's non-empty.
        if (!string.IsNullOrWhiteSpace(current))
        {
            return current;
        }
        if (!string.IsNullOrWhiteSpace(incoming))
        {
            return incoming.Trim();
        }
        return current;
    }

    /// <summary>
    /// Builds one flat record per sale that has a customer, newest first, capped at 50,000 orders
    /// and excluding voided and refunded ones. Each record carries the customer's sync id, phone
    /// and email, the keys TryMatchCustomer matches on.
    /// </summary>
    public Task<IReadOnlyList<CustomerHistorySale>> ListHistoryAsync()
    {
        return RunAsync(async () =>
        {
            // Only four columns are projected, so the dictionary below stays small even for large
            // tables.
            var customers = await DbSet.AsNoTracking()
                .Select(c => new { c.Id, c.SyncId, c.Phone, c.Email })
                .ToListAsync();
            var byId = customers.ToDictionary(c => c.Id, c => c);

            var orders = await Context.SaleOrders.AsNoTracking()
                .Include(o => o.Lines)
                .Where(o => o.CustomerId != null &&
                            o.Status != OrderStatus.Voided &&
                            o.Status != OrderStatus.Refunded)
                .OrderByDescending(o => o.CreatedAt)
                .Take(50_000)
                .ToListAsync();

            var list = new List<CustomerHistorySale>();
            foreach (SaleOrder order in orders)
            {
                int? cid = order.CustomerId;
                // An order whose customer id has no matching customer row is dropped rather than
                // exported without identity.
                if (cid is null || !byId.TryGetValue(cid.Value, out var c))
                {
                    continue;
                }
                list.Add(new CustomerHistorySale
                {
                    CustomerSyncId = c.SyncId,
                    Phone = c.Phone,
                    Email = c.Email,
                    OrderNumber = order.OrderNumber,
                    SyncId = order.SyncId,
                    CreatedAt = order.CreatedAt,
                    Subtotal = order.Subtotal,
                    Tax = order.TaxTotal,
                    Total = order.Total,
                    Notes = order.Notes,
                    Lines = order.Lines.Select(line => new CustomerHistoryLine
                    {
                        Name = line.ProductName,
                        Quantity = line.Quantity,
                        UnitPrice = line.UnitPrice,
                        LineTotal = line.LineTotal
                    }).ToList()
                });
            }
            // The cast is needed because the lambda otherwise infers List, not the interface type
            // RunAsync is expected to return.
            return (IReadOnlyList<CustomerHistorySale>)list;
        });
    }

    /// <summary>
    /// Returns the number of sale orders created. An empty sales list, or a missing open-item
    /// product, returns 0 before the ledger seeding step, so no opening-balance rows are added in
    /// those cases.
    /// </summary>
    public Task<int> ImportHistoryAsync(
        IReadOnlyList<CustomerHistorySale> sales,
        IReadOnlyList<Customer> importedCustomers)
    {
        return RunAsync(async () =>
        {
            int added = 0;
            if (sales.Count == 0)
            {
                return added;
            }

            // Tracked load, so the VisitCount, LifetimeSpend and LastVisitUtc updates below are
            // saved. Names are not indexed here; history matches only by sync id, phone or email.
            var customers = await DbSet.ToListAsync();
            var bySync = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
            var byPhone = new Dictionary<string, Customer>(StringComparer.Ordinal);
            var byEmail = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
            foreach (Customer c in customers)
            {
                if (!string.IsNullOrWhiteSpace(c.SyncId) && !bySync.ContainsKey(c.SyncId))
                {
                    bySync[c.SyncId] = c;
                }
                string phone = NormalizePhoneDigits(c.Phone);
                if (phone.Length >= 7 && !byPhone.ContainsKey(phone))
                {
                    byPhone[phone] = c;
                }
                string email = (c.Email ?? string.Empty).Trim();
                if (email.Length > 0 && !byEmail.ContainsKey(email))
                {
                    byEmail[email] = c;
                }
            }

            // Every imported sale line points at the single product whose CloudId is
            // "__OPEN_ITEM__". Without that product nothing can be imported.
            int? openItemId = await Context.Products.AsNoTracking()
                .Where(p => p.CloudId == "__OPEN_ITEM__")
                .Select(p => (int?)p.Id)
                .FirstOrDefaultAsync();
            if (!openItemId.HasValue)
            {
                return 0;
            }
            int productId = openItemId.Value;

            // Existing order numbers and sync ids go into case-insensitive sets. A sale colliding
            // on either is skipped, so running the same import twice does not duplicate orders.
            var existingOrders = await Context.SaleOrders
                .AsNoTracking()
                .Select(o => o.OrderNumber)
                .ToListAsync();
            var takenOrders = new HashSet<string>(existingOrders, StringComparer.OrdinalIgnoreCase);

            var existingSync = await Context.SaleOrders
                .AsNoTracking()
                .Select(o => o.SyncId)
                .ToListAsync();
            var takenSync = new HashSet<string>(existingSync, StringComparer.OrdinalIgnoreCase);

            // Ledger kinds already recorded per customer are keyed as id, colon, and the kind's
            // integer value. This keeps seeding to once per customer per kind across runs.
            var ledgerExisting = await Context.CustomerLedgers.AsNoTracking()
                .Select(l => new { l.CustomerId, l.Kind })
                .ToListAsync();
            var ledgerSeen = ledgerExisting
                .Select(l => l.CustomerId + ":" + (int)l.Kind)
                .ToHashSet(StringComparer.Ordinal);

            foreach (CustomerHistorySale sale in sales)
            {
                if (!TryMatchCustomer(bySync, byPhone, byEmail, sale, out Customer? customer))
                {
                    continue;
                }

                // Blank order numbers are skipped, and longer ones are cut to their first 32
                // characters. Two numbers sharing that prefix then collide, and the second is
                // skipped.
                string orderNumber = (sale.OrderNumber ?? string.Empty).Trim();
                if (orderNumber.Length == 0)
                {
                    continue;
                }
                if (orderNumber.Length > 32)
                {
                    orderNumber = orderNumber[..32];
                }

                // A sale without a sync id gets one derived from its order number, e.g.
                // "imp-A1001", so a re-import of the same sale still collides.
                string syncId = string.IsNullOrWhiteSpace(sale.SyncId)
                    ? "imp-" + orderNumber
                    : sale.SyncId.Trim();
                if (takenSync.Contains(syncId) || takenOrders.Contains(orderNumber))
                {
                    continue;
                }

                // A sale with no lines gets one synthetic "Sale" line of quantity 1 priced at the
                // sale total.
                List<CustomerHistoryLine> sourceLines = sale.Lines.Count > 0
                    ? sale.Lines
                    : new List<CustomerHistoryLine>
                    {
                        new()
                        {
                            Name = "Sale",
                            Quantity = 1m,
                            UnitPrice = sale.Total,
                            LineTotal = sale.Total
                        }
                    };

                // Imported orders are recorded as fully paid, with Tendered equal to Total. A
                // non-positive subtotal falls back to the total, and a default timestamp becomes
                // the local current time.
                var order = new SaleOrder
                {
                    OrderNumber = orderNumber,
                    CustomerId = customer.Id,
                    Status = OrderStatus.Paid,
                    Subtotal = sale.Subtotal > 0m ? sale.Subtotal : sale.Total,
                    TaxTotal = sale.Tax,
                    Total = sale.Total,
                    Tendered = sale.Total,
                    Notes = string.IsNullOrWhiteSpace(sale.Notes) ? "Imported sale" : sale.Notes.Trim(),
                    CreatedAt = sale.CreatedAt == default ? DateTime.Now : sale.CreatedAt,
                    PaidAt = sale.CreatedAt == default ? DateTime.Now : sale.CreatedAt,
                    SyncId = syncId,
                    Lines = sourceLines.Select(line => new SaleLine
                    {
                        ProductId = productId,
                        ProductName = string.IsNullOrWhiteSpace(line.Name) ? "Item" : line.Name.Trim(),
                        Quantity = line.Quantity <= 0m ? 1m : line.Quantity,
                        UnitPrice = line.UnitPrice,
                        LineTotal = line.LineTotal > 0m
                            ? line.LineTotal
                            : line.UnitPrice * (line.Quantity <= 0m ? 1m : line.Quantity),
                        SyncId = Guid.NewGuid().ToString("N")
                    }).ToList()
                };

                Context.SaleOrders.Add(order);
                // Recording the new number and sync id here makes a duplicate later in the same
                // batch hit the skip check above.
                takenOrders.Add(orderNumber);
                takenSync.Add(syncId);

                // Visit count and lifetime spend accumulate per imported sale. LastVisitUtc only
                // moves forward to the latest order time, converted with ToUniversalTime.
                customer.VisitCount += 1;
                customer.LifetimeSpend += sale.Total;
                if (!customer.LastVisitUtc.HasValue ||
                    order.CreatedAt.ToUniversalTime() > customer.LastVisitUtc.Value)
                {
                    customer.LastVisitUtc = order.CreatedAt.ToUniversalTime();
                }

                added++;
            }

            // Seed ledger rows so opening credit / house balance shows up as history
            // (only for imported customers, once per customer per kind).
            var importedIds = new HashSet<int>();
            // Imported customers are found again through the same dictionaries, so only those
            // already saved and matchable by sync id, phone or email get ledger rows.
            foreach (Customer row in importedCustomers)
            {
                if (TryMatchCustomer(bySync, byPhone, byEmail, new CustomerHistorySale
                {
                    CustomerSyncId = row.SyncId,
                    Phone = row.Phone,
                    Email = row.Email
                }, out Customer? matched))
                {
                    importedIds.Add(matched.Id);
                }
            }

            foreach (Customer c in customers)
            {
                if (!importedIds.Contains(c.Id))
                {
                    continue;
                }
                // HashSet.Add returns false when the key is already present, so the check and the
                // marking happen in one step.
                if (c.StoreCredit > 0m && ledgerSeen.Add(c.Id + ":" + (int)CustomerLedgerKind.Credit))
                {
                    Context.CustomerLedgers.Add(new CustomerLedger
                    {
                        CustomerId = c.Id,
                        Kind = CustomerLedgerKind.Credit,
                        Amount = c.StoreCredit,
                        Note = "Imported store credit",
                        CreatedAt = DateTime.Now
                    });
                }
                if (c.HouseBalance > 0m && ledgerSeen.Add(c.Id + ":" + (int)CustomerLedgerKind.Debit))
                {
                    Context.CustomerLedgers.Add(new CustomerLedger
                    {
                        CustomerId = c.Id,
                        Kind = CustomerLedgerKind.Debit,
                        Amount = c.HouseBalance,
                        Note = "Imported house balance",
                        CreatedAt = DateTime.Now
                    });
                }
            }

            // Ledger rows or customer stat changes can exist even when no order was added, which
            // is why the tracker is checked as well.
            if (added > 0 || Context.ChangeTracker.HasChanges())
            {
                await Context.SaveChangesAsync();
            }

            // Unlike UpsertImportedAsync, every tracked entry of every type is detached here,
            // including the new orders and ledger rows.
            foreach (EntityEntry entry in Context.ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }

            return added;
        });
    }

    /// <summary>
    /// Tries sync id, then normalised phone of at least 7 digits, then trimmed email. When nothing
    /// matches it returns false with customer set to null; there is no name fallback.
    /// </summary>
    private static bool TryMatchCustomer(
        Dictionary<string, Customer> bySync,
        Dictionary<string, Customer> byPhone,
        Dictionary<string, Customer> byEmail,
        CustomerHistorySale sale,
        out Customer? customer)
    {
        if (!string.IsNullOrWhiteSpace(sale.CustomerSyncId) &&
            bySync.TryGetValue(sale.CustomerSyncId.Trim(), out customer))
        {
            return true;
        }

        string phone = NormalizePhoneDigits(sale.Phone);
        if (phone.Length >= 7 && byPhone.TryGetValue(phone, out customer))
        {
            return true;
        }

        string email = (sale.Email ?? string.Empty).Trim();
        if (email.Length > 0 && byEmail.TryGetValue(email, out customer))
        {
            return true;
        }

        customer = null;
        return false;
    }

    /// <summary>
    /// Runs through BrowseAsync with the "All" filter and the default limit of 80. Any non-blank
    /// query ignores the filter anyway.
    /// </summary>
    public Task<IReadOnlyList<Customer>> SearchAsync(string query)
    {
        return BrowseAsync(query, "All");
    }

    public Task<int> CountActiveAsync()
    {
        // Only customers with IsActive set are counted.
        return RunAsync(() =>
            DbSet.AsNoTracking().CountAsync(c => c.IsActive));
    }

    /// <summary>
    /// Only active customers are included. When there are none, the vip, points, credit and
    /// house-balance queries are skipped. The sums are computed as double in the query and
    /// converted to decimal afterwards.
    /// </summary>
    public Task<CustomerListSummary> SummarizeAsync()
    {
        return RunAsync(async () =>
        {
            var q = DbSet.AsNoTracking().Where(c => c.IsActive);
            int total = await q.CountAsync();
            if (total == 0)
            {
                return new CustomerListSummary(0, 0, 0, 0, 0);
            }

            int vip = await q.CountAsync(c => c.Tier == CustomerTier.Vip);
            double points = await q.SumAsync(c => (double)c.LoyaltyPoints);
            double credit = await q.SumAsync(c => (double)c.StoreCredit);
            double house = await q.SumAsync(c => (double)c.HouseBalance);
            return new CustomerListSummary(
                total,
                vip,
                (decimal)points,
                (decimal)credit,
                (decimal)house);
        });
    }

    /// <summary>
    /// take is normalised first: zero or negative becomes 80, then it is clamped to 1–120, so 500
    /// becomes 120. With a non-blank query the filter is ignored entirely, so inactive customers
    /// can appear in results.
    /// </summary>
    public Task<IReadOnlyList<Customer>> BrowseAsync(
        string? query,
        string? filter,
        int take = 80)
    {
        return RunAsync<IReadOnlyList<Customer>>(async () =>
        {
            take = take <= 0 ? 80 : take;
            take = Math.Clamp(take, 1, 120);
            string trimmed = (query ?? string.Empty).Trim();
            string lowered = trimmed.ToLowerInvariant();
            string digits = NormalizePhoneDigits(trimmed);
            string mode = string.IsNullOrWhiteSpace(filter) ? "All" : filter.Trim();

            bool hasQuery = trimmed.Length > 0;
            var q = hasQuery
                ? DbSet.AsNoTracking()
                : ApplyBrowseFilter(DbSet.AsNoTracking(), mode);
            // Birthday mode takes at most 500 customers with a birthday, alphabetically, and then
            // applies IsBirthdaySoon in memory. Customers past the first 500 names are never
            // considered.
            if (!hasQuery && mode == "Birthday")
            {
                var all = await q
                    .Where(c => c.Birthday != null)
                    .OrderBy(c => c.FullName)
                    .Take(500)
                    .ToListAsync();
                return all.Where(c => c.IsBirthdaySoon).Take(take).ToList();
            }

            if (hasQuery)
            {
                // Phone hits are fetched with at least 80 rows even when take is smaller, so
                // enough are available for the merge step.
                List<Customer> phoneHits = await PhoneHitsAsync(q, digits, Math.Max(take, 80));
                // A query that reads as a phone number returns only phone matches and skips the
                // text search.
                if (LooksLikePhone(trimmed, digits))
                {
                    return phoneHits.Take(take).ToList();
                }

                // Text matches list VIP customers first, then sort by name.
                List<Customer> rows = await ApplyText(q, lowered)
                    .OrderByDescending(c => c.Tier == CustomerTier.Vip)
                    .ThenBy(c => c.FullName)
                    .Take(take)
                    .ToListAsync();

                // The text results already hold at most take rows, so appended phone hits only
                // survive the final Take when fewer text matches were found.
                MergePhoneMatches(rows, phoneHits);
                return rows.Take(take).ToList();
            }

            // Without a query, the most recently active customers come first, by last visit or
            // otherwise by last update.
            return await q
                .OrderByDescending(c => c.LastVisitUtc ?? c.UpdatedAt)
                .ThenBy(c => c.FullName)
                .Take(take)
                .ToListAsync();
        });
    }

    /// <summary>
    /// Filter names are compared case-sensitively. Any other value, such as "All", returns the
    /// query unfiltered, including inactive customers. Lapsed means the last visit was over 60 days
    /// ago, or, with no visit at all, the record was created over 60 days ago.
    /// </summary>
    private static IQueryable<Customer> ApplyBrowseFilter(
        IQueryable<Customer> q,
        string filter)
    {
        DateTime now = DateTime.UtcNow;
        DateTime cutoff = now.AddDays(-60);

        return filter switch
        {
            "VIP" => q.Where(c => c.IsActive && c.Tier == CustomerTier.Vip),
            "Credit" => q.Where(c => c.IsActive && c.StoreCredit > 0m),
            "Debit" => q.Where(c => c.IsActive && c.HouseBalance > 0m),
            "Lapsed" => q.Where(c => c.IsActive &&
                                     ((c.LastVisitUtc != null && c.LastVisitUtc < cutoff) ||
                                      (c.LastVisitUtc == null && c.CreatedAt < cutoff))),
            "Birthday" => q.Where(c => c.IsActive),
            _ => q
        };
    }

    /// <summary>
    /// Expects text already lower-cased by the caller. Phone is matched here as raw text, so
    /// "5551234" does not find "555-1234"; PhoneHitsAsync covers that case.
    /// </summary>
    private static IQueryable<Customer> ApplyText(IQueryable<Customer> q, string text)
    {
        return q.Where(c =>
            c.FullName.ToLower().Contains(text) ||
            (c.Phone != null && c.Phone.ToLower().Contains(text)) ||
            (c.Email != null && c.Email.ToLower().Contains(text)) ||
            (c.Notes != null && c.Notes.ToLower().Contains(text)));
    }

    /// <summary>
    /// Queries with fewer than 3 digits return no phone hits. The database first narrows candidates
    /// by substrings of the raw or punctuation-stripped phone, up to 800 rows. PhoneDigitsMatch
    /// then decides in memory, with exact normalised matches listed first.
    /// </summary>
    private async Task<List<Customer>> PhoneHitsAsync(
        IQueryable<Customer> filtered,
        string digits,
        int take)
    {
        if (digits.Length < 3)
        {
            return new List<Customer>();
        }

        // Fragment matches first (last 4 / 7 / 10 digits), then normalise in memory.
        string last4 = digits.Length > 4 ? digits[^4..] : digits;
        string last7 = digits.Length > 7 ? digits[^7..] : digits;
        string tail = digits.Length > 10 ? digits[^10..] : digits;

        var candidates = await filtered
            .Where(c => c.Phone != null &&
                        (c.Phone.Contains(last4) ||
                         c.Phone.Contains(last7) ||
                         c.Phone.Contains(tail) ||
                         c.Phone.Replace("-", "").Replace(" ", "")
                             .Replace("(", "").Replace(")", "").Replace(".", "")
                             .Replace("+", "").Contains(tail)))
            .Take(800)
            .ToListAsync();

        return candidates
            .Where(c => PhoneDigitsMatch(c.Phone, digits))
            .OrderByDescending(c => NormalizePhoneDigits(c.Phone) == digits)
            .ThenBy(c => c.FullName)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Requires at least 4 digits, and either no letters or at least 3 more digits than letters.
    /// "Ann 5551234" has 3 letters and 7 digits, so it counts. "Room 12345" has 4 letters and 5
    /// digits, so it does not.
    /// </summary>
    private static bool LooksLikePhone(string raw, string digits)
    {
        if (digits.Length < 4)
        {
            return false;
        }
        // Pure digit queries always go through phone matching.
        int letters = raw.Count(char.IsLetter);
        return letters == 0 || digits.Length >= letters + 3;
    }

    /// <summary>
    /// Both sides are normalised and must have at least 3 digits. They match when equal, when
    /// either ends with the other, when one contains the other and the contained side has 7 or more
    /// digits, or when both share their last 10 digits. Stored "(555) 123-4567" matches a query of
    /// "4567" as a suffix. It does not match "1234", even though that query would fetch it as a
    /// candidate.
    /// </summary>
    private static bool PhoneDigitsMatch(string? phone, string digits)
    {
        string norm = NormalizePhoneDigits(phone);
        string want = NormalizePhoneDigits(digits);
        if (norm.Length < 3 || want.Length < 3)
        {
            return false;
        }
        if (norm == want)
        {
            return true;
        }
        if (norm.EndsWith(want, StringComparison.Ordinal) ||
            want.EndsWith(norm, StringComparison.Ordinal))
        {
            return true;
        }
        if (want.Length >= 7 && norm.Contains(want, StringComparison.Ordinal))
        {
            return true;
        }
        if (norm.Length >= 7 && want.Contains(norm, StringComparison.Ordinal))
        {
            return true;
        }
        // Only matters when both sides exceed 10 digits: "445551234567" and "335551234567" match
        // on "5551234567".
        return want.Length >= 10 &&
               norm.Length >= 10 &&
               norm[^10..] == want[^10..];
    }

    /// <summary>
    /// Digits-only form. US numbers carry an optional leading country code (1),
    /// which must not affect matching — so 11-digit strings with a 1 prefix
    /// collapse down to their 10-digit body before we compare.
    /// </summary>
    private static string NormalizePhoneDigits(string? value)
    {
        // Null gives an empty string. "+1 (555) 123-4567" becomes "15551234567" and then
        // "5551234567".
        string digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits.StartsWith("1", StringComparison.Ordinal))
        {
            return digits[1..];
        }
        return digits;
    }

    /// <summary>
    /// Appends extras whose Id is not already present, keeping their order after the existing rows.
    /// </summary>
    private static void MergePhoneMatches(List<Customer> rows, List<Customer> extras)
    {
        foreach (Customer person in extras)
        {
            if (rows.All(r => r.Id != person.Id))
            {
                rows.Add(person);
            }
        }
    }

    /// <summary>
    /// Returns the newest ledger entries first. Unlike BrowseAsync, take is passed through without
    /// clamping.
    /// </summary>
    public Task<IReadOnlyList<CustomerLedger>> GetLedgerAsync(int customerId, int take = 80)
    {
        return RunAsync<IReadOnlyList<CustomerLedger>>(async () =>
            await Context.Set<CustomerLedger>()
                .AsNoTracking()
                .Where(l => l.CustomerId == customerId)
                .OrderByDescending(l => l.CreatedAt)
                .Take(take)
                .ToListAsync());
    }

    /// <summary>
    /// Removes the profile row of <paramref name="customerId"/> and its wallet
    /// (ledger) activity; past sale rows stay in place with their customer
    /// stamp cleared.
    /// </summary>
    public Task DeleteProfileAsync(int customerId)
    {
        return RunAsync(async () =>
        {
            // A non-positive id or a missing customer returns without any change.
            if (customerId <= 0)
            {
                return;
            }

            Customer? tracked = await DbSet.FirstOrDefaultAsync(c => c.Id == customerId);
            if (tracked is null)
            {
                return;
            }

            var ledger = Context.Set<CustomerLedger>().Where(l => l.CustomerId == customerId);
            // Removing the filtered query loads the ledger rows and marks each one deleted;
            // nothing is written until the save below.
            Context.Set<CustomerLedger>().RemoveRange(ledger);

            var orders = await Context.SaleOrders
                .Where(o => o.CustomerId == customerId)
                .ToListAsync();
            foreach (SaleOrder o in orders)
            {
                // Orders are unlinked before the customer is removed, so the one save leaves no
                // sale pointing at the deleted id.
                o.CustomerId = null;
            }

            DbSet.Remove(tracked);
            await Context.SaveChangesAsync();
        });
    }

    public Task AdjustWalletAsync(
        int customerId,
        CustomerLedgerKind kind,
        decimal amount,
        string? note,
        int? employeeId = null,
        int? saleOrderId = null)
    {
        return RunAsync(async () =>
        {
            // A zero amount or a non-positive id is ignored, and so is an unknown customer. The
            // amount is signed, so negative values deduct.
            if (customerId <= 0 || amount == 0m)
            {
                return;
            }

            Customer? customer = await DbSet.FirstOrDefaultAsync(c => c.Id == customerId);
            if (customer is null)
            {
                return;
            }

            // Credit adjusts StoreCredit, Debit adjusts HouseBalance, and every other kind adjusts
            // LoyaltyPoints. Each is floored at zero, so credit 10 adjusted by −25 becomes 0,
            // while the ledger still records the full −25.
            switch (kind)
            {
                case CustomerLedgerKind.Credit:
                    customer.StoreCredit = Math.Max(0m, customer.StoreCredit + amount);
                    break;
                case CustomerLedgerKind.Debit:
                    customer.HouseBalance = Math.Max(0m, customer.HouseBalance + amount);
                    break;
                default:
                    customer.LoyaltyPoints = Math.Max(0m, customer.LoyaltyPoints + amount);
                    break;
            }

            // The ledger row and the balance change are saved by the same SaveChangesAsync call. A
            // blank note is stored as null.
            Context.Set<CustomerLedger>().Add(new CustomerLedger
            {
                CustomerId = customerId,
                Kind = kind,
                Amount = amount,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                CreatedAt = DateTime.Now,
                EmployeeId = employeeId,
                SaleOrderId = saleOrderId
            });

            await Context.SaveChangesAsync();
        });
    }
}
