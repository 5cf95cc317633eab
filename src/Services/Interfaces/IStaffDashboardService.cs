using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Ambiguous is set only through Fail; Match sets only Employee and leaves Message empty.
/// </summary>
public sealed class StaffPinResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public Employee? Employee { get; init; }
    public IReadOnlyList<Employee>? Ambiguous { get; init; }

    public static StaffPinResult Fail(string message, IReadOnlyList<Employee>? ambiguous = null) =>
        new() { Ok = false, Message = message, Ambiguous = ambiguous };

    public static StaffPinResult Match(Employee employee) => new() { Ok = true, Employee = employee };
}

/// <summary>
/// Each factory sets at most one routing flag: Dashboard none, FloorNotice ReturnToFloor,
/// TicketScan OpenTicketScan. Fail sets Ok false and no Employee.
/// </summary>
public sealed class StaffArrivalResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool OpenTicketScan { get; init; }
    /// <summary>Return to Sell/floor after showing (front-desk quick clock-in).</summary>
    public bool ReturnToFloor { get; init; }
    public bool JustClockedIn { get; init; }
    public Employee? Employee { get; init; }
    public IReadOnlyList<Employee>? Ambiguous { get; init; }

    public static StaffArrivalResult Fail(string message, IReadOnlyList<Employee>? ambiguous = null) =>
        new() { Ok = false, Message = message, Ambiguous = ambiguous };

    public static StaffArrivalResult Dashboard(Employee employee, string message, bool justClockedIn = false) =>
        new() { Ok = true, Message = message, Employee = employee, JustClockedIn = justClockedIn };

    public static StaffArrivalResult FloorNotice(Employee employee, string message, bool justClockedIn = false) =>
        new() { Ok = true, Message = message, ReturnToFloor = true, Employee = employee, JustClockedIn = justClockedIn };

    /// <summary>
    /// Unlike the other factories, justClockedIn is required here and comes before message.
    /// </summary>
    public static StaffArrivalResult TicketScan(Employee employee, bool justClockedIn, string message) =>
        new() { Ok = true, Message = message, OpenTicketScan = true, JustClockedIn = justClockedIn, Employee = employee };
}
