/*
 * Drives a DirectShow webcam through AForge to read barcodes and QR codes, sharing that webcam
 * with a motion service that it stops while the camera is open and restarts afterward. Start only
 * schedules a delayed open on a dispatcher timer tagged with an epoch number; Stop and each reopen
 * bump the epoch, so stale timer ticks and half-finished opens discard themselves. Frames arrive
 * in OnNewFrame, which throttles a scaled preview written on the UI dispatcher, keeps a snapshot
 * copy, and hands even-numbered frames to a background decode task. A code is emitted only after
 * two matching reads within 900 ms and at least one second after the previous emit. While running,
 * a 650 ms timer first re-asserts autofocus and then steps manual focus toward the best
 * center-sharpness score taken from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AForge.Video;
using AForge.Video.DirectShow;
using ZXing;
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Services.Interfaces;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace dalsaNo.Services;

public sealed class BarcodeCameraService : IBarcodeCameraService, IDisposable
{
    private readonly IMotionService _motion;
    private readonly MotionOptions _motionOptions;
    /// <summary>
    /// Serializes decoder calls, so the shared reader is never used by two decode tasks at once.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Guards _latestFrame, which the capture thread replaces while snapshot saves and the focus
    /// timer clone it.
    /// </summary>
    private readonly object _snapGate = new();
    /// <summary>
    /// Guards the open/running flags, _device, _reader and _epoch so Start, Stop and OpenDevice see
    /// one consistent state.
    /// </summary>
    private readonly object _lifecycle = new();
    private VideoCaptureDevice? _device;
    private BarcodeReaderGeneric? _reader;
    private DateTime _lastEmitUtc = DateTime.MinValue;
    /// <summary>
    /// Candidate code waiting for a second matching read; see TryConfirmCode.
    /// </summary>
    private string? _pendingCode;
    private int _pendingHits;
    private DateTime _pendingUtc = DateTime.MinValue;
    private DateTime _lastPreviewUtc = DateTime.MinValue;
    /// <summary>
    /// MaxValue means decoding is not armed yet; the first accepted frame sets it 1200 ms ahead.
    /// </summary>
    private DateTime _decodeArmedUtc = DateTime.MaxValue;
    private int _frameCounter;
    /// <summary>
    /// 0/1 flag taken with CompareExchange, so at most one decode task runs at a time.
    /// </summary>
    private int _decoding;
    /// <summary>
    /// 0/1 flag so at most one preview write is queued on the dispatcher at a time.
    /// </summary>
    private int _previewQueued;
    /// <summary>
    /// True while this service has stopped the motion service and still owes it a restart.
    /// </summary>
    private bool _motionPaused;
    private bool _opening;
    private bool _previewEnabled = true;
    private Bitmap? _latestFrame;
    private DispatcherTimer? _openTimer;
    private DispatcherTimer? _restoreTimer;
    private DispatcherTimer? _focusTimer;
    /// <summary>
    /// Focus search state: device range and step, current and best positions, search direction,
    /// warm-up tick count and the run of ticks without improvement.
    /// </summary>
    private int _focusStep = 1;
    private int _focusDir = 1;
    private int _focusMin;
    private int _focusMax;
    private int _focusValue;
    private int _bestFocus;
    private int _focusPhase;
    private int _worseStreak;
    private double _bestSharp;
    private bool _focusReady;
    private WriteableBitmap? _previewBitmap;
    private int _openAttempts;
    /// <summary>
    /// Incremented by Stop and by each new open attempt; timers and opens carry the value they
    /// started with and quit when it no longer matches.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// 1 only between a successful device start and the next stop or cleanup; OnNewFrame drops
    /// every frame while it is 0.
    /// </summary>
    private int _acceptFrames;

    public bool IsRunning { get; private set; }
    public bool IsBusy => IsRunning || _opening;
    public string Status { get; private set; } = "Camera idle";
    public bool FlashOn { get; private set; }
    public BitmapSource? Preview { get; private set; }
    /// <summary>
    /// A negative configured index is reported as 0.
    /// </summary>
    public int PreferredCameraIndex => Math.Max(0, _motionOptions.MotionCameraIndex);
    public event EventHandler<BitmapSource?>? PreviewUpdated;
    public event EventHandler<string>? CodeDetected;
    public event EventHandler<string>? StatusChanged;

    public BarcodeCameraService(IMotionService motion, MotionOptions motionOptions)
    {
        _motion = motion; _motionOptions = motionOptions;
    }

    public bool HasCamera
    {
        get
        {
            // Any failure while enumerating devices is treated as having no camera.
            try { return new FilterInfoCollection(FilterCategory.VideoInputDevice).Count > 0; } catch { return false; }
        }
    }

    /// <summary>
    /// Returns true when an open was scheduled or one is already running or pending; the device
    /// itself is opened later by OnOpenTick, so true does not mean the camera works.
    /// </summary>
    public bool Start()
    {
        lock (_lifecycle)
        {
            if (IsRunning || _opening)
                return true;
        }

        try
        {
            // Enumeration runs outside the lock, which is why the busy check is repeated inside it
            // below.
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (devices.Count == 0)
            {
                SetStatus(NoCameraPrivacyHint());
                return false;
            }

            int epoch;
            int delayMs;
            lock (_lifecycle)
            {
                if (IsRunning || _opening)
                    return true;
                CancelRestoreTimer();
                PauseMotion();
                _previewEnabled = true;
                _opening = true;
                _openAttempts = 0;
                epoch = ++_epoch;
                // When the motion service had the webcam in use, the open waits 1800 ms so it can
                // let go of the device; otherwise 200 ms.
                delayMs = _motion.IsCameraActive ? 1800 : 200;
            }
            SetStatus(delayMs > 500
                ? "Opening camera (releasing attract screen)…"
                : "Opening camera…");
            ScheduleOpen(delayMs, epoch);
            return true;
        }
        catch (Exception ex)
        {
            // Rolls back to idle and hands the webcam back to the motion service after 500 ms.
            lock (_lifecycle)
            {
                _opening = false;
                IsRunning = false;
                Interlocked.Exchange(ref _acceptFrames, 0);
            }

            CleanupDevice();
            ScheduleMotionRestore(500);
            SetStatus($"Camera failed: {ex.Message}. Pick a camera below, then Retry — or use a USB scanner.");
            return false;
        }
    }

    /// <summary>
    /// Bumping the epoch first makes any pending open tick or in-flight OpenDevice abandon its work
    /// and release its own device.
    /// </summary>
    public void Stop()
    {
        VideoCaptureDevice? device;
        lock (_lifecycle)
        {
            _epoch++;
            CancelOpenTimer();
            _opening = false;
            _previewEnabled = false;
            Interlocked.Exchange(ref _previewQueued, 0);
            Interlocked.Exchange(ref _acceptFrames, 0);
            StopFocusHunt();

            // Nothing was opened, so there is no device to release and no "Camera idle" status is
            // raised.
            if (!IsRunning && _device == null)
                device = null;
            else
            {
                IsRunning = false;
                FlashOn = false;
                device = _device;
                _device = null;
                _reader = null;
                Preview = null;
                _previewBitmap = null;
                ClearSnapshot();
                ResetDecodeState();
            }
        }

        if (device != null)
        {
            // The device is released outside the lock, so frame handlers and other callers are not
            // held up while it shuts down.
            CleanupDevice(device);
            SetStatus("Camera idle");
        }

        // Called even when nothing was running; ScheduleMotionRestore does nothing unless motion
        // was paused.
        ScheduleMotionRestore(500);
    }

    public bool Retry()
    {
        Stop();
        return Start();
    }

    /// <summary>
    /// Requires a running device; FlashOn changes only when TrySetTorch reports success.
    /// </summary>
    public bool ToggleFlash()
    {
        if (_device is null || !IsRunning)
        {
            SetStatus("Open the camera first, then try flash.");
            return false;
        }

        var desired = !FlashOn;
        var ok = TrySetTorch(_device, desired);
        if (ok)
        {
            FlashOn = desired;
            SetStatus(FlashOn ? "Flash on." : "Flash off.");
        }
        else
            SetStatus("This camera has no flash / torch control.");
        return ok;
    }

    /// <summary>
    /// Turning preview off also clears the queued flag, so a later enable can queue a fresh frame
    /// at once.
    /// </summary>
    public void SetPreviewEnabled(bool enabled)
    {
        _previewEnabled = enabled;
        if (!enabled)
            Interlocked.Exchange(ref _previewQueued, 0);
    }

    /// <summary>
    /// Saves the most recent snapshot as JPEG, creating the folder if needed; the frame is cloned
    /// under _snapGate so KeepSnapshot cannot dispose it mid-save, and the result is whether the
    /// file exists afterward.
    /// </summary>
    public bool TrySaveSnapshot(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        Bitmap? clone = null;
        lock (_snapGate)
        {
            if (_latestFrame is null)
                return false;
            clone = (Bitmap)_latestFrame.Clone();
        }

        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir!);
            clone.Save(filePath, ImageFormat.Jpeg);
            return File.Exists(filePath);
        }
        catch
        {
            return false;
        }
        finally
        {
            clone.Dispose();
        }
    }

    /// <summary>
    /// Returns a copy the caller must dispose, or null when no frame is kept or cloning fails.
    /// </summary>
    public Bitmap? TryCloneLatestFrame()
    {
        lock (_snapGate)
        {
            if (_latestFrame is null)
                return null;
            try { return (Bitmap)_latestFrame.Clone(); } catch { return null; }
        }
    }

    /// <summary>
    /// The clone is made outside the lock and the previous frame is disposed only when it is
    /// swapped out, keeping the lock short; clone failures leave the old snapshot in place.
    /// </summary>
    private void KeepSnapshot(Bitmap frame)
    {
        try
        {
            var clone = (Bitmap)frame.Clone();
            lock (_snapGate)
            {
                _latestFrame?.Dispose();
                _latestFrame = clone;
            }
        }
        catch
        {
        }
    }

    private void ClearSnapshot()
    {
        lock (_snapGate)
        {
            _latestFrame?.Dispose();
            _latestFrame = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Marks motion as paused even when Stop throws, so a restore is still attempted later.
    /// </summary>
    private void PauseMotion()
    {
        if (_motionPaused) return;
        try { _motion.Stop(); _motionPaused = true; }
        catch { _motionPaused = true; }
    }

    /// <summary>
    /// Replaces any pending open timer; falls back to the calling thread's dispatcher when there is
    /// no application.
    /// </summary>
    private void ScheduleOpen(int delayMs, int epoch)
    {
        CancelOpenTimer();
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _openTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(delayMs)
        };
        // The captured epoch lets OnOpenTick tell whether this open is still wanted.
        _openTimer.Tick += (_, _) => OnOpenTick(epoch);
        _openTimer.Start();
    }

    /// <summary>
    /// _opening is cleared before OpenDevice runs, so IsBusy reads false until OpenDevice sets
    /// IsRunning or schedules a retry.
    /// </summary>
    private void OnOpenTick(int epoch)
    {
        CancelOpenTimer();
        lock (_lifecycle)
        {
            if (epoch != _epoch || !_opening)
                return;
            _opening = false;
        }

        OpenDevice(epoch);
    }

    private void OpenDevice(int epoch)
    {
        try
        {
            // Devices are enumerated again because the list can change during the open delay.
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (devices.Count == 0)
            {
                SetStatus(NoCameraPrivacyHint());
                ScheduleMotionRestore(500);
                return;
            }

            // A Stop or newer Start happened during the delay; this attempt only schedules the
            // motion restore.
            if (epoch != Volatile.Read(ref _epoch))
            {
                ScheduleMotionRestore(500);
                return;
            }

            var reader = CheckinModuleBarcodeDecoder.CreateReader();
            // ResolveCameraIndex picks the configured index, then a name match, then device 0.
            var device = new VideoCaptureDevice(devices[ResolveCameraIndex(devices)].MonikerString);
            TrySelectResolution(device);
            // The frame handler is attached before Start, but frames are ignored until
            // _acceptFrames is set to 1 below.
            device.NewFrame += OnNewFrame;

            VideoCaptureDevice? toStop = null;
            var started = false;
            lock (_lifecycle)
            {
                if (epoch != _epoch)
                {
                    toStop = device;
                }
                else
                {
                    _reader = reader;
                    _device = device;
                    _device.Start();
                    if (epoch != _epoch)
                    {
                        toStop = _device;
                        _device = null;
                        _reader = null;
                        IsRunning = false;
                        Interlocked.Exchange(ref _acceptFrames, 0);
                    }
                    else
                    {
                        // Frames are accepted from here on, and the focus hunt starts with the
                        // device.
                        Interlocked.Exchange(ref _acceptFrames, 1);
                        BeginFocusHunt(_device);
                        IsRunning = true;
                        FlashOn = false;
                        _openAttempts = 0;
                        ResetDecodeState();
                        started = true;
                    }
                }
            }

            // A device that lost the epoch race is released outside the lock.
            if (toStop != null)
                CleanupDevice(toStop);

            if (!started)
            {
                // Only the current epoch restores motion; a newer epoch now owns that decision.
                if (epoch == Volatile.Read(ref _epoch))
                    ScheduleMotionRestore(500);
                return;
            }

            SetStatus("Center the barcode or QR in the frame. Focus locks onto it.");
        }
        catch (Exception ex)
        {
            // Allows one automatic retry: the first failure sets _openAttempts to 1 and reopens
            // after 2200 ms under a new epoch; a second failure resets it to 0, restores motion
            // and reports the error.
            CleanupDevice();
            var retry = false;
            var retryEpoch = 0;
            lock (_lifecycle)
            {
                IsRunning = false;
                Interlocked.Exchange(ref _acceptFrames, 0);
                // Superseded by Stop or a newer Start, so neither a retry nor a status message is
                // issued.
                if (epoch != _epoch)
                    return;
                if (_openAttempts < 1)
                {
                    _openAttempts++;
                    _opening = true;
                    retryEpoch = ++_epoch;
                    retry = true;
                }
                else
                    _openAttempts = 0;
            }
            if (retry)
            {
                SetStatus("Camera busy — retrying…");
                ScheduleOpen(2200, retryEpoch);
            }
            else
            {
                ScheduleMotionRestore(500);
                SetStatus($"Camera failed: {ex.Message}. Pick another camera below, tap Retry, or use a USB scanner. Attract screen shares this webcam.");
            }
        }
    }

    /// <summary>
    /// Indices follow enumeration order, the same order ResolveCameraIndex uses; enumeration
    /// failure yields an empty list.
    /// </summary>
    public IReadOnlyList<CameraDeviceInfo> ListCameras()
    {
        try
        {
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            var list = new List<CameraDeviceInfo>(devices.Count);
            for (var i = 0; i < devices.Count; i++)
                list.Add(new CameraDeviceInfo(i, devices[i].Name));
            return list;
        }
        catch
        {
            return Array.Empty<CameraDeviceInfo>();
        }
    }

    /// <summary>
    /// Only persists the choice with the index clamped to 0 or more; the camera is not reopened
    /// until Retry.
    /// </summary>
    public void SetPreferredCamera(int index, string name)
    {
        MotionOptionsStore.SaveCamera(_motionOptions, Math.Max(0, index), name);
        SetStatus($"Camera selected: {(string.IsNullOrWhiteSpace(name) ? $"#{index}" : name)}. Tap Retry to open.");
    }

    private static string NoCameraPrivacyHint() =>
        "No camera found. Tap Enable camera, pick a device if listed, then Retry — or use a USB scanner.";

    /// <summary>
    /// Without a live dispatcher, motion is only marked unpaused and not restarted.
    /// </summary>
    private void ScheduleMotionRestore(int delayMs)
    {
        if (!_motionPaused)
            return;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            _motionPaused = false;
            return;
        }

        // A newer restore request replaces an older pending one, so motion restarts once.
        CancelRestoreTimer();
        _restoreTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(delayMs)
        };
        _restoreTimer.Tick += OnRestoreTick;
        _restoreTimer.Start();
    }

    private void OnRestoreTick(object? sender, EventArgs e)
    {
        CancelRestoreTimer();
        RestoreMotion();
    }

    /// <summary>
    /// The paused flag is cleared before restarting, so a repeated call does nothing; Start and
    /// RearmAfterSession failures are ignored.
    /// </summary>
    private void RestoreMotion()
    {
        if (!_motionPaused)
            return;
        _motionPaused = false;
        try
        {
            _motion.Start();
            _motion.RearmAfterSession();
        }
        catch
        {
        }
    }

    private void CancelOpenTimer()
    {
        var timer = _openTimer;
        _openTimer = null;
        if (timer is null)
            return;
        try
        {
            timer.Stop();
        }
        catch
        {
        }
    }

    private void CancelRestoreTimer()
    {
        if (_restoreTimer is null)
            return;
        _restoreTimer.Stop();
        _restoreTimer.Tick -= OnRestoreTick;
        _restoreTimer = null;
    }

    /// <summary>
    /// Detaches the current device under the lock and releases it outside, also stopping frame
    /// acceptance.
    /// </summary>
    private void CleanupDevice()
    {
        VideoCaptureDevice? free;
        lock (_lifecycle)
        {
            free = _device;
            _device = null;
            IsRunning = false;
            Interlocked.Exchange(ref _acceptFrames, 0);
        }

        if (free is not null)
            CleanupDevice(free);
    }

    /// <summary>
    /// Unhooks the frame handler before stopping so no further frames reach this service.
    /// </summary>
    private void CleanupDevice(VideoCaptureDevice device)
    {
        try { device.NewFrame -= OnNewFrame; } catch { }
        DirectShowCameraRelease.Stop(device);
    }

    /// <summary>
    /// Runs on the capture thread for each frame; all failures are swallowed so one bad frame does
    /// not break the stream.
    /// </summary>
    private void OnNewFrame(object? sender, NewFrameEventArgs eventArgs)
    {
        if (Volatile.Read(ref _acceptFrames) == 0)
            return;

        Interlocked.Increment(ref _frameCounter);
        try
        {
            // Works on its own copy, disposed when the handler returns; decoding and preview make
            // their own copies as needed.
            using var frame = (Bitmap)eventArgs.Frame.Clone();
            if (!IsRunning) return;

            var now = DateTime.UtcNow;

            // The first frame after ResetDecodeState arms decoding 1200 ms later, so early frames
            // only feed the preview.
            if (_decodeArmedUtc == DateTime.MaxValue)
                _decodeArmedUtc = now.AddMilliseconds(1200);

            // Preview and snapshot refresh at most every 200 ms, about five per second.
            if (_previewEnabled && (now - _lastPreviewUtc).TotalMilliseconds >= 200)
            {
                _lastPreviewUtc = now;
                KeepSnapshot(frame);
                QueuePreview(frame);
            }

            // Only frames with an even counter are decoded, halving decode load.
            if (_reader is null || (_frameCounter % 2) != 0)
                return;
            if (now < _decodeArmedUtc)
                return;

            // If the previous decode is still running this frame is skipped, not queued.
            if (Interlocked.CompareExchange(ref _decoding, 1, 0) != 0)
                return;

            Bitmap? copy = null;
            // The decode task owns this copy and disposes it in its finally block; on clone
            // failure the decoding flag is released here.
            try { copy = (Bitmap)frame.Clone(); }
            catch { Interlocked.Exchange(ref _decoding, 0); return; }

            // The reader is captured so a concurrent Stop clearing _reader does not affect this
            // task.
            var reader = _reader;
            _ = Task.Run(() =>
            {
                try
                {
                    if (!IsRunning || reader is null) return;

                    string? raw;
                    lock (_gate)
                        raw = CheckinModuleBarcodeDecoder.TryDecode(copy!, reader);

                    if (string.IsNullOrWhiteSpace(raw))
                        return;

                    // Whitespace and asterisks are trimmed, then two matching reads are required
                    // before emitting.
                    if (!TryConfirmCode(NormalizeCode(raw), out var confirmed))
                        return;

                    // Throttles emits: a code confirmed 0.6 s after the previous emit is dropped,
                    // one at 1.2 s goes through.
                    if ((DateTime.UtcNow - _lastEmitUtc).TotalSeconds < 1.0)
                        return;

                    _lastEmitUtc = DateTime.UtcNow;
                    // CodeDetected is raised on the thread-pool thread, not the UI thread.
                    CodeDetected?.Invoke(this, confirmed);
                    SetStatus("Barcode read.");
                }
                catch { }
                finally
                {
                    copy!.Dispose();
                    Interlocked.Exchange(ref _decoding, 0);
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// StatusChanged is raised on whichever thread calls, including decode tasks.
    /// </summary>
    private void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    // ---- AF after warmup ----

    private void BeginFocusHunt(VideoCaptureDevice device)
    {
        // Resets the search and puts the device in autofocus; _focusReady is true only if a usable
        // manual focus range was read.
        StopFocusHunt();
        _focusPhase = 0;
        _worseStreak = 0;
        _bestSharp = 0;
        _focusDir = 1;

        _focusReady = TryReadFocusRange(device);
        TrySetFocus(device, 0, CameraControlFlags.Auto);

        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _focusTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(650)
        };
        _focusTimer.Tick += OnFocusTick;
        _focusTimer.Start();
    }

    private void StopFocusHunt()
    {
        if (_focusTimer is null) return;
        _focusTimer.Stop();
        _focusTimer.Tick -= OnFocusTick;
        _focusTimer = null;
        _focusReady = false;
    }

    private void OnFocusTick(object? sender, EventArgs e)
    {
        var device = _device;
        if (!IsRunning || device is null) return;
        // Focus is left alone for 1.6 s after a code is emitted.
        if (_lastEmitUtc != DateTime.MinValue && (DateTime.UtcNow - _lastEmitUtc).TotalSeconds < 1.6)
            return;

        // The first two ticks, about 1.3 s, only re-assert autofocus to let the camera settle.
        if (_focusPhase < 2)
        {
            _focusPhase++;
            TrySetFocus(device, 0, CameraControlFlags.Auto);
            return;
        }

        // Without a readable focus range the camera stays on autofocus.
        if (!_focusReady)
        {
            TrySetFocus(device, 0, CameraControlFlags.Auto);
            return;
        }

        Bitmap? frame = null;
        try
        {
            frame = TryCloneLatestFrame();
            if (frame is null)
                return;

            // A higher score becomes the new best; a lower or equal one reverses direction and
            // counts toward the streak.
            var sharp = CenterSharpness(frame);
            if (sharp > _bestSharp)
            {
                _bestSharp = sharp;
                _bestFocus = _focusValue;
                _worseStreak = 0;
            }
            else
            {
                _worseStreak++;
                _focusDir = -_focusDir;
                // After three ticks without improvement, focus returns to the best position;
                // hunting resumes from there on the next tick.
                if (_worseStreak >= 3)
                {
                    _focusValue = _bestFocus;
                    TrySetFocus(device, _focusValue, CameraControlFlags.Manual);
                    _worseStreak = 0;
                    return;
                }
            }

            // Step is one fourteenth of the range but at least the device step, e.g. range 0..255
            // with step 1 gives 255 / 14 = 18.
            var range = Math.Max(_focusStep, (_focusMax - _focusMin) / 14);
            var next = Math.Clamp(_focusValue + (_focusDir * range), _focusMin, _focusMax);
            // At a range end the direction flips and the value moves the other way instead of
            // staying put.
            if (next == _focusValue)
                _focusDir = -_focusDir;
            _focusValue = next == _focusValue
                ? Math.Clamp(_focusValue - (_focusDir * range), _focusMin, _focusMax)
                : next;

            TrySetFocus(device, _focusValue, CameraControlFlags.Manual);
        }
        catch
        {
        }
        finally
        {
            frame?.Dispose();
        }
    }

    /// <summary>
    /// Fails for a missing or empty range; the default is clamped into range and taken as the
    /// starting and best position.
    /// </summary>
    private bool TryReadFocusRange(VideoCaptureDevice device)
    {
        try
        {
            if (!device.GetCameraPropertyRange(CameraControlProperty.Focus,
                    out int min, out int max, out int step, out int def, out _))
                return false;
            if (max <= min)
                return false;
            _focusMin = min;
            _focusMax = max;
            _focusStep = Math.Max(1, step);
            _focusValue = Math.Clamp(def, min, max);
            _bestFocus = _focusValue;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TrySetFocus(VideoCaptureDevice device, int value, CameraControlFlags flags)
    {
        try { device.SetCameraProperty(CameraControlProperty.Focus, value, flags); }
        catch { }
    }

    /// <summary>Tighter center window + luminance contrast → prefers the barcode over wall/shelves.</summary>
    private static double CenterSharpness(Bitmap frame)
    {
        // Scores a central window 46% wide and 62% tall, at least 24 px; e.g. 640x480 gives a
        // 294x297 window at (173, 91). Frames under 16 px score 0.
        var w = frame.Width;
        var h = frame.Height;
        if (w < 16 || h < 16)
            return 0;

        var cw = Math.Max(24, (int)(w * 0.46));
        var ch = Math.Max(24, (int)(h * 0.62));
        var x = Math.Max(0, (w - cw) / 2);
        var y = Math.Max(0, (h - ch) / 2);
        cw = Math.Min(cw, w - x);
        ch = Math.Min(ch, h - y);

        // Converting to 24 bpp guarantees three bytes per pixel for the index math below.
        using var crop = frame.Clone(new Rectangle(x, y, cw, ch), PixelFormat.Format24bppRgb);
        var data = crop.LockBits(new Rectangle(0, 0, crop.Width, crop.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var stride = data.Stride;
            var bytes = new byte[stride * crop.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

            double score = 0;
            var n = 0;
            const int step = 4;
            // Samples a grid every 4 px and sums absolute brightness differences to the pixel 4 px
            // right and 4 px below, with brightness as the channel sum 0..765.
            for (var row = 0; row < crop.Height - step; row += step)
            {
                var ro = row * stride;
                var ro2 = (row + step) * stride;
                for (var col = 0; col < crop.Width - step; col += step)
                {
                    var c = ro + (col * 3);
                    var r = ro + ((col + step) * 3);
                    var rd = ro2 + (col * 3);
                    var luma = bytes[c] + bytes[c + 1] + bytes[c + 2];
                    var luma2 = bytes[r] + bytes[r + 1] + bytes[r + 2];
                    var luma3 = bytes[rd] + bytes[rd + 1] + bytes[rd + 2];
                    score += Math.Abs(luma - luma2) + Math.Abs(luma - luma3);
                    n++;
                }
            }

            // The score is the mean difference per sample; sharper edges give larger values.
            return n == 0 ? 0 : score / n;
        }
        finally
        {
            crop.UnlockBits(data);
        }
    }

    /// <summary>
    /// Finds SetCameraProperty by reflection and tries the property names Flash, Lamp and Torch in
    /// that order, setting the first one the enum defines in Manual mode to 1 or 0.
    /// </summary>
    private static bool TrySetTorch(VideoCaptureDevice device, bool on)
    {
        try
        {
            var method = device.GetType().GetMethod("SetCameraProperty");
            if (method is null)
                return false;

            var propType = method.GetParameters()[0].ParameterType;
            var controlType = method.GetParameters()[2].ParameterType;

            foreach (var name in new[] { "Flash", "Lamp", "Torch" })
            {
                if (!Enum.IsDefined(propType, name) &&
                    !Enum.GetNames(propType).Contains(name))
                    continue;

                var prop = Enum.Parse(propType, name);
                var mode = Enum.Parse(controlType, "Manual");
                // Success means only that the call did not throw.
                method.Invoke(device, new[] { prop, on ? 1 : 0, mode });
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Prefers modes 640 to 1600 px wide, otherwise all modes; picks the tallest, then width
    /// closest to 1280, then highest frame rate, so 1600x900 beats 1280x720. Failures keep the
    /// device default.
    /// </summary>
    private static void TrySelectResolution(VideoCaptureDevice device)
    {
        try
        {
            var caps = device.VideoCapabilities;
            if (caps is null || caps.Length == 0) return;

            var options = device.VideoCapabilities
                .Where(c => c.FrameSize.Width >= 640 && c.FrameSize.Width <= 1600)
                .ToList();
            if (options.Count == 0)
                options = device.VideoCapabilities.ToList();

            device.VideoResolution = options
                .OrderByDescending(c => c.FrameSize.Height)
                .ThenBy(c => Math.Abs(c.FrameSize.Width - 1280))
                .ThenByDescending(c => c.AverageFrameRate)
                .First();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the pixels on the capture thread and writes them on the UI dispatcher; the queued
    /// flag is released on every path so previews cannot stall.
    /// </summary>
    private void QueuePreview(Bitmap frame)
    {
        if (!_previewEnabled)
            return;
        if (Interlocked.CompareExchange(ref _previewQueued, 1, 0) != 0)
            return;
        if (!TryCopyPreview(frame, out var w, out var h, out var stride, out var buffer))
        {
            Interlocked.Exchange(ref _previewQueued, 0);
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            Interlocked.Exchange(ref _previewQueued, 0);
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Preview may have been disabled while the write waited in the dispatcher queue.
                if (!_previewEnabled)
                    return;
                // A new bitmap, and a PreviewUpdated event, only when the size changes; later
                // frames overwrite the same bitmap in place.
                if (_previewBitmap is null || _previewBitmap.PixelWidth != w || _previewBitmap.PixelHeight != h)
                {
                    _previewBitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr24, null);
                    Preview = _previewBitmap;
                    PreviewUpdated?.Invoke(this, _previewBitmap);
                }

                _previewBitmap.WritePixels(new Int32Rect(0, 0, w, h), buffer, stride, 0);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _previewQueued, 0);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Downscales frames wider than 640 px keeping aspect ratio, e.g. 1920x1080 becomes 640x360,
    /// into a 24 bpp buffer.
    /// </summary>
    private bool TryCopyPreview(Bitmap frame, out int width, out int height, out int stride, out byte[] buffer)
    {
        width = 0;
        height = 0;
        stride = 0;
        buffer = Array.Empty<byte>();

        try
        {
            width = frame.Width;
            height = frame.Height;
            if (width > 640)
            {
                height = Math.Max(1, height * 640 / width);
                width = 640;
            }

            using var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                g.DrawImage(frame, 0, 0, width, height);
            }

            var data = scaled.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // The absolute stride is used so buffer size and the later WritePixels stride
                // agree.
                stride = Math.Abs(data.Stride);
                var size = stride * height;
                buffer = new byte[size];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, size);
                return true;
            }
            finally
            {
                scaled.UnlockBits(data);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A valid configured index wins; the saved name is consulted only when the index is out of
    /// range, and device 0 is the final fallback.
    /// </summary>
    private int ResolveCameraIndex(FilterInfoCollection devices)
    {
        if (devices.Count == 0)
            return 0;

        var preferred = _motionOptions.MotionCameraIndex;
        if (preferred >= 0 && preferred < devices.Count)
            return preferred;

        var name = (_motionOptions.MotionCameraName ?? string.Empty).Trim();
        if (name.Length > 0)
        {
            for (var i = 0; i < devices.Count; i++)
            {
                if (string.Equals(devices[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Disarms decoding and clears confirmation, emit time and frame counter, so a fresh session
    /// waits 1200 ms again.
    /// </summary>
    private void ResetDecodeState()
    {
        _decodeArmedUtc = DateTime.MaxValue;
        _pendingCode = null;
        _pendingHits = 0;
        _pendingUtc = DateTime.MinValue;
        _lastEmitUtc = DateTime.MinValue;
        _frameCounter = 0;
    }

    /// <summary>
    /// Codes under 6 characters are rejected. A new code, or the same code after more than 900 ms,
    /// starts over with one hit; a case-insensitive repeat within 900 ms confirms it and resets the
    /// count, so a third read needs another repeat.
    /// </summary>
    private bool TryConfirmCode(string code, out string confirmed)
    {
        confirmed = string.Empty;
        if (string.IsNullOrWhiteSpace(code) || code.Length < 6)
            return false;

        var now = DateTime.UtcNow;
        if (!string.Equals(_pendingCode, code, StringComparison.OrdinalIgnoreCase)
            || (now - _pendingUtc).TotalMilliseconds > 900)
        {
            _pendingCode = code;
            _pendingHits = 1;
            _pendingUtc = now;
            return false;
        }

        _pendingHits++;
        _pendingUtc = now;
        if (_pendingHits < 2)
            return false;

        _pendingHits = 0;
        confirmed = code;
        return true;
    }

    /// <summary>
    /// Null becomes empty; surrounding whitespace and asterisks are removed.
    /// </summary>
    private static string NormalizeCode(string text) =>
        (text ?? string.Empty).Trim().Trim('*').Trim();
}
