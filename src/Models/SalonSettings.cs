/*
 * Holds one store's configuration. This covers receipt layout and printing, return policy, tipping
 * and turn rules, shift closing, payroll and cloud sync, the power schedule, the customer display,
 * the storefront, and day-close drawer figures. Receipt delivery, paper, font size and ticket code
 * are stored as text codes. ReceiptTypes, ReceiptPapers, ReceiptFontSizes and ReceiptTicketCodes
 * accept these codes and normalize them. Lists and structured options are kept as JSON text in
 * string fields. Copy returns a member-wise duplicate of the whole object.
 */
namespace dalsaNo.Models;

public class SalonSettings
{
    public int Id { get; set; }
    public string SalonName { get; set; } = "brameTia POS";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public decimal TaxRatePercent { get; set; }
    public bool ChargeTax { get; set; } = true;
    /// <summary>
    /// Currency is stored as text and defaults to USD.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public string ReceiptFooter { get; set; } = "Thank you for shopping with us!";

    /// <summary>Default returns/exchanges policy lines on the printed receipt.</summary>
    public bool ReceiptPolicyEnabled { get; set; } = true;

    /// <summary>
    /// The default policy is five lines of text separated by \n characters. ReceiptPolicyEnabled
    /// above controls it separately from this text.
    /// </summary>
    public string? ReceiptPolicyText { get; set; } =
        "RETURNS & EXCHANGES\n" +
        "Bring this receipt within 14 days.\n" +
        "Unused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\n" +
        "Open cosmetics, used tools, and clearance items are final sale.\n" +
        "No cash refund without this receipt. Manager approval required for exceptions.";

    /// <summary>Prompt for a return reason when processing a refund.</summary>
    public bool ReturnReasonAskEnabled { get; set; } = true;

    /// <summary>JSON array of preset return reasons.</summary>
    public string? ReturnReasonsJson { get; set; }
    /// <summary>
    /// Store hours default to 9:00 and 19:00, stored as time-of-day spans.
    /// </summary>
    public TimeSpan OpenTime { get; set; } = new TimeSpan(9, 0, 0);
    public TimeSpan CloseTime { get; set; } = new TimeSpan(19, 0, 0);
    public TipRuleType TipRuleType { get; set; }
    /// <summary>
    /// Turn assignment defaults to the hybrid smart mode. TipRuleType keeps its type's default
    /// value.
    /// </summary>
    public TurnRuleType TurnRuleType { get; set; } = TurnRuleType.HybridSmartMode;
    /// <summary>
    /// The four smart-mode weights default to 0.4, 0.3, 0.2 and 0.1, which sum to 1.0. Nothing in
    /// this class checks that edited weights still add up.
    /// </summary>
    public double WeightTurnCount { get; set; } = 0.4;
    public double WeightRevenue { get; set; } = 0.3;
    public double WeightCategoryMatch { get; set; } = 0.2;
    public double WeightSpeed { get; set; } = 0.1;
    /// <summary>
    /// Defaults to 0.15, while EnableLatePenalty defaults to off.
    /// </summary>
    public double LatePenaltyValue { get; set; } = 0.15;
    public bool EnableLatePenalty { get; set; }
    public bool EnableFraudPrevention { get; set; } = true;
    public string Language { get; set; } = "en";
    /// <summary>
    /// Half-turn pairing and round-up default off. Forfeit-on-full defaults on.
    /// </summary>
    public bool HalfTurnPairingEnabled { get; set; }
    public bool HalfTurnRoundUpOnePointFive { get; set; }
    public bool HalfTurnForfeitOnFull { get; set; } = true;
    /// <summary>
    /// Automatic shift close defaults off, with a 15-minute grace period and manager override
    /// allowed.
    /// </summary>
    public bool AutoShiftCloseEnabled { get; set; }
    public int AutoShiftCloseGraceMinutes { get; set; } = 15;
    public bool AutoShiftCloseAllowOverride { get; set; } = true;
    public bool ShiftAbandonFollowUpEnabled { get; set; } = true;
    /// <summary>
    /// Per-day hours are kept as JSON text, separate from the single OpenTime and CloseTime values.
    /// </summary>
    public string? BusinessHoursJson { get; set; }
    public bool AllowClockInOnClosedDay { get; set; } = true;
    public bool TimeClockKioskEnabled { get; set; }
    public bool LateTechClientAlertEnabled { get; set; }
    /// <summary>
    /// Threshold in minutes, default 15. The alert itself defaults off.
    /// </summary>
    public int LateTechClientAlertMinutes { get; set; } = 15;
    public bool GiftCertificatePrintEnabled { get; set; }
    public string? GiftCertificatePrinterName { get; set; }
    /// <summary>
    /// Gift receipts default on, but gift certificate printing defaults off.
    /// </summary>
    public bool GiftReceiptPrintEnabled { get; set; } = true;
    /// <summary>
    /// Printer names are free text. ReceiptTypes.Normalize turns an unrecognized stored type into
    /// AUTO when a receipt printer name is present, and into NONE when it is not.
    /// </summary>
    public string? ReceiptPrinterName { get; set; }
    public string? InvoicePrinterName { get; set; }
    public bool PrintStoreCopy { get; set; }
    public bool ShowSkuOnReceipt { get; set; }
    public string? ReceiptSlogan { get; set; }
    public string? ReceiptLogoPath { get; set; }
    public string? GiftCertificateCustomText { get; set; }
    /// <summary>
    /// Certificate layout, style and policy kind are plain strings defaulting to Portrait, Classic
    /// and Standard. They are not validated here.
    /// </summary>
    public string GiftCertificateOrientation { get; set; } = "Portrait";
    public string GiftCertificateStyle { get; set; } = "Classic";
    public bool GiftCertificateShowPolicy { get; set; } = true;
    public string? GiftCertificatePolicyKind { get; set; } = "Standard";
    public string? GiftCertificatePolicyText { get; set; }
    public bool PayrollApiEnabled { get; set; }
    /// <summary>
    /// Plain int with no range check here. It is paired with PayrollApiEnabled, which defaults off.
    /// </summary>
    public int PayrollApiPort { get; set; } = 5088;
    public string? PayrollApiKey { get; set; }
    /// <summary>80mm receipt delivery (see <see cref="ReceiptTypes"/>).</summary>
    public string ReceiptType { get; set; } = ReceiptTypes.None;

    /// <summary>Physical paper the receipt is built for (see <see cref="ReceiptPapers"/>).</summary>
    public string ReceiptPaper { get; set; } = ReceiptPapers.Thermal80;

    /// <summary>Receipt text size (see <see cref="ReceiptFontSizes"/>).</summary>
    public string ReceiptFontSize { get; set; } = ReceiptFontSizes.Normal;

    /// <summary>Copies per transaction.</summary>
    public int ReceiptCopies { get; set; } = 1;

    /// <summary>Merge duplicate items into one line with qty.</summary>
    public bool GroupSimilarOnReceipt { get; set; } = true;

    /// <summary>Print the date and time on the receipt.</summary>
    public bool ShowDateTimeOnReceipt { get; set; } = true;

    /// <summary>Print the cashier name on the receipt.</summary>
    public bool ShowCashierOnReceipt { get; set; } = true;

    /// <summary>Print a receipt when a storefront / mobile order is confirmed and paid.</summary>
    public bool MobileCheckoutPrintEnabled { get; set; } = true;

    /// <summary>Whether a working clear-out is paid as overtime.</summary>
    public bool OvertimeWorkingClearEnabled { get; set; } = true;

    /// <summary>Pay multiplier for a working clear-out.</summary>
    public double OvertimeWorkingClearMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Backup defaults on. BackupLastUtc and BackupLastStatus hold the last run's UTC time and its
    /// result text, and both are null before any run.
    /// </summary>
    public bool BackupEnabled { get; set; } = true;
    public string? BackupFolder { get; set; }
    public DateTime? BackupLastUtc { get; set; }
    public string? BackupLastStatus { get; set; }
    /// <summary>
    /// Cloud payroll account fields. Sync defaults off, and the last push is recorded as a UTC time
    /// plus status text.
    /// </summary>
    public string? CloudPayrollStoreId { get; set; }
    public bool CloudPayrollSyncEnabled { get; set; }
    public string? CloudPayrollUsername { get; set; }
    public string? CloudPayrollPhone { get; set; }
    public string? CloudPayrollPasscode { get; set; }
    public DateTime? CloudPayrollLastPushUtc { get; set; }
    public string? CloudPayrollLastPushStatus { get; set; }
    /// <summary>
    /// Schedule, period mode, nightly time and week start are stored as text, defaulting to
    /// DayClose, Weekly, "21:30" and Sunday.
    /// </summary>
    public string CloudPayrollPushSchedule { get; set; } = "DayClose";
    public string? CloudPayrollPeriodMode { get; set; } = "Weekly";
    public string? CloudPayrollNightlyTime { get; set; } = "21:30";
    public string? WeekStartsOn { get; set; } = "Sunday";

    /// <summary>JSON list of payment method codes enabled at checkout.</summary>
    public string? PaymentRailsJson { get; set; }
    /// <summary>
    /// A second JSON list field for checkout payments, stored next to PaymentRailsJson.
    /// </summary>
    public string? EnabledCheckoutPaymentsJson { get; set; }

    /// <summary>LAN tablet URL and optional PIN.</summary>
    public string? KioskLanUrl { get; set; }
    /// <summary>
    /// Null means no PIN is stored.
    /// </summary>
    public string? KioskLanPin { get; set; }

    /// <summary>Cloud storefront salon id.</summary>
    public string? CloudSalonId { get; set; }
    /// <summary>
    /// Overtime, holiday and promotion options are kept as JSON text. Null means nothing is saved.
    /// </summary>
    public string? OvertimeSettingsJson { get; set; }
    public string? HolidayJson { get; set; }
    public string? PromotionJson { get; set; }

    public bool AutoStartWithWindows { get; set; }
    public bool ScheduledShutdownEnabled { get; set; }
    /// <summary>
    /// Times are "HH:mm" text, defaulting to 21:00 for shutdown and 08:45 for wake. The warning and
    /// postpone values default to 5 and 15 minutes.
    /// </summary>
    public string ScheduledShutdownTime { get; set; } = "21:00";
    public int ShutdownWarningMinutes { get; set; } = 5;
    public int ShutdownPostponeMinutes { get; set; } = 15;
    /// <summary>
    /// Power-off action is stored as text and defaults to Sleep.
    /// </summary>
    public string PowerOffMode { get; set; } = "Sleep";
    public bool ScheduledWakeEnabled { get; set; }
    public string ScheduledWakeTime { get; set; } = "08:45";
    /// <summary>
    /// Closed-day skip and the power fallback default on. Scheduled shutdown, wake and kiosk lock
    /// default off.
    /// </summary>
    public bool SkipClosedDayPower { get; set; } = true;
    public bool WindowsPowerFallbackEnabled { get; set; } = true;
    public bool KioskLockEnabled { get; set; }

    /// <summary>
    /// The customer display defaults off, but its promo, QR and cart options default on, so
    /// enabling it starts with all three set.
    /// </summary>
    public bool CustomerDisplayEnabled { get; set; }
    public bool CustomerDisplayShowPromos { get; set; } = true;
    public bool CustomerDisplayShowFacebookQr { get; set; } = true;
    public bool CustomerDisplayShowCart { get; set; } = true;
    public string? CustomerDisplayFacebookUrl { get; set; }

    /// <summary>
    /// Mobile clock security options are kept as JSON text.
    /// </summary>
    public string? MobileClockSecurityJson { get; set; }
    /// <summary>
    /// Syncing between stations over the LAN defaults on.
    /// </summary>
    public bool StationLanSyncEnabled { get; set; } = true;
    /// <summary>
    /// Product label options are kept as JSON text.
    /// </summary>
    public string? ProductLabelJson { get; set; }
    public string? PhotoRoomApiKey { get; set; }
    /// <summary>
    /// Background removal defaults on and is stored next to its API key field.
    /// </summary>
    public bool PhotoRoomRemoveBackground { get; set; } = true;
    /// <summary>
    /// Defaults to 0, with no range check here.
    /// </summary>
    public decimal CashierDiscountCapPercent { get; set; }
    /// <summary>
    /// Drawer kick, manager PIN and the SMS receipt prompt all default on.
    /// </summary>
    public bool KickDrawer { get; set; } = true;
    public bool ManagerPinRequired { get; set; } = true;
    public bool SmsReceiptAsk { get; set; } = true;

    /// <summary>
    /// The storefront defaults off. Pickup and curbside default on, shipping and delivery default
    /// off, and fees, free-ship minimum and delivery radius all start at 0.
    /// </summary>
    public bool StorefrontEnabled { get; set; }
    public bool StorefrontOfferPickup { get; set; } = true;
    public bool StorefrontOfferCurbside { get; set; } = true;
    public bool StorefrontOfferShip { get; set; }
    public decimal StorefrontShipFee { get; set; }
    public decimal StorefrontFreeShipMinimum { get; set; }
    public bool StorefrontOfferDelivery { get; set; }
    public decimal StorefrontDeliveryFee { get; set; }
    public decimal StorefrontDeliveryRadiusMiles { get; set; }
    /// <summary>
    /// Slug, public URL, last publish result and content stamps are nullable. Null means not yet
    /// set.
    /// </summary>
    public string? StorefrontSlug { get; set; }
    public string? StorefrontPublicUrl { get; set; }
    public DateTime? StorefrontLastPublishUtc { get; set; }
    public string? StorefrontLastPublishStatus { get; set; }
    public string? StorefrontHomeStamp { get; set; }
    public string? StorefrontCatalogStamp { get; set; }
    /// <summary>
    /// Customer-facing banner and policy texts, with slideshow, category banners and merchandise
    /// kept as JSON text.
    /// </summary>
    public string? CustomerBanner { get; set; }
    public string? CustomerPrivacy { get; set; }
    public string? CustomerReturnPolicy { get; set; }
    public string? CustomerSlideshowJson { get; set; }
    public string? CustomerCategoryBannersJson { get; set; }
    public string? CustomerMerchJson { get; set; }

    /// <summary>Drawer cash at day open — seeds the expected drawer at close.</summary>
    public decimal OpeningFloat { get; set; }
    /// <summary>
    /// The last drawer close is kept as three separate stored values. Nothing here derives the
    /// variance from the expected and counted amounts.
    /// </summary>
    public decimal LastDrawerExpected { get; set; }
    public decimal LastDrawerCounted { get; set; }
    public decimal LastDrawerVariance { get; set; }

    /// <summary>When the day was last closed.</summary>
    public DateTime? LastDayCloseAt { get; set; }

    /// <summary>JSON string array of employee <c>SyncId</c>s removed locally.</summary>
    public string? RemovedEmployeeSyncIdsJson { get; set; }

    /// <summary>UTC stamp of when the bundled shelf rows were loaded.</summary>
    public DateTime? ShelfLoadedUtc { get; set; }

    /// <summary>Shallow copy of these settings.</summary>
    public SalonSettings Copy() => (SalonSettings)MemberwiseClone();

    /// <summary>Ticket code format on the printed cashier receipt (see
    /// <see cref="ReceiptTicketCodes"/>).</summary>
    public string ReceiptCodeFormat { get; set; } = ReceiptTicketCodes.Qr;
    /// <summary>
    /// Set to UTC when the object is created. Nothing in this class refreshes it when a property
    /// changes.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
