/*
 * Turns the wake schedule in PcPowerOptions into a BIOS power-on setting by running an embedded
 * PowerShell script, and returns a message for the user, which is empty when there is nothing to
 * report. Apply builds a stamp from the clock time, the day mode and the day numbers. A marker
 * file holds the stamp of the last successful enable, and a decline file holds the stamp the user
 * refused administrator access for, so an unchanged schedule skips the script. The script first
 * runs unelevated with its output captured; if that output mentions administrator, the user is
 * asked and the script is rerun with runas, reporting through a result file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace dalsaNo.Services.PcPower;

public static class BiosPowerOnPlan
{
    /// <summary>
    /// Truncates to whole minutes and clamps to 0..1439 so the result is always a 24-hour HH:mm,
    /// e.g. 8:45 gives 525 minutes, "08:45"; 25 hours clamps to "23:59" and a negative span to
    /// "00:00".
    /// </summary>
    public static string Clock(TimeSpan time)
    {
        var total = Math.Clamp((int)time.TotalMinutes, 0, 1439);
        return $"{total / 60:00}:{total % 60:00}";
    }

    /// <summary>
    /// Null or empty means every day; seven distinct days give "Everyday", exactly Monday to Friday
    /// gives "Weekdays", and any other set, such as Monday alone or Monday to Saturday, gives
    /// "SelectDays".
    /// </summary>
    public static string DellAutoOn(IReadOnlyList<DayOfWeek> days)
    {
        if (days is null || days.Count == 0) return "Everyday";
        var active = days.Distinct().ToHashSet();
        if (active.Count >= 7) return "Everyday";
        return active.SetEquals(new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday
        })
            ? "Weekdays"
            : "SelectDays";
    }
}

internal static class BiosPowerOnSetup
{
    /// <summary>
    /// Returns a message instead of throwing: any exception becomes a "not changed" message when
    /// wake is enabled and an empty string when it is disabled.
    /// </summary>
    public static string Apply(PcPowerOptions options)
    {
        try
        {
            var enabled = options.ScheduledWakeEnabled;
            var marker = MarkerPath();
            // Disabled with no marker means no BIOS time was set by the app, so nothing is undone;
            // clearing the decline record lets a later enable ask again.
            if (!enabled && !File.Exists(marker))
            {
                TryDelete(DeclinePath());
                return string.Empty;
            }

            var mode = enabled ? BiosPowerOnPlan.DellAutoOn(options.ActiveDays) : "Disabled";
            // Day numbers follow DayOfWeek with Sunday as 0, e.g. Monday and Wednesday give "1,3";
            // a null or empty list becomes "0,1,2,3,4,5,6".
            var days = options.ActiveDays is { Count: > 0 }
                ? string.Join(",", options.ActiveDays.Distinct().Select(day => (int)day))
                : string.Join(",", System.Linq.Enumerable.Range(0, 7));
            var wakeTime = BiosPowerOnPlan.Clock(options.WakeTime);
            // e.g. "08:45|SelectDays|1,3"; the stamp is never empty, so an absent file read as
            // empty never matches it.
            var stamp = $"{wakeTime}|{mode}|{days}";
            // The same schedule was already applied successfully, so the script is not run again.
            if (enabled && ReadStamp(marker) == stamp) return $"BIOS will power this PC on at {Speak(wakeTime)}.";
            // The user already refused access for this exact schedule; they are not asked again
            // until the stamp changes or the option is turned off.
            if (enabled && ReadStamp(DeclinePath()) == stamp)
            {
                return $"You chose not to allow administrator access. Windows will still power this PC on from sleep at {Speak(wakeTime)}. " +
                       "Turn this option off and on, then Save, to be asked again.";
            }

            // The first run is unelevated; only output mentioning administrator leads to the
            // prompt and an elevated rerun.
            var output = RunScript(options.WakeTime, enabled, mode, days, false);
            if (NeedsAdministrator(output) && AskOwner(enabled, wakeTime))
            {
                output = RunScript(options.WakeTime, enabled, mode, days, true);
            }
            else if (NeedsAdministrator(output))
            {
                // Recording the stamp stops the same schedule from prompting again on the next
                // save.
                File.WriteAllText(DeclinePath(), stamp);
                output = $"FAIL You chose not to allow administrator access. Windows will still power this PC on from sleep at {Speak(wakeTime)}.";
            }
            else
            {
                TryDelete(DeclinePath());
            }

            // The marker is written only after an enabled success; a successful disable, or "NONE"
            // while disabled, removes it so the next disable returns early.
            if (output.StartsWith("OK ", StringComparison.Ordinal) && enabled)
                File.WriteAllText(marker, stamp);
            else if (output.StartsWith("OK ", StringComparison.Ordinal) || (!enabled && output == "NONE"))
                TryDelete(marker);

            return Describe(output, enabled, wakeTime);
        }
        catch (Exception ex)
        {
            return options.ScheduledWakeEnabled
                ? $"BIOS power-on was not changed ({Trim(ex.Message)})."
                : string.Empty;
        }
    }

    private static string Describe(string output, bool enabled, string clock)
    {
        // Output beginning "OK " and ending " off" gives an empty message, other "OK " output a
        // success message, and "FAIL " its remaining text; anything else is shortened to 180
        // characters.
        var trimmed = (output ?? string.Empty).Trim();
        if (trimmed.StartsWith("OK ", StringComparison.Ordinal) &&
            trimmed.EndsWith(" off", StringComparison.Ordinal)) return string.Empty;
        if (trimmed.StartsWith("OK ", StringComparison.Ordinal))
            return $"BIOS will power this PC on at {Speak(clock)}.";
        if (trimmed.StartsWith("FAIL ", StringComparison.Ordinal))
            return trimmed.Substring("FAIL ".Length).Trim();
        if (!enabled || trimmed == "NONE" || trimmed.Length == 0)
        {
            return enabled
                ? $"Windows will power this PC on at {Speak(clock)} from sleep. This BIOS does not let the app set Power On By RTC."
                : string.Empty;
        }

        return Trim(trimmed);
    }

    private static bool NeedsAdministrator(string output)
    {
        // A case-insensitive substring test on the script output.
        return (output ?? string.Empty).Contains("administrator", StringComparison.OrdinalIgnoreCase);
    }

    private static bool AskOwner(bool enabled, string clock)
    {
        var spokenTime = Speak(clock);
        var message = enabled
            ? $"Allow administrator access so this PC can power on at {spokenTime}?"
            : "Allow administrator access to turn off the BIOS power-on time?";
        var app = Application.Current;
        var dispatcher = app?.Dispatcher;
        // Off the UI thread the method re-invokes itself through the dispatcher, because WPF
        // windows and message boxes belong to the UI thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(() => AskOwner(enabled, clock));
        var owner = app?.MainWindow;
        var answer = owner is null
            ? MessageBox.Show(message, "brameTia POS", MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(owner, message, "brameTia POS", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Only Yes grants access; No or closing the box counts as refusal.
        return answer == MessageBoxResult.Yes;
    }

    private static string RunScript(TimeSpan wakeTime, bool enabled, string mode, string days, bool elevated)
    {
        // The script is rewritten from the embedded resource on every run, and the old result file
        // is deleted so a stale result cannot be read.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalsaNo");
        Directory.CreateDirectory(folder);
        var script = Path.Combine(folder, "bios-power-on.ps1");
        var result = Path.Combine(folder, "bios-power-on-result.txt");
        File.WriteAllText(script, ReadScript(), new UTF8Encoding(false));
        TryDelete(result);
        var args = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) +
                   " -Hour " + wakeTime.Hours + " -Minute " + wakeTime.Minutes +
                   " -State " + (enabled ? "On" : "Off") + " -Mode " + mode +
                   " -Days " + Quote(days) +
                   " -ResultPath " + Quote(result);
        // The runas verb needs UseShellExecute, which rules out redirected streams, so the
        // elevated run reports through the ResultPath file instead of stdout.
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            Arguments = args,
            UseShellExecute = elevated,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        if (elevated) info.Verb = "runas";
        if (!elevated)
        {
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
        }

        Process process;
        // A start failure with code 1223 becomes a FAIL line saying access was not allowed.
        try { process = Process.Start(info) ?? throw new InvalidOperationException("PowerShell did not start."); }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return $"FAIL Administrator access was not allowed. Windows will still power this PC on from sleep at {Speak(BiosPowerOnPlan.Clock(wakeTime))}.";
        }

        if (!elevated)
        {
            // Both streams are read at the same time while waiting, so a full pipe cannot stall the
            // script; only the last non-empty stdout line is kept.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // Waits 45 seconds unelevated and 60 elevated; on timeout the process tree is killed
            // and the exception reaches Apply's catch.
            if (!process.WaitForExit(45000))
            {
                try { process.Kill(true); } catch { }
                throw new TimeoutException("BIOS setup took too long.");
            }
            var output = outputTask.Result;
            _ = errorTask.Result;
            // Only the last non-empty stdout line is the result; stderr is read so it cannot
            // block, then discarded.
            return (output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty).Trim();
        }

        if (!process.WaitForExit(60000))
        {
            try { process.Kill(true); } catch { }
            throw new TimeoutException("BIOS setup took too long.");
        }
        // A missing result file after exit counts as failure.
        return File.Exists(result) ? File.ReadAllText(result).Trim() : "FAIL BIOS power-on did not finish.";
    }

    private static string ReadScript()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Takes the first resource whose name ends in BiosPowerOn.ps1, ignoring case; if there is
        // none it throws, and Apply turns that into a message.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(resource =>
            resource.EndsWith("BiosPowerOn.ps1", StringComparison.OrdinalIgnoreCase));
        if (name is null) throw new InvalidOperationException("BIOS setup script is missing from the app.");
        using var stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("BIOS setup script is missing from the app.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string Speak(string clock)
    {
        // Text that does not parse is returned as is; "08:45" gives "8:45 AM", "00:05" gives
        // "12:05 AM" and "13:30" gives "1:30 PM".
        if (!TimeSpan.TryParse(clock, out var time)) return clock;
        var hour = time.Hours % 12;
        if (hour == 0) hour = 12;
        return $"{hour}:{time.Minutes:00} {(time.Hours < 12 ? "AM" : "PM")}";
    }

    private static string MarkerPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo", "bios-power-on.state");
    }

    private static string DeclinePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo", "bios-power-on.declined");
    }

    private static string ReadStamp(string path)
    {
        // A missing or unreadable file reads as empty.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty; }
        catch { return string.Empty; }
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored, so cleanup never breaks Apply.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any inner quotes for the PowerShell
    /// command line.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static string Trim(string text)
    {
        var value = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces and the text is capped at 180 characters.
        return value.Length <= 180 ? value : value.Substring(0, 180);
    }
}
