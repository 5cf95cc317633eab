/*
 * Seeds and later removes a fixed set of demo rows (six products, two customers, three promotions,
 * one campaign and one employee) so a register can ring a test sale right after setup.
 * InstallAsync and RemoveAsync both refresh the station role first and do nothing unless it allows
 * import/export, then do their reads and writes inside SalonDbGate.RunAsync. Demo rows are tagged
 * so they can be found again: products by a CloudId prefix, employees and customers by a name
 * prefix, and promotions and the campaign by exact name and code pairs. HasSampleDataAsync makes
 * install idempotent by stopping before a second set is added.
 */
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.StationSync;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Services.Onboarding;

/// <summary>
/// Installs a small demo catalog, customers, promotions, and a cashier login so POS test
/// checkout works right after activation — without manual shelf setup in Settings.
/// </summary>
public sealed class SampleDataService
{
    /// <summary>
    /// CloudId prefix on every seeded product, which is how HasSampleDataAsync and RemoveAsync find
    /// them; for example the first product gets "__SAMPLE__p1".
    /// </summary>
    public const string CloudIdPrefix = "__SAMPLE__";
    /// <summary>
    /// Name prefix shared by the demo cashier and the demo customers; RemoveAsync uses it for both
    /// tables.
    /// </summary>
    public const string EmployeeNamePrefix = "Demo · ";
    /// <summary>
    /// Marker stored on the demo employee, so IsSampleEmployee still matches it after the name
    /// prefix is edited away.
    /// </summary>
    public const string SamplePermissionsJson = "{\"sample\":true}";

    /// <summary>
    /// Shared context; every query and save on it runs inside _gate.RunAsync, except the pre-check
    /// of the station role.
    /// </summary>
    private readonly SalonDbContext _db;
    private readonly IAuditService _audit;
    private readonly SalonDbGate _gate;
    private readonly IStationRoleService _stationRole;

    public SampleDataService(
        SalonDbContext db,
        IAuditService audit,
        SalonDbGate gate,
        IStationRoleService stationRole)
    {
        _db = db;
        _audit = audit;
        _gate = gate;
        _stationRole = stationRole;
    }

    /// <summary>
    /// Case-insensitive test, so "__sample__p1" also counts; null, empty or whitespace ids return
    /// false before StartsWith is reached.
    /// </summary>
    public static bool IsSampleCloudId(string? cloudId) =>
        !string.IsNullOrWhiteSpace(cloudId)
        && cloudId.StartsWith(CloudIdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches on either tag: an ordinal, case-sensitive name prefix, or a case-insensitive search
    /// of PermissionsJson for the sample marker.
    /// </summary>
    public static bool IsSampleEmployee(Employee employee) =>
        employee.FullName.StartsWith(EmployeeNamePrefix, StringComparison.Ordinal)
        || (!string.IsNullOrWhiteSpace(employee.PermissionsJson)
            && employee.PermissionsJson.Contains("\"sample\":true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reports true when any product or employee carries a demo tag; customers, promotions and the
    /// campaign are not checked.
    /// </summary>
    public Task<bool> HasSampleDataAsync(CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            // The product check runs as a database AnyAsync and short-circuits, so employees are
            // only loaded when no demo product exists.
            var hasProducts = await _db.Products.AsNoTracking()
                .AnyAsync(p => p.CloudId != null && p.CloudId.StartsWith(CloudIdPrefix), cancellationToken)
                .ConfigureAwait(false);
            if (hasProducts)
            {
                return true;
            }

            // All employees are loaded into memory so the C# predicate IsSampleEmployee can be
            // applied to each row.
            var employees = await _db.Employees.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
            return employees.Any(IsSampleEmployee);
        }, cancellationToken);

    /// <summary>
    /// Returns StaysOnMain when the station role cannot import/export, AlreadyInstalled when demo
    /// data is present, otherwise Installed after one save.
    /// </summary>
    public async Task<SampleDataInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        // The role is refreshed on each call rather than cached, and this happens before the gate
        // is entered.
        var role = await _stationRole.RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (!role.CanImportExport)
        {
            return SampleDataInstallResult.StaysOnMain();
        }

        return await _gate.RunAsync(async () =>
        {
            // If either tag is found, nothing is added and the result still reports success.
            if (await HasSampleDataAsync(cancellationToken).ConfigureAwait(false))
            {
                return SampleDataInstallResult.AlreadyInstalled();
            }

            // Called before the shelf lookups; a slug that still has no category yields null, and
            // the products using it are saved with a null CategoryId.
            await CategoryTaxonomyService.EnsureAsync(_db, cancellationToken).ConfigureAwait(false);
            var nail = await FindShelfAsync("nail-polish-gel-colors", cancellationToken).ConfigureAwait(false);
            var tools = await FindShelfAsync("tools-implements", cancellationToken).ConfigureAwait(false);
            var cuticleCare = await FindShelfAsync("nail-care-cuticle", cancellationToken).ConfigureAwait(false);
            // The e-file and treatment lookups have fallbacks below: e-file bits use the tools
            // shelf when efiles is null, and hand cream uses cuticle care when treatment is null.
            var efiles = await FindShelfAsync("tools-efiles", cancellationToken).ConfigureAwait(false);
            var treatment = await FindShelfAsync("nail-care-treatments", cancellationToken).ConfigureAwait(false);

            // Products are only staged here; nothing is written until the single SaveChangesAsync
            // below, so a failing save leaves no partial catalog.
            _db.Products.AddRange(
                new Product
                {
                    Name = "OPI GelColor — Bubble Bath",
                    Sku = "OPI-GC-BB",
                    Barcode = "1000001",
                    CategoryId = nail?.Id,
                    Price = 18.50m,
                    Cost = 9.25m,
                    Quantity = 24m,
                    ReorderQty = 12m,
                    VendorName = "OPI",
                    BinLocation = "A1",
                    CloudId = $"{CloudIdPrefix}p1"
                },
                new Product
                {
                    Name = "CND Shellac — Wildfire",
                    Sku = "CND-SH-WF",
                    Barcode = "1000002",
                    CategoryId = nail?.Id,
                    Price = 16.95m,
                    Cost = 8.10m,
                    Quantity = 18m,
                    ReorderQty = 12m,
                    VendorName = "CND",
                    BinLocation = "A1",
                    CloudId = $"{CloudIdPrefix}p2"
                },
                new Product
                {
                    Name = "Cuticle Nipper Pro",
                    Sku = "TOOL-NIP-01",
                    Barcode = "2000001",
                    CategoryId = tools?.Id,
                    Price = 22.00m,
                    Cost = 11.00m,
                    Quantity = 12m,
                    LowStockThreshold = 4m,
                    ReorderQty = 6m,
                    VendorName = "ProTools",
                    BinLocation = "B2",
                    CloudId = $"{CloudIdPrefix}p3"
                },
                new Product
                {
                    Name = "E-file Bit Set",
                    Sku = "TOOL-BIT-06",
                    Barcode = "2000002",
                    CategoryId = efiles?.Id ?? tools?.Id,
                    Price = 34.00m,
                    Cost = 16.50m,
                    Quantity = 8m,
                    ReorderQty = 4m,
                    VendorName = "ProTools",
                    BinLocation = "B2",
                    CloudId = $"{CloudIdPrefix}p4"
                },
                new Product
                {
                    Name = "Cuticle Oil — Citrus",
                    Sku = "CARE-OIL-01",
                    Barcode = "3000001",
                    CategoryId = cuticleCare?.Id,
                    Price = 8.50m,
                    Cost = 3.20m,
                    Quantity = 40m,
                    ReorderQty = 24m,
                    VendorName = "Aftercare Co",
                    BinLocation = "C1",
                    CloudId = $"{CloudIdPrefix}p5"
                },
                new Product
                {
                    Name = "Hand Cream Travel",
                    Sku = "CARE-CRM-01",
                    Barcode = "3000002",
                    CategoryId = treatment?.Id ?? cuticleCare?.Id,
                    Price = 6.00m,
                    Cost = 2.10m,
                    Quantity = 36m,
                    ReorderQty = 24m,
                    VendorName = "Aftercare Co",
                    BinLocation = "C1",
                    CloudId = $"{CloudIdPrefix}p6"
                });

            // Dates are relative to install time, so one customer always shows a visit three days
            // ago and a birthday twelve days ahead, and the other a visit eighty days ago.
            _db.Customers.AddRange(
                new Customer
                {
                    FullName = "Demo · Maya Nguyen",
                    Phone = "7045550101",
                    Email = "maya@example.com",
                    LoyaltyPoints = 120m,
                    StoreCredit = 15m,
                    LifetimeSpend = 186m,
                    VisitCount = 4,
                    Tier = CustomerTier.Vip,
                    LastVisitUtc = DateTime.UtcNow.AddDays(-3),
                    MarketingOptIn = true
                },
                new Customer
                {
                    FullName = "Demo · Luis Ortega",
                    Phone = "7045550102",
                    LoyaltyPoints = 40m,
                    HouseBalance = 22.50m,
                    Birthday = DateTime.Today.AddDays(12),
                    LastVisitUtc = DateTime.UtcNow.AddDays(-80)
                });

            // Every promotion starts seven days before install and ends three months after it, so
            // all three fall inside their date window on install day.
            _db.Promotions.AddRange(
                new Promotion
                {
                    Name = "Welcome 10%",
                    Code = "WELCOME10",
                    Description = "10% off the first basket",
                    Kind = PromotionKind.PercentOff,
                    DiscountPercent = 10m,
                    StartDate = DateTime.Today.AddDays(-7),
                    EndDate = DateTime.Today.AddMonths(3),
                    IsActive = true
                },
                new Promotion
                {
                    Name = "Spend $40 save $5",
                    Code = "SAVE5",
                    Description = "Auto-applies when the basket hits $40",
                    Kind = PromotionKind.AmountOff,
                    BonusAmount = 5m,
                    MinSubtotal = 40m,
                    AutoApply = true,
                    StartDate = DateTime.Today.AddDays(-7),
                    EndDate = DateTime.Today.AddMonths(3),
                    IsActive = true
                },
                new Promotion
                {
                    Name = "Buy 2 get 1",
                    Code = "B2G1",
                    Description = "Cheapest item free when you buy 3",
                    Kind = PromotionKind.BuyXGetY,
                    BuyQty = 2m,
                    GetQty = 1m,
                    StartDate = DateTime.Today.AddDays(-7),
                    EndDate = DateTime.Today.AddMonths(3),
                    IsActive = true
                });

            // The campaign points at the WELCOME10 code created just above.
            _db.Campaigns.Add(new Campaign
            {
                Name = "Spring restock SMS",
                Channel = "SMS",
                AudienceKey = "loyalty",
                Audience = "Loyalty 50+ pts",
                PromoCode = "WELCOME10",
                Message = "New gel colors just arrived — show this text for 10% off with WELCOME10.",
                IsActive = true
            });

            // The owner row is read here but not used by anything later in this method.
            var owner = await _db.Employees.FirstOrDefaultAsync(
                e => e.Role == EmployeeRole.Owner,
                cancellationToken).ConfigureAwait(false);

            // The demo login is stored with Role Technician while its Position reads Cashier; its
            // passcode is hashed with SeedData.HashPasscode, and its QR token is a fresh GUID in
            // "N" format (32 hex digits, no hyphens).
            _db.Employees.Add(new Employee
            {
                FullName = "Demo · Cashier Kim",
                Position = "Cashier",
                Role = EmployeeRole.Technician,
                PasscodeHash = SeedData.HashPasscode("2101"),
                LoginQrToken = Guid.NewGuid().ToString("N"),
                PermissionsJson = SamplePermissionsJson,
                HourlyRate = 16m,
                IsActive = true
            });

            // One save commits every staged row together.
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The audit entry is written only after the save returns, so a failed save is never
            // logged as installed.
            await _audit.LogAsync("SampleData", "Installed demo catalog, customers, and cashier").ConfigureAwait(false);

            return SampleDataInstallResult.Installed("Demo catalog, customers, and cashier loaded.");
        }, cancellationToken);
    }

    /// <summary>
    /// Mirrors InstallAsync: same role check, then deletes rows found by each demo tag inside the
    /// gate.
    /// </summary>
    public async Task<SampleDataRemoveResult> RemoveAsync(CancellationToken cancellationToken = default)
    {
        var role = await _stationRole.RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (!role.CanImportExport)
        {
            return new SampleDataRemoveResult { Success = false, Message = "Sample products stay on the main register." };
        }

        return await _gate.RunAsync(async () =>
        {
            // Uses the same case-sensitive CloudId prefix query as HasSampleDataAsync.
            var products = await _db.Products
                .Where(p => p.CloudId != null && p.CloudId.StartsWith(CloudIdPrefix))
                .ToListAsync(cancellationToken);
            _db.Products.RemoveRange(products);

            // Categories are also removed when their CloudId carries the demo prefix, although
            // install itself creates no categories.
            var categories = await _db.ProductCategories
                .Where(c => c.CloudId != null && c.CloudId.StartsWith(CloudIdPrefix))
                .ToListAsync(cancellationToken);
            _db.ProductCategories.RemoveRange(categories);

            // Employees are filtered in memory with IsSampleEmployee, so an employee matching
            // either the name prefix or the permissions marker is removed.
            var employees = (await _db.Employees.ToListAsync(cancellationToken))
                .Where(IsSampleEmployee)
                .ToList();
            _db.Employees.RemoveRange(employees);

            // Demo customers carry the "Demo · " name prefix; demo promotions and the campaign are
            // matched by the exact name and code pairs that install writes.
            var customers = await _db.Customers
                .Where(c => c.FullName.StartsWith(EmployeeNamePrefix))
                .ToListAsync(cancellationToken);
            _db.Customers.RemoveRange(customers);

            // Both code and name must match, so a user promotion that reuses the code WELCOME10
            // under a different name is kept.
            var promotions = await _db.Promotions
                .Where(p => (p.Code == "WELCOME10" && p.Name == "Welcome 10%")
                    || (p.Code == "SAVE5" && p.Name == "Spend $40 save $5")
                    || (p.Code == "B2G1" && p.Name == "Buy 2 get 1"))
                .ToListAsync(cancellationToken);
            _db.Promotions.RemoveRange(promotions);

            // Like the promotions, the campaign is matched by its exact name and promo code.
            var campaigns = await _db.Campaigns
                .Where(c => c.Name == "Spring restock SMS" && c.PromoCode == "WELCOME10")
                .ToListAsync(cancellationToken);
            _db.Campaigns.RemoveRange(campaigns);

            // All demo rows are deleted together in a single save.
            await _db.SaveChangesAsync(cancellationToken);
            // Success is reported even when no demo rows were found.
            return new SampleDataRemoveResult { Success = true, Message = "Sample data removed." };
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null when no category has the slug.
    /// </summary>
    private Task<ProductCategory?> FindShelfAsync(string slug, CancellationToken cancellationToken) =>
        _db.ProductCategories.FirstOrDefaultAsync(c => c.Slug == slug, cancellationToken);
}

/// <summary>
/// Success and Message are set only through the factory methods below; their constructors take no
/// arguments.
/// </summary>
public sealed class SampleDataInstallResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static SampleDataInstallResult Installed(string message) =>
        new() { Success = true, Message = message };

    /// <summary>
    /// Counts as a success, so repeating an install is not reported as an error.
    /// </summary>
    public static SampleDataInstallResult AlreadyInstalled() =>
        new() { Success = true, Message = "Sample data is already on this register." };

    public static SampleDataInstallResult SkippedHasRealData() =>
        new() { Success = false, Message = "This register already has live catalog data." };

    /// <summary>
    /// Returned before the gate is entered, when the station role refuses import/export.
    /// </summary>
    public static SampleDataInstallResult StaysOnMain() =>
        new()
        {
            Success = false,
            Message = "Sample products stay on the main register. This PC receives them over Wi-Fi."
        };
}

/// <summary>
/// RemoveAsync fills this directly: success false with a message when the role check fails, success
/// true after the save.
/// </summary>
public sealed class SampleDataRemoveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
}
