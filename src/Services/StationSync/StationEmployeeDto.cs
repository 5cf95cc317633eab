/*
 * Plain carrier of one employee for station sync, keyed by SyncId, with no logic.
 */
namespace dalsaNo.Services.StationSync;

public sealed class StationEmployeeDto
{
    public string SyncId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Position { get; set; } = "Cashier";
    public string? Phone { get; set; }
    /// <summary>
    /// Role, SalaryType and TaxForm are carried as plain ints.
    /// </summary>
    public int Role { get; set; }
    public int SalaryType { get; set; }
    public decimal HourlyRate { get; set; }
    public decimal MonthlySalary { get; set; }
    public decimal CommissionPercent { get; set; }
    public bool AllowOwnBatch { get; set; }
    public int TaxForm { get; set; }
    public DateTime StartDate { get; set; }
    public bool IsActive { get; set; }
    public bool SmsNotifyEnabled { get; set; }
    /// <summary>
    /// The work schedule travels as a JSON string.
    /// </summary>
    public string? WorkScheduleJson { get; set; }
    /// <summary>
    /// The passcode and login token fields default to empty strings rather than null.
    /// </summary>
    public string PasscodeHash { get; set; } = string.Empty;
    public string LoginQrToken { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
