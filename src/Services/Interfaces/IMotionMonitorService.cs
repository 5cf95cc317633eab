/*
 * Motion idle tracking: record motion, test quiet time against a duration, pause or resume, start
 * or stop.
 */
namespace dalsaNo.Services.Interfaces;

public interface IMotionMonitorService
{
    DateTime LastMotionTime { get; }
    TimeSpan NoMotionTimeout { get; }
    bool IsPaused { get; }

    void RecordMotion();
    bool NoMotionFor(TimeSpan duration);
    void Pause();
    void Resume();
    void ForceResume();
    void Start();
    void Stop();
}
