namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Camera motion detection.
/// </summary>
public interface IMotionService : IDisposable
{
    bool IsEnabled { get; set; }
    bool IsCameraActive { get; }
    string Status { get; }

    /// <summary>
    /// MotionDetected and MotionStopped mark the start and end of motion.
    /// </summary>
    event EventHandler? MotionDetected;
    event EventHandler? MotionStopped;
    event EventHandler<bool>? CameraStateChanged;
    event EventHandler<string>? StatusChanged;

    void Start();
    void Stop();
    /// <summary>
    /// Raises motion without the camera, for testing.
    /// </summary>
    void SimulateMotion();

    /// <summary>
    /// Arm a fresh presence session. Stop() ends the selfie wizard / sign-in
    /// window, so no-motion and face recognition begin fresh for the NEXT one.
    /// Not for mid-session HOD resume - there the camera is still rolling and
    /// UI blur suppression must keep working.
    /// </summary>
    void BeginPresenceSession();
    /// <summary>
    /// Ends the grace window that BeginPresenceSession opened.
    /// </summary>
    void EndPresenceGracePeriod();

    /// <summary>
    /// Marks presence for the current session.
    /// </summary>
    void PulsePresence();

    /// <summary>
    /// Forget the "who's still there?" baseline so the next survey can't be a
    /// close tie - call when a new face joins or someone leaves the picture.
    /// </summary>
    void ResetBaseline();

    /// <summary>
    /// Full re-arm when a real second person replaces the on-device staff busy state.
    /// </summary>
    void RearmAfterSession();
}
