/*
 * Lists the PC's monitors through user32's EnumDisplayMonitors and GetMonitorInfo and places the
 * customer display. All returns device-pixel bounds with the primary monitor first. CustomerBounds
 * converts them to WPF units using the main window's composition target, finds the monitor holding
 * the window's centre, and returns either another monitor or a centred 16:9 window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace dalsaNo.Helpers;

/// <summary>The monitors attached to this PC, and where the customer display goes.</summary>
public static class DisplayScreens
{
    /// <summary>Each monitor's bounds in device pixels; the primary monitor first.</summary>
    public static IReadOnlyList<Rect> All()
    {
        var screens = new List<(Rect Bounds, bool Primary)>();
        try
        {
            // The callback runs once per monitor during this call; returning true keeps the
            // enumeration going.
            EnumDisplayMonitors(nint.Zero, nint.Zero, (monitor, _, _, _) =>
            {
                // Size must be set before the call, as GetMonitorInfo requires for this structure.
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (GetMonitorInfo(monitor, ref info))
                    screens.Add((new Rect(info.Monitor.Left, info.Monitor.Top,
                        info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top), (info.Flags & 1) != 0));
                return true;
            }, nint.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        // With no monitor found, one rectangle at the origin the size of the primary screen is
        // returned.
        if (screens.Count == 0)
            return new[] { new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight) };
        // True sorts before false, and OrderByDescending is stable, so the other monitors keep
        // their enumeration order.
        return screens.OrderByDescending(s => s.Primary).Select(s => s.Bounds).ToList();
    }

    /// <summary>
    /// The customer window in device-independent units: the whole second monitor, or with one
    /// monitor (or for a preview) a 16:9 window centred on the register's screen.
    /// </summary>
    public static Rect CustomerBounds(Window? mainWindow, bool preview)
    {
        // Without a window or its presentation source, the identity matrix leaves device pixels as
        // they are. At 150% scaling, a 1920-pixel-wide monitor becomes 1280 units.
        var toDip = mainWindow is not null && PresentationSource.FromVisual(mainWindow)?.CompositionTarget is { } target
            ? target.TransformFromDevice
            : Matrix.Identity;
        var screens = All().Select(r => Rect.Transform(r, toDip)).ToList();
        var home = screens[0];
        if (mainWindow is not null)
        {
            var centre = new Point(mainWindow.Left + mainWindow.ActualWidth / 2, mainWindow.Top + mainWindow.ActualHeight / 2);
            // If the window's centre lies on no monitor, home stays the first, primary, entry.
            home = screens.FirstOrDefault(s => s.Contains(centre), home);
        }

        // With three monitors, the first one in list order that is not home is used. A preview
        // always takes the windowed path below.
        if (!preview && screens.FirstOrDefault(s => s != home) is { IsEmpty: false } second && screens.Count > 1)
            return second;

        // For a 1920×1080 home, width is 1152 and height 648, placed at 384, 216.
        var width = home.Width * 0.6;
        var height = width * 9 / 16;
        return new Rect(home.Left + (home.Width - width) / 2, home.Top + (home.Height - height) / 2, width, height);
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    /// <summary>
    /// Sequential layout keeps the fields in the native order that GetMonitorInfo writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        /// <summary>
        /// Field order matters: size, monitor rectangle, work rectangle, flags.
        /// </summary>
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public int Flags;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
}
