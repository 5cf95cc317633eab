/*
 * Runs a once-a-day power-off on a 30-second timer. Tick opens a pending shutdown when the clock
 * enters the warning window before ShutdownTime. While the shutdown is pending, Tick keeps the
 * warning shown through WarningChanged. When the pending time passes, it puts the PC to sleep or
 * shuts it down. Postpone, SkipTonight, TurnOffNow and CancelPending move or clear the pending
 * time. The options, the pending time and the handled day are shared with the timer thread under
 * _lock. Reload fills the options from settings. Apply takes options directly and, on Windows,
 * also sets the wake task, BIOS power-on and sign-in start.
 */
using System.Diagnostics;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services.PcPower;

/// <summary>
/// The scheduled power-off of this PC: a warning shortly before the shutdown time (postpone, skip
/// tonight, turn off now), then sleep or shutdown; the wake time goes to Windows Task Scheduler
/// and the BIOS when the owner allows it. Only Windows can do this; elsewhere Apply says so.
/// </summary>
public sealed class PcPowerService : IPcPowerService, IDisposable
{
    private readonly ISalonSettingsRepository _settings;
    private readonly object _lock = new();
    private PcPowerOptions _options = new();
    private Timer? _timer;
    /// <summary>
    /// The local time the PC will power off. It is set when a warning window opens, moved by
    /// Postpone, and cleared when it fires or is cancelled. Null means nothing is pending.
    /// </summary>
    private DateTime? _pendingAt;
    /// <summary>
    /// The local date already handled, either fired or skipped. Tick opens no further shutdown on
    /// this date.
    /// </summary>
    private DateOnly? _skippedDay;

    public PcPowerService(ISalonSettingsRepository settings)
    {
        _settings = settings;
    }

    public event EventHandler? WarningChanged;

    public bool IsWarningVisible { get; private set; }
    public string WarningTitle { get; private set; } = string.Empty;
    public string WarningBody { get; private set; } = string.Empty;

    /// <summary>The stored power settings as options; closed days drop out when SkipClosedDayPower is on.</summary>
    public static PcPowerOptions FromSettings(SalonSettings s)
    {
        var schedule = BusinessHoursSchedule.FromSettings(s);
        // Days marked Closed in the business hours, as DayOfWeek values.
        var closed = schedule.Days
            .Where(d => BusinessHoursSchedule.NormalizeType(d.DayType) == BusinessDayTypes.Closed)
            .Select(d => (DayOfWeek)d.Day)
            .ToHashSet();
        // Unreadable times fall back to 21:00 for off and 8:45 for wake. Warning is held to 1–60
        // minutes and postpone to 5–240. Any mode other than shutdown (ignoring case) becomes
        // sleep. ActiveDays stays null, meaning every day, unless skipping is on and some day is
        // closed; e.g. Sunday closed gives Monday–Saturday.
        return new PcPowerOptions
        {
            ScheduledShutdownEnabled = s.ScheduledShutdownEnabled,
            ScheduledWakeEnabled = s.ScheduledWakeEnabled,
            ShutdownTime = BusinessHoursSchedule.TryParseTime(s.ScheduledShutdownTime, out var off) ? off : new TimeSpan(21, 0, 0),
            WakeTime = BusinessHoursSchedule.TryParseTime(s.ScheduledWakeTime, out var wake) ? wake : new TimeSpan(8, 45, 0),
            WarningMinutes = Math.Clamp(s.ShutdownWarningMinutes, 1, 60),
            PostponeMinutes = Math.Clamp(s.ShutdownPostponeMinutes, 5, 240),
            PowerOffMode = string.Equals(s.PowerOffMode, PcPowerOptions.ShutdownMode, StringComparison.OrdinalIgnoreCase)
                ? PcPowerOptions.ShutdownMode
                : PcPowerOptions.SleepMode,
            SkipClosedDays = s.SkipClosedDayPower,
            ActiveDays = s.SkipClosedDayPower && closed.Count > 0
                ? Enum.GetValues<DayOfWeek>().Where(d => !closed.Contains(d)).ToList()
                : null,
            WindowsFallbackEnabled = s.WindowsPowerFallbackEnabled,
            AutoStartWithWindows = s.AutoStartWithWindows,
        };
    }

    public void Start()
    {
        // Read off the UI thread: Reload waits for the settings row.
        _ = Task.Run(Reload);
        // ??= keeps a single timer across repeated Start calls. The first tick comes 30 seconds
        // after start.
        _timer ??= new Timer(_ => Tick(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    public void Reload()
    {
        try
        {
            // Blocks on the async repository, so callers run it off the UI thread, as Start does.
            var settings = _settings.GetAsync().GetAwaiter().GetResult();
            lock (_lock)
                _options = FromSettings(settings);
        }
        catch (Exception)
        {
            // Keeps the options it had.
        }
    }

    /// <summary>Takes the options for the timer and, on Windows, sets the wake task and BIOS power-on.</summary>
    public string Apply(PcPowerOptions options)
    {
        lock (_lock)
        {
            _options = options;
            // Clearing the pending time makes new options, such as a moved shutdown time, apply
            // from the next tick.
            _pendingAt = null;
        }
        HideWarning();
        // Off Windows the options are still kept for the timer, but PowerOff does nothing there.
        // The note appears only when a schedule is on.
        if (!OperatingSystem.IsWindows())
            return options.ScheduledShutdownEnabled || options.ScheduledWakeEnabled
                ? "Power schedule saved; only Windows can power this PC off and on, so this PC keeps running."
                : string.Empty;

        var notes = new List<string>();
        if (options.ScheduledShutdownEnabled)
            notes.Add($"This PC will {(options.IsSleep ? "sleep" : "shut down")} at {BusinessHoursSchedule.FormatAmPm(options.ShutdownTime)}.");
        // With the fallback off, any existing wake task is neither created nor deleted.
        if (options.WindowsFallbackEnabled)
            notes.Add(ScheduleWakeTask(options));
        // The BIOS step runs on every Windows apply. Blank notes are dropped when the notes are
        // joined.
        notes.Add(BiosPowerOnSetup.Apply(options));
        SetAutoStart(options.AutoStartWithWindows);
        return string.Join(" ", notes.Where(n => !string.IsNullOrWhiteSpace(n)));
    }

    public void Postpone()
    {
        lock (_lock)
        {
            // Acts only on a pending shutdown; with nothing pending the call is ignored.
            if (_pendingAt is null)
                return;
            // Postponing counts from now, not from the old time: at 21:03 with 30 minutes,
            // power-off moves to 21:33.
            _pendingAt = DateTime.Now.AddMinutes(_options.PostponeMinutes);
        }
        // The warning comes back WarningMinutes before the postponed time (see Tick).
        HideWarning();
    }

    public void SkipTonight()
    {
        lock (_lock)
        {
            if (_pendingAt is null)
                return;
            _pendingAt = null;
            // Marks today, so Tick does not reopen the warning window for the rest of the day.
            _skippedDay = DateOnly.FromDateTime(DateTime.Now);
        }
        HideWarning();
    }

    public void TurnOffNow()
    {
        lock (_lock)
            _pendingAt = null;
        HideWarning();
        PowerOff(_options.IsSleep);
    }

    public void TestInOneMinute()
    {
        lock (_lock)
            _pendingAt = DateTime.Now.AddMinutes(1);
        // If no timer is running, a 5-second one is created. An existing 30-second timer is kept,
        // so the test can fire up to 30 seconds late.
        _timer ??= new Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        // Shows the warning at once rather than waiting for a tick.
        ShowWarning();
    }

    public void CancelPending()
    {
        lock (_lock)
            _pendingAt = null;
        HideWarning();
    }

    public void OpenWindowsAutoLogon() => Launch("netplwiz");

    public void OpenAssignedAccessSettings() => Launch("ms-settings:assignedaccess");

    private void Tick()
    {
        var now = DateTime.Now;
        bool fire = false;
        bool warn = false;
        lock (_lock)
        {
            var today = DateOnly.FromDateTime(now);
            // Today is due when the schedule is on, today is not yet handled, and today is an
            // active day. A null or empty ActiveDays counts as every day.
            var dueToday = _options.ScheduledShutdownEnabled
                && _skippedDay != today
                && (_options.ActiveDays is not { Count: > 0 } || _options.ActiveDays.Contains(now.DayOfWeek));
            // The check below opens today's window from WarningMinutes before until one minute
            // after this time. E.g. 21:00 with 5 minutes covers 20:55 to just before 21:01, so a
            // PC started at 21:10 stays on that day.
            var at = now.Date + _options.ShutdownTime;
            // The warning starts WarningMinutes before the time, once per day.
            if (_pendingAt is null && dueToday && now >= at.AddMinutes(-_options.WarningMinutes) && now < at.AddMinutes(1))
                _pendingAt = at;
            // A pending time fires once it is reached. Within WarningMinutes before it, the
            // warning is shown. A postponed time further away sets neither flag, so the warning
            // stays hidden until its window.
            if (_pendingAt is { } pending)
            {
                if (now >= pending)
                {
                    _pendingAt = null;
                    // Only tonight's own shutdown (at its time or postponed past it) marks the day;
                    // a test fired before it leaves tonight's shutdown due.
                    if (pending >= at)
                        _skippedDay = today;
                    fire = true;
                }
                else if (now >= pending.AddMinutes(-_options.WarningMinutes))
                {
                    warn = true;
                }
            }
        }

        // The process calls run outside the lock, so the lock is not held while Run waits up to 15
        // seconds.
        if (fire)
        {
            HideWarning();
            PowerOff(_options.IsSleep);
        }
        else if (warn)
        {
            // Raises WarningChanged on every tick inside the window, with the same text.
            ShowWarning();
        }
    }

    private void ShowWarning()
    {
        var at = _pendingAt;
        // If another call cleared the pending time, no warning is shown.
        if (at is null)
            return;
        IsWarningVisible = true;
        WarningTitle = _options.IsSleep ? "This PC is going to sleep" : "This PC is shutting down";
        WarningBody = $"At {at.Value:t}. Postpone {_options.PostponeMinutes} minutes, skip tonight, or turn off now.";
        WarningChanged?.Invoke(this, EventArgs.Empty);
    }

    private void HideWarning()
    {
        // Raises WarningChanged only when the warning was visible, so repeated hides send no
        // event.
        if (!IsWarningVisible)
            return;
        IsWarningVisible = false;
        WarningTitle = string.Empty;
        WarningBody = string.Empty;
        WarningChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void PowerOff(bool sleep)
    {
        // Sleep goes through the power-profile suspend entry via rundll32. Shutdown uses
        // shutdown.exe with no delay.
        if (!OperatingSystem.IsWindows())
            return;
        if (sleep)
            Run("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0");
        else
            Run("shutdown.exe", "/s /t 0");
    }

    private static string ScheduleWakeTask(PcPowerOptions options)
    {
        const string task = "dalsaNo wake";
        if (!options.ScheduledWakeEnabled)
        {
            // Turning wake off deletes the task by name. A missing task only gives a non-zero
            // exit, which is ignored here.
            Run("schtasks.exe", $"/Delete /TN \"{task}\" /F");
            return string.Empty;
        }
        // Only a task XML can set WakeToRun; schtasks reads it as UTF-16.
        var file = Path.Combine(Path.GetTempPath(), "dalsaNo-wake.xml");
        File.WriteAllText(file, WakeTaskXml(options.WakeTime), System.Text.Encoding.Unicode);
        // /F replaces a task of the same name, so each Apply overwrites the previous wake time.
        var ok = Run("schtasks.exe", $"/Create /XML \"{file}\" /TN \"{task}\" /F");
        File.Delete(file);
        return ok
            ? $"Windows will wake this PC at {BusinessHoursSchedule.FormatAmPm(options.WakeTime)}."
            : "Windows did not accept the wake time.";
    }

    /// <summary>The wake task: daily at the wake time, waking the PC to run.</summary>
    internal static string WakeTaskXml(TimeSpan wakeTime) => $$"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers>
            <CalendarTrigger>
              <StartBoundary>{{DateTime.Today.Add(wakeTime):s}}</StartBoundary>
              <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>
            </CalendarTrigger>
          </Triggers>
          <Settings>
            <WakeToRun>true</WakeToRun>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
          </Settings>
          <Actions>
            <Exec><Command>cmd</Command><Arguments>/c exit</Arguments></Exec>
          </Actions>
        </Task>
        """;

    private static void SetAutoStart(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            // The per-user Run key starts the program at sign-in. A missing key or a registry
            // error leaves it unchanged.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            if (key == null)
                return;
            // The path is quoted so a path with spaces starts as one command. With autostart off,
            // or no known process path, the entry is removed.
            if (enabled && Environment.ProcessPath is { } exe)
                key.SetValue("dalsaNo", "\"" + exe + "\"");
            else
                key.DeleteValue("dalsaNo", throwOnMissingValue: false);
        }
        catch (Exception)
        {
        }
    }

    private static bool Run(string file, string arguments)
    {
        try
        {
            // No shell and no window. Success means the process exited with code 0.
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            if (process == null)
                return false;
            // Waits at most 15 seconds. If the process is still running, reading ExitCode throws,
            // and the catch returns false.
            process.WaitForExit(15000);
            return process.ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void Launch(string target)
    {
        try
        {
            // Shell execution lets Windows resolve a program name or an ms-settings URI. Failures
            // are ignored.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}
