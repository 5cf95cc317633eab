/*
 * Loads and saves a single salon settings row through Entity Framework Core and keeps an in-memory
 * copy of the last settings seen. Each database operation runs inside the shared SalonDbGate's
 * RunAsync, and each query or save call except the tracked lookups in the writers goes through
 * SalonSqlite.RetryAsync. Reads use a no-tracking query, while writers load the tracked row,
 * change it, save it, and then refresh the cache. TryPeek answers synchronously from that cache,
 * which is filled only after a read or a write through this same instance has completed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;

namespace dalsaNo.Repositories
{
    /// <summary>
    /// The repository holds one context for its whole life, so the row that the writers load stays
    /// attached to that context between calls.
    /// </summary>
    public class SalonSettingsRepository : ISalonSettingsRepository
    {
        /// <summary>
        /// Each query and save in this class runs on this context, and every such call is made from
        /// inside a _gate.RunAsync delegate.
        /// </summary>
        private readonly SalonDbContext _context;
        private readonly SalonDbGate _gate;
        /// <summary>
        /// Holds the value returned by Copy of the last settings read or written. It stays null
        /// until the first successful GetAsync or write, and TryPeek hands out another Copy rather
        /// than this instance.
        /// </summary>
        private SalonSettings? _cached;
        /// <summary>
        /// Guards every read and assignment of _cached. Remember makes its copy before taking the
        /// lock, so the lock only covers the reference swap.
        /// </summary>
        private readonly object _cacheLock = new();

        public SalonSettingsRepository(SalonDbContext context, SalonDbGate gate)
        {
            _context = context;
            _gate = gate;
        }

        /// <summary>
        /// Peek at the cached settings without touching the database. Returns an
        /// empty fallback if the cache hasn't been warmed yet so callers can fall
        /// back to defaults without awaiting the database.
        /// </summary>
        public bool TryPeek(out SalonSettings settings)
        {
            // Taking the lock keeps TryPeek from seeing _cached change between the null check and
            // the Copy call.
            lock (_cacheLock)
            {
                // A false result means the caller got constructor defaults, not stored values, so
                // callers must check the bool before trusting the fields.
                if (_cached == null)
                {
                    settings = new SalonSettings();
                    return false;
                }
                settings = _cached.Copy();
                return true;
            }
        }

        /// <summary>
        /// Returns the stored row or, when the table is empty, a new default object. That default
        /// is never inserted, yet it is still cached, so TryPeek returns true afterwards even
        /// though the database has no row.
        /// </summary>
        public Task<SalonSettings> GetAsync()
            => _gate.RunAsync(async () =>
            {
                // AsNoTracking keeps the returned object detached, so the caller's edits are not
                // picked up by a later SaveChangesAsync. The writers load their own tracked row
                // instead. The token passed in is None, so the read cannot be cancelled.
                var settings = await SalonSqlite.RetryAsync(
                        ct => _context.SalonSettings.AsNoTracking().FirstOrDefaultAsync(ct),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                if (settings == null)
                {
                    settings = new SalonSettings();
                }
                // The cache stores the result of Copy, not the object handed back to the caller.
                Remember(settings);
                return settings;
            });

        /// <summary>
        /// Every write path calls this after its save, so _cached always reflects the latest value
        /// this instance has read or written.
        /// </summary>
        private void Remember(SalonSettings source)
        {
            var copy = source.Copy();
            lock (_cacheLock) { _cached = copy; }
        }

        /// <summary>
        /// Stamps UpdatedAt with the current UTC time before saving.
        /// </summary>
        public Task UpdateAsync(SalonSettings settings) => SaveAsync(settings, keepPeerProfileStamp: false);

        /// <summary>
        /// Keeps the stored row's UpdatedAt rather than stamping now. If no row exists yet, the
        /// incoming object's own UpdatedAt is kept.
        /// </summary>
        public Task UpdateKeepingPeerStampAsync(SalonSettings settings) =>
            SaveAsync(settings, keepPeerProfileStamp: true);

        /// <summary>
        /// Upserts the single row. The lookup is tracked, with no AsNoTracking, so the property
        /// assignments below are detected by SaveChangesAsync.
        /// </summary>
        private Task SaveAsync(SalonSettings settings, bool keepPeerProfileStamp)
            => _gate.RunAsync(async () =>
            {
                var existing = await _context.SalonSettings
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                // This writes into the caller's object, and the else branch then copies it to the
                // row. For example, with keepPeerProfileStamp true and a stored stamp X,
                // settings.UpdatedAt becomes X. With no row it stays as it was, and with
                // keepPeerProfileStamp false it becomes DateTime.UtcNow.
                settings.UpdatedAt = keepPeerProfileStamp
                    ? (existing?.UpdatedAt ?? settings.UpdatedAt)
                    : DateTime.UtcNow;
                // When the table is empty, the caller's object is inserted exactly as given and
                // becomes tracked by the context. None of the trimming, defaults or clamping in
                // the else branch is applied on this path.
                if (existing == null)
                {
                    await _context.SalonSettings.AddAsync(settings).ConfigureAwait(false);
                }
                else
                {
                    // Copies the values field by field onto the tracked row, and the row's key is
                    // never touched. A SalonSettings property that has no assignment in this
                    // branch is saved on insert but never changed by an update.
                    existing.SalonName = settings.SalonName;
                    existing.Address = settings.Address;
                    existing.Phone = settings.Phone;
                    existing.TaxRatePercent = settings.TaxRatePercent;
                    existing.ChargeTax = settings.ChargeTax;
                    existing.Currency = settings.Currency;
                    existing.ReceiptFooter = settings.ReceiptFooter;
                    existing.ReceiptPolicyEnabled = settings.ReceiptPolicyEnabled;
                    // Text that is null, empty or only whitespace is stored as null, and anything
                    // else is trimmed. For example, "  abc " becomes "abc" and "   " becomes null.
                    // The same pattern repeats for the other nullable text fields below.
                    existing.ReceiptPolicyText = string.IsNullOrWhiteSpace(settings.ReceiptPolicyText)
                        ? null
                        : settings.ReceiptPolicyText.Trim();
                    existing.ReturnReasonAskEnabled = settings.ReturnReasonAskEnabled;
                    existing.ReturnReasonsJson = string.IsNullOrWhiteSpace(settings.ReturnReasonsJson)
                        ? null
                        : settings.ReturnReasonsJson.Trim();
                    existing.OpenTime = settings.OpenTime;
                    existing.CloseTime = settings.CloseTime;
                    existing.TurnRuleType = settings.TurnRuleType;
                    existing.TipRuleType = settings.TipRuleType;
                    existing.WeightTurnCount = settings.WeightTurnCount;
                    existing.WeightRevenue = settings.WeightRevenue;
                    existing.WeightCategoryMatch = settings.WeightCategoryMatch;
                    existing.WeightSpeed = settings.WeightSpeed;
                    existing.EnableLatePenalty = settings.EnableLatePenalty;
                    existing.LatePenaltyValue = settings.LatePenaltyValue;
                    existing.EnableFraudPrevention = settings.EnableFraudPrevention;
                    existing.HalfTurnPairingEnabled = settings.HalfTurnPairingEnabled;
                    existing.HalfTurnForfeitOnFull = settings.HalfTurnForfeitOnFull;
                    existing.HalfTurnRoundUpOnePointFive = settings.HalfTurnRoundUpOnePointFive;
                    // A blank Language falls back to "en", and a non-blank value is stored
                    // untrimmed.
                    existing.Language = string.IsNullOrWhiteSpace(settings.Language)
                        ? "en"
                        : settings.Language;
                    existing.AutoShiftCloseEnabled = settings.AutoShiftCloseEnabled;
                    existing.AutoShiftCloseGraceMinutes = settings.AutoShiftCloseGraceMinutes;
                    existing.AutoShiftCloseAllowOverride = settings.AutoShiftCloseAllowOverride;
                    existing.ShiftAbandonFollowUpEnabled = settings.ShiftAbandonFollowUpEnabled;
                    existing.BusinessHoursJson = settings.BusinessHoursJson;
                    existing.AllowClockInOnClosedDay = settings.AllowClockInOnClosedDay;
                    existing.TimeClockKioskEnabled = settings.TimeClockKioskEnabled;
                    existing.LateTechClientAlertEnabled = settings.LateTechClientAlertEnabled;
                    // A value of zero or less falls back to 15 minutes. For example, 0 or -3
                    // becomes 15, while 20 stays 20.
                    existing.LateTechClientAlertMinutes = settings.LateTechClientAlertMinutes <= 0
                        ? 15
                        : settings.LateTechClientAlertMinutes;
                    existing.GiftCertificatePrintEnabled = settings.GiftCertificatePrintEnabled;
                    existing.GiftCertificatePrinterName = settings.GiftCertificatePrinterName;
                    existing.GiftReceiptPrintEnabled = settings.GiftReceiptPrintEnabled;
                    existing.ReceiptPrinterName = settings.ReceiptPrinterName;
                    existing.InvoicePrinterName = string.IsNullOrWhiteSpace(settings.InvoicePrinterName)
                        ? null
                        : settings.InvoicePrinterName.Trim();
                    // The receipt type is normalized together with the receipt printer name, so
                    // the stored type can depend on both values.
                    existing.ReceiptType = ReceiptTypes.Normalize(
                        settings.ReceiptType,
                        settings.ReceiptPrinterName);
                    existing.ReceiptPaper = ReceiptPapers.Normalize(settings.ReceiptPaper);
                    existing.ReceiptFontSize = ReceiptFontSizes.Normalize(settings.ReceiptFontSize);
                    // Values of zero or less become 1, and larger values are capped at 3. For
                    // example, 5 becomes 3 and 2 stays 2.
                    existing.ReceiptCopies = settings.ReceiptCopies <= 0
                        ? 1
                        : Math.Clamp(settings.ReceiptCopies, 1, 3);
                    existing.PrintStoreCopy = settings.PrintStoreCopy;
                    existing.ShowSkuOnReceipt = settings.ShowSkuOnReceipt;
                    existing.GroupSimilarOnReceipt = settings.GroupSimilarOnReceipt;
                    existing.StorefrontEnabled = settings.StorefrontEnabled;
                    existing.StorefrontOfferPickup = settings.StorefrontOfferPickup;
                    existing.StorefrontOfferCurbside = settings.StorefrontOfferCurbside;
                    existing.StorefrontOfferShip = settings.StorefrontOfferShip;
                    // The storefront fees, free-shipping minimum and delivery radius are floored
                    // at 0, and positive values pass through unchanged.
                    existing.StorefrontShipFee = settings.StorefrontShipFee < 0
                        ? 0
                        : settings.StorefrontShipFee;
                    existing.StorefrontFreeShipMinimum = settings.StorefrontFreeShipMinimum < 0
                        ? 0
                        : settings.StorefrontFreeShipMinimum;
                    existing.StorefrontOfferDelivery = settings.StorefrontOfferDelivery;
                    existing.StorefrontDeliveryFee = settings.StorefrontDeliveryFee < 0
                        ? 0
                        : settings.StorefrontDeliveryFee;
                    existing.StorefrontDeliveryRadiusMiles = settings.StorefrontDeliveryRadiusMiles < 0
                        ? 0
                        : settings.StorefrontDeliveryRadiusMiles;
                    existing.StorefrontSlug = string.IsNullOrWhiteSpace(settings.StorefrontSlug)
                        ? null
                        : settings.StorefrontSlug.Trim();
                    existing.StorefrontPublicUrl = string.IsNullOrWhiteSpace(settings.StorefrontPublicUrl)
                        ? null
                        : settings.StorefrontPublicUrl.Trim();
                    existing.StorefrontLastPublishUtc = settings.StorefrontLastPublishUtc;
                    existing.StorefrontLastPublishStatus = settings.StorefrontLastPublishStatus;
                    existing.StorefrontHomeStamp = settings.StorefrontHomeStamp;
                    existing.StorefrontCatalogStamp = settings.StorefrontCatalogStamp;
                    existing.CustomerBanner = string.IsNullOrWhiteSpace(settings.CustomerBanner)
                        ? null
                        : settings.CustomerBanner.Trim();
                    existing.CustomerPrivacy = string.IsNullOrWhiteSpace(settings.CustomerPrivacy)
                        ? null
                        : settings.CustomerPrivacy.Trim();
                    existing.CustomerReturnPolicy = string.IsNullOrWhiteSpace(settings.CustomerReturnPolicy)
                        ? null
                        : settings.CustomerReturnPolicy.Trim();
                    existing.CustomerSlideshowJson = string.IsNullOrWhiteSpace(settings.CustomerSlideshowJson)
                        ? null
                        : settings.CustomerSlideshowJson.Trim();
                    existing.CustomerCategoryBannersJson = string.IsNullOrWhiteSpace(settings.CustomerCategoryBannersJson)
                        ? null
                        : settings.CustomerCategoryBannersJson.Trim();
                    existing.CustomerMerchJson = string.IsNullOrWhiteSpace(settings.CustomerMerchJson)
                        ? null
                        : settings.CustomerMerchJson.Trim();
                    existing.ReceiptSlogan = string.IsNullOrWhiteSpace(settings.ReceiptSlogan)
                        ? null
                        : settings.ReceiptSlogan.Trim();
                    existing.ReceiptLogoPath = string.IsNullOrWhiteSpace(settings.ReceiptLogoPath)
                        ? null
                        : settings.ReceiptLogoPath.Trim();
                    existing.ShowDateTimeOnReceipt = settings.ShowDateTimeOnReceipt;
                    existing.ShowCashierOnReceipt = settings.ShowCashierOnReceipt;
                    existing.MobileCheckoutPrintEnabled = settings.MobileCheckoutPrintEnabled;
                    existing.OvertimeWorkingClearEnabled = settings.OvertimeWorkingClearEnabled;
                    // A multiplier of zero or less falls back to 2.0. For example, 0 becomes 2.0
                    // and 1.5 stays 1.5.
                    existing.OvertimeWorkingClearMultiplier = settings.OvertimeWorkingClearMultiplier > 0
                        ? settings.OvertimeWorkingClearMultiplier
                        : 2.0;
                    existing.GiftCertificateOrientation = GiftCertificateOrientations.Normalize(
                        settings.GiftCertificateOrientation);
                    existing.GiftCertificateStyle = GiftCertificateStyles.Normalize(settings.GiftCertificateStyle);
                    existing.GiftCertificateCustomText = settings.GiftCertificateCustomText;
                    existing.GiftCertificateShowPolicy = settings.GiftCertificateShowPolicy;
                    existing.GiftCertificatePolicyKind = GiftCertificatePolicies.Normalize(
                        settings.GiftCertificatePolicyKind);
                    existing.GiftCertificatePolicyText = settings.GiftCertificatePolicyText;
                    existing.PayrollApiEnabled = settings.PayrollApiEnabled;
                    existing.PayrollApiPort = settings.PayrollApiPort;
                    existing.PayrollApiKey = settings.PayrollApiKey;
                    existing.CloudPayrollSyncEnabled = settings.CloudPayrollSyncEnabled;
                    existing.CloudPayrollPushSchedule = CloudPayrollPushSchedules.Normalize(settings.CloudPayrollPushSchedule);
                    existing.CloudPayrollPeriodMode = CloudPayrollPeriodModes.Normalize(settings.CloudPayrollPeriodMode);
                    // A blank nightly time falls back to "21:30". A non-blank string is stored as
                    // given, with no format check here.
                    existing.CloudPayrollNightlyTime = string.IsNullOrWhiteSpace(settings.CloudPayrollNightlyTime) ? "21:30" : settings.CloudPayrollNightlyTime;
                    existing.CloudPayrollStoreId = settings.CloudPayrollStoreId;
                    existing.CloudPayrollUsername = settings.CloudPayrollUsername;
                    existing.CloudPayrollPhone = settings.CloudPayrollPhone;
                    existing.CloudPayrollPasscode = settings.CloudPayrollPasscode;
                    existing.CloudPayrollLastPushUtc = settings.CloudPayrollLastPushUtc;
                    existing.CloudPayrollLastPushStatus = settings.CloudPayrollLastPushStatus;
                    existing.KioskLanUrl = settings.KioskLanUrl;
                    existing.KioskLanPin = settings.KioskLanPin;
                    existing.CloudSalonId = settings.CloudSalonId;
                    existing.OvertimeSettingsJson = settings.OvertimeSettingsJson;
                    existing.HolidayJson = settings.HolidayJson;
                    existing.PromotionJson = settings.PromotionJson;
                    existing.EnabledCheckoutPaymentsJson = settings.EnabledCheckoutPaymentsJson;
                    existing.PaymentRailsJson = settings.PaymentRailsJson;
                    existing.WeekStartsOn = settings.WeekStartsOn;
                    existing.AutoStartWithWindows = settings.AutoStartWithWindows;
                    existing.ScheduledShutdownEnabled = settings.ScheduledShutdownEnabled;
                    // The shutdown, wake and power-mode fields use the same blank-to-default rule:
                    // "21:00", "08:45" and "Sleep" for blank strings. The warning and postpone
                    // minutes fall back to 5 and 15 when they are zero or less.
                    existing.ScheduledShutdownTime = string.IsNullOrWhiteSpace(settings.ScheduledShutdownTime)
                        ? "21:00"
                        : settings.ScheduledShutdownTime;
                    existing.ShutdownWarningMinutes = settings.ShutdownWarningMinutes <= 0
                        ? 5
                        : settings.ShutdownWarningMinutes;
                    existing.ShutdownPostponeMinutes = settings.ShutdownPostponeMinutes <= 0
                        ? 15
                        : settings.ShutdownPostponeMinutes;
                    existing.PowerOffMode = string.IsNullOrWhiteSpace(settings.PowerOffMode)
                        ? "Sleep"
                        : settings.PowerOffMode;
                    existing.ScheduledWakeEnabled = settings.ScheduledWakeEnabled;
                    existing.ScheduledWakeTime = string.IsNullOrWhiteSpace(settings.ScheduledWakeTime)
                        ? "08:45"
                        : settings.ScheduledWakeTime;
                    existing.SkipClosedDayPower = settings.SkipClosedDayPower;
                    existing.WindowsPowerFallbackEnabled = settings.WindowsPowerFallbackEnabled;
                    existing.KioskLockEnabled = settings.KioskLockEnabled;
                    existing.CustomerDisplayEnabled = settings.CustomerDisplayEnabled;
                    existing.CustomerDisplayShowPromos = settings.CustomerDisplayShowPromos;
                    existing.CustomerDisplayShowFacebookQr = settings.CustomerDisplayShowFacebookQr;
                    existing.CustomerDisplayShowCart = settings.CustomerDisplayShowCart;
                    existing.CustomerDisplayFacebookUrl = string.IsNullOrWhiteSpace(settings.CustomerDisplayFacebookUrl)
                        ? null
                        : settings.CustomerDisplayFacebookUrl.Trim();
                    existing.StationLanSyncEnabled = settings.StationLanSyncEnabled;
                    existing.ProductLabelJson = settings.ProductLabelJson;
                    existing.PhotoRoomApiKey = string.IsNullOrWhiteSpace(settings.PhotoRoomApiKey)
                        ? null
                        : settings.PhotoRoomApiKey.Trim();
                    existing.PhotoRoomRemoveBackground = settings.PhotoRoomRemoveBackground;
                    existing.KickDrawer = settings.KickDrawer;
                    existing.ManagerPinRequired = settings.ManagerPinRequired;
                    // Clamps the discount cap to the range 0–100. For example, -5 becomes 0, 150
                    // becomes 100, and 40 stays 40.
                    existing.CashierDiscountCapPercent = settings.CashierDiscountCapPercent < 0
                        ? 0
                        : (settings.CashierDiscountCapPercent > 100 ? 100 : settings.CashierDiscountCapPercent);
                    existing.SmsReceiptAsk = settings.SmsReceiptAsk;
                    existing.OpeningFloat = settings.OpeningFloat;
                    existing.LastDrawerExpected = settings.LastDrawerExpected;
                    existing.LastDrawerCounted = settings.LastDrawerCounted;
                    existing.LastDrawerVariance = settings.LastDrawerVariance;
                    existing.BackupEnabled = settings.BackupEnabled;
                    existing.BackupFolder = string.IsNullOrWhiteSpace(settings.BackupFolder)
                        ? null
                        : settings.BackupFolder.Trim();
                    existing.BackupLastUtc = settings.BackupLastUtc;
                    existing.BackupLastStatus = settings.BackupLastStatus;
                    existing.LastDayCloseAt = settings.LastDayCloseAt;
                    existing.ShelfLoadedUtc = settings.ShelfLoadedUtc;
                    existing.ReceiptCodeFormat = ReceiptTicketCodes.Normalize(settings.ReceiptCodeFormat);
                    existing.MobileClockSecurityJson = settings.MobileClockSecurityJson;
                    // This is the value already decided by the keepPeerProfileStamp choice above,
                    // copied onto the row.
                    existing.UpdatedAt = settings.UpdatedAt;
                }
                // The delegate ignores the token it receives and calls SaveChangesAsync without
                // one.
                await SalonSqlite.RetryAsync(
                        _ => _context.SaveChangesAsync(),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                // After an update the cache takes the tracked row, which holds the normalized
                // values. The caller's object keeps whatever it was passed with, apart from
                // UpdatedAt. After an insert the cache takes the inserted object itself.
                Remember(existing ?? settings);
            });

        /// <summary>
        /// Sets ShelfLoadedUtc and UpdatedAt to the same given instant. When no row exists it
        /// returns without saving and leaves the cache unchanged.
        /// </summary>
        public Task MarkShelfLoadedAsync(DateTime utc)
            => _gate.RunAsync(async () =>
            {
                var existing = await _context.SalonSettings
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                if (existing == null) return;
                existing.ShelfLoadedUtc = utc;
                existing.UpdatedAt = utc;
                await SalonSqlite.RetryAsync(
                        _ => _context.SaveChangesAsync(),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                Remember(existing);
            });

        /// <summary>
        /// Sets UpdatedAt to DateTime.MinValue, the smallest DateTime, so any real timestamp
        /// compares later than this row's stamp. As in the other single-field writers, an empty
        /// table means nothing is saved or cached.
        /// </summary>
        public Task MarkAwaitingPeerProfileAsync()
            => _gate.RunAsync(async () =>
            {
                var existing = await _context.SalonSettings
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                if (existing == null) return;
                existing.UpdatedAt = DateTime.MinValue;
                await SalonSqlite.RetryAsync(
                        _ => _context.SaveChangesAsync(),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                Remember(existing);
            });

        /// <summary>
        /// Changes only ChargeTax. Unlike the other writers, it leaves UpdatedAt as it was, and it
        /// does nothing when no row exists.
        /// </summary>
        public Task SaveChargeTaxAsync(bool chargeTax)
            => _gate.RunAsync(async () =>
            {
                var existing = await _context.SalonSettings
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                if (existing == null) return;
                existing.ChargeTax = chargeTax;
                await SalonSqlite.RetryAsync(
                        _ => _context.SaveChangesAsync(),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                Remember(existing);
            });
    }
}
