using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Session state, roles and sign-in flows for staff.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Null while signed out.
    /// </summary>
    Employee? CurrentEmployee { get; }
    EmployeeDailyStatus? CurrentDailyStatus { get; }
    bool IsAuthenticated { get; }
    bool IsOwner { get; }
    bool IsOwnerOrManager { get; }
    bool CanManageStaff { get; }
    bool CanOpenSettings { get; }
    bool CanOpenInventory { get; }
    bool IsTechnician { get; }
    bool IsHelper { get; }
    bool IsReceptionist { get; }
    bool IsDeskCashier { get; }
    bool CanCloseDay { get; }
    EmployeeRole CurrentRole { get; }
    /// <summary>
    /// Raised when the signed-in employee or the role changes.
    /// </summary>
    event EventHandler? AuthChanged;
    /// <summary>
    /// Plain sign-in by employee id and passcode. The result reports whether it succeeded.
    /// </summary>
    Task<bool> LoginAsync(int employeeId, string passcode);
    /// <summary>Crew kiosk: match a passcode across everyone on shift (null only if nobody is punched in).</summary>
    Task<(bool Ok, string Message, IReadOnlyList<Employee> Matches)> LoginByPasscodeAsync(string passcode);

    /// <summary>
    /// Same-device staff switch (the in-app switch/logout button): a DIFFERENT
    /// employee who unlocked this logged-in desk on another way this shift (face,
    /// PIN, QR). Owner's shift still binds as-is (owner sees the whole app on a
    /// switch too). No punch, no dashboard, no sessions.
    /// </summary>
    Task<bool> LoginVerifiedEmployeeAsync(int employeeId, string method = "Passcode");

    /// <summary>
    /// The returned string is the failure or status message.
    /// </summary>
    Task<(bool, string)> LoginWithQrAsync(string qrPayload);
    Task<(bool, string)> LoginWithFaceAsync(int employeeId);
    /// <summary>
    /// Ends the current session.
    /// </summary>
    Task LogoutAsync();
    void NavigateHome();
    /// <summary>Back to the signed-in home screen (owner → Dashboard, else Home).</summary>
    void OpenDashboard();

    /// <summary>Punch-in + staff Dashboard for a workstation sign-in (hardware login / assigned kiosk).</summary>
    Task OpenStaffDashboardAsync(int employeeId);
    /// <summary>
    /// The Arrive methods are the staff-arrival sign-in path. intent defaults to Auto.
    /// </summary>
    Task<StaffArrivalResult> ArriveByPasscodeAsync(string passcode, StaffLoginIntent intent = StaffLoginIntent.Auto);
    Task<StaffArrivalResult> ArriveAsync(int employeeId, string passcode, StaffLoginIntent intent = StaffLoginIntent.Auto);

    /// <summary>Staff arrival after Yes/No, face, QR, or Windows hello.</summary>
    Task<StaffArrivalResult> ArriveVerifiedAsync(int employeeId, string method = "Passcode", StaffLoginIntent intent = StaffLoginIntent.Auto);

    Task<StaffArrivalResult> ArriveWithQrAsync(string qrPayload, StaffLoginIntent intent = StaffLoginIntent.Auto);
    Task<StaffArrivalResult> ArriveWithFaceAsync(int employeeId, StaffLoginIntent intent = StaffLoginIntent.Auto);
    /// <summary>
    /// Clock-out for payroll. On failure, Message gives the reason.
    /// </summary>
    Task<(bool Ok, string Message)> ClockOutForPayrollAsync(int employeeId);
    /// <summary>
    /// Tells listeners the session changed without signing anyone in or out.
    /// </summary>
    void NotifySessionChanged();
    /// <summary>Resolve who a passcode belongs to, never touching the live session (used before the no-motion instant-switch).</summary>
    Task<StaffPinResult> ResolveByPasscodeAsync(string passcode);
}
