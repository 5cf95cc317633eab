namespace dalsaNo.Services.StationSync;

/// <summary>
/// Plain carrier of salon-wide settings for station sync, with no logic; one instance holds
/// everything from receipt text to payroll and storefront options.
/// </summary>
public sealed class StationSettingsDto
{
    public string SalonName { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// Defaults apply when a sender omits a value: USD currency, receipt policy and return-reason
    /// prompt on, "en" language and weeks starting Sunday.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public decimal TaxRatePercent { get; set; }
    public string ReceiptFooter { get; set; } = string.Empty;
    public bool ReceiptPolicyEnabled { get; set; } = true;
    public string? ReceiptPolicyText { get; set; }
    public string? ReceiptFontSize { get; set; }
    public bool ReturnReasonAskEnabled { get; set; } = true;
    /// <summary>
    /// Return reasons, business hours, holidays and enabled payments travel as JSON strings.
    /// </summary>
    public string? ReturnReasonsJson { get; set; }
    public decimal CashierDiscountCapPercent { get; set; }
    public TimeSpan OpenTime { get; set; }
    public TimeSpan CloseTime { get; set; }
    public string? BusinessHoursJson { get; set; }
    public string? HolidayJson { get; set; }
    public string Language { get; set; } = "en";
    public string WeekStartsOn { get; set; } = "Sunday";
    public string? EnabledCheckoutPaymentsJson { get; set; }
    public string? CloudSalonId { get; set; }
    public bool CloudPayrollSyncEnabled { get; set; }
    /// <summary>
    /// The cloud payroll schedule, period mode and nightly time are carried as strings.
    /// </summary>
    public string? CloudPayrollPushSchedule { get; set; }
    public string? CloudPayrollPeriodMode { get; set; }
    public string? CloudPayrollNightlyTime { get; set; }
    public string? CloudPayrollStoreId { get; set; }
    public string? CloudPayrollUsername { get; set; }
    public string? CloudPayrollPhone { get; set; }
    public string? CloudPayrollPasscode { get; set; }
    public bool StorefrontEnabled { get; set; }
    public string? StorefrontSlug { get; set; }
    public string? StorefrontPublicUrl { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? ShelfLoadedUtc { get; set; }
}
