using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// True idle gate: no motion + no human presence → kiosk cover; motion or a
/// person wakes the kiosk and opens Home when signed out.
/// </summary>
public interface IKioskPresenceService
{
    /// <summary>
    /// True while the kiosk cover is showing.
    /// </summary>
    bool IsIdleAttract { get; }

    /// <summary>Lobby face-scan overlay is showing (mouse blurred out of app).</summary>
    bool IsStaffIntentPicker { get; }

    /// <summary>One line of what HOD matched right now (bottom status strip).</summary>
    string MotionStatus { get; }
    event EventHandler? Changed;

    /// <summary>
    /// Starts presence watching. Stop ends it.
    /// </summary>
    void Start();
    void Stop();
    void Wake();
    /// <summary>Clear kiosk cover (sweep miss / storefront join).</summary>
    void HideAttract();

    /// <summary>Human motion only (camera); transient UI never calls this.</summary>
    void RecordActivity();
    void OnStaffLoggedIn();
    void OnStaffLoggedOut();
    void OpenStaffAuth(StaffLoginIntent intent);
    void ReturnToStaffIntent();
    /// <summary>
    /// Returns the stored arrival intent. The name indicates the value is taken, so a second call
    /// should not expect the same intent.
    /// </summary>
    StaffLoginIntent TakeArrivalIntent();
    /// <summary>
    /// Pause and resume should come in pairs around a modal dialog, so idle does not trigger the
    /// cover beneath it.
    /// </summary>
    void PauseForModal();
    void ResumeAfterModal();
}
