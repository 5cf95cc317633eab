namespace dalsaNo.Services.Payroll;

/// <summary>The labor package one shop uploads for a pay period: one line per staff member.</summary>
public sealed class SalonPayrollExportPayload
{
    public DateOnly PeriodStart { get; set; }
    public DateOnly PeriodEnd { get; set; }
    public string SalonTimeZoneId { get; set; } = string.Empty;
    public DateTimeOffset ExportedUtc { get; set; }
    public List<SalonPayrollTechLinePayload> Technicians { get; set; } = new();
}
