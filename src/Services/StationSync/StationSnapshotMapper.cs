/*
 * Converts between this station's local EF Core database and a portable snapshot of catalog, stock
 * movements, customers, loyalty ledger, staff, promotions, campaigns, tickets and settings.
 * BuildAsync reads those tables without tracking and swaps integer foreign keys for the related
 * rows' SyncId strings, attaching small photos within a shared byte budget. ApplyAsync merges a
 * snapshot part by part, matching rows by SyncId and then by a natural key. It saves after each
 * part so later parts can use the ids the database assigned, and it stops with false whenever the
 * desk-write flag is raised. Private helpers report progress, remove employees and move image
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.Services.StationSync
{
    /// <summary>
    /// Builds the cloud snapshot from THIS store’s local database, and applies
    /// cloud changes back onto it. Remote ids ride along as SyncId, so two
    /// laptops never ship or apply numeric keys. Last write wins on UpdatedAt.
    /// </summary>
    internal static class StationSnapshotMapper
    {
        /// <summary>Keep a SyncId on a row that never had one — idempotent on apply.</summary>
        public static string EnsureId(string value) =>
            string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();

        /// <summary>
        /// Reads one table at a time and fills the snapshot's collections in place. Adjustments and
        /// the loyalty ledger are limited to the last 90 days, and tickets to the last 90 days plus
        /// open ones. Catalog, customers, staff, promotions and campaigns go in full. An id that
        /// EnsureId mints for a row lacking one exists only in the snapshot, since every query here
        /// is AsNoTracking and nothing is saved.
        /// </summary>
        public static async Task<StationSnapshot> BuildAsync(
            SalonDbContext db, string storeId, string deviceId, string name)
        {
            // The cutoff comes from local time and is compared against CreatedAt as stored. A row
            // created exactly at the cutoff is included, because the filters use >=.
            var now = DateTime.Now;
            var since = now.AddDays(-90);

            // Categories and products are loaded whole and indexed by Id. Later loops can then
            // turn integer CategoryId and ProductId values into SyncId strings without a query per
            // row.
            var categories = await db.ProductCategories.AsNoTracking().ToListAsync().ConfigureAwait(false);
            var productsAll = await db.Products.AsNoTracking().ToListAsync().ConfigureAwait(false);
            var categoryById = categories.ToDictionary(c => c.Id);
            var productById  = productsAll.ToDictionary(p => p.Id);

            // Only the envelope gets a UTC send time. Row stamps below are passed through as
            // stored, except where a default stamp is filled in.
            var snap = new StationSnapshot { StoreId = storeId, DeviceId = deviceId, Name = name, SentUtc = DateTime.UtcNow };

            // Photos travel with the snapshot (each ≤220 KB, about 2 MB in all)
            // so another store's near-identical item shows ITS photo, not a wrong one.
            var photoBudget = 2_000_000;

            // A category whose UpdatedAt was never set is stamped with the current UTC time. On
            // the receiving side an incoming stamp equal to or later than the local one wins, so
            // such a category is treated as fresh.
            foreach (var c in categories)
                snap.Categories.Add(new StationCategoryDto
                {
                    SyncId = EnsureId(c.SyncId), Name = c.Name, CloudId = c.CloudId,
                    SortOrder = c.SortOrder, IsActive = c.IsActive,
                    UpdatedAt = c.UpdatedAt == default ? DateTime.UtcNow : c.UpdatedAt,
                });

            foreach (var p in productsAll)
            {
                // The category link stays null when the product has no category or its CategoryId
                // points to no loaded category. On apply, that product then keeps its current
                // category.
                string catSync = null;
                if (p.CategoryId is int cid && categoryById.TryGetValue(cid, out var cat))
                    catSync = EnsureId(cat.SyncId);

                // UnitsPerCase below one is sent as one. The photo goes through TakeImage, which
                // deducts the base64 length from photoBudget. A 150,000-byte file becomes a
                // 200,000-character string, so ten such photos use the whole 2,000,000 budget.
                // Products after that carry only their file name and ImageUrl.
                snap.Products.Add(new StationProductDto
                {
                    SyncId = EnsureId(p.SyncId), CategorySyncId = catSync,
                    Name = p.Name, Sku = p.Sku, Barcode = p.Barcode, Description = p.Description,
                    CloudId = p.CloudId, ProductType = p.ProductType, Size = p.Size, Color = p.Color,
                    Brand = p.Brand, SearchAlias = p.SearchAlias,
                    UnitOfMeasure = p.UnitOfMeasure, Price = p.Price, CompareAtPrice = p.CompareAtPrice,
                    DiscountPercent = p.DiscountPercent, WholesalePrice = p.WholesalePrice, Cost = p.Cost,
                    Quantity = p.Quantity, LowStockThreshold = p.LowStockThreshold, ReorderQty = p.ReorderQty,
                    UnitsPerCase = p.UnitsPerCase <= 0 ? 1 : p.UnitsPerCase,
                    BreakQty1 = p.BreakQty1, BreakPrice1 = p.BreakPrice1,
                    BreakQty2 = p.BreakQty2, BreakPrice2 = p.BreakPrice2,
                    VendorName = p.VendorName, BinLocation = p.BinLocation, Taxable = p.Taxable, IsActive = p.IsActive,
                    UpdatedAt = p.UpdatedAt, CreatedAt = p.CreatedAt,
                    ImageFileName = Path.GetFileName(p.ImagePath), ImageBase64 = TakeImage(p.ImagePath, ref photoBudget),
                    ImageUrl = p.ImageUrl,
                });
            }

            // Recent inventory movements only — the ledger is intentionally trimmed.
            var recentAdj = await db.InventoryAdjustments.AsNoTracking()
                .Where(a => a.CreatedAt >= since).OrderBy(a => a.CreatedAt).ToListAsync().ConfigureAwait(false);
            // Movements arrive sorted oldest first. A movement that already carries a
            // ProductSyncId keeps it; otherwise the id comes from the product row found by
            // ProductId.
            foreach (var a in recentAdj)
            {
                var psync = a.ProductSyncId;
                if (string.IsNullOrWhiteSpace(psync) && productById.TryGetValue(a.ProductId, out var ap))
                    psync = EnsureId(ap.SyncId);
                if (string.IsNullOrWhiteSpace(psync)) continue;  // product unknown — leave it rather than mislink
                snap.Adjustments.Add(new StationAdjustmentDto
                {
                    SyncId = EnsureId(a.SyncId), ProductSyncId = psync,
                    Reason = (int)a.Reason, QuantityDelta = a.QuantityDelta,
                    QuantityAfter = a.QuantityAfter, Note = a.Note, CreatedAt = a.CreatedAt,
                });
            }

            // Customers are indexed by Id because both the loyalty ledger and the tickets below
            // link to a customer through that integer.
            var custs = await db.Customers.AsNoTracking().ToListAsync().ConfigureAwait(false);
            var custById = custs.ToDictionary(c => c.Id);
            // A TermsDays value of zero or less is sent as 30, and a missing UpdatedAt falls back
            // to CreatedAt. The tax-exempt certificate goes through TryReadImage directly, so the
            // 220,000-byte cap applies but photoBudget is not drawn on.
            foreach (var c in custs)
                snap.Customers.Add(new StationCustomerDto
                {
                    SyncId = EnsureId(c.SyncId), FullName = c.FullName, Phone = c.Phone, Email = c.Email,
                    Notes = c.Notes, Address = c.Address,
                    LoyaltyPoints = c.LoyaltyPoints, StoreCredit = c.StoreCredit, HouseBalance = c.HouseBalance,
                    CreditLimit = c.CreditLimit, TermsDays = c.TermsDays <= 0 ? 30 : c.TermsDays,
                    LifetimeSpend = c.LifetimeSpend, VisitCount = c.VisitCount,
                    Birthday = c.Birthday, MarketingOptIn = c.MarketingOptIn, IsActive = c.IsActive,
                    Tier = (int)c.Tier, TaxExemptNumber = c.TaxExemptNumber, TaxExemptExpiresAt = c.TaxExemptExpiresAt,
                    TaxExemptFileName = Path.GetFileName(c.TaxExemptImagePath), TaxExemptBase64 = TryReadImage(c.TaxExemptImagePath),
                    PreferredContact = c.PreferredContact,
                    CreatedAt = c.CreatedAt, UpdatedAt = c.UpdatedAt == default ? c.CreatedAt : c.UpdatedAt, LastVisitUtc = c.LastVisitUtc,
                });

            // The loyalty ledger, recent only. Dropping an entry is safe — the
            // customer's own merged balance keeps the points.
            var recentLedger = await db.CustomerLedgers.AsNoTracking()
                .Where(l => l.CreatedAt >= since).ToListAsync().ConfigureAwait(false);
            // Entries are not sorted here. An entry whose customer row is missing is dropped,
            // since there is no SyncId to link it to.
            foreach (var l in recentLedger)
            {
                if (!custById.TryGetValue(l.CustomerId, out var cu)) continue;
                snap.Ledgers.Add(new StationLedgerDto
                {
                    SyncId = EnsureId(l.SyncId), CustomerSyncId = EnsureId(cu.SyncId),
                    Kind = (int)l.Kind, Amount = l.Amount, Note = l.Note, CreatedAt = l.CreatedAt,
                });
            }

            // Staff go in full, including PasscodeHash, LoginQrToken and WorkScheduleJson as
            // stored. Unlike categories, promotions and campaigns, UpdatedAt is passed through
            // with no default fill-in.
            foreach (var e in await db.Employees.AsNoTracking().ToListAsync().ConfigureAwait(false))
                snap.Employees.Add(new StationEmployeeDto
                {
                    SyncId = EnsureId(e.SyncId), FullName = e.FullName, Phone = e.Phone,
                    Position = e.Position, Role = (int)e.Role, SalaryType = (int)e.SalaryType,
                    HourlyRate = e.HourlyRate, MonthlySalary = e.MonthlySalary,
                    CommissionPercent = e.CommissionPercent, AllowOwnBatch = e.AllowOwnBatch,
                    TaxForm = (int)e.TaxForm, StartDate = e.StartDate,
                    PasscodeHash = e.PasscodeHash, LoginQrToken = e.LoginQrToken,
                    IsActive = e.IsActive, SmsNotifyEnabled = e.SmsNotifyEnabled,
                    WorkScheduleJson = e.WorkScheduleJson,
                    UpdatedAt = e.UpdatedAt,
                });

            // A promotion that was never stamped is sent with the current UTC time. UsedCount is
            // sent as is, and the receiving side keeps the larger of the two counts.
            foreach (var pr in await db.Promotions.AsNoTracking().ToListAsync().ConfigureAwait(false))
                snap.Promotions.Add(new StationPromotionDto
                {
                    SyncId = EnsureId(pr.SyncId), Name = pr.Name, Code = pr.Code, Description = pr.Description,
                    Kind = (int)pr.Kind, DiscountPercent = pr.DiscountPercent, BonusAmount = pr.BonusAmount,
                    MinSubtotal = pr.MinSubtotal, StartDate = pr.StartDate, EndDate = pr.EndDate,
                    IsActive = pr.IsActive, UsageLimit = pr.UsageLimit, UsedCount = pr.UsedCount,
                    MaxDiscount = pr.MaxDiscount, AutoApply = pr.AutoApply, Stackable = pr.Stackable,
                    BuyQty = pr.BuyQty, GetQty = pr.GetQty,
                    ScopeBrand = pr.ScopeBrand, ScopeCategoryId = pr.ScopeCategoryId, ScopeCategoryName = pr.ScopeCategoryName,
                    UpdatedAt = pr.UpdatedAt == default ? DateTime.UtcNow : pr.UpdatedAt,
                });

            // Campaigns fall back to CreatedAt for a missing UpdatedAt. SentCount is merged on
            // apply by taking the larger value.
            foreach (var ca in await db.Campaigns.AsNoTracking().ToListAsync().ConfigureAwait(false))
                snap.Campaigns.Add(new StationCampaignDto
                {
                    SyncId = EnsureId(ca.SyncId), Name = ca.Name, Channel = ca.Channel, Audience = ca.Audience,
                    AudienceKey = ca.AudienceKey, Message = ca.Message, PromoCode = ca.PromoCode,
                    ScheduledAt = ca.ScheduledAt, LastSentAt = ca.LastSentAt, SentCount = ca.SentCount,
                    IsActive = ca.IsActive, CreatedAt = ca.CreatedAt,
                    UpdatedAt = ca.UpdatedAt == default ? ca.CreatedAt : ca.UpdatedAt,
                });

            // Tickets from the last 90 days, plus anything still open
            // (those are live work that must never be lost).
            var empById = (await db.Employees.AsNoTracking().ToListAsync().ConfigureAwait(false))
                .ToDictionary(e => e.Id);
            // Lines come with each ticket through Include, and tickets are ordered oldest first,
            // so apply adds them in creation order. Employees are read a second time into empById
            // because the earlier employee loop did not keep its list.
            var sales = await db.SaleOrders.AsNoTracking().Include(o => o.Lines)
                .Where(o => o.CreatedAt >= since || o.Status == OrderStatus.Open)
                .OrderBy(o => o.CreatedAt).ToListAsync().ConfigureAwait(false);

            foreach (var s in sales)
            {
                string custSync = null;
                // Customer and employee links stay null when the ticket has none or the referenced
                // row no longer exists.
                if (s.CustomerId is int si && custById.TryGetValue(si, out var cu)) custSync = EnsureId(cu.SyncId);
                string empSync = null;
                if (s.EmployeeId is int se && empById.TryGetValue(se, out var em)) empSync = EnsureId(em.SyncId);

                // A ticket with no recorded origin is labelled with this device's id.
                var dto = new StationSaleDto
                {
                    SyncId = EnsureId(s.SyncId), OrderNumber = s.OrderNumber,
                    CustomerSyncId = custSync, EmployeeSyncId = empSync,
                    Status = (int)s.Status, Subtotal = s.Subtotal, DiscountTotal = s.DiscountTotal,
                    TaxTotal = s.TaxTotal, Total = s.Total, Tendered = s.Tendered, ChangeDue = s.ChangeDue,
                    PaymentMethod = (int)s.PaymentMethod, PromotionCode = s.PromotionCode,
                    Notes = s.Notes, CreatedAt = s.CreatedAt, PaidAt = s.PaidAt,
                    OriginStationId = s.OriginStationId ?? deviceId,
                };
                foreach (var l in s.Lines)
                {
                    // Unlike movements, a line whose product cannot be resolved is still sent,
                    // with a null ProductSyncId. On apply, such a line is pinned to a fallback
                    // item.
                    var pSync = l.ProductSyncId;
                    if (string.IsNullOrWhiteSpace(pSync) && productById.TryGetValue(l.ProductId, out var pp)) pSync = EnsureId(pp.SyncId);
                    dto.Lines.Add(new StationSaleLineDto
                    {
                        SyncId = EnsureId(l.SyncId), ProductSyncId = pSync, ProductName = l.ProductName,
                        Sku = l.Sku, Brand = l.Brand, ProductType = l.ProductType,
                        Quantity = l.Quantity, UnitPrice = l.UnitPrice, UnitCost = l.UnitCost,
                        LineDiscount = l.LineDiscount, LineTotal = l.LineTotal,
                    });
                }
                snap.Sales.Add(dto);
            }

            // Only the first settings row is read. When there is no row, Settings and
            // RemovedEmployeeSyncIds are not assigned here.
            var settings = await db.SalonSettings.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(false);
            if (settings != null)
            {
                snap.Settings = new StationSettingsDto
                {
                    SalonName = settings.SalonName, Address = settings.Address, Phone = settings.Phone,
                    TaxRatePercent = settings.TaxRatePercent, CashierDiscountCapPercent = settings.CashierDiscountCapPercent, Currency = settings.Currency,
                    ReceiptFooter = settings.ReceiptFooter,
                    ReceiptPolicyEnabled = settings.ReceiptPolicyEnabled, ReceiptPolicyText = settings.ReceiptPolicyText,
                    ReceiptFontSize = settings.ReceiptFontSize,
                    ReturnReasonAskEnabled = settings.ReturnReasonAskEnabled, ReturnReasonsJson = settings.ReturnReasonsJson,
                    Language = settings.Language,
                    OpenTime = settings.OpenTime, CloseTime = settings.CloseTime,
                    BusinessHoursJson = settings.BusinessHoursJson, HolidayJson = settings.HolidayJson,
                    EnabledCheckoutPaymentsJson = settings.EnabledCheckoutPaymentsJson, WeekStartsOn = settings.WeekStartsOn,
                    CloudSalonId = settings.CloudSalonId, CloudPayrollSyncEnabled = settings.CloudPayrollSyncEnabled,
                    CloudPayrollPushSchedule = settings.CloudPayrollPushSchedule, CloudPayrollPeriodMode = settings.CloudPayrollPeriodMode,
                    CloudPayrollNightlyTime = settings.CloudPayrollNightlyTime,
                    CloudPayrollStoreId = settings.CloudPayrollStoreId, CloudPayrollUsername = settings.CloudPayrollUsername,
                    CloudPayrollPhone = settings.CloudPayrollPhone, CloudPayrollPasscode = settings.CloudPayrollPasscode,
                    StorefrontEnabled = settings.StorefrontEnabled, StorefrontSlug = settings.StorefrontSlug,
                    StorefrontPublicUrl = settings.StorefrontPublicUrl,
                    UpdatedAt = settings.UpdatedAt, ShelfLoadedUtc = settings.ShelfLoadedUtc,
                };
                // The ids of staff removed on this station travel with the snapshot. The receiver
                // deletes the same people before it merges its roster.
                snap.RemovedEmployeeSyncIds = StationEmployeeRemoval.Parse(settings.RemovedEmployeeSyncIdsJson).ToList();
            }
            return snap;
        }

        /// <summary>
        /// Apply a cloud snapshot onto this store. Re-applying the same
        /// snapshot adds nothing twice, and a changed snapshot only moves rows
        /// whose stamp is newer than what is already here.
        ///
        /// <paramref name="takeNewerShelf"/> (opt-in): when ON and the cloud's
        /// shelf stamp is newer than the one last loaded on this laptop, the
        /// cloud's catalog replaces this laptop's shelf and items it does not
        /// carry are retired.
        ///
        /// Returns false when this laptop is in desk-write mode, where another
        /// writer owns the database; true when the snapshot was applied.
        /// </summary>
        public static async Task<bool> ApplyAsync(
            SalonDbContext db,
            StationSnapshot snap,
            IProgress<StationCopyProgress>? progress = null,
            bool takeNewerShelf = false)
        {
            // The check comes before any read, so a station in desk-write mode returns false
            // without touching the database.
            if (SalonSqlite.HasDeskWrite)
                return false;

            // Desk-write mode can switch on mid-copy: keep what is pending and stop.
            async Task<bool> DeskWriteTookOverAsync()
            {
                // Called between parts and between batches. Whatever is already pending is saved
                // before stopping, so the parts finished so far end up in the database rather than
                // half in memory.
                if (!SalonSqlite.HasDeskWrite) return false;
                if (db.ChangeTracker.HasChanges())
                    await db.SaveChangesAsync().ConfigureAwait(false);
                return true;
            }

            // This row is tracked, so the shelf stamp set on it after the adjustments is written
            // by the save that follows.
            var localSettings = await db.SalonSettings.FirstOrDefaultAsync().ConfigureAwait(false);

            // Take the cloud's shelf only when asked to and it was prepared
            // after the one currently loaded here.
            var localStamp = localSettings?.ShelfLoadedUtc ?? DateTime.MinValue;
            // A missing stamp on either side counts as DateTime.MinValue. With no local stamp and
            // any cloud stamp, the cloud counts as newer. With neither stamp, both are MinValue
            // and the shelf is never overwritten. An empty product list also blocks overwriting,
            // so such a snapshot cannot retire the whole shelf.
            var cloudStamp = snap.Settings?.ShelfLoadedUtc ?? DateTime.MinValue;
            var overwriteShelf = takeNewerShelf && cloudStamp > localStamp && snap.Products.Count > 0;
            // Counts rows since the last save: products are saved every 40 and tickets every 25.
            var pendingSaves = 0;

            // Local rows are keyed by SyncId, ignoring case. When two rows share an id, only the
            // first one is updated from the snapshot.
            var existingCategories = (await db.ProductCategories.ToListAsync().ConfigureAwait(false))
                .Where(c => !string.IsNullOrWhiteSpace(c.SyncId))
                .GroupBy(c => c.SyncId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var categoryIndex = 0;
            foreach (var dto in snap.Categories)
            {
                // Categories take the 2 to 10 percent band of the progress bar.
                ReportCopy(progress, "Copying categories", ++categoryIndex, snap.Categories.Count, dto.Name, from: 2, to: 10);
                // A blank incoming SyncId gets a fresh GUID. Such a row can then match a local one
                // only by name, and that local row takes the new id.
                var syncKey = EnsureId(dto.SyncId);
                if (!existingCategories.TryGetValue(syncKey, out var existing))
                {
                    // A category of the same name is the same group.
                    existing = await db.ProductCategories.FirstOrDefaultAsync(c => c.Name == dto.Name).ConfigureAwait(false);
                    if (existing == null)
                    {
                        // A new row starts with the default stamp, so the stamp check below always
                        // copies the incoming fields onto it.
                        existing = new ProductCategory { SyncId = syncKey, UpdatedAt = default };
                        db.ProductCategories.Add(existing);
                    }
                    // Writing the incoming SyncId onto a row matched by name lets the next apply
                    // find it by id directly.
                    existing.SyncId = syncKey;
                    existingCategories[syncKey] = existing;
                }
                // An equal stamp also copies, so re-applying a snapshot rewrites the same values.
                if (dto.UpdatedAt >= existing.UpdatedAt)
                {
                    existing.Name = dto.Name;
                    existing.CloudId = dto.CloudId;
                    existing.SortOrder = dto.SortOrder;
                    existing.IsActive = dto.IsActive;
                    existing.UpdatedAt = dto.UpdatedAt;
                }
            }
            // Categories are saved before products are read. A category added here therefore has
            // its database Id when a product's CategoryId is set from it.
            if (await DeskWriteTookOverAsync().ConfigureAwait(false)) return false;
            await db.SaveChangesAsync().ConfigureAwait(false);

            // The list is tracked and grows as products are added, because shelf retirement and
            // the fallback line product use it later.
            var productsAll = await db.Products.ToListAsync().ConfigureAwait(false);
            var productIndex = productsAll
                .Where(p => !string.IsNullOrWhiteSpace(p.SyncId))
                .GroupBy(p => p.SyncId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Products whose quantity was taken from the snapshot itself, so
            // the adjustment ledger must not move them a second time.
            var quantityFromCopy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every snapshot product key is recorded here, including ones skipped below, so shelf
            // retirement spares anything the snapshot carries.
            var seenProducts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var productNumber = 0;
            foreach (var dto in snap.Products)
            {
                // Products take 10 to 48 percent.
                ReportCopy(progress, "Copying products", ++productNumber, snap.Products.Count, dto.Name, from: 10, to: 48);
                var syncKey = EnsureId(dto.SyncId);
                seenProducts.Add(syncKey);

                if (!productIndex.TryGetValue(syncKey, out var existing))
                {
                    // Without a SyncId match, the first local product whose CloudId, Sku or
                    // Barcode equals the incoming value is adopted. The three tests are checked
                    // together for each product, not in order of priority. An earlier product
                    // matching by Barcode therefore wins over a later one matching by CloudId.
                    // Blank incoming values never match.
                    existing = productsAll.FirstOrDefault(p =>
                        (!string.IsNullOrWhiteSpace(dto.CloudId) && p.CloudId == dto.CloudId) ||
                        (!string.IsNullOrWhiteSpace(dto.Sku) && p.Sku == dto.Sku) ||
                        (!string.IsNullOrWhiteSpace(dto.Barcode) && p.Barcode == dto.Barcode));
                    if (existing == null)
                    {
                        // This laptop's shelf is newer than the cloud's: do not
                        // bring back items from an older shelf.
                        if (!overwriteShelf && localStamp > cloudStamp)
                            continue;

                        // A new product takes its quantity from the snapshot and is marked, so no
                        // movement in this snapshot moves it again. Its default stamp makes the
                        // copy below run.
                        existing = new Product { SyncId = syncKey, CreatedAt = dto.CreatedAt ?? DateTime.Now, Quantity = dto.Quantity, UpdatedAt = default };
                        db.Products.Add(existing);
                        productsAll.Add(existing);
                        quantityFromCopy.Add(syncKey);
                    }
                    existing.SyncId = syncKey;
                    productIndex[syncKey] = existing;
                }
                // An existing product that is stamped and named keeps its own quantity even when
                // newer details arrive; only movements change it. For example, local quantity 5
                // with an older stamp and incoming quantity 8 leaves 5, while name and price
                // update.
                var quantityFollowsCopy = overwriteShelf || existing.UpdatedAt == default || string.IsNullOrWhiteSpace(existing.Name);
                // Unlike categories and promotions, the incoming stamp must be strictly later
                // here. When the shelf is being overwritten, or the product has no name, the
                // fields are copied regardless of stamps.
                if (overwriteShelf || dto.UpdatedAt > existing.UpdatedAt || string.IsNullOrWhiteSpace(existing.Name))
                {
                    existing.Name = dto.Name;
                    if (quantityFollowsCopy) existing.Quantity = dto.Quantity;
                    // Once the shelf is overwritten, the snapshot quantity already includes its
                    // movements, so they must not be added again.
                    if (overwriteShelf) quantityFromCopy.Add(syncKey);
                    existing.Sku = dto.Sku;
                    existing.Barcode = dto.Barcode;
                    existing.Description = dto.Description;
                    existing.CloudId = dto.CloudId;
                    existing.ProductType = dto.ProductType;
                    existing.Size = dto.Size;
                    existing.Color = dto.Color;
                    existing.Brand = dto.Brand;
                    existing.SearchAlias = dto.SearchAlias;
                    existing.UnitOfMeasure = dto.UnitOfMeasure;
                    existing.Price = dto.Price;
                    existing.CompareAtPrice = dto.CompareAtPrice;
                    existing.DiscountPercent = dto.DiscountPercent;
                    existing.WholesalePrice = dto.WholesalePrice;
                    existing.Cost = dto.Cost;
                    existing.LowStockThreshold = dto.LowStockThreshold;
                    existing.ReorderQty = dto.ReorderQty;
                    existing.UnitsPerCase = dto.UnitsPerCase <= 0 ? 1 : dto.UnitsPerCase;
                    existing.BreakQty1 = dto.BreakQty1; existing.BreakPrice1 = dto.BreakPrice1;
                    existing.BreakQty2 = dto.BreakQty2; existing.BreakPrice2 = dto.BreakPrice2;
                    existing.VendorName = dto.VendorName; existing.BinLocation = dto.BinLocation;
                    existing.Taxable = dto.Taxable; existing.IsActive = dto.IsActive;
                    // Only carry the link when the package has one. A blank
                    // must never wipe a URL another store set.
                    if (!string.IsNullOrWhiteSpace(dto.ImageUrl))
                        existing.ImageUrl = dto.ImageUrl.Trim();
                    existing.UpdatedAt = dto.UpdatedAt;
                    // CreatedAt changes only when the snapshot carries one.
                    if (dto.CreatedAt is DateTime created) existing.CreatedAt = created;
                    // When the category id is unknown here, the product keeps its current
                    // CategoryId.
                    if (!string.IsNullOrWhiteSpace(dto.CategorySyncId) && existingCategories.TryGetValue(dto.CategorySyncId, out var cat))
                        existing.CategoryId = cat.Id;

                    // With photo bytes, a file is written under the product's sync name. With only
                    // a file name, an existing file of that name is reused. Otherwise null comes
                    // back and ImagePath is left alone.
                    var imagePath = WriteProductImage(syncKey, dto.ImageFileName!, dto.ImageBase64);
                    if (!string.IsNullOrWhiteSpace(imagePath))
                    {
                        // The replaced photo must not stay behind on disk once
                        // the database points at the new one.
                        PhotoRoomService.DeleteReplacedImage(existing.ImagePath, imagePath);
                        existing.ImagePath = imagePath;
                    }
                }

                // The save and the desk-write check run once for every 40 products that reach this
                // point. Products skipped by the shelf-stamp rule do not count toward the batch.
                if (++pendingSaves < 40) continue;
                pendingSaves = 0;
                await db.SaveChangesAsync().ConfigureAwait(false);
                if (await DeskWriteTookOverAsync().ConfigureAwait(false)) return false;
            }

            // When taking the newer shelf: retire what the snapshot does not
            // carry, so every station ends with the chosen laptop's items.
            if (overwriteShelf)
            {
                foreach (var product in productsAll)
                {
                    // The open-ticket placeholder is a database requirement,
                    // not shelf inventory. Retiring it would put checkout back
                    // to hunting for another item that can hold a custom ticket.
                    if (string.Equals(product.CloudId, "__OPEN_ITEM__", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Retired products are only switched off, not deleted, so rows that point at
                    // them stay valid. A product with no SyncId is never in the snapshot, so in
                    // this mode it is always retired.
                    if (string.IsNullOrWhiteSpace(product.SyncId) || !seenProducts.Contains(product.SyncId))
                        product.IsActive = false;
                }
            }

            // Persist the shelf copy before inventory adjustments are applied.
            pendingSaves = 0;
            // Saving here gives newly added products their database Id, which each logged movement
            // needs for its ProductId.
            await db.SaveChangesAsync().ConfigureAwait(false);

            // Only ids are read. An incoming movement whose SyncId is already logged here is
            // skipped, which keeps a re-apply from moving stock twice.
            var existingAdj = (await db.InventoryAdjustments.Select(a => a.SyncId).ToListAsync().ConfigureAwait(false))
                .Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Products whose stock this snapshot already moved: their later movements in it are
            // newer still, though the stamp below is now.
            var movedHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Movements run oldest first, so the first one that passes the stamp test marks its
            // product, and later movements of that product in this snapshot follow it. Example: a
            // product is stamped at T, with movements at T−1 (−2) and T+1 (+3). The first is
            // logged without moving stock. The second adds 3 and restamps the product to now. A
            // third at T+2 still applies, because movedHere already holds the product.
            foreach (var dto in snap.Adjustments.OrderBy(a => a.CreatedAt))
            {
                var syncKey = EnsureId(dto.SyncId);
                if (existingAdj.Contains(syncKey)) continue;
                // A movement for a product that does not exist here is dropped entirely, with no
                // log row.
                if (!productIndex.TryGetValue(dto.ProductSyncId, out var product)) continue;
                // A delta moves stock only when both hold. The product's quantity was not taken
                // from this snapshot, because that figure already includes the movement. The
                // movement is also newer than the product's last change, or the product was never
                // stamped, or an earlier movement of this snapshot already moved it. Otherwise the
                // row is still logged, so the same SyncId is not looked at twice.
                if (!quantityFromCopy.Contains(dto.ProductSyncId) && (product.UpdatedAt == default || dto.CreatedAt > product.UpdatedAt || movedHere.Contains(dto.ProductSyncId)))
                {
                    movedHere.Add(dto.ProductSyncId);
                    product.Quantity += dto.QuantityDelta;
                    // The product is restamped with the current UTC time, which is why later
                    // movements rely on movedHere rather than on the stamp.
                    product.UpdatedAt = DateTime.UtcNow;
                }
                // QuantityAfter records this station's quantity after the step, not the figure the
                // sending station had.
                db.InventoryAdjustments.Add(new InventoryAdjustment
                {
                    SyncId = syncKey, ProductId = product.Id, ProductSyncId = dto.ProductSyncId,
                    Reason = (InventoryReason)dto.Reason, QuantityDelta = dto.QuantityDelta,
                    QuantityAfter = product.Quantity, Note = dto.Note, CreatedAt = dto.CreatedAt,
                });
                // Adding the id guards against the same movement appearing twice inside one
                // snapshot.
                existingAdj.Add(syncKey);
            }

            // The local shelf stamp advances only when this apply actually overwrote the shelf. A
            // plain merge leaves it alone, so a later opt-in apply can still take the cloud's
            // shelf.
            if (overwriteShelf && localSettings != null && cloudStamp > (localSettings.ShelfLoadedUtc ?? DateTime.MinValue))
                localSettings.ShelfLoadedUtc = cloudStamp;

            // Stock and the shelf stamp are saved before staff, so a failure or takeover in a
            // later part does not undo them.
            await db.SaveChangesAsync().ConfigureAwait(false);

            // This tracked list stands for this station's roster throughout the staff merge. New
            // hires are appended to it, so loose matching sees them.
            var employees = await db.Employees.ToListAsync().ConfigureAwait(false);

            // Staff removed on any station stay removed here: drop their rows
            // before the roster is merged.
            var removedEmployees = StationEmployeeRemoval.Parse(null);
            // Removal ids from the snapshot and from this station's settings are combined, and the
            // result is written back to settings. A removal seen once is therefore sent again by
            // this station's own builds.
            foreach (var removedId in snap.RemovedEmployeeSyncIds ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(removedId))
                    removedEmployees.Add(removedId.Trim());
            }
            var rosterSettings = await db.SalonSettings.FirstOrDefaultAsync().ConfigureAwait(false);
            if (rosterSettings != null)
            {
                foreach (var removedId in StationEmployeeRemoval.Parse(rosterSettings.RemovedEmployeeSyncIdsJson))
                    removedEmployees.Add(removedId);
                rosterSettings.RemovedEmployeeSyncIdsJson = StationEmployeeRemoval.Format(removedEmployees);
            }
            // ToList takes a copy first, because the loop removes entries from the list it
            // filters.
            foreach (var emp in employees
                .Where(e => !string.IsNullOrWhiteSpace(e.SyncId) && removedEmployees.Contains(e.SyncId)).ToList())
            {
                // Each removal goes through the database before the roster merge. The in-memory
                // list is trimmed to match, so the merge below cannot adopt a removed person. A row
                // already switched off (deleted on this register) stays, so its tickets keep it.
                if (emp.IsActive) await RemoveEmployeeRowAsync(db, emp.Id).ConfigureAwait(false);
                // The employee is dropped from the list whether or not the row was deleted, so
                // neither exact nor loose matching below can reach a removed person.
                employees.Remove(emp);
            }

            // Built after the removals, so removed employees are absent from the id lookup too.
            var existingEmployees = employees
                .Where(e => !string.IsNullOrWhiteSpace(e.SyncId))
                .GroupBy(e => e.SyncId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // A snapshot with no staff list leaves the roster as it is.
            var employeeDtos = snap.Employees ?? new List<StationEmployeeDto>();
            var employeeIndex = 0;
            foreach (var dto in employeeDtos)
            {
                // Staff take 48 to 62 percent.
                ReportCopy(progress, "Copying staff", ++employeeIndex, employeeDtos.Count, dto.FullName, 48, 62);
                // A row with neither a name nor a passcode hash carries nothing to merge and is
                // skipped.
                if (string.IsNullOrWhiteSpace(dto.FullName) && string.IsNullOrWhiteSpace(dto.PasscodeHash)) continue;
                // A person on the removal list is never recreated, even when the snapshot still
                // lists them.
                if (!string.IsNullOrWhiteSpace(dto.SyncId) && removedEmployees.Contains(dto.SyncId.Trim())) continue;
                var syncKey = EnsureId(dto.SyncId);
                // An echo of another store's placeholder owner has nothing
                // local to match.
                if (StationStaffMerge.IsPlaceholderOwnerEcho(employees, dto))
                    continue;
                if (!existingEmployees.TryGetValue(syncKey, out var existing))
                {
                    // Adopt the same person found under another id instead of
                    // duplicating them.
                    existing = StationStaffMerge.FindLooseMatch(employees, dto);
                    if (existing == null)
                    {
                        // Being told about another store's owner must never
                        // create one here.
                        if (StationStaffMerge.IsDemotedOwnerEcho(employees, dto))
                            continue;
                        // A new employee starts with the default stamp, so the stamp test below
                        // lets CopyOnto fill it.
                        existing = new Employee { SyncId = syncKey, CreatedAt = DateTime.UtcNow, UpdatedAt = default };
                        db.Employees.Add(existing);
                        employees.Add(existing);
                    }
                    existing.SyncId = syncKey;
                    existingEmployees[syncKey] = existing;
                }
                // When the local row still has a placeholder name and the incoming row has a real
                // one, the incoming row wins even with an older stamp.
                var placeholderTemplate = StationJoinMerge.IsPlaceholderPersonName(existing.FullName)
                    && !StationJoinMerge.IsPlaceholderPersonName(dto.FullName);
                // A local row that was never stamped always accepts. Otherwise an older incoming
                // stamp is skipped, and an equal one is copied again.
                if (existing.UpdatedAt != default && dto.UpdatedAt < existing.UpdatedAt && !placeholderTemplate) continue;
                // This check runs after the stamp test, so a newer row is still refused when
                // StationStaffMerge.WouldDemoteOwner returns true.
                if (StationStaffMerge.WouldDemoteOwner(existing, dto)) continue;
                StationStaffMerge.CopyOnto(existing, dto);
            }

            // A full copy is the chance to retire duplicated placeholder owners
            // before anyone signs in.
            StationStaffMerge.RetirePlaceholderOwners(employees);

            // Staff are saved before tickets are read, so a new employee has an Id for a ticket's
            // EmployeeId.
            await db.SaveChangesAsync().ConfigureAwait(false);

            var customers = await db.Customers.ToListAsync().ConfigureAwait(false);
            // As in the other parts, customers are keyed by SyncId ignoring case, and the first
            // row wins on duplicates.
            var existingCustomers = customers
                .Where(c => !string.IsNullOrWhiteSpace(c.SyncId))
                .GroupBy(c => c.SyncId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Customers created by this copy already carry the snapshot's merged
            // balances, so their ledger entries and tickets must not add on top.
            var movedCustomers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var customerIndex = 0;
            foreach (var dto in snap.Customers)
            {
                // Customers take 62 to 78 percent.
                ReportCopy(progress, "Copying customers", ++customerIndex, snap.Customers.Count, dto.FullName, 62, 78);
                var syncKey = EnsureId(dto.SyncId);
                if (!existingCustomers.TryGetValue(syncKey, out var existing))
                {
                    // Without an id match, a customer with exactly the same phone is adopted. A
                    // blank incoming phone never matches.
                    existing = customers.FirstOrDefault(c => !string.IsNullOrWhiteSpace(dto.Phone) && c.Phone == dto.Phone);
                    if (existing == null)
                    {
                        // Only new customers take balances, spend and visit count from the
                        // snapshot. The field copy below never touches these, so an existing
                        // customer's balances move only through ledger entries and paid tickets.
                        existing = new Customer { SyncId = syncKey, CreatedAt = dto.CreatedAt, LoyaltyPoints = dto.LoyaltyPoints, StoreCredit = dto.StoreCredit, HouseBalance = dto.HouseBalance, LifetimeSpend = dto.LifetimeSpend, VisitCount = dto.VisitCount, UpdatedAt = default };
                        db.Customers.Add(existing);
                        customers.Add(existing);
                        movedCustomers.Add(syncKey);
                    }
                    existing.SyncId = syncKey;
                    existingCustomers[syncKey] = existing;
                }
                // A local row that was never stamped takes any incoming stamp. Otherwise an older
                // one is skipped, and an equal one is copied again.
                var treatAsNew = existing.UpdatedAt == default;
                if (dto.UpdatedAt < (treatAsNew ? DateTime.MinValue : existing.UpdatedAt)) continue;

                existing.FullName = dto.FullName; existing.Phone = dto.Phone; existing.Email = dto.Email;
                existing.Notes = dto.Notes; existing.Address = dto.Address; existing.Birthday = dto.Birthday;
                existing.MarketingOptIn = dto.MarketingOptIn; existing.IsActive = dto.IsActive;
                existing.Tier = (CustomerTier)dto.Tier;
                existing.TaxExemptNumber = dto.TaxExemptNumber; existing.TaxExemptExpiresAt = dto.TaxExemptExpiresAt;
                // A certificate is written only when the snapshot carries one; otherwise the
                // current TaxExemptImagePath stays.
                var certPath = WriteTaxCertImage(syncKey, dto.TaxExemptFileName!, dto.TaxExemptBase64);
                if (!string.IsNullOrWhiteSpace(certPath)) existing.TaxExemptImagePath = certPath;
                existing.CreditLimit = dto.CreditLimit; existing.TermsDays = dto.TermsDays <= 0 ? 30 : dto.TermsDays;
                existing.PreferredContact = dto.PreferredContact;
                existing.LastVisitUtc = dto.LastVisitUtc;
                existing.UpdatedAt = dto.UpdatedAt;
            }

            // This save gives new customers their Id before ledger entries link to them.
            await db.SaveChangesAsync().ConfigureAwait(false);

            var existingLedgers = (await db.CustomerLedgers.Select(l => l.SyncId).ToListAsync().ConfigureAwait(false))
                .Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var dto in snap.Ledgers)
            {
                var syncKey = EnsureId(dto.SyncId);
                // An entry already logged here is skipped, so re-applying a snapshot adds no
                // points, credit or balance twice.
                if (existingLedgers.Contains(syncKey)) continue;
                // An entry for a customer unknown here is dropped, with no row and no balance
                // change.
                if (!existingCustomers.TryGetValue(dto.CustomerSyncId, out var customer)) continue;

                db.CustomerLedgers.Add(new CustomerLedger
                {
                    SyncId = syncKey, CustomerId = customer.Id, Kind = (CustomerLedgerKind)dto.Kind,
                    Amount = dto.Amount, Note = dto.Note, CreatedAt = dto.CreatedAt,
                });

                // Balances: a customer created by this copy already holds the
                // snapshot's figures; everyone else takes the entry on top.
                if (!movedCustomers.Contains(dto.CustomerSyncId))
                {
                    // Example: an existing customer with 100 points receives a Points entry of 20
                    // and ends with 120. A customer this copy created with 120 stays at 120.
                    // Amounts are added with their sign. Other kinds are logged without changing a
                    // balance.
                    switch ((CustomerLedgerKind)dto.Kind)
                    {
                        case CustomerLedgerKind.Points: customer.LoyaltyPoints += dto.Amount; break;
                        case CustomerLedgerKind.Credit: customer.StoreCredit += dto.Amount; break;
                        case CustomerLedgerKind.Debit: customer.HouseBalance += dto.Amount; break;
                    }
                }
                // Recording the id stops a duplicate entry later in the same snapshot.
                existingLedgers.Add(syncKey);
            }

            await db.SaveChangesAsync().ConfigureAwait(false);

            var existingPromos = (await db.Promotions.ToListAsync().ConfigureAwait(false))
                .Where(p => !string.IsNullOrWhiteSpace(p.SyncId))
                .GroupBy(p => p.SyncId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var dto in snap.Promotions)
            {
                var syncKey = EnsureId(dto.SyncId);
                if (!existingPromos.TryGetValue(syncKey, out var existing))
                {
                    // Without an id match, a promotion with the same code is adopted. A blank
                    // incoming code matches nothing.
                    existing = await db.Promotions.FirstOrDefaultAsync(p => !string.IsNullOrWhiteSpace(dto.Code) && p.Code == dto.Code).ConfigureAwait(false);
                    if (existing == null)
                    {
                        existing = new Promotion { SyncId = syncKey, UpdatedAt = default };
                        db.Promotions.Add(existing);
                    }
                    existing.SyncId = syncKey;
                    existingPromos[syncKey] = existing;
                }
                // As with categories, an equal stamp copies again.
                if (dto.UpdatedAt >= existing.UpdatedAt)
                {
                    existing.Name = dto.Name; existing.Code = dto.Code; existing.Description = dto.Description;
                    existing.Kind = (PromotionKind)dto.Kind; existing.DiscountPercent = dto.DiscountPercent;
                    existing.BonusAmount = dto.BonusAmount; existing.MinSubtotal = dto.MinSubtotal;
                    existing.StartDate = dto.StartDate; existing.EndDate = dto.EndDate; existing.IsActive = dto.IsActive;
                    existing.UsageLimit = dto.UsageLimit; existing.MaxDiscount = dto.MaxDiscount;
                    existing.AutoApply = dto.AutoApply; existing.Stackable = dto.Stackable;
                    existing.BuyQty = dto.BuyQty; existing.GetQty = dto.GetQty;
                    existing.ScopeBrand = dto.ScopeBrand; existing.ScopeCategoryId = dto.ScopeCategoryId; existing.ScopeCategoryName = dto.ScopeCategoryName;
                    existing.UpdatedAt = dto.UpdatedAt;
                }
                // Redemptions count whichever copy is larger — never lose a use.
                if (dto.UsedCount > existing.UsedCount) existing.UsedCount = dto.UsedCount;
            }

            // Campaigns match by SyncId only, so one with an unknown id is always added as new.
            var existingCampaigns = (await db.Campaigns.ToListAsync().ConfigureAwait(false))
                .Where(c => !string.IsNullOrWhiteSpace(c.SyncId))
                .GroupBy(c => c.SyncId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var dto in snap.Campaigns)
            {
                var syncKey = EnsureId(dto.SyncId);
                if (!existingCampaigns.TryGetValue(syncKey, out var existing))
                {
                    existing = new Campaign { SyncId = syncKey, CreatedAt = dto.CreatedAt, UpdatedAt = default };
                    db.Campaigns.Add(existing);
                    existingCampaigns[syncKey] = existing;
                }
                if (dto.UpdatedAt >= existing.UpdatedAt)
                {
                    existing.Name = dto.Name; existing.Channel = dto.Channel; existing.Audience = dto.Audience;
                    existing.AudienceKey = dto.AudienceKey; existing.Message = dto.Message; existing.PromoCode = dto.PromoCode;
                    existing.ScheduledAt = dto.ScheduledAt; existing.LastSentAt = dto.LastSentAt;
                    existing.IsActive = dto.IsActive; existing.UpdatedAt = dto.UpdatedAt;
                }
                // Sends are counted outside the stamp test. With 3 here and 5 incoming the result
                // is 5; with 7 here and 5 incoming it stays 7.
                if (dto.SentCount > existing.SentCount) existing.SentCount = dto.SentCount;
            }

            // Promotions and campaigns are saved together here.
            await db.SaveChangesAsync().ConfigureAwait(false);

            // All local tickets are loaded to build both the SyncId lookup and the order-number
            // lookup.
            var salesAll = await db.SaleOrders.Include(o => o.Lines).ToListAsync().ConfigureAwait(false);
            var existingSales = salesAll
                .Where(o => !string.IsNullOrWhiteSpace(o.SyncId))
                .GroupBy(o => o.SyncId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // ToDictionary throws when two local tickets share an order number, ignoring case.
            // Local order numbers must therefore be unique for an apply to get past this point.
            var ordersByNumber = salesAll.ToDictionary(o => o.OrderNumber, StringComparer.OrdinalIgnoreCase);

            var saleIndex = 0;
            foreach (var dto in snap.Sales)
            {
                // Tickets take 86 to 96 percent.
                ReportCopy(progress, "Copying tickets", ++saleIndex, snap.Sales.Count, dto.OrderNumber, 86, 96);
                var syncKey = EnsureId(dto.SyncId);
                // A ticket already here is never updated, so status, totals and lines from a later
                // snapshot do not change it.
                if (existingSales.ContainsKey(syncKey)) continue;
                // The same real ticket can carry a different SyncId on each
                // station (legacy rows were minted per store). Order numbers are
                // the human identifier and stay unique, so treat a clash as the
                // very same ticket and adopt the incoming identity instead of
                // forking a duplicate row.
                if (ordersByNumber.TryGetValue(dto.OrderNumber, out var clash))
                {
                    // Only the id is adopted. The local ticket's totals and lines, and its
                    // customer's figures, are left unchanged.
                    clash.SyncId = syncKey;
                    continue;
                }

                int? custId = null;
                // Links resolve only to customers and employees present after the earlier parts.
                // Otherwise the ticket is added with no customer or no employee.
                if (!string.IsNullOrWhiteSpace(dto.CustomerSyncId) && existingCustomers.TryGetValue(dto.CustomerSyncId, out var cu)) custId = cu.Id;
                int? empId = null;
                if (!string.IsNullOrWhiteSpace(dto.EmployeeSyncId) && existingEmployees.TryGetValue(dto.EmployeeSyncId, out var em)) empId = em.Id;

                // A ticket with no origin is credited to the station that sent the snapshot.
                var order = new SaleOrder
                {
                    SyncId = syncKey, OrderNumber = dto.OrderNumber, CustomerId = custId, EmployeeId = empId,
                    Status = (OrderStatus)dto.Status, Subtotal = dto.Subtotal, DiscountTotal = dto.DiscountTotal,
                    TaxTotal = dto.TaxTotal, Total = dto.Total, Tendered = dto.Tendered, ChangeDue = dto.ChangeDue,
                    PaymentMethod = (PaymentMethod)dto.PaymentMethod, PromotionCode = dto.PromotionCode,
                    Notes = dto.Notes, CreatedAt = dto.CreatedAt, PaidAt = dto.PaidAt,
                    OriginStationId = dto.OriginStationId ?? snap.DeviceId,
                };
                foreach (var l in dto.Lines)
                {
                    int productId = 0;
                    if (!string.IsNullOrWhiteSpace(l.ProductSyncId) && productIndex.TryGetValue(l.ProductSyncId, out var lineProduct)) productId = lineProduct.Id;
                    // A line whose product is unknown is pinned to the open-ticket item, or to the
                    // first product when there is no such item. On a station with no products at
                    // all, the line is dropped.
                    if (productId == 0)
                    {
                        // Collapsed to the fallback item — still render the line.
                        var fallback = productsAll.FirstOrDefault(p => p.CloudId == "__OPEN_ITEM__") ?? productsAll.FirstOrDefault();
                        if (fallback != null) productId = fallback.Id;
                    }
                    if (productId == 0) continue;

                    order.Lines.Add(new SaleLine
                    {
                        SyncId = EnsureId(l.SyncId), ProductSyncId = l.ProductSyncId, ProductId = productId,
                        ProductName = l.ProductName, Sku = l.Sku, Brand = l.Brand, ProductType = l.ProductType,
                        Quantity = l.Quantity, UnitPrice = l.UnitPrice, UnitCost = l.UnitCost,
                        LineDiscount = l.LineDiscount, LineTotal = l.LineTotal,
                    });
                }
                // Both lookups are updated, so a later copy of the same ticket within this
                // snapshot is skipped or adopted rather than added twice.
                db.SaleOrders.Add(order);
                existingSales[syncKey] = order;
                ordersByNumber[dto.OrderNumber] = order;
                // Only paid tickets added by this apply count toward a customer's visits and
                // spend. Customers created by this copy are left out, because their snapshot
                // figures already include these tickets.
                if (dto.Status == (int)OrderStatus.Paid && !string.IsNullOrWhiteSpace(dto.CustomerSyncId) && !movedCustomers.Contains(dto.CustomerSyncId)
                    && existingCustomers.TryGetValue(dto.CustomerSyncId, out var buyer))
                {
                    buyer.VisitCount += 1;
                    buyer.LifetimeSpend += dto.Total;
                    var paidAt = dto.PaidAt ?? dto.CreatedAt;
                    // PaidAt, or CreatedAt when PaidAt is null, is converted to UTC unless it is
                    // already marked UTC. ToUniversalTime treats an Unspecified value as local
                    // time. The last visit only moves forward.
                    var lastVisitUtc = paidAt.Kind == DateTimeKind.Utc ? paidAt : paidAt.ToUniversalTime();
                    if (!buyer.LastVisitUtc.HasValue || lastVisitUtc > buyer.LastVisitUtc.Value)
                        buyer.LastVisitUtc = lastVisitUtc;
                }

                // Tickets are saved in batches of 25, each followed by a desk-write check.
                if (++pendingSaves < 25) continue;
                pendingSaves = 0;
                await db.SaveChangesAsync().ConfigureAwait(false);
                if (await DeskWriteTookOverAsync().ConfigureAwait(false)) return false;
            }

            pendingSaves = 0;
            // This save covers the tickets of the last partial batch.
            await db.SaveChangesAsync().ConfigureAwait(false);

            // The store's own setup (tax rate, business hours, receipt) follows
            // the snapshot when the join merge decides it should.
            if (snap.Settings is { } sh)
            {
                // Settings take 96 to 99 percent and are reported as a single item.
                ReportCopy(progress, "Copying store settings", 1, 1,
                    string.IsNullOrWhiteSpace(sh.SalonName) ? "Name, hours, and phone" : sh.SalonName!, 96, 99);
                // StationJoinMerge.ShouldApplySettings decides whether the snapshot's setup
                // replaces this station's. Without a local settings row, nothing is applied.
                var mine = await db.SalonSettings.FirstOrDefaultAsync().ConfigureAwait(false);
                if (mine != null
                    && StationJoinMerge.ShouldApplySettings(mine.SalonName, mine.BusinessHoursJson, mine.Address, mine.UpdatedAt, sh))
                {
                    mine.SalonName = sh.SalonName;
                    mine.Address = sh.Address;
                    mine.Phone = sh.Phone;
                    mine.TaxRatePercent = sh.TaxRatePercent;
                    // The cashier discount cap is clamped to 0–100: 120 becomes 100, and −5
                    // becomes 0.
                    mine.CashierDiscountCapPercent = sh.CashierDiscountCapPercent < 0 ? 0 : sh.CashierDiscountCapPercent > 100 ? 100 : sh.CashierDiscountCapPercent;
                    mine.Currency = sh.Currency; mine.ReceiptFooter = sh.ReceiptFooter;
                    mine.ReceiptPolicyEnabled = sh.ReceiptPolicyEnabled;
                    // Blank policy text, font size and return reasons in the snapshot keep the
                    // local values. The other fields are copied even when blank.
                    if (!string.IsNullOrWhiteSpace(sh.ReceiptPolicyText)) mine.ReceiptPolicyText = sh.ReceiptPolicyText;
                    if (!string.IsNullOrWhiteSpace(sh.ReceiptFontSize))
                        mine.ReceiptFontSize = ReceiptFontSizes.Normalize(sh.ReceiptFontSize);
                    mine.ReturnReasonAskEnabled = sh.ReturnReasonAskEnabled;
                    if (!string.IsNullOrWhiteSpace(sh.ReturnReasonsJson)) mine.ReturnReasonsJson = sh.ReturnReasonsJson;
                    mine.Language = sh.Language;
                    mine.OpenTime = sh.OpenTime; mine.CloseTime = sh.CloseTime;
                    mine.BusinessHoursJson = sh.BusinessHoursJson; mine.HolidayJson = sh.HolidayJson;
                    mine.EnabledCheckoutPaymentsJson = sh.EnabledCheckoutPaymentsJson;
                    mine.WeekStartsOn = sh.WeekStartsOn;
                    // A local cloud salon id is never replaced, only filled in when empty.
                    if (string.IsNullOrWhiteSpace(mine.CloudSalonId)) mine.CloudSalonId = sh.CloudSalonId;
                    CopyStoreRegistration(mine, sh);
                    // The local settings stamp takes the snapshot's stamp, and this save is the
                    // only one for settings.
                    mine.UpdatedAt = sh.UpdatedAt;
                    await db.SaveChangesAsync().ConfigureAwait(false);
                }
            }
            // Reaching here means every part was applied without a desk-write takeover.
            return true;
        }

        /// <summary>Reports copy progress at about two dozen checkpoints per part.</summary>
        private static void ReportCopy(
            IProgress<StationCopyProgress>? progress,
            string step,
            int index,
            int total,
            string? item,
            int from,
            int to)
        {
            if (progress == null) return;
            // Reports the first item, the last, and every (total/24)-th one. For example, 100
            // products gives every = 4, with reports at 1, 4, 8 and so on up to 100. With 10 items
            // every = 1, so each item is reported.
            var every = Math.Max(1, total / 24);
            if (index != 1 && index != total && index % every != 0) return;
            // The index maps linearly into the part's band. Product 50 of 100 in the 10–48 band
            // gives 10 + round(38 × 0.5) = 29. Math.Round rounds exact halves to the even number.
            var pct = total <= 0
                ? to
                : from + (int)Math.Round((to - from) * (double)Math.Min(index, total) / total);
            var label = string.IsNullOrWhiteSpace(item) ? step : item.Trim();
            var detail = total <= 0 ? "Nothing in this part." : $"{index:N0} of {total:N0} · {label}";
            // Clamped to 99, so nothing reported here reaches 100 percent.
            progress.Report(new StationCopyProgress(Math.Clamp(pct, 0, 99), step, detail));
        }

        /// <summary>
        /// Copies payroll and storefront registration only when the snapshot carries some. In both
        /// groups a blank incoming text field keeps the local value, while the enabled flags are
        /// copied as sent.
        /// </summary>
        private static void CopyStoreRegistration(SalonSettings settings, StationSettingsDto incoming)
        {
            // The payroll group is touched only when sync is on or a store id or user name is
            // present. A snapshot from a station with no payroll setup therefore cannot switch
            // payroll off here.
            if (incoming.CloudPayrollSyncEnabled
                || !string.IsNullOrWhiteSpace(incoming.CloudPayrollStoreId)
                || !string.IsNullOrWhiteSpace(incoming.CloudPayrollUsername))
            {
                // Once inside this group, the enabled flag follows the snapshot even when it is
                // false.
                settings.CloudPayrollSyncEnabled = incoming.CloudPayrollSyncEnabled;
                if (!string.IsNullOrWhiteSpace(incoming.CloudPayrollPushSchedule))
                    settings.CloudPayrollPushSchedule = CloudPayrollPushSchedules.Normalize(incoming.CloudPayrollPushSchedule);
                if (!string.IsNullOrWhiteSpace(incoming.CloudPayrollPeriodMode))
                    settings.CloudPayrollPeriodMode = CloudPayrollPeriodModes.Normalize(incoming.CloudPayrollPeriodMode);
                if (!string.IsNullOrWhiteSpace(incoming.CloudPayrollNightlyTime))
                    settings.CloudPayrollNightlyTime = incoming.CloudPayrollNightlyTime.Trim();
                settings.CloudPayrollStoreId = string.IsNullOrWhiteSpace(incoming.CloudPayrollStoreId)
                    ? settings.CloudPayrollStoreId : incoming.CloudPayrollStoreId.Trim();
                settings.CloudPayrollUsername = string.IsNullOrWhiteSpace(incoming.CloudPayrollUsername)
                    ? settings.CloudPayrollUsername : incoming.CloudPayrollUsername.Trim();
                settings.CloudPayrollPhone = string.IsNullOrWhiteSpace(incoming.CloudPayrollPhone)
                    ? settings.CloudPayrollPhone : incoming.CloudPayrollPhone.Trim();
                settings.CloudPayrollPasscode = string.IsNullOrWhiteSpace(incoming.CloudPayrollPasscode)
                    ? settings.CloudPayrollPasscode : incoming.CloudPayrollPasscode.Trim();
            }

            // A storefront that is off and has no slug leaves the local storefront as it is. One
            // that is off but has a slug does switch the local one off.
            if (!incoming.StorefrontEnabled && string.IsNullOrWhiteSpace(incoming.StorefrontSlug))
                return;

            settings.StorefrontEnabled = incoming.StorefrontEnabled;
            settings.StorefrontSlug = string.IsNullOrWhiteSpace(incoming.StorefrontSlug)
                ? settings.StorefrontSlug : incoming.StorefrontSlug.Trim();
            settings.StorefrontPublicUrl = string.IsNullOrWhiteSpace(incoming.StorefrontPublicUrl)
                ? settings.StorefrontPublicUrl : incoming.StorefrontPublicUrl.Trim();
        }

        /// <summary>
        /// Take the employee off this station's roster. The day punches of the
        /// row are removed with it; tickets keep their history with no employee.
        /// </summary>
        private static async Task RemoveEmployeeRowAsync(SalonDbContext db, int employeeId)
        {
            // The daily status rows are deleted directly in the database, and ExecuteSqlRawAsync
            // turns the {0} placeholder into a command parameter. When any row was deleted, Clear
            // detaches every tracked entity in the context, not just employees.
            var punchesDeleted = await db.Database.ExecuteSqlRawAsync(
                "DELETE FROM \"EmployeeDailyStatuses\" WHERE \"EmployeeId\" = {0}",
                employeeId).ConfigureAwait(false);
            // The raw delete bypasses the change tracker. Tracked rows are cleared so no stale copy
            // is written back.
            if (punchesDeleted > 0)
                db.ChangeTracker.Clear();

            // Any tracked copy of the employee is detached, so the query below returns a fresh
            // instance to remove.
            var tracked = db.Employees.Local
                .Where(e => e.Id == employeeId)
                .ToList();
            foreach (var row in tracked)
                db.Entry(row).State = Microsoft.EntityFrameworkCore.EntityState.Detached;

            var current = await db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
            // Remove only marks the row; the delete reaches the database at the caller's next
            // SaveChanges. A row that is already gone is ignored.
            if (current != null) db.Employees.Remove(current);
        }

        /// <summary>
        /// Budget is counted in base64 characters. A photo larger than what is left is skipped, but
        /// a smaller one later can still fit. With 100,000 left, a 150,000-character photo is
        /// skipped, and an 80,000 one is taken, leaving 20,000.
        /// </summary>
        private static string? TakeImage(string? path, ref int budget)
        {
            var data = TryReadImage(path);
            if (data == null || data.Length > budget) return null;
            budget -= data.Length;
            return data;
        }

        /// <summary>Skip original photos too large to travel safely.</summary>
        private static string? TryReadImage(string? path)
        {
            try
            {
                // Each of these gives null: a missing path, a missing file, an empty file, a file
                // over 220,000 bytes, or a read error. The caller treats null as no photo.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                var size = new FileInfo(path).Length;
                if (size <= 0 || size > 220_000) return null;
                return Convert.ToBase64String(File.ReadAllBytes(path));
            }
            catch { return null; }
        }

        /// <summary>
        /// Store received photo bytes as upright pixels under a stable sync name,
        /// so every screen that reads the file shows the same orientation.
        /// </summary>
        private static string? WriteProductImage(string syncId, string fileName, string? base64)
        {
            // Any failure, including base64 that does not decode, returns null, so the caller
            // keeps the current ImagePath.
            try
            {
                // The folder is created on every call, even when nothing is written.
                Directory.CreateDirectory(PosPaths.ProductImages);
                if (!string.IsNullOrWhiteSpace(base64))
                {
                    // The extension comes from the incoming file name, or .jpg when it has none.
                    // The base name is always the sync id, so a newer photo for the same product
                    // overwrites the same file unless the extension changed.
                    var ext = Path.GetExtension(fileName);
                    if (string.IsNullOrWhiteSpace(ext)) ext = ".jpg";
                    var target = Path.Combine(PosPaths.ProductImages, syncId + ext);
                    // The sync id and extension come from the snapshot, so the combined path is
                    // checked to stay inside the images folder before anything is written.
                    if (!IsInsideFolder(PosPaths.ProductImages, target)) return null;
                    // The bytes go through ImageOrientation.Upright before writing, so the stored
                    // file is the version that every reader gets.
                    File.WriteAllBytes(target, ImageOrientation.Upright(Convert.FromBase64String(base64)));
                    return target;
                }

                // Without bytes, an existing file with the incoming name is reused. GetFileName
                // strips any folder part of that name first.
                if (string.IsNullOrWhiteSpace(fileName)) return null;
                var existing = Path.Combine(PosPaths.ProductImages, Path.GetFileName(fileName));
                return File.Exists(existing) ? existing : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Works like WriteProductImage, but in the wholesale certificate folder and without
        /// reorienting the bytes. Any failure returns null, and the caller keeps the current
        /// certificate path.
        /// </summary>
        private static string? WriteTaxCertImage(string syncId, string fileName, string? base64)
        {
            try
            {
                var dir = WholesaleCheckout.CertificateFolder();
                if (!string.IsNullOrWhiteSpace(base64))
                {
                    var ext = Path.GetExtension(fileName);
                    if (string.IsNullOrWhiteSpace(ext)) ext = ".jpg";
                    var target = Path.Combine(dir, syncId + ext);
                    if (!IsInsideFolder(dir, target)) return null;
                    File.WriteAllBytes(target, Convert.FromBase64String(base64));
                    return target;
                }

                if (string.IsNullOrWhiteSpace(fileName)) return null;
                var existing = Path.Combine(dir, Path.GetFileName(fileName));
                return File.Exists(existing) ? existing : null;
            }
            catch { return null; }
        }

        /// <summary>True when <paramref name="path"/> resolves to a location under <paramref name="folder"/>.</summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // An empty folder means the current directory. Both paths are made absolute, so ".."
            // segments are resolved before comparing.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator makes a sibling such as Images2 fail the prefix test against
            // Images.
            if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
            // Case is ignored in the comparison.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
