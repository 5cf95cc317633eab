/*
 * Pushes local products, customers, promotions and inventory movements changed since a stored
 * cursor to a cloud store endpoint, then merges the snapshot it returns into the local database.
 * SyncOnceAsync drives each run: it resolves a store id and a bearer token, reads the cursor file,
 * builds the package through the database gate, posts it, and applies the reply through the gate.
 * Only after that does it advance the cursor and notify the storefront service. A single-permit
 * semaphore keeps runs from overlapping, and any exception ends the run quietly with the cursor
 * unchanged, so the next run resends the same window.
 */
using System.Linq;
using System.Net.Http.Json;
using dalsaNo.Configuration;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Services;

public sealed class StoreCloudSyncService : IStoreCloudSyncService, dalsaNo.Services.Interfaces.ICatalogSyncService
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;
    private readonly ISalonSettingsRepository _settings;
    private readonly dalsaNo.Services.Onboarding.CloudRegistrationApiClient _auth;
    private readonly dalsaNo.Services.Onboarding.CloudSessionStore _session;
    private readonly SalonCheckinApiOptions _apiOptions;
    private readonly dalsaNo.Services.Storefront.IStorefrontSyncService _storefront;
    /// <summary>
    /// One permit, taken by SyncOnceAsync with a zero timeout, so a second caller returns at once
    /// instead of queuing behind a running sync.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Case-insensitive binding lets JSON property names in any letter case fill the PascalCase
    /// properties of the Cloud* classes below.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public StoreCloudSyncService(
        SalonDbContext db,
        SalonDbGate gate,
        ISalonSettingsRepository settings,
        dalsaNo.Services.Onboarding.CloudRegistrationApiClient auth,
        dalsaNo.Services.Onboarding.CloudSessionStore session,
        SalonCheckinApiOptions apiOptions,
        dalsaNo.Services.Storefront.IStorefrontSyncService storefront)
    {
        _db = db;
        _gate = gate;
        _settings = settings;
        _auth = auth;
        _session = session;
        _apiOptions = apiOptions;
        _storefront = storefront;
    }

    /// <summary>
    /// Runs one sync with no cancellation; if a sync is already running, it returns without doing
    /// anything.
    /// </summary>
    public Task PublishToCloudAsync()
    {
        return SyncOnceAsync(CancellationToken.None);
    }

    public async Task SyncOnceAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout makes this return false instead of waiting when another sync holds the
        // lock. The check sits outside the try, so the finally only releases a permit that was
        // actually taken.
        if (!await _lock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return;

        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            // The settings' CloudSalonId wins over the id from the API options; First trims and
            // skips blank values, and with both blank the run stops before any network call.
            var storeId = First(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
            if (string.IsNullOrWhiteSpace(storeId))
                return;
            // A blank token means there are no credentials or no token came back from login, so
            // nothing is sent.
            var token = await TokenAsync(settings, storeId, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
                return;
            // DateTime.MinValue from ReadCursor makes BuildPackageAsync export every row.
            var since = ReadCursor();
            // Both this read and the apply below run via _gate.RunBackgroundAsync rather than
            // directly on _db.
            var package = await _gate.RunBackgroundAsync(() => BuildPackageAsync(since, cancellationToken), cancellationToken).ConfigureAwait(false);
            // Falls back to a built-in default host when no base URL is configured; trimming a
            // trailing slash keeps the path join below to a single slash.
            var baseUrl = string.IsNullOrWhiteSpace(_apiOptions.BaseUrl) ? "https://api.cloudpos.example" : _apiOptions.BaseUrl.TrimEnd('/');
            // A new client each run with a two-minute timeout; a timeout throws and ends in the
            // catch below, leaving the cursor unchanged.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            // The store id is escaped because it becomes a path segment.
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/storesync/" + Uri.EscapeDataString(storeId));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Content = System.Net.Http.Json.JsonContent.Create(package);
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // On a non-success status the cursor is not written, so the next run resends the same
            // changes.
            if (!response.IsSuccessStatusCode)
                return;
            var snapshot = await response.Content.ReadFromJsonAsync<CloudSnapshot>(Json, cancellationToken).ConfigureAwait(false);
            if (snapshot == null)
                return;
            await _gate.RunBackgroundAsync(() => ApplySnapshotAsync(snapshot, cancellationToken), cancellationToken).ConfigureAwait(false);
            // The cursor advances only after the snapshot is saved; the server's time is
            // preferred, and the local clock is used only when ServerUtc was absent and stayed
            // default.
            WriteCursor(snapshot.ServerUtc == default ? DateTime.UtcNow : snapshot.ServerUtc);
            // The storefront is told about inventory changes only after a successful apply.
            _storefront.NotifyInventoryChanged();
        }
        catch
        {
            // quiet background sync
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Collects rows changed at or after two minutes before the cursor and shapes them into an
    /// anonymous object whose property names become the JSON body. Quantities are rounded with
    /// Math.Round's default banker's rounding and clamped at zero, except movement deltas, which
    /// keep their sign: 2.5 becomes 2, and -1.4 becomes 0 as a quantity but -1 as a delta.
    /// </summary>
    private async Task<object> BuildPackageAsync(DateTime since, CancellationToken cancellationToken)
    {
        // The two-minute overlap resends rows stamped just before the cursor; for example, a
        // cursor of 10:00:00 selects rows from 09:58:00 on. MinValue skips the subtraction, which
        // would otherwise throw as out of range.
        var overlap = since == DateTime.MinValue ? DateTime.MinValue : since.AddMinutes(-2);
        var products = await _db.Products.AsNoTracking().Where(p => p.UpdatedAt >= overlap).ToListAsync(cancellationToken).ConfigureAwait(false);
        var customers = await _db.Customers.AsNoTracking().Where(c => c.UpdatedAt >= overlap).ToListAsync(cancellationToken).ConfigureAwait(false);
        var promotions = await _db.Promotions.AsNoTracking().Where(p => p.UpdatedAt >= overlap).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Include loads the product so a movement without its own ProductSyncId can still send the
        // product's SyncId.
        var movements = await _db.InventoryAdjustments.AsNoTracking().Include(a => a.Product).Where(a => a.CreatedAt >= overlap).ToListAsync(cancellationToken).ConfigureAwait(false);
        return new
        {
            products = products.Select(p => new
            {
                syncId = p.SyncId,
                name = p.Name,
                sku = p.Sku,
                barcode = p.Barcode,
                description = p.Description,
                brand = p.Brand,
                price = p.Price,
                cost = p.Cost,
                quantity = (int)Math.Max(0, Math.Round(p.Quantity)),
                lowStockThreshold = (int)Math.Max(0, Math.Round(p.LowStockThreshold)),
                isActive = p.IsActive,
                updatedAtUtc = p.UpdatedAt
            }),
            customers = customers.Select(c => new
            {
                syncId = c.SyncId,
                fullName = c.FullName,
                phone = c.Phone,
                email = c.Email,
                address = c.Address,
                storeCredit = c.StoreCredit,
                houseBalance = c.HouseBalance,
                isActive = c.IsActive,
                updatedAtUtc = c.UpdatedAt
            }),
            discounts = promotions.Select(p => new
            {
                syncId = p.SyncId,
                name = p.Name,
                code = p.Code,
                kind = p.Kind.ToString(),
                percent = p.DiscountPercent,
                amount = p.BonusAmount,
                minSubtotal = p.MinSubtotal,
                maxDiscount = p.MaxDiscount,
                startsAtUtc = p.StartDate,
                endsAtUtc = p.EndDate,
                isActive = p.IsActive,
                autoApply = p.AutoApply,
                usageLimit = p.UsageLimit,
                usedCount = p.UsedCount,
                updatedAtUtc = p.UpdatedAt
            }),
            movements = movements.Select(m => new
            {
                syncId = m.SyncId,
                productSyncId = m.ProductSyncId ?? m.Product?.SyncId,
                reason = m.Reason.ToString(),
                quantityDelta = (int)Math.Round(m.QuantityDelta),
                quantityAfter = (int)Math.Max(0, Math.Round(m.QuantityAfter)),
                note = m.Note,
                createdAtUtc = m.CreatedAt
            })
        };
    }

    /// <summary>
    /// Merges the snapshot into tracked entities in a fixed order: products, product removals,
    /// customers, promotions, customer removals, then movements. Everything is saved in one
    /// SaveChangesAsync at the end, so a throw partway saves no rows. Each list is loaded once and
    /// new entities are appended to it, so later rows in the same snapshot and the movement lookup
    /// can find them.
    /// </summary>
    private async Task ApplySnapshotAsync(CloudSnapshot snapshot, CancellationToken cancellationToken)
    {
        var products = await _db.Products.ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var row in snapshot.Products)
        {
            var product = FindProduct(products, row);
            // A missing cloud timestamp is treated as now, which makes the cloud row win the
            // comparison below.
            var cloudUpdatedAt = row.UpdatedAtUtc == default ? DateTime.UtcNow : row.UpdatedAtUtc;
            if (product == null)
            {
                // New products take the cloud SyncId, or a fresh 32-hex-digit Guid when none is
                // sent; CreatedAt uses the cloud time.
                product = new Product { SyncId = string.IsNullOrWhiteSpace(row.SyncId) ? Guid.NewGuid().ToString("N") : row.SyncId, CreatedAt = cloudUpdatedAt };
                _db.Products.Add(product);
                products.Add(product);
            }
            else if (product.UpdatedAt > cloudUpdatedAt.AddSeconds(1))
            {
                // The local row is newer by more than one second, so the cloud copy is skipped:
                // local 10:00:02 against cloud 10:00:00 is skipped, while local 10:00:01 is
                // overwritten.
                continue;
            }
            var localQty = product.Quantity;
            // Keeps local stock the cloud may not have seen yet. If stock here is positive, the
            // cloud says zero or less, and the product changed within the last three minutes, the
            // local quantity stays. For example, local 5 against cloud 0, edited a minute ago,
            // stays 5.
            var pushInProgress = localQty > 0 && row.Quantity <= 0
                && product.UpdatedAt > DateTime.UtcNow.AddMinutes(-3);
            // Name and Brand keep their local values when the cloud sends blanks, while Sku,
            // Barcode and Description are overwritten even with null.
            product.Name = string.IsNullOrWhiteSpace(row.Name) ? product.Name : row.Name.Trim();
            product.Sku = row.Sku;
            product.Barcode = row.Barcode;
            product.Description = row.Description;
            if (!string.IsNullOrWhiteSpace(row.Brand))
                product.Brand = row.Brand;
            if (!string.IsNullOrWhiteSpace(row.SyncId))
                product.SyncId = row.SyncId;
            product.Price = row.Price;
            // A missing cloud cost is stored as zero.
            product.Cost = row.Cost ?? 0;
            product.Quantity = pushInProgress ? localQty : row.Quantity;
            product.LowStockThreshold = row.LowStockThreshold;
            product.IsActive = row.IsActive;
            // When the local quantity was kept, UpdatedAt also keeps its local value instead of
            // taking the cloud time.
            if (!pushInProgress)
                product.UpdatedAt = cloudUpdatedAt;
        }
        // Removals are soft: the product is deactivated and stamped with the local time, and an id
        // with no local match is ignored.
        foreach (var syncId in snapshot.RemovedProductSyncIds)
        {
            var product = products.FirstOrDefault(p => string.Equals(p.SyncId, syncId, StringComparison.OrdinalIgnoreCase));
            if (product != null)
            {
                product.IsActive = false;
                product.UpdatedAt = DateTime.UtcNow;
            }
        }
        var customers = await _db.Customers.ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var row in snapshot.Customers)
        {
            var customer = FindCustomer(customers, row);
            var cloudUpdatedAt = row.UpdatedAtUtc == default ? DateTime.UtcNow : row.UpdatedAtUtc;
            if (customer == null)
            {
                // A customer unknown locally is created only when the cloud row has a name.
                if (string.IsNullOrWhiteSpace(row.FullName))
                    continue;
                customer = new Customer { SyncId = string.IsNullOrWhiteSpace(row.SyncId) ? Guid.NewGuid().ToString("N") : row.SyncId, CreatedAt = cloudUpdatedAt };
                _db.Customers.Add(customer);
                customers.Add(customer);
            }
            else if (customer.UpdatedAt > cloudUpdatedAt.AddSeconds(1))
            {
                // Same one-second rule as for products.
                continue;
            }
            if (!string.IsNullOrWhiteSpace(row.FullName))
                customer.FullName = row.FullName.Trim();
            customer.Phone = row.Phone;
            customer.Email = row.Email;
            customer.Address = row.Address;
            // Balances are taken from the cloud as they stand, with no merging of local changes.
            customer.StoreCredit = row.StoreCredit;
            customer.HouseBalance = row.HouseBalance;
            customer.IsActive = row.IsActive;
            if (!string.IsNullOrWhiteSpace(row.SyncId))
                customer.SyncId = row.SyncId;
            customer.UpdatedAt = cloudUpdatedAt;
        }

        var localPromos = await _db.Promotions.ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var row in snapshot.Discounts)
        {
            // Promotions without a name are skipped, whether or not they would match a local one.
            if (string.IsNullOrWhiteSpace(row.Name))
                continue;
            // Matches by SyncId, then code, then name; each is tried over all local promotions
            // before the next one.
            var promo = (string.IsNullOrWhiteSpace(row.SyncId) ? null : localPromos.FirstOrDefault(p => string.Equals(p.SyncId, row.SyncId, StringComparison.OrdinalIgnoreCase)))
                ?? (string.IsNullOrWhiteSpace(row.Code) ? null : localPromos.FirstOrDefault(p => string.Equals(p.Code, row.Code, StringComparison.OrdinalIgnoreCase)))
                ?? localPromos.FirstOrDefault(p => string.Equals(p.Name, row.Name, StringComparison.OrdinalIgnoreCase));
            var cloudUpdatedAt = row.UpdatedAtUtc == default ? DateTime.UtcNow : row.UpdatedAtUtc;
            if (promo == null)
            {
                promo = new Promotion
                {
                    SyncId = string.IsNullOrWhiteSpace(row.SyncId) ? Guid.NewGuid().ToString("N") : row.SyncId,
                    Name = row.Name.Trim()
                };
                _db.Promotions.Add(promo);
                localPromos.Add(promo);
            }
            else if (promo.UpdatedAt > cloudUpdatedAt.AddSeconds(1))
            {
                continue;
            }

            promo.Name = row.Name.Trim();
            promo.Code = row.Code;
            // An unknown or missing kind leaves the current kind, which for a new promotion is
            // whatever Promotion starts with.
            if (Enum.TryParse<PromotionKind>(row.Kind, true, out var kind))
                promo.Kind = kind;
            promo.DiscountPercent = row.Percent;
            promo.BonusAmount = row.Amount;
            promo.MinSubtotal = row.MinSubtotal;
            promo.MaxDiscount = row.MaxDiscount;
            // Start and end dates are replaced only when the cloud sends them, so a null never
            // clears a local date.
            if (row.StartsAtUtc is { } starts)
                promo.StartDate = starts;
            if (row.EndsAtUtc is { } ends)
                promo.EndDate = ends;
            promo.IsActive = row.IsActive;
            promo.AutoApply = row.AutoApply;
            promo.UsageLimit = row.UsageLimit;
            promo.UsedCount = row.UsedCount;
            if (!string.IsNullOrWhiteSpace(row.SyncId))
                promo.SyncId = row.SyncId;
            promo.UpdatedAt = cloudUpdatedAt;
        }
        // Customer removals are soft deactivations and still happen before the single save.
        foreach (var syncId in snapshot.RemovedCustomerSyncIds)
        {
            var customer = customers.FirstOrDefault(c => string.Equals(c.SyncId, syncId, StringComparison.OrdinalIgnoreCase));
            if (customer != null)
            {
                customer.IsActive = false;
                customer.UpdatedAt = DateTime.UtcNow;
            }
        }

        // Holds all stored movement SyncIds, compared ignoring case; Add below returns false for
        // an id already stored or already seen earlier in this snapshot, so each movement is
        // inserted at most once.
        var existingAdjustmentIds = (await _db.InventoryAdjustments.AsNoTracking().Select(a => a.SyncId).ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Built after the product merge, so movements can point at products created from this same
        // snapshot; products with a blank SyncId can't be targets.
        var productsBySync = products.Where(p => !string.IsNullOrWhiteSpace(p.SyncId)).ToDictionary(p => p.SyncId, StringComparer.OrdinalIgnoreCase);
        foreach (var row in snapshot.Movements)
        {
            if (string.IsNullOrWhiteSpace(row.SyncId) || !existingAdjustmentIds.Add(row.SyncId))
                continue;
            // Movements whose product can't be found are dropped, after their id has already been
            // added to the set above.
            if (string.IsNullOrWhiteSpace(row.ProductSyncId) || !productsBySync.TryGetValue(row.ProductSyncId, out var product))
                continue;
            // Only a history record is added, and an unparsed reason becomes Adjustment; the
            // product's Quantity is left as set from the product rows above.
            _db.InventoryAdjustments.Add(new InventoryAdjustment
            {
                Product = product,
                ProductSyncId = product.SyncId,
                Reason = Enum.TryParse<InventoryReason>(row.Reason, true, out var reason) ? reason : InventoryReason.Adjustment,
                QuantityDelta = row.QuantityDelta,
                QuantityAfter = row.QuantityAfter,
                Note = row.Note,
                SyncId = row.SyncId,
                CreatedAt = row.CreatedAtUtc == default ? DateTime.UtcNow : row.CreatedAtUtc
            });
        }
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the local product by SyncId, then Sku, then Barcode, then Name, all ignoring case.
    /// Each key is tried across the whole list before the next one, and blank keys are skipped,
    /// except in the final name comparison.
    /// </summary>
    private static Product? FindProduct(List<Product> products, CloudProduct row)
    {
        if (!string.IsNullOrWhiteSpace(row.SyncId))
        {
            var found = products.FirstOrDefault(p => string.Equals(p.SyncId, row.SyncId, StringComparison.OrdinalIgnoreCase));
            if (found != null)
                return found;
        }
        if (!string.IsNullOrWhiteSpace(row.Sku))
        {
            var found = products.FirstOrDefault(p => string.Equals(p.Sku, row.Sku, StringComparison.OrdinalIgnoreCase));
            if (found != null)
                return found;
        }
        if (!string.IsNullOrWhiteSpace(row.Barcode))
        {
            var found = products.FirstOrDefault(p => string.Equals(p.Barcode, row.Barcode, StringComparison.OrdinalIgnoreCase));
            if (found != null)
                return found;
        }
        return products.FirstOrDefault(p => string.Equals(p.Name, row.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds the local customer by SyncId, then Phone, then FullName, ignoring case, with blank
    /// SyncId and Phone skipped.
    /// </summary>
    private static Customer? FindCustomer(List<Customer> customers, CloudCustomer row)
    {
        if (!string.IsNullOrWhiteSpace(row.SyncId))
        {
            var found = customers.FirstOrDefault(c => string.Equals(c.SyncId, row.SyncId, StringComparison.OrdinalIgnoreCase));
            if (found != null)
                return found;
        }
        if (!string.IsNullOrWhiteSpace(row.Phone))
        {
            var found = customers.FirstOrDefault(c => string.Equals(c.Phone, row.Phone, StringComparison.OrdinalIgnoreCase));
            if (found != null)
                return found;
        }
        return customers.FirstOrDefault(c => string.Equals(c.FullName, row.FullName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reuses the session token when CloudJwt.IsUsable accepts it; otherwise it logs in with the
    /// payroll username, passcode and phone from settings. A non-blank token read from the "token"
    /// or "accessToken" property of the reply is saved to the session store for later runs. A blank
    /// or null result is returned as is, and SyncOnceAsync then stops.
    /// </summary>
    private async Task<string?> TokenAsync(SalonSettings settings, string storeId, CancellationToken cancellationToken)
    {
        var tok = _session.AuthToken;
        if (dalsaNo.Services.Onboarding.CloudJwt.IsUsable(tok))
            return tok!.Trim();
        var user = settings.CloudPayrollUsername?.Trim();
        var pass = settings.CloudPayrollPasscode?.Trim();
        // Without both a username and a passcode, no login is attempted.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return null;
        var json = await _auth.LoginAsync(storeId, user, pass, settings.CloudPayrollPhone, cancellationToken).ConfigureAwait(false);
        var found = dalsaNo.Services.Onboarding.CloudRegistrationApiClient.ReadJsonString(json, "token", "accessToken");
        if (!string.IsNullOrWhiteSpace(found))
            _session.SaveAuthToken(found!);
        return found;
    }

    /// <summary>
    /// Returns the time stored by WriteCursor; a missing file, unreadable JSON, or an absent or
    /// malformed serverUtc all give MinValue, which means a full export.
    /// </summary>
    private static DateTime ReadCursor()
    {
        try
        {
            var path = Path.Combine(PosPaths.Root, "cloud-catalog-sync.json");
            if (!File.Exists(path))
                return DateTime.MinValue;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("serverUtc", out var v) && v.TryGetDateTime(out var dt) ? dt : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Creates the folder first so the first successful run can write the file; the anonymous
    /// property name becomes the serverUtc key that ReadCursor looks for.
    /// </summary>
    private static void WriteCursor(DateTime serverUtc)
    {
        Directory.CreateDirectory(PosPaths.Root);
        File.WriteAllText(Path.Combine(PosPaths.Root, "cloud-catalog-sync.json"), System.Text.Json.JsonSerializer.Serialize(new { serverUtc }));
    }

    /// <summary>
    /// Returns the first value that isn't null or whitespace, trimmed, or null when there is none.
    /// </summary>
    private static string? First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    /// <summary>
    /// Shape of the sync reply. The lists start empty, so a reply that omits an array applies
    /// nothing for it.
    /// </summary>
    private sealed class CloudSnapshot
    {
        public DateTime ServerUtc { get; set; }
        public List<CloudProduct> Products { get; set; } = [];
        public List<CloudCustomer> Customers { get; set; } = [];
        public List<CloudMovement> Movements { get; set; } = [];
        public List<CloudDiscount> Discounts { get; set; } = [];
        public List<string> RemovedProductSyncIds { get; set; } = [];
        public List<string> RemovedCustomerSyncIds { get; set; } = [];
    }

    /// <summary>
    /// Quantity arrives as a whole number; Cost is nullable, so a missing cost can be told apart
    /// and stored as zero.
    /// </summary>
    private sealed class CloudProduct
    {
        public string? SyncId { get; set; }
        public string? Name { get; set; }
        public string? Sku { get; set; }
        public string? Barcode { get; set; }
        public string? Description { get; set; }
        public string? Brand { get; set; }
        public decimal Price { get; set; }
        public decimal? Cost { get; set; }
        public int Quantity { get; set; }
        public int LowStockThreshold { get; set; }
        public bool IsActive { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Kind is text parsed into PromotionKind; the nullable dates leave local dates unchanged when
    /// absent.
    /// </summary>
    private sealed class CloudDiscount
    {
        public string? SyncId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? Kind { get; set; }
        public decimal Percent { get; set; }
        public decimal Amount { get; set; }
        public decimal MinSubtotal { get; set; }
        public decimal MaxDiscount { get; set; }
        public DateTime? StartsAtUtc { get; set; }
        public DateTime? EndsAtUtc { get; set; }
        public bool IsActive { get; set; }
        public bool AutoApply { get; set; }
        public int UsageLimit { get; set; }
        public int UsedCount { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Phone and FullName also serve as fallback match keys in FindCustomer.
    /// </summary>
    private sealed class CloudCustomer
    {
        public string? SyncId { get; set; }
        public string? FullName { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public decimal StoreCredit { get; set; }
        public decimal HouseBalance { get; set; }
        public bool IsActive { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Reason is text parsed into InventoryReason; ProductSyncId must match a local product, or the
    /// movement is dropped.
    /// </summary>
    private sealed class CloudMovement
    {
        public string? SyncId { get; set; }
        public string? ProductSyncId { get; set; }
        public string? Reason { get; set; }
        public int QuantityDelta { get; set; }
        public int QuantityAfter { get; set; }
        public string? Note { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
