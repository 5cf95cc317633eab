using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Manager approval through the kiosk PIN pad: the PIN must belong to an active owner or manager.
/// </summary>
public sealed class ManagerOverrideService : IManagerOverrideService
{
    private readonly IAuthService _auth;
    private readonly IKioskPadService _pad;
    private readonly IEmployeeRepository _employees;
    private readonly ISalonSettingsRepository _settings;

    public ManagerOverrideService(IAuthService auth, IKioskPadService pad, IEmployeeRepository employees, ISalonSettingsRepository settings)
    {
        _auth = auth;
        _pad = pad;
        _employees = employees;
        _settings = settings;
    }

    /// <summary>
    /// An owner or manager signed in passes; so does anyone when Settings turns "Manager PIN for
    /// overrides" off. Anyone else is asked for a manager PIN.
    /// </summary>
    public async Task<bool> TryAsync(string reason, CancellationToken cancellationToken = default) =>
        _auth.IsOwnerOrManager || !(await _settings.GetAsync()).ManagerPinRequired || await PromptAsync(reason, cancellationToken);

    /// <summary>Only an owner or manager signed in and on shift (clocked in, not out) passes silently.</summary>
    public Task<bool> TryForcedAsync(string reason, CancellationToken cancellationToken = default)
    {
        var onShift = _auth.CurrentDailyStatus is { LoginTime: not null, LogoutTime: null };
        return _auth.IsOwnerOrManager && onShift ? Task.FromResult(true) : PromptAsync(reason, cancellationToken);
    }

    private async Task<bool> PromptAsync(string reason, CancellationToken cancellationToken)
    {
        var pin = await _pad.PromptPinAsync("Manager approval", reason, cancellationToken);
        if (string.IsNullOrWhiteSpace(pin)) return false;
        var matches = await _employees.GetActiveByPasscodeHashAsync(PasscodeHelper.Hash(pin.Trim()));
        return matches.Any(e => e.IsActive && e.Role is EmployeeRole.Owner or EmployeeRole.Manager);
    }
}
