/*
 * PC power control: a warning with title and body, signalled through WarningChanged, start and
 * stop, and one-shot actions such as postpone, skip tonight, turn off now and a one-minute test.
 */
namespace dalsaNo.Services.Interfaces;

using dalsaNo.Services.PcPower;

public interface IPcPowerService
{
    event EventHandler? WarningChanged;

    bool IsWarningVisible { get; }
    string WarningTitle { get; }
    string WarningBody { get; }

    void Start();
    void Stop();

    /// <summary>Persist + apply + mutual exclusion + proof line. Returns the proof line.</summary>
    string Apply(PcPowerOptions options);

    void Reload();
    void Postpone();
    void SkipTonight();
    void TurnOffNow();
    void TestInOneMinute();
    void CancelPending();
    void OpenWindowsAutoLogon();
    void OpenAssignedAccessSettings();
}
