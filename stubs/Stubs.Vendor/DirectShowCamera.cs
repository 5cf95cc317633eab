// Stand-in for the AForge.Video.DirectShow camera API, which no registry serves: a "picture folder
// camera". No real capture hardware is opened. The device list is empty unless the environment
// variable DALSANO_CAMERA_FOLDER names a folder holding pictures (png/jpg/jpeg/bmp); then one
// device is listed, and once started it plays those pictures in turn as frames, a few per second.
// Camera properties (focus and the like) are not supported and report so.
using System.Drawing;
using AForge.Video;

namespace AForge.Video.DirectShow;

/// <summary>Kinds of device that can be listed. Only video inputs exist here.</summary>
public enum FilterCategory
{
    VideoInputDevice,
}

/// <summary>One listed device: a display name and the moniker that opens it.</summary>
public sealed class FilterInfo
{
    public FilterInfo(string name, string monikerString)
    {
        Name = name;
        MonikerString = monikerString;
    }

    public string Name { get; }

    public string MonikerString { get; }
}

/// <summary>The devices of a category present right now.</summary>
public sealed class FilterInfoCollection
{
    private readonly List<FilterInfo> _items = new();

    public FilterInfoCollection(FilterCategory category)
    {
        if (category == FilterCategory.VideoInputDevice
            && PictureFolder.FromEnvironment() is { } folder
            && PictureFolder.Pictures(folder).Length > 0)
        {
            _items.Add(new FilterInfo(PictureFolder.DeviceName, PictureFolder.MonikerPrefix + folder));
        }
    }

    public int Count => _items.Count;

    public FilterInfo this[int index] => _items[index];
}

/// <summary>Camera settings a device may expose.</summary>
public enum CameraControlProperty
{
    Zoom,
    Exposure,
    Focus,
}

/// <summary>How a camera setting is driven.</summary>
[Flags]
public enum CameraControlFlags
{
    None = 0,
    Auto = 1,
    Manual = 2,
}

/// <summary>A frame size and rate a device can deliver.</summary>
public sealed class VideoCapabilities
{
    public VideoCapabilities(Size frameSize, int averageFrameRate)
    {
        FrameSize = frameSize;
        AverageFrameRate = averageFrameRate;
    }

    public Size FrameSize { get; }

    public int AverageFrameRate { get; }
}

/// <summary>
/// A capture device opened by moniker. Frames are raised on a background thread; each frame
/// Bitmap is disposed once the handlers return.
/// </summary>
public sealed class VideoCaptureDevice
{
    private const int FramesPerSecond = 4;

    private readonly string _moniker;
    private readonly object _gate = new();
    private Thread? _thread;
    private ManualResetEventSlim? _stop;
    private VideoCapabilities[]? _capabilities;

    public VideoCaptureDevice(string deviceMoniker)
    {
        _moniker = deviceMoniker ?? throw new ArgumentNullException(nameof(deviceMoniker));
    }

    public event NewFrameEventHandler? NewFrame;

    public bool IsRunning => _thread is { IsAlive: true };

    /// <summary>
    /// One entry: the size of the first readable picture. Frames are delivered at each picture's own
    /// size whatever <see cref="VideoResolution"/> says.
    /// </summary>
    public VideoCapabilities[] VideoCapabilities => _capabilities ??= ReadCapabilities();

    /// <summary>Accepted and kept, but pictures are not resized to it.</summary>
    public VideoCapabilities? VideoResolution { get; set; }

    public void Start()
    {
        lock (_gate)
        {
            if (_thread is { IsAlive: true } running)
            {
                if (_stop is { IsSet: false })
                    return;
                // A stop was requested but the loop has not ended yet: let it finish first.
                if (running != Thread.CurrentThread)
                    running.Join();
            }

            var folder = FolderOrThrow();
            var files = PictureFolder.Pictures(folder);
            if (files.Length == 0)
                throw new InvalidOperationException($"No pictures in camera folder '{folder}'.");

            var stop = new ManualResetEventSlim(false);
            _stop = stop;
            _thread = new Thread(() => Run(files, stop))
            {
                IsBackground = true,
                Name = PictureFolder.DeviceName,
            };
            _thread.Start();
        }
    }

    public void SignalToStop() => _stop?.Set();

    public void WaitForStop()
    {
        var thread = _thread;
        // Waiting from inside a frame handler would wait on itself.
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join();
    }

    public void Stop()
    {
        SignalToStop();
        WaitForStop();
    }

    /// <summary>No camera setting is adjustable on a picture folder: always false, outputs zero.</summary>
    public bool GetCameraPropertyRange(CameraControlProperty property, out int minValue, out int maxValue,
        out int stepSize, out int defaultValue, out CameraControlFlags controlFlags)
    {
        minValue = maxValue = stepSize = defaultValue = 0;
        controlFlags = CameraControlFlags.None;
        return false;
    }

    /// <summary>No camera setting is adjustable on a picture folder: always false.</summary>
    public bool SetCameraProperty(CameraControlProperty property, int value, CameraControlFlags controlFlags) => false;

    private void Run(string[] files, ManualResetEventSlim stop)
    {
        var interval = TimeSpan.FromMilliseconds(1000 / FramesPerSecond);
        for (var i = 0; !stop.IsSet; i = (i + 1) % files.Length)
        {
            Bitmap? frame = null;
            try
            {
                frame = PictureFolder.Load(files[i]);
            }
            catch (Exception)
            {
                // An unreadable or vanished picture is skipped.
            }

            if (frame is not null)
            {
                using (frame)
                {
                    try
                    {
                        NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                    }
                    catch (Exception)
                    {
                        // A failing handler must not end the capture thread (and with it the process).
                    }
                }
            }

            stop.Wait(interval);
        }
    }

    private VideoCapabilities[] ReadCapabilities()
    {
        if (!_moniker.StartsWith(PictureFolder.MonikerPrefix, StringComparison.Ordinal))
            return Array.Empty<VideoCapabilities>();
        foreach (var file in PictureFolder.Pictures(_moniker[PictureFolder.MonikerPrefix.Length..]))
        {
            try
            {
                using var stream = File.OpenRead(file);
                using var image = Image.FromStream(stream, false, false);
                return new[] { new VideoCapabilities(image.Size, FramesPerSecond) };
            }
            catch (Exception)
            {
                // Try the next picture.
            }
        }

        return Array.Empty<VideoCapabilities>();
    }

    private string FolderOrThrow()
    {
        if (!_moniker.StartsWith(PictureFolder.MonikerPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException($"No capture device with moniker '{_moniker}'.");
        var folder = _moniker[PictureFolder.MonikerPrefix.Length..];
        if (!Directory.Exists(folder))
            throw new InvalidOperationException($"Camera folder '{folder}' does not exist.");
        return folder;
    }
}

/// <summary>Where the picture folder camera gets its pictures.</summary>
internal static class PictureFolder
{
    public const string EnvironmentVariable = "DALSANO_CAMERA_FOLDER";
    public const string DeviceName = "Picture folder camera";
    public const string MonikerPrefix = "picture-folder:";

    private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp" };

    public static string? FromEnvironment()
    {
        var folder = Environment.GetEnvironmentVariable(EnvironmentVariable);
        return string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ? null : Path.GetFullPath(folder);
    }

    /// <summary>Picture files of the folder in name order; empty when the folder cannot be read.</summary>
    public static string[] Pictures(string folder)
    {
        try
        {
            return Directory.EnumerateFiles(folder)
                .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Loads a picture into a Bitmap of its own, so the file is not kept open or locked.</summary>
    public static Bitmap Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}
