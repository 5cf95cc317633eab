namespace dalsaNo.Models;

/// <summary>
/// A single day's clock-in / clock-out for one employee, plus how much of
/// that day was break, and the day's turn, tip and revenue totals.
/// </summary>
public class EmployeeDailyStatus
{
    public int Id { get; set; }

    public int EmployeeId { get; set; }
    /// <summary>
    /// Navigation to the owning employee; the null-forgiving default assumes EF Core loads or sets
    /// it.
    /// </summary>
    public Employee Employee { get; set; } = null!;

    /// <summary>
    /// The day this row covers; LoginTime and LogoutTime are the clock times within it.
    /// </summary>
    public DateTime Date { get; set; }

    public DateTime? LoginTime { get; set; }
    public DateTime? LogoutTime { get; set; }

    public int BreakMinutes { get; set; }
    /// <summary>
    /// Stored alongside BreakMinutes rather than derived from the login and logout times.
    /// </summary>
    public int WorkedMinutes { get; set; }

    public decimal TotalTurns { get; set; }
    /// <summary>
    /// Turn counts are decimal so half turns can be tracked; PendingHalfTurn holds one not yet
    /// added to TotalTurns.
    /// </summary>
    public decimal PendingHalfTurn { get; set; }
    public decimal TotalTips { get; set; }
    public bool IsOnBreak { get; set; }
    public decimal TotalRevenue { get; set; }
    public int TotalDurationMinutes { get; set; }
    public double AverageDurationMinutes { get; set; }
    public DateTime? LastTurnTime { get; set; }
    public bool IsLateArrival { get; set; }
    public bool IsEarlyLeave { get; set; }
}
