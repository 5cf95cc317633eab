namespace dalsaNo.Models;

/// <summary>
/// A member of staff: who they are, what they do day-to-day, how they are
/// paid.
/// </summary>
public class Employee
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Address { get; set; }

    /// <summary>Free text ("Stylist", "Barber", "Cashier", "Manager") rather than an enum.</summary>
    public string Position { get; set; } = "Cashier";

    /// <summary>What this person can do in the app day to day.</summary>
    public EmployeeRole Role { get; set; }

    /// <summary>
    /// SalaryAmount sits beside HourlyRate and MonthlySalary; which one applies depends on
    /// SalaryType.
    /// </summary>
    public SalaryType SalaryType { get; set; }
    public decimal SalaryAmount { get; set; }

    /// <summary>Per-hour pay rate.</summary>
    public decimal HourlyRate { get; set; }

    /// <summary>Monthly salary.</summary>
    public decimal MonthlySalary { get; set; }

    public decimal CommissionPercent { get; set; }

    public DateTime StartDate { get; set; } = DateTime.Today;
    /// <summary>
    /// Holds a hash, not the passcode; an empty string means none is set.
    /// </summary>
    public string PasscodeHash { get; set; } = string.Empty;
    public string LoginQrToken { get; set; } = string.Empty;
    public bool AllowOwnBatch { get; set; }
    public TaxForm TaxForm { get; set; }
    public bool IsActive { get; set; } = true;

    // Extended Payroll Settings
    public bool SmsNotifyEnabled { get; set; }
    public DateTime? DayOffOn { get; set; }
    public string? WorkScheduleJson { get; set; }
    /// <summary>Extra permission flags, stored as JSON.</summary>
    public string? PermissionsJson { get; set; }
    public int SkillLevel { get; set; } = 1;

    // Avatar and face login
    public string? AvatarImagePath { get; set; }
    public string? FaceTemplatePath { get; set; }
    public bool FaceEnrolled { get; set; }
    public bool WorksOnFloor { get; set; }
    /// <summary>
    /// Technician and Receptionist both display as "Cashier"; any role not listed shows its enum
    /// name.
    /// </summary>
    public string RoleLabel => Role switch
    {
        EmployeeRole.Technician or EmployeeRole.Receptionist => "Cashier",
        EmployeeRole.Helper => "Stock",
        EmployeeRole.Manager => "Manager",
        EmployeeRole.Owner => "Owner",
        _ => Role.ToString(),
    };

    /// <summary>
    /// Floor staff by role, or anyone else flagged WorksOnFloor, such as a manager who also serves.
    /// </summary>
    public bool IsFloorStaff =>
        Role is EmployeeRole.Technician or EmployeeRole.Receptionist
        || WorksOnFloor;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");

    public ICollection<EmployeeDailyStatus> DailyStatuses { get; set; } = new List<EmployeeDailyStatus>();
}
