namespace dalsaNo.Services.Payroll;

/// <summary>
/// Build / apply / print the salon labor payroll payload
/// (same ledger, PC to PC via MySQL payroll export, never migrations).
/// </summary>
public interface IPayrollLaborExportService
{
    /// <summary>
    /// periodStart and periodEnd bound the pay period that is exported.
    /// </summary>
    Task<SalonPayrollExportPayload> ExportAsync(DateTime periodStart, DateTime periodEnd);
    /// <summary>
    /// storeName may be null.
    /// </summary>
    Task<LaborPrintBoard> BuildPrintBoardAsync(DateTime periodStart, DateTime periodEnd, string? storeName = null);
}
