/*
 * Keeps a UTC timestamp of the last recorded motion plus a pause flag, and answers whether a given
 * idle span has elapsed since that timestamp.
 */
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Last-motion clock for kiosk attract mode, updated from recorded activity.
/// </summary>
public sealed class MotionMonitorService : IMotionMonitorService
{
    public DateTime LastMotionTime { get; private set; } = DateTime.UtcNow;

    public TimeSpan NoMotionTimeout => TimeSpan.FromMinutes(2);

    public bool IsPaused { get; private set; }

    public void RecordMotion() => LastMotionTime = DateTime.UtcNow;

    /// <summary>
    /// Inclusive check: with motion at 10:00:00 and duration two minutes, it turns true at exactly
    /// 10:02:00.
    /// </summary>
    public bool NoMotionFor(TimeSpan duration) => DateTime.UtcNow - LastMotionTime >= duration;

    public void Pause() => IsPaused = true;

    public void Resume() => IsPaused = false;

    public void ForceResume() => IsPaused = false;

    public void Start()
    {
    }

    public void Stop()
    {
    }
}
