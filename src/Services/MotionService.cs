using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Camera motion stub; reception/POS still work via mouse/keyboard.
/// </summary>
public sealed class MotionService : IMotionService, IDisposable
{
    /// <summary>
    /// Stored only; Start ignores it.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Always false, so CameraStateChanged, MotionStopped and StatusChanged are never raised.
    /// </summary>
    public bool IsCameraActive => false;

    public string Status => "Idle";

    public event EventHandler? MotionDetected;
    public event EventHandler? MotionStopped;
    public event EventHandler<bool>? CameraStateChanged;
    public event EventHandler<string>? StatusChanged;

    public void Start()
    {
        // Intentional no-op; tap/mouse wake stays the practical path on this shell.
    }

    public void Stop()
    {
    }

    /// <summary>
    /// The only source of MotionDetected, for driving wake-up without a camera.
    /// </summary>
    public void SimulateMotion() => MotionDetected?.Invoke(this, EventArgs.Empty);

    public void BeginPresenceSession()
    {
    }

    public void EndPresenceGracePeriod()
    {
    }

    public void PulsePresence()
    {
    }

    public void ResetBaseline()
    {
    }

    public void RearmAfterSession()
    {
    }

    public void Dispose()
    {
    }
}
