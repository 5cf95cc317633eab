/*
 * Holds two kiosk screen flags, the idle attract screen and the staff intent picker, and raises
 * Changed whenever Wake, HideAttract or ReturnToStaffIntent alters them; the other members change
 * nothing. Listeners should re-read the flags on Changed, since the event carries no data.
 */
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Salon presence stub for WPF.
/// </summary>
public sealed class KioskPresenceService : IKioskPresenceService
{
    public event EventHandler? Changed;

    public bool IsIdleAttract { get; private set; }
    public bool IsStaffIntentPicker { get; private set; }
    public string MotionStatus { get; private set; } = string.Empty;

    public void Start()
    {
    }

    public void Stop()
    {
    }

    /// <summary>
    /// Clears both flags before raising Changed, so a listener reading the properties in its
    /// handler already sees the woken state.
    /// </summary>
    public void Wake()
    {
        IsIdleAttract = false;
        IsStaffIntentPicker = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void HideAttract()
    {
        IsIdleAttract = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void RecordActivity()
    {
    }

    public void OnStaffLoggedIn()
    {
        HideAttract();
    }

    public void OnStaffLoggedOut()
    {
    }

    public void OpenStaffAuth(StaffLoginIntent intent)
    {
    }

    public void ReturnToStaffIntent()
    {
        IsStaffIntentPicker = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Always answers Auto; no arrival intent is stored.
    /// </summary>
    public StaffLoginIntent TakeArrivalIntent() => StaffLoginIntent.Auto;

    public void PauseForModal()
    {
    }

    public void ResumeAfterModal()
    {
    }
}
