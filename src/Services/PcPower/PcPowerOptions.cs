/*
 * Holds the settings for scheduled power-off and power-on, with defaults of sleep at 21:00 after a
 * 5-minute warning, 15-minute postpones and wake at 08:45.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace dalsaNo.Services.PcPower;

public sealed class PcPowerOptions
{
    public const string SleepMode = "Sleep";
    public const string ShutdownMode = "Shutdown";

    // Scheduled PC power-off. The default is Sleep; set PowerOffMode to
    // "Shutdown" to power the PC off fully instead.
    public bool ScheduledShutdownEnabled { get; set; }
    public bool ScheduledWakeEnabled { get; set; }
    public TimeSpan ShutdownTime { get; set; } = new(21, 0, 0);
    public int WarningMinutes { get; set; } = 5;
    public int PostponeMinutes { get; set; } = 15;
    public string PowerOffMode { get; set; } = SleepMode;
    /// <summary>
    /// Any value other than "Shutdown", ignoring case, means sleep, including null or a
    /// misspelling.
    /// </summary>
    public bool IsSleep => !string.Equals(PowerOffMode, ShutdownMode, StringComparison.OrdinalIgnoreCase);

    public TimeSpan WakeTime { get; set; } = new(8, 45, 0);
    /// <summary>
    /// Null is treated by BIOS setup as every day.
    /// </summary>
    public IReadOnlyList<DayOfWeek>? ActiveDays { get; set; }
    public bool SkipClosedDays { get; set; } = true;

    public bool WindowsFallbackEnabled { get; set; } = true;
    public bool AutoStartWithWindows { get; set; }
}
