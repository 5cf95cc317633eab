/*
 * Holds the signed-in staff session for the salon desk and sends each person to a screen that fits
 * their role. Every sign-in route ends in CompleteLoginAsync. These routes are a typed passcode, a
 * picked employee, a staff QR card and face. CompleteLoginAsync sets CurrentEmployee, makes sure
 * the person is clocked in, reloads today's daily status, writes an audit entry, raises
 * AuthChanged and can navigate home. The Arrive methods clock in first through
 * EnsureClockedInAsync, then pass alreadyClocked and choose navigation from the StaffLoginIntent.
 * Several entry points run inside OnDeskAsync, which brackets the work with SalonSqlite.BeginWrite
 * and EndWrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels;

namespace dalsaNo.Services;

public class AuthService : IAuthService
{
    private readonly IEmployeeRepository _employees;
    private readonly IAuditService _audit;
    private readonly INavigationService _navigation;
    private readonly IQrCodeService _qr;
    /// <summary>
    /// EnsureClockedInAsync and ClockOutForPayrollAsync are the only callers of the punch service
    /// here.
    /// </summary>
    private readonly IStaffPunchService _punches;
    private readonly IServiceProvider _services;

    public AuthService(
        IEmployeeRepository employees,
        IAuditService audit,
        INavigationService navigation,
        IQrCodeService qr,
        IStaffPunchService punches,
        IServiceProvider services)
    {
        _employees = employees;
        _audit = audit;
        _navigation = navigation;
        _qr = qr;
        _punches = punches;
        _services = services;
    }

    /// <summary>
    /// Set only by CompleteLoginAsync and cleared by LogoutAsync; with it null, every bool role
    /// flag below is false.
    /// </summary>
    public Employee? CurrentEmployee { get; private set; }

    /// <summary>
    /// Today's status row for the signed-in employee; reloaded after clock-in, login and a payroll
    /// clock-out, and stamped by LogoutAsync.
    /// </summary>
    public EmployeeDailyStatus? CurrentDailyStatus { get; private set; }

    public bool IsAuthenticated => CurrentEmployee != null;

    public bool IsOwner => CurrentEmployee is { Role: EmployeeRole.Owner };

    public bool IsOwnerOrManager => CurrentEmployee?.Role is EmployeeRole.Owner or EmployeeRole.Manager;

    public bool CanManageStaff => IsOwner;

    public bool CanOpenSettings => IsOwner;

    /// <summary>
    /// Owners, managers and helpers get inventory; technicians and receptionists do not.
    /// </summary>
    public bool CanOpenInventory => IsOwnerOrManager || IsHelper;

    public bool IsTechnician => CurrentEmployee is { Role: EmployeeRole.Technician };

    public bool IsHelper => CurrentEmployee is { Role: EmployeeRole.Helper };

    public bool IsReceptionist => CurrentEmployee is { Role: EmployeeRole.Receptionist };

    /// <summary>
    /// Helpers are not desk cashiers, while receptionists and technicians are.
    /// </summary>
    public bool IsDeskCashier => IsOwnerOrManager || IsReceptionist || IsTechnician;

    /// <summary>Close Day (senior staff only — not technicians or receptionists).</summary>
    public bool CanCloseDay => IsOwnerOrManager;

    /// <summary>
    /// With nobody signed in this reports Technician, so IsAuthenticated must be checked to tell
    /// the two apart.
    /// </summary>
    public EmployeeRole CurrentRole => CurrentEmployee?.Role ?? EmployeeRole.Technician;

    public event EventHandler? AuthChanged;

    /// <summary>
    /// Runs inside OnDeskAsync, so the lookup, clock-in and audit write sit between BeginWrite and
    /// EndWrite.
    /// </summary>
    public Task<bool> LoginAsync(int employeeId, string passcode) =>
        OnDeskAsync(() => LoginCoreAsync(employeeId, passcode));

    private async Task<bool> LoginCoreAsync(int employeeId, string passcode)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return false;

        // Compared without regard to letter case, so stored hashes that differ only in case still
        // match.
        var hash = SeedData.HashPasscode(passcode);
        if (!string.Equals(employee.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase))
            return false;

        await CompleteLoginAsync(employee, "Passcode");
        return true;
    }

    /// <summary>Passcode-only sign-in (photo board). Succeeds automatically when exactly one active employee matches.</summary>
    public async Task<(bool Ok, string Message, IReadOnlyList<Employee>? Matches)> LoginByPasscodeAsync(string passcode)
    {
        // Too-short input is rejected before any lookup: "123" returns the prompt, while "1234"
        // goes on to hashing.
        if (string.IsNullOrWhiteSpace(passcode) || passcode.Length < 4)
            return (false, "Enter at least 4 digits.", null);

        var hash = SeedData.HashPasscode(passcode);
        var matches = await _employees.GetActiveByPasscodeHashAsync(hash);
        if (matches.Count == 0)
            return (false, "Incorrect passcode.", null);

        // One match signs that person in; with two or more, nobody is signed in and the matches go
        // back so the caller can show photos.
        if (matches.Count == 1)
        {
            await CompleteLoginAsync(matches[0], "Passcode");
            return (true, $"Signed in — {matches[0].FullName}", null);
        }

        return (false, "Several people share this passcode — tap your photo.", matches);
    }

    /// <summary>
    /// Only existence and IsActive are checked here; method is what the audit log records.
    /// </summary>
    public async Task<bool> LoginVerifiedEmployeeAsync(int employeeId, string method = "Passcode")
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return false;

        await CompleteLoginAsync(employee, method);
        return true;
    }

    public async Task<(bool, string)> LoginWithQrAsync(string qrPayload)
    {
        var (employee, error) = await ResolveEmployeeFromStaffQrAsync(qrPayload);
        if (employee == null)
            return (false, error);

        await CompleteLoginAsync(employee, "QR");
        return (true, $"Signed in — {employee.FullName}");
    }

    public async Task<(bool, string)> LoginWithFaceAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return (false, "Employee not found.");

        // This method receives only an id, so the check here is the FaceEnrolled flag, not a face.
        if (!employee.FaceEnrolled)
            return (false, $"{employee.FullName} has not enrolled a face yet.");

        await CompleteLoginAsync(employee, "Face");
        return (true, $"Signed in — {employee.FullName}");
    }

    public async Task LogoutAsync()
    {
        if (CurrentEmployee != null)
        {
            var status = CurrentDailyStatus;
            // Stamps only an open session: if today's row already has a logout time, such as from
            // an earlier sign-out that day, that time is kept.
            if (status is { LoginTime: not null } && status.LogoutTime == null)
            {
                CurrentDailyStatus.LogoutTime = DateTime.Now;
                await _employees.UpsertDailyStatusAsync(CurrentDailyStatus);
            }
        }

        // The session is cleared before AuthChanged fires, so handlers see the signed-out state
        // before the login screen opens.
        CurrentEmployee = null;
        CurrentDailyStatus = null;
        AuthChanged?.Invoke(this, EventArgs.Empty);
        _navigation.NavigateTo<LoginViewModel>();
    }

    public void NavigateHome()
    {
        if (!IsAuthenticated)
        {
            _navigation.NavigateTo<LoginViewModel>();
            return;
        }

        // Owners and managers land on their home tiles; other staff on the cashier home, which opens on the sale.
        if (IsOwnerOrManager)
            _navigation.NavigateTo<OwnerHomeViewModel>();
        else
            _navigation.NavigateTo<CashierHomeViewModel>();
    }

    public void OpenDashboard()
    {
        if (!IsAuthenticated)
        {
            _navigation.NavigateTo<LoginViewModel>();
            return;
        }

        // Owner → Dashboard, else Home (IAuthService): the owner's tiles are not a cashier's screen.
        if (!IsOwnerOrManager)
        {
            NavigateHome();
            return;
        }

        // Owners and managers reach the same OwnerHomeViewModel that NavigateHome gives them.
        _navigation.NavigateTo<OwnerHomeViewModel>();
    }

    /// <summary>
    /// When someone else or nobody is signed in, the session switches to employeeId after only an
    /// existence and IsActive check; an unknown or inactive id leaves the session as it was.
    /// </summary>
    public async Task OpenStaffDashboardAsync(int employeeId)
    {
        if (CurrentEmployee?.Id != employeeId)
        {
            var employee = await _employees.GetByIdAsync(employeeId);
            if (employee == null || !employee.IsActive)
                return;

            // navigateHome is false so that OpenDashboard below performs the only navigation.
            await CompleteLoginAsync(employee, "Passcode", navigateHome: false);
        }

        OpenDashboard();
    }

    /// <summary>PIN arrival (staff + passcode). Auto clock-in; dashboard intent opens the dashboard.</summary>
    public Task<StaffArrivalResult> ArriveByPasscodeAsync(string passcode, StaffLoginIntent intent = StaffLoginIntent.Auto) =>
        OnDeskAsync(() => ArriveCoreAsync(() => ResolveByPasscodeAsync(passcode), intent, "Passcode"));

    public Task<StaffArrivalResult> ArriveAsync(int employeeId, string passcode, StaffLoginIntent intent = StaffLoginIntent.Auto) =>
        OnDeskAsync(() => ArriveKnownAsync(employeeId, passcode, intent));

    private async Task<StaffArrivalResult> ArriveKnownAsync(int employeeId, string passcode, StaffLoginIntent intent)
    {
        // The passcode is tried alone first; if it names exactly this employee, arrival goes
        // straight on.
        var pinCheck = await ResolveByPasscodeAsync(passcode);
        if (!pinCheck.Ok || pinCheck.Employee == null || pinCheck.Employee.Id != employeeId)
        {
            // A shared passcode is settled by the person picked: only someone outside the matches is asked again.
            if (pinCheck.Ambiguous is { Count: > 0 } && pinCheck.Ambiguous.All(e => e.Id != employeeId))
                return StaffArrivalResult.Fail(pinCheck.Message, pinCheck.Ambiguous);

            // Otherwise the picked person's own hash is checked. For example, ids 3 and 7 share a
            // passcode and 7 is picked: 7 is in the matches, so the direct check passes and 7
            // arrives.
            var direct = await _employees.GetByIdAsync(employeeId);
            if (direct == null)
                return StaffArrivalResult.Fail("Staff not found.");

            var hash = SeedData.HashPasscode(passcode);
            if (!string.Equals(direct.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase))
                return StaffArrivalResult.Fail("Incorrect passcode.");

            return await ArriveVerifiedAsync(direct.Id, "Passcode", intent);
        }

        return await ArriveVerifiedAsync(pinCheck.Employee.Id, "Passcode", intent);
    }

    public Task<StaffArrivalResult> ArriveVerifiedAsync(int employeeId, string method = "Passcode", StaffLoginIntent intent = StaffLoginIntent.Auto) =>
        OnDeskAsync(() => ArriveVerifiedCoreAsync(employeeId, method, intent));

    private async Task<StaffArrivalResult> ArriveVerifiedCoreAsync(int employeeId, string method, StaffLoginIntent intent)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return StaffArrivalResult.Fail("Staff not found.");

        // Clock-in happens before login, so CompleteLoginAsync is told alreadyClocked and does not
        // punch again.
        var justClocked = await EnsureClockedInAsync(employee);
        var openDashboard = intent == StaffLoginIntent.Dashboard;
        var openSaleFromLogin = intent is StaffLoginIntent.ScanTicket or StaffLoginIntent.ManualSale;

        // Only intents other than Dashboard, ScanTicket and ManualSale navigate home here.
        // Dashboard navigates below, and the sale intents leave navigation to the caller through
        // the TicketScan result.
        await CompleteLoginAsync(employee, method, alreadyClocked: true, navigateHome: !openDashboard && !openSaleFromLogin);

        // "Clocked in" shows only when ClockInAsync returned true for this call.
        var message = justClocked
            ? $"Clocked in — {employee.FullName}"
            : $"Signed in — {employee.FullName}";

        if (openDashboard)
        {
            OpenDashboard();
            return StaffArrivalResult.Dashboard(employee, message, justClocked);
        }

        if (openSaleFromLogin)
            return StaffArrivalResult.TicketScan(employee, justClocked, message);

        // Auto and other intents also return a Dashboard result, while navigation has already gone
        // home inside CompleteLoginAsync.
        return StaffArrivalResult.Dashboard(employee, message, justClocked);
    }

    public async Task<StaffArrivalResult> ArriveWithQrAsync(string qrPayload, StaffLoginIntent intent = StaffLoginIntent.Auto)
    {
        var (employee, error) = await ResolveEmployeeFromStaffQrAsync(qrPayload);
        if (employee == null)
            return StaffArrivalResult.Fail(error);

        return await ArriveVerifiedAsync(employee.Id, "QR", intent);
    }

    public Task<StaffArrivalResult> ArriveWithFaceAsync(int employeeId, StaffLoginIntent intent = StaffLoginIntent.Auto) =>
        ArriveVerifiedAsync(employeeId, "Face", intent);

    public async Task<(bool Ok, string Message)> ClockOutForPayrollAsync(int employeeId)
    {
        // After a successful clock-out, the status is refreshed only if that employee is the one
        // signed in; the session itself stays open.
        var (success, message) = await _punches.ClockOutAsync(employeeId);
        if (success && CurrentEmployee?.Id == employeeId)
            CurrentDailyStatus = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today);

        return (success, message);
    }

    /// <summary>
    /// Raises AuthChanged without touching the session, so listeners can refresh.
    /// </summary>
    public void NotifySessionChanged() => AuthChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Uses the same length rule and hash lookup as LoginByPasscodeAsync, but only reports and
    /// signs nobody in; Ambiguous carries the matches when two or more share the hash.
    /// </summary>
    public async Task<StaffPinResult> ResolveByPasscodeAsync(string passcode)
    {
        if (string.IsNullOrWhiteSpace(passcode) || passcode.Length < 4)
            return StaffPinResult.Fail("Enter at least 4 digits.");

        var hash = SeedData.HashPasscode(passcode);
        var matches = await _employees.GetActiveByPasscodeHashAsync(hash);
        if (matches.Count == 0)
            return StaffPinResult.Fail("Incorrect passcode.");
        if (matches.Count > 1)
            return StaffPinResult.Fail("Several people share this passcode — tap your photo.", matches);

        return StaffPinResult.Match(matches[0]);
    }

    private async Task<StaffArrivalResult> ArriveCoreAsync(
        Func<Task<StaffPinResult>> resolve,
        StaffLoginIntent intent,
        string method)
    {
        // resolve is passed as a delegate so the lookup runs inside the OnDeskAsync bracket of the
        // caller.
        var resolved = await resolve();
        if (!resolved.Ok || resolved.Employee == null)
            return StaffArrivalResult.Fail(resolved.Message, resolved.Ambiguous);

        return await ArriveVerifiedAsync(resolved.Employee.Id, method, intent);
    }

    private async Task CompleteLoginAsync(
        Employee employee,
        string method,
        bool alreadyClocked = false,
        bool navigateHome = true)
    {
        // The employee is set first, so the role flags already hold by the time AuthChanged and
        // NavigateHome run.
        CurrentEmployee = employee;
        if (!alreadyClocked)
            await EnsureClockedInAsync(employee);
        // Reloaded after any clock-in, so the status reflects today's punch on both the
        // alreadyClocked and normal paths.
        CurrentDailyStatus = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today);

        // Only after the audit entry is written are listeners told, and navigation comes last of
        // all.
        await _audit.LogAsync("Login", method, employeeId: employee.Id);
        AuthChanged?.Invoke(this, EventArgs.Empty);
        if (navigateHome)
            NavigateHome();
    }

    private async Task<bool> EnsureClockedInAsync(Employee employee)
    {
        // The returned flag comes from ClockInAsync; the status reload keeps CurrentDailyStatus in
        // step with the punch.
        var justClocked = await _punches.ClockInAsync(employee);
        CurrentDailyStatus = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today);
        return justClocked;
    }

    /// <summary>
    /// EndWrite sits in finally, so a throwing lookup still closes the bracket. Because of
    /// ConfigureAwait(false), EndWrite may run off the caller's context.
    /// </summary>
    private static async Task<T> OnDeskAsync<T>(Func<Task<T>> work)
    {
        SalonSqlite.BeginWrite();
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            SalonSqlite.EndWrite();
        }
    }

    /// <summary>
    /// Resolves a staff ID card scan: login payload (id and token), phone/name card, or a raw login token.
    /// </summary>
    private async Task<(Employee? Employee, string Message)> ResolveEmployeeFromStaffQrAsync(string? qrPayload)
    {
        // The card's token is looked up first. If that misses, the card's id is used, but its
        // employee must be active and hold a non-blank token equal to the card's.
        var login = _qr.ParseLoginPayload(qrPayload);
        if (login is { } parsed)
        {
            var byToken = await _employees.GetByLoginQrTokenAsync(parsed.Token);
            if (byToken != null)
                return (byToken, string.Empty);

            // The id on the code only names whose card it is; the card's token must still be that
            // active employee's own.
            var byId = await _employees.GetByIdAsync(parsed.EmployeeId.GetValueOrDefault());
            if (byId is { IsActive: true } && !string.IsNullOrWhiteSpace(byId.LoginQrToken) && byId.LoginQrToken == parsed.Token)
                return (byId, string.Empty);
        }

        // A phone/name card matches by phone digits before name, for example "555-0102" and "555
        // 0102" both compare as "5550102". The name must equal the trimmed card name, ignoring
        // case, and the first active employee to match wins.
        if (_qr.TryParsePhoneName(qrPayload, out var phone, out var name))
        {
            var active = await _employees.GetActiveAsync();
            var byPhone = active.FirstOrDefault(e =>
                !string.IsNullOrWhiteSpace(e.Phone) &&
                Digits(e.Phone) == Digits(phone));
            if (byPhone != null)
                return (byPhone, string.Empty);

            var byName = active.FirstOrDefault(e =>
                e.FullName.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byName != null)
                return (byName, string.Empty);
        }

        // As a last resort, the whole trimmed payload is treated as a raw login token.
        var trimmed = qrPayload!.Trim();
        var fallback = await _employees.GetByLoginQrTokenAsync(trimmed);
        return fallback == null
            ? (null, "QR code did not match a staff member.")
            : (fallback, string.Empty);
    }

    /// <summary>
    /// Keeps only digit characters, and null becomes empty: "(555) 010-2030" gives "5550102030".
    /// </summary>
    private static string Digits(string value) =>
        new([.. (value ?? string.Empty).Where(char.IsDigit)]);
}
