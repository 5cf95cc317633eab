using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using dalsaNo.Models;
using System.Globalization;
using System.Data.Common;

namespace dalsaNo.Data;

public static class SeedData
{
    /// <summary>Bump only when new columns or tables must stay in sync with the model. Not a general runtime contract.</summary>
    public const int SchemaRevision = 2;

    /// <summary>
    /// Seeding finds the built-in open-item product by this CloudId rather than by its name or SKU,
    /// so renaming that product does not cause another one to be added.
    /// </summary>
    public const string OpenItemCloudId = "__OPEN_ITEM__";

    /// <summary>
    /// Hashes the UTF-8 bytes of the passcode with SHA-256 and returns them as uppercase hex, so
    /// every input, the empty string included, yields a 64-character string. The same passcode
    /// always gives the same text, which lets a stored hash be compared with a freshly hashed
    /// entry.
    /// </summary>
    public static string HashPasscode(string passcode)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passcode)));
    }

    /// <summary>
    /// Call at startup with a context for the salon database. Order matters here: the database must
    /// exist before user_version is read. On the full path, every column must also be added before
    /// SalonSettings and Employees rows are loaded through EF, because loading selects every mapped
    /// column and a missing one makes the query fail.
    /// </summary>
    public static async Task EnsureSeededAsync(SalonDbContext db)
    {
        // Creates the database and the model's tables only when the database does not exist yet;
        // an existing database is not altered by this call, which is why the column and table
        // additions below are needed.
        await db.Database.EnsureCreatedAsync();
        // Runs before the revision check, so it applies on every launch whatever the stored
        // revision is.
        await SalonSqlite.ApplyAsync(db);

        // A database whose user_version was never set reads as 0 and takes the full path below.
        var rev = await ReadSchemaRevisionAsync(db);
        if (rev == SchemaRevision)
        {
            // Schema is up to date. Only verify there is still an active Owner
            // (fail-safe for the Owner recovery invariant); do not re-run the
            // Products/migration steps on every launch.
            await EnsureActiveOwnerAsync(db);
            return;
        }

        // Any revision of 1 or more that is not SchemaRevision, a higher one included, only gets
        // the numeric column cleanup and is then stamped with SchemaRevision; the column and table
        // additions below do not run for it.
        if (rev >= 1)
        {
            await StoreShelfNumbersAsync(db);
            // Stamping comes after the cleanup, so if StoreShelfNumbersAsync throws, the revision
            // stays unchanged and the next launch retries.
            await MarkSchemaAsync(db);
            await EnsureActiveOwnerAsync(db);
            return;
        }

        // Full path, revision 0. Each ALTER is tried blindly; an existing column makes it throw,
        // and the throw is swallowed, so these lines can run against a database at any earlier
        // shape. SQLite accepts NOT NULL on an added column only with a default, so every NOT NULL
        // column carries one, and existing rows take it. For example, every older product gets
        // UnitsPerCase 1 and ReorderQty 0.
        await TryAddColumnAsync(db, "Products", "ReorderQty", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Products", "UnitsPerCase", "REAL NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "Products", "BreakQty1", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Products", "BreakPrice1", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Products", "BreakQty2", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Products", "BreakPrice2", "REAL NOT NULL DEFAULT 0");
        // Existing customers pick up the defaults: CreditLimit 0 and TermsDays 30.
        await TryAddColumnAsync(db, "Customers", "CreditLimit", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Customers", "TermsDays", "INTEGER NOT NULL DEFAULT 30");
        await TryAddColumnAsync(db, "SalonSettings", "OpeningFloat", "REAL NOT NULL DEFAULT 0");

        await TryAddColumnAsync(db, "EmployeeDailyStatuses", "WorkedMinutes", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Promotions", "ScopeBrand", "TEXT");
        await TryAddColumnAsync(db, "Promotions", "ScopeCategoryId", "INTEGER");
        await TryAddColumnAsync(db, "Promotions", "ScopeCategoryName", "TEXT");

        // CREATE TABLE IF NOT EXISTS leaves a table already built by EnsureCreatedAsync untouched,
        // so these statements only take effect on a database that lacks the table.
        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "PurchaseOrders" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "OrderNumber" TEXT NOT NULL,
              "VendorName" TEXT NOT NULL,
              "Notes" TEXT,
              "Status" INTEGER NOT NULL DEFAULT 0,
              "CreatedAt" TEXT NOT NULL,
              "ReceivedAt" TEXT,
              "SyncId" TEXT NOT NULL
            )
            """);

        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "PurchaseOrderLines" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "PurchaseOrderId" INTEGER NOT NULL,
              "ProductId" INTEGER NOT NULL,
              "ProductName" TEXT NOT NULL,
              "Sku" TEXT,
              "OrderedQty" REAL NOT NULL,
              "ReceivedQty" REAL NOT NULL DEFAULT 0,
              "UnitCost" REAL NOT NULL DEFAULT 0
            )
            """);

        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "DrawerCloses" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "BusinessDate" TEXT NOT NULL,
              "OpeningFloat" REAL NOT NULL DEFAULT 0,
              "CashSales" REAL NOT NULL DEFAULT 0,
              "PaidIn" REAL NOT NULL DEFAULT 0,
              "PaidOut" REAL NOT NULL DEFAULT 0,
              "Expected" REAL NOT NULL DEFAULT 0,
              "Counted" REAL NOT NULL DEFAULT 0,
              "Variance" REAL NOT NULL DEFAULT 0,
              "ClosedBy" TEXT,
              "ClosedAt" TEXT NOT NULL
            )
            """);

        // More Products, Customers, SaleOrders and SalonSettings columns, all added the same
        // tolerant way; text columns are nullable with no default.
        await TryAddColumnAsync(db, "Products", "ImageUrl", "TEXT");
        await TryAddColumnAsync(db, "Products", "VendorName", "TEXT");
        await TryAddColumnAsync(db, "Products", "BinLocation", "TEXT");
        await TryAddColumnAsync(db, "Products", "ProductType", "TEXT");
        await TryAddColumnAsync(db, "Products", "Size", "TEXT");
        await TryAddColumnAsync(db, "Products", "Color", "TEXT");
        await TryAddColumnAsync(db, "Products", "Brand", "TEXT");
        await TryAddColumnAsync(db, "Products", "SearchAlias", "TEXT");
        await TryAddColumnAsync(db, "Products", "UnitOfMeasure", "TEXT");
        await TryAddColumnAsync(db, "Products", "WholesalePrice", "REAL NOT NULL DEFAULT 0");

        await TryAddColumnAsync(db, "Customers", "TaxExemptNumber", "TEXT");
        await TryAddColumnAsync(db, "Customers", "TaxExemptImagePath", "TEXT");
        await TryAddColumnAsync(db, "Customers", "TaxExemptExpiresAt", "TEXT");

        await TryAddColumnAsync(db, "SaleOrders", "IsWholesale", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SaleOrders", "TaxExempt", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SaleOrders", "TaxExemptNumber", "TEXT");

        await TryAddColumnAsync(db, "SalonSettings", "ManagerPinRequired", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "CashierDiscountCapPercent", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "SmsReceiptAsk", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "LastDrawerExpected", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "LastDrawerCounted", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "LastDrawerVariance", "REAL NOT NULL DEFAULT 0");

        // Payment and gift-card tables are created only if missing; their SyncId columns are
        // nullable here, unlike PurchaseOrders, where SyncId is NOT NULL.
        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "SalePayments" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "SaleOrderId" INTEGER NOT NULL,
              "Method" INTEGER NOT NULL,
              "Amount" REAL NOT NULL,
              "GiftCardCode" TEXT,
              "Note" TEXT,
              "SyncId" TEXT
            )
            """);

        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "GiftCards" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "Code" TEXT NOT NULL,
              "IssuedAmount" REAL NOT NULL,
              "Balance" REAL NOT NULL,
              "IsActive" INTEGER NOT NULL DEFAULT 1,
              "CustomerId" INTEGER,
              "SoldOrderId" INTEGER,
              "CreatedAt" TEXT NOT NULL,
              "UpdatedAt" TEXT NOT NULL,
              "SyncId" TEXT
            )
            """);

        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "GiftCardLedgers" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "GiftCardId" INTEGER NOT NULL,
              "Amount" REAL NOT NULL,
              "Note" TEXT,
              "SaleOrderId" INTEGER,
              "CreatedAt" TEXT NOT NULL,
              "SyncId" TEXT
            )
            """);

        // CreatedAt is added as nullable TEXT so the UPDATE below can backfill it; the column must
        // exist first, or the UPDATE fails and is silently skipped.
        await TryAddColumnAsync(db, "Products", "DiscountPercent", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Products", "CreatedAt", "TEXT");
        // COALESCE keeps any CreatedAt already set and copies UpdatedAt otherwise, so rerunning it
        // changes nothing; a row with both NULL stays NULL.
        await TryExecuteAsync(db, "UPDATE \"Products\" SET \"CreatedAt\" = COALESCE(\"CreatedAt\", \"UpdatedAt\")");

        await TryAddColumnAsync(db, "Customers", "Notes", "TEXT");
        await TryAddColumnAsync(db, "Customers", "Address", "TEXT");
        await TryAddColumnAsync(db, "Customers", "HouseBalance", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Customers", "LifetimeSpend", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Customers", "VisitCount", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Customers", "IsActive", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "Customers", "Tier", "INTEGER NOT NULL DEFAULT 0");
        // A text column can carry a NOT NULL default too: existing customers get 'SMS' here, and
        // EnsureSyncIdsAsync later turns blank values into 'SMS' as well.
        await TryAddColumnAsync(db, "Customers", "PreferredContact", "TEXT NOT NULL DEFAULT 'SMS'");
        // Created before the CustomerLedgers SyncId column is added further down; that ALTER needs
        // this table to exist.
        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "CustomerLedgers" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "CustomerId" INTEGER NOT NULL,
              "Kind" INTEGER NOT NULL,
              "Amount" REAL NOT NULL,
              "Note" TEXT,
              "CreatedAt" TEXT NOT NULL,
              "EmployeeId" INTEGER,
              "SaleOrderId" INTEGER
            )
            """);

        // Existing promotions get UsageLimit 0, UsedCount 0, and BuyQty and GetQty of 1 each.
        await TryAddColumnAsync(db, "Promotions", "UsageLimit", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Promotions", "UsedCount", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Promotions", "MaxDiscount", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Promotions", "AutoApply", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Promotions", "Stackable", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "Promotions", "BuyQty", "REAL NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "Promotions", "GetQty", "REAL NOT NULL DEFAULT 1");

        // Existing campaigns get AudienceKey 'optin'; PromoCode and LastSentAt stay NULL.
        await TryAddColumnAsync(db, "Campaigns", "AudienceKey", "TEXT NOT NULL DEFAULT 'optin'");
        await TryAddColumnAsync(db, "Campaigns", "PromoCode", "TEXT");
        await TryAddColumnAsync(db, "Campaigns", "LastSentAt", "TEXT");

        await TryAddColumnAsync(db, "SalonSettings", "ReceiptType", "TEXT NOT NULL DEFAULT 'NONE'");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptPaper", "TEXT NOT NULL DEFAULT 'THERMAL80'");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptCopies", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "PrintStoreCopy", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "ShowSkuOnReceipt", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "GroupSimilarOnReceipt", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontEnabled", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontOfferPickup", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontOfferCurbside", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontOfferShip", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontShipFee", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontFreeShipMinimum", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontOfferDelivery", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontDeliveryFee", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontDeliveryRadiusMiles", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontSlug", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontPublicUrl", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontLastPublishUtc", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontLastPublishStatus", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontHomeStamp", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "StorefrontCatalogStamp", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerBanner", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerPrivacy", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerReturnPolicy", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerSlideshowJson", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerCategoryBannersJson", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerMerchJson", "TEXT");
        await TryAddColumnAsync(db, "SaleLines", "Brand", "TEXT");
        await TryAddColumnAsync(db, "SaleLines", "ProductType", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptSlogan", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptLogoPath", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "ShowDateTimeOnReceipt", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "ShowCashierOnReceipt", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "AuditLogs", "ProductId", "INTEGER");
        await TryAddColumnAsync(db, "AuditLogs", "Sku", "TEXT");
        await TryAddColumnAsync(db, "AuditLogs", "Field", "TEXT");
        await TryAddColumnAsync(db, "AuditLogs", "BeforeValue", "TEXT");
        await TryAddColumnAsync(db, "AuditLogs", "AfterValue", "TEXT");

        await TryAddColumnAsync(db, "SalonSettings", "CustomerDisplayEnabled", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerDisplayShowPromos", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerDisplayShowFacebookQr", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerDisplayShowCart", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "CustomerDisplayFacebookUrl", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "StationLanSyncEnabled", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "RemovedEmployeeSyncIdsJson", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollSyncEnabled", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollPushSchedule", "TEXT NOT NULL DEFAULT 'DayClose'");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollPeriodMode", "TEXT NOT NULL DEFAULT 'Weekly'");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollNightlyTime", "TEXT NOT NULL DEFAULT '21:30'");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollStoreId", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollUsername", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollPhone", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollPasscode", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollLastPushUtc", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "CloudPayrollLastPushStatus", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "AutoShiftCloseEnabled", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SalonSettings", "AutoShiftCloseGraceMinutes", "INTEGER NOT NULL DEFAULT 15");
        await TryAddColumnAsync(db, "SalonSettings", "WeekStartsOn", "TEXT NOT NULL DEFAULT 'Sunday'");
        await TryAddColumnAsync(db, "SalonSettings", "ProductLabelJson", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "InvoicePrinterName", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "PhotoRoomApiKey", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "PhotoRoomRemoveBackground", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "KickDrawer", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "BackupEnabled", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "BackupFolder", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "BackupLastUtc", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "BackupLastStatus", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "LastDayCloseAt", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "ShelfLoadedUtc", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptCodeFormat", "TEXT NOT NULL DEFAULT 'QR'");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptPolicyEnabled", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptPolicyText", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "ReceiptFontSize", "TEXT NOT NULL DEFAULT 'NORMAL'");
        await TryAddColumnAsync(db, "SalonSettings", "ReturnReasonAskEnabled", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "ReturnReasonsJson", "TEXT");
        await TryAddColumnAsync(db, "SalonSettings", "ChargeTax", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(db, "SalonSettings", "PaymentRailsJson", "TEXT");
        // SyncId columns are added as nullable TEXT with no default; EnsureSyncIdsAsync fills them
        // after the seeded rows are saved.
        await TryAddColumnAsync(db, "Products", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "ProductCategories", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "ProductCategories", "UpdatedAt", "TEXT");
        await TryAddColumnAsync(db, "ProductCategories", "ParentId", "INTEGER");
        await TryAddColumnAsync(db, "ProductCategories", "Slug", "TEXT");
        await TryAddColumnAsync(db, "ProductCategories", "Description", "TEXT");
        await TryAddColumnAsync(db, "Customers", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "Customers", "UpdatedAt", "TEXT");
        await TryAddColumnAsync(db, "CustomerLedgers", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "Employees", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "Employees", "AllowOwnBatch", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(db, "SaleOrders", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "SaleOrders", "OriginStationId", "TEXT");
        await TryAddColumnAsync(db, "SaleLines", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "SaleLines", "ProductSyncId", "TEXT");
        await TryAddColumnAsync(db, "InventoryAdjustments", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "InventoryAdjustments", "ProductSyncId", "TEXT");
        await TryAddColumnAsync(db, "Promotions", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "Promotions", "UpdatedAt", "TEXT");
        await TryAddColumnAsync(db, "Campaigns", "SyncId", "TEXT");
        await TryAddColumnAsync(db, "Campaigns", "UpdatedAt", "TEXT");
        // Has no WHERE clause, so every SalonSettings row is visited. A receipt setting still NULL
        // gets the same default as its column, and a value already set passes through COALESCE
        // unchanged.
        await TryExecuteAsync(db, """
            UPDATE "SalonSettings" SET
              "ReceiptType" = COALESCE("ReceiptType", 'NONE'),
              "ReceiptPaper" = COALESCE("ReceiptPaper", 'THERMAL80'),
              "ReceiptCopies" = COALESCE("ReceiptCopies", 1),
              "PrintStoreCopy" = COALESCE("PrintStoreCopy", 0),
              "ShowSkuOnReceipt" = COALESCE("ShowSkuOnReceipt", 0),
              "GroupSimilarOnReceipt" = COALESCE("GroupSimilarOnReceipt", 1),
              "ShowDateTimeOnReceipt" = COALESCE("ShowDateTimeOnReceipt", 1),
              "ShowCashierOnReceipt" = COALESCE("ShowCashierOnReceipt", 1)
            """);

        // Seeds a settings row only when the table is empty; the added entity is written at the
        // SaveChangesAsync further down.
        if (!await db.SalonSettings.AnyAsync())
        {
            db.SalonSettings.Add(new SalonSettings
            {
                SalonName = "brameTia POS",
                OpenTime = new TimeSpan(9, 0, 0),
                CloseTime = new TimeSpan(19, 0, 0),
                Language = "en",
                TaxRatePercent = 0m,
                ReceiptFooter = "Thank you for shopping with us!",
                ReceiptPolicyEnabled = true,
                ReceiptPolicyText =
                    "RETURNS & EXCHANGES\n" +
                    "Bring this receipt within 14 days.\n" +
                    "Unused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\n" +
                    "Open cosmetics, used tools, and clearance items are final sale.\n" +
                    "No cash refund without this receipt. Manager approval required for exceptions.",
                ReturnReasonAskEnabled = true,
                ReturnReasonsJson = Helpers.ReturnReasons.DefaultJson,
            });
        }

        // This query reads the database, so it returns only rows already stored, not the one added
        // just above, which has both values anyway. A stored row with a null, empty or whitespace
        // policy text or return-reasons list gets the same defaults a new row uses.
        foreach (var existing in await db.SalonSettings.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(existing.ReceiptPolicyText))
            {
                existing.ReceiptPolicyText =
                    "RETURNS & EXCHANGES\n" +
                    "Bring this receipt within 14 days.\n" +
                    "Unused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\n" +
                    "Open cosmetics, used tools, and clearance items are final sale.\n" +
                    "No cash refund without this receipt. Manager approval required for exceptions.";
            }
            if (string.IsNullOrWhiteSpace(existing.ReturnReasonsJson))
            {
                existing.ReturnReasonsJson = Helpers.ReturnReasons.DefaultJson;
            }
        }

        // Adds an Owner only when there are no employees at all. The passcode is stored as its
        // HashPasscode value, and the login QR token is a fresh Guid in 32-hex-digit form.
        if (!await db.Employees.AnyAsync())
        {
            db.Employees.Add(new Employee
            {
                FullName = "Owner",
                Position = "Owner",
                Role = EmployeeRole.Owner,
                PasscodeHash = HashPasscode("1000"),
                LoginQrToken = Guid.NewGuid().ToString("N"),
                IsActive = true,
            });
        }

        // Looks the product up by CloudId so it is added at most once by this step; it is stored
        // inactive, taxable, with price 0 and a large quantity.
        if (!await db.Products.AnyAsync(p => p.CloudId == OpenItemCloudId))
        {
            db.Products.Add(new Product
            {
                Name = "Open item",
                Sku = "OPEN",
                CloudId = OpenItemCloudId,
                Price = 0,
                Quantity = 999999,
                LowStockThreshold = 0,
                IsActive = false,
                Taxable = true
            });
        }

        // One save writes the seeded settings, Owner and open-item rows along with the policy and
        // reason defaults filled above. The helpers after it work on stored rows, so these rows
        // must be saved first.
        await db.SaveChangesAsync();
        await EnsureCatalogCacheAsync(db);
        // EnsureSyncIdsAsync ends by stamping the revision, so the stamp is written only after the
        // catalog table, sync ids, taxonomy, brand and numeric steps all finish without throwing;
        // otherwise the next launch takes the full path again.
        await EnsureSyncIdsAsync(db);
        // Runs on the stored employees; when an Owner was just seeded, that active Owner is found
        // and nothing else happens.
        await EnsureActiveOwnerAsync(db);
    }

    /// <summary>
    /// Makes the CatalogProducts table with a unique MatchKey, plus lookup indexes on it and on
    /// Products and SaleLines. Every statement is IF NOT EXISTS or goes through the Try helpers, so
    /// running it again leaves the schema as it is.
    /// </summary>
    private static async Task EnsureCatalogCacheAsync(SalonDbContext db)
    {
        await TryExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS "CatalogProducts" (
              "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
              "Name" TEXT NOT NULL,
              "Sku" TEXT,
              "Barcode" TEXT,
              "CategoryName" TEXT,
              "ProductType" TEXT,
              "Size" TEXT,
              "Color" TEXT,
              "Brand" TEXT,
              "SearchAlias" TEXT,
              "Unit" TEXT,
              "Description" TEXT,
              "Price" REAL NOT NULL DEFAULT 0,
              "Quantity" REAL NOT NULL DEFAULT 0,
              "CompareAtPrice" REAL NOT NULL DEFAULT 0,
              "DiscountPercent" REAL NOT NULL DEFAULT 0,
              "Cost" REAL NOT NULL DEFAULT 0,
              "VendorName" TEXT,
              "ImportedAt" TEXT NOT NULL,
              "MatchKey" TEXT NOT NULL
            )
            """);

        // A CatalogProducts table that already exists without these columns gets them here; on a
        // table just created above, SearchAlias and Quantity are already present and their ALTER
        // is skipped.
        await TryAddColumnAsync(db, "CatalogProducts", "SearchAlias", "TEXT");
        await TryAddColumnAsync(db, "CatalogProducts", "ImageUrl", "TEXT");
        await TryAddColumnAsync(db, "CatalogProducts", "Quantity", "REAL NOT NULL DEFAULT 0");
        // Once this index exists, inserting a second row with the same MatchKey fails. If stored
        // rows already repeat a MatchKey, creating the index fails and the error is swallowed.
        await TryExecuteAsync(db, "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_CatalogProducts_MatchKey\" ON \"CatalogProducts\" (\"MatchKey\")");
        await TryExecuteAsync(db, "CREATE INDEX IF NOT EXISTS \"IX_CatalogProducts_Barcode\" ON \"CatalogProducts\" (\"Barcode\")");
        await TryExecuteAsync(db, "CREATE INDEX IF NOT EXISTS \"IX_CatalogProducts_Sku\" ON \"CatalogProducts\" (\"Sku\")");
        await TryExecuteAsync(db, "CREATE INDEX IF NOT EXISTS \"IX_CatalogProducts_Name\" ON \"CatalogProducts\" (\"Name\")");
        // Indexes on model tables are made here too; IF NOT EXISTS skips any already present under
        // the same name.
        await TryExecuteAsync(db, "CREATE INDEX IF NOT EXISTS \"IX_Products_IsActive_CategoryId\" ON \"Products\" (\"IsActive\", \"CategoryId\")");
        await TryExecuteAsync(db, "CREATE INDEX IF NOT EXISTS \"IX_Products_Brand\" ON \"Products\" (\"Brand\")");
        await TryExecuteAsync(db, "CREATE INDEX IF NOT EXISTS \"IX_Products_Name\" ON \"Products\" (\"Name\")");
        await TryExecuteAsync(db, "CREATE INDEX IF NOT EXISTS \"IX_SaleLines_ProductId\" ON \"SaleLines\" (\"ProductId\")");
    }

    /// <summary>
    /// Gives every synced table a non-blank SyncId in two passes: bulk SQL updates first, then an
    /// EF pass for anything still blank. The SQL ids come from lower(hex(randomblob(16))), which is
    /// 16 random bytes written as 32 lowercase hex characters. That is the same shape as
    /// Guid.ToString("N") in the EF pass, so both passes produce ids of one format.
    /// </summary>
    private static async Task EnsureSyncIdsAsync(SalonDbContext db)
    {
        // A blank id is NULL or only spaces: TRIM('   ') = '' matches, so a value of three spaces
        // is replaced just like NULL.
        await TryExecuteAsync(db, "UPDATE \"Products\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"ProductCategories\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        // datetime('now') gives the current UTC time as text.
        await TryExecuteAsync(db, "UPDATE \"ProductCategories\" SET \"UpdatedAt\" = datetime('now') WHERE \"UpdatedAt\" IS NULL OR TRIM(\"UpdatedAt\") = ''");
        await TryExecuteAsync(db, "UPDATE \"Customers\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        // Falls back from UpdatedAt to CreatedAt to now; a customer with no UpdatedAt but a
        // CreatedAt gets that CreatedAt copied.
        await TryExecuteAsync(db, "UPDATE \"Customers\" SET \"UpdatedAt\" = COALESCE(\"UpdatedAt\", \"CreatedAt\", datetime('now')) WHERE \"UpdatedAt\" IS NULL OR TRIM(\"UpdatedAt\") = ''");
        // Every customer is visited. NULLIF turns a trimmed '' into NULL so that COALESCE replaces
        // it with 'SMS'; any other value is written back trimmed, so ' Email ' becomes 'Email'.
        await TryExecuteAsync(db, "UPDATE \"Customers\" SET \"PreferredContact\" = COALESCE(NULLIF(TRIM(\"PreferredContact\"), ''), 'SMS')");
        await TryExecuteAsync(db, "UPDATE \"CustomerLedgers\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"Employees\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"SaleOrders\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"SaleLines\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"InventoryAdjustments\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"Promotions\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"Promotions\" SET \"UpdatedAt\" = datetime('now') WHERE \"UpdatedAt\" IS NULL OR TRIM(\"UpdatedAt\") = ''");
        await TryExecuteAsync(db, "UPDATE \"Campaigns\" SET \"SyncId\" = lower(hex(randomblob(16))) WHERE \"SyncId\" IS NULL OR TRIM(\"SyncId\") = ''");
        await TryExecuteAsync(db, "UPDATE \"Campaigns\" SET \"UpdatedAt\" = COALESCE(\"UpdatedAt\", \"CreatedAt\", datetime('now')) WHERE \"UpdatedAt\" IS NULL OR TRIM(\"UpdatedAt\") = ''");
        // Runs after the Products SyncId update, so the copied id is the product's final one. If
        // no product has that ProductId, the subquery yields NULL and the line stays blank.
        await TryExecuteAsync(db, """
            UPDATE "SaleLines"
            SET "ProductSyncId" = (SELECT p."SyncId" FROM "Products" p WHERE p."Id" = "SaleLines"."ProductId")
            WHERE ("ProductSyncId" IS NULL OR TRIM("ProductSyncId") = '') AND "ProductId" IS NOT NULL
            """);
        await TryExecuteAsync(db, """
            UPDATE "InventoryAdjustments"
            SET "ProductSyncId" = (SELECT p."SyncId" FROM "Products" p WHERE p."Id" = "InventoryAdjustments"."ProductId")
            WHERE ("ProductSyncId" IS NULL OR TRIM("ProductSyncId") = '') AND "ProductId" IS NOT NULL
            """);

        // The EF pass catches rows the SQL left blank, for example when an UPDATE threw and was
        // swallowed. dirty records whether any row changed, so the save is skipped when none did.
        var dirty = false;

        foreach (var row in await db.ProductCategories.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                // default here is DateTime.MinValue, so only a timestamp that was never set is
                // replaced; a real value is kept.
                if (row.UpdatedAt == default)
                    row.UpdatedAt = DateTime.UtcNow;
                dirty = true;
            }
        }
        // Products are loaded before the adjustments and sale lines. The later Include calls run
        // on this same tracking context, so they hand back these same instances, and any SyncId
        // set here is the one ProductSyncId copies.
        foreach (var row in await db.Products.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                dirty = true;
            }
        }
        foreach (var row in await db.Customers.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                // Matches the SQL fallback: a customer without UpdatedAt takes its CreatedAt.
                if (row.UpdatedAt == default)
                    row.UpdatedAt = row.CreatedAt;
                dirty = true;
            }
        }
        foreach (var row in await db.CustomerLedgers.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                dirty = true;
            }
        }
        foreach (var row in await db.Employees.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                dirty = true;
            }
        }
        foreach (var row in await db.SaleOrders.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                dirty = true;
            }
        }
        // Include loads the linked product so a blank ProductSyncId can be copied from it; when
        // there is no product, only SyncId may change. linkChanged folds both checks into dirty.
        foreach (var row in await db.InventoryAdjustments.Include(a => a.Product).ToListAsync())
        {
            var linkChanged = false;
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                linkChanged = true;
            }
            if (string.IsNullOrWhiteSpace(row.ProductSyncId) && row.Product != null)
            {
                row.ProductSyncId = row.Product.SyncId;
                linkChanged = true;
            }
            if (linkChanged)
                dirty = true;
        }
        // Same two checks as the adjustments loop, applied to sale lines.
        foreach (var row in await db.SaleLines.Include(l => l.Product).ToListAsync())
        {
            var linkChanged = false;
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                linkChanged = true;
            }
            if (string.IsNullOrWhiteSpace(row.ProductSyncId) && row.Product != null)
            {
                row.ProductSyncId = row.Product.SyncId;
                linkChanged = true;
            }
            if (linkChanged)
                dirty = true;
        }

        foreach (var row in await db.Promotions.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                if (row.UpdatedAt == default)
                    row.UpdatedAt = DateTime.UtcNow;
                dirty = true;
            }
        }

        foreach (var row in await db.Campaigns.ToListAsync())
        {
            if (string.IsNullOrWhiteSpace(row.SyncId))
            {
                row.SyncId = Guid.NewGuid().ToString("N");
                if (row.UpdatedAt == default)
                    row.UpdatedAt = row.CreatedAt;
                dirty = true;
            }
        }
        // A single SaveChangesAsync covers every table above.
        if (dirty)
            await db.SaveChangesAsync();

        // These steps run once ids exist and before the revision is stamped; an exception from any
        // of them leaves user_version as it was.
        await Services.CategoryTaxonomyService.EnsureAsync(db);
        await Helpers.BrandFill.ApplyAsync(db);
        // Also run on the short upgrade path in EnsureSeededAsync.
        await StoreShelfNumbersAsync(db);
        await MarkSchemaAsync(db);
    }

    private static async Task MarkSchemaAsync(SalonDbContext db)
    {
        await db.Database.ExecuteSqlRawAsync(
            "PRAGMA user_version = " + SchemaRevision.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Rewrites Quantity, Cost and LowStockThreshold on every product as REAL. IFNULL turns NULL
    /// into '0' and CAST makes text numeric: a Quantity stored as '12' becomes 12.0, a NULL Cost
    /// becomes 0.0, and text not starting with a number becomes 0.0. It calls ExecuteSqlRawAsync
    /// directly, so an error propagates to the caller.
    /// </summary>
    private static async Task StoreShelfNumbersAsync(SalonDbContext db)
    {
        await db.Database.ExecuteSqlRawAsync("""
            UPDATE "Products" SET
              "Quantity" = CAST(IFNULL("Quantity", '0') AS REAL),
              "Cost" = CAST(IFNULL("Cost", '0') AS REAL),
              "LowStockThreshold" = CAST(IFNULL("LowStockThreshold", '0') AS REAL)
            """);
    }

    /// <summary>
    /// Reads user_version through the context's own connection. It opens the connection only when
    /// it was closed and closes it only in that case, so a connection EF already holds open stays
    /// open.
    /// </summary>
    private static async Task<int> ReadSchemaRevisionAsync(SalonDbContext db)
    {
        var connection = db.Database.GetDbConnection();
        var openedHere = connection.State != System.Data.ConnectionState.Open;
        if (openedHere)
        {
            await connection.OpenAsync();
        }

        try
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA user_version;";
            var rev = await cmd.ExecuteScalarAsync();
            return rev is null or DBNull
                ? 0
                : Convert.ToInt32(rev, CultureInfo.InvariantCulture);
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Does nothing when there are no employees or when at least one active Owner exists. Otherwise
    /// it asks OwnerRecovery.Pick for a candidate from all employees, passing the phone and salon
    /// name of the first settings row, or nulls when there is none.
    /// </summary>
    private static async Task EnsureActiveOwnerAsync(SalonDbContext db)
    {
        var staff = await db.Employees.ToListAsync();
        if (staff.Count == 0 || staff.Any(e => e.IsActive && e.Role == EmployeeRole.Owner))
        {
            return;
        }

        var settings = await db.SalonSettings.FirstOrDefaultAsync();
        var owner = Services.StationSync.OwnerRecovery.Pick(
            staff, settings?.Phone, settings?.SalonName);
        // No candidate means no change and no save.
        if (owner is null)
        {
            return;
        }

        // The candidate is an entity tracked by this context, so SaveChangesAsync writes whatever
        // Restore changed on it.
        Services.StationSync.OwnerRecovery.Restore(owner);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Builds ALTER TABLE "table" ADD COLUMN "column" ddl; ("Products", "Size", "TEXT") gives ALTER
    /// TABLE "Products" ADD COLUMN "Size" TEXT. Any exception is swallowed, so a duplicate column
    /// and a missing table are both passed over without stopping the caller.
    /// </summary>
    private static async Task TryAddColumnAsync(SalonDbContext db, string table, string column, string ddl)
    {
        try
        {
            await db.Database.ExecuteSqlRawAsync(string.Format(CultureInfo.InvariantCulture,
                "ALTER TABLE \"{0}\" ADD COLUMN \"{1}\" {2}", table, column, ddl));
        }
        catch
        {
            // Column already exists.
        }
    }

    /// <summary>
    /// Runs one raw statement and swallows any exception, so a statement already in effect, or one
    /// aimed at a table that is not there, lets the run continue.
    /// </summary>
    private static async Task TryExecuteAsync(SalonDbContext db, string sql)
    {
        try
        {
            await db.Database.ExecuteSqlRawAsync(sql);
        }
        catch
        {
            // Already applied or not applicable for this database version.
        }
    }
}
