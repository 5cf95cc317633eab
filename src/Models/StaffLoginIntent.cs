namespace dalsaNo.Models;

/// <summary>What the kiosk does right after a staff member signs in.</summary>
public enum StaffLoginIntent
{
    /// <summary>Decide from the passcode.</summary>
    Auto = 0,

    /// <summary>Clock in.</summary>
    ClockIn = 1,

    /// <summary>Scan a sale ticket.</summary>
    ScanTicket = 2,

    /// <summary>Open admin tools.</summary>
    Dashboard = 3,

    /// <summary>Start a new sale.</summary>
    ManualSale = 4,
}
