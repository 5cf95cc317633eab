namespace dalsaNo.Services.Payroll;

/// <summary>The labor sheet for one period: a row per staff member with their clock days.</summary>
public sealed class LaborPrintBoard
{
    public DateTime From { get; init; } = DateTime.Today;
    public DateTime To { get; init; } = DateTime.Today;
    public string StoreName { get; init; } = string.Empty;
    public decimal TotalHours { get; init; }
    public decimal TotalSales { get; init; }
    public decimal TotalCommission { get; init; }
    public int PeopleCount { get; init; }
    public IReadOnlyList<LaborPrintStaffRow> Staff { get; init; } = Array.Empty<LaborPrintStaffRow>();
}

/// <summary>One staff member on the labor sheet: hours (regular and weekly overtime), sales and commission.</summary>
public sealed class LaborPrintStaffRow
{
    public int EmployeeId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    /// <summary>"W-2" or "1099".</summary>
    public string TaxForm { get; init; } = string.Empty;
    public decimal Hours { get; init; }
    public decimal RegularHours { get; init; }
    public decimal OvertimeHours { get; init; }
    public decimal HourlyRate { get; init; }
    public decimal MonthlySalary { get; init; }
    public string PayType { get; init; } = string.Empty;
    public decimal Sales { get; init; }
    public decimal CommissionPercent { get; init; }
    public decimal Commission { get; init; }
    public int Tickets { get; init; }
    public IReadOnlyList<LaborPrintDayRow> Days { get; init; } = Array.Empty<LaborPrintDayRow>();
}

/// <summary>One clock day; BreakMinutes is edited on the Labor tab and saved with Save break.</summary>
public sealed class LaborPrintDayRow
{
    public int EmployeeId { get; init; }
    public DateTime Date { get; init; }
    public DateTime? ClockIn { get; init; }
    public DateTime? ClockOut { get; init; }
    public decimal Hours { get; init; }
    public int BreakMinutes { get; set; }
    public string Status { get; init; } = string.Empty;
}
