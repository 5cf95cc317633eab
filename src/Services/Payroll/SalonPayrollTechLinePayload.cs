/*
 * Holds one technician's period figures as sent in the export payload, filled by ExportAsync from
 * a print-board row.
 */
namespace dalsaNo.Services.Payroll;

/// <summary>One staff row in a <see cref="SalonPayrollExportPayload"/>.</summary>
public sealed class SalonPayrollTechLinePayload
{
    public int NailTechId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string PayType { get; set; } = string.Empty;
    public decimal RegularHours { get; set; }
    public decimal OvertimeHours { get; set; }
    public decimal HourlyRate { get; set; }
    public decimal MonthlySalary { get; set; }
    /// <summary>
    /// ExportAsync sets this and CompletedAppointments to the same count of sale orders for the
    /// period.
    /// </summary>
    public int CompletedVisits { get; set; }
    public int CompletedAppointments { get; set; }
    public decimal ServiceRevenueTotal { get; set; }
    public decimal CommissionAmount { get; set; }
    /// <summary>
    /// ExportAsync sets both tip totals to zero.
    /// </summary>
    public decimal TipCashTotal { get; set; }
    public decimal TipCardTotal { get; set; }
    public decimal AdjustmentAmount { get; set; }
    public bool AutoClosed { get; set; }
    public string Source { get; set; } = "dalsaNo";
}
