namespace dalsaNo.Services.Interfaces;

using System.Drawing;
using System.Windows.Media.Imaging;

/// <summary>
/// Camera barcode scanner: shows a live preview inside the app (AForge) and decodes every
/// frame with ZXing. On success raises CodeDetected and stops the camera immediately
/// (single-fire) so the caller can handle the code (Return Picker, Inventory lookup, ...).
/// </summary>
public interface IBarcodeCameraService : IDisposable
{
    /// <summary>
    /// True while frames are being captured.
    /// </summary>
    bool IsRunning { get; }
    /// <summary>
    /// True while a start or stop is in progress.
    /// </summary>
    bool IsBusy { get; }
    bool HasCamera { get; }
    bool FlashOn { get; }
    BitmapSource? Preview { get; }
    string Status { get; }
    /// <summary>
    /// The camera index remembered from SetPreferredCamera.
    /// </summary>
    int PreferredCameraIndex { get; }

    event EventHandler<BitmapSource>? PreviewUpdated;
    /// <summary>
    /// Raised once per start. The camera stops after a code is read, so call Start again to scan
    /// the next one.
    /// </summary>
    event EventHandler<string>? CodeDetected;
    event EventHandler<string>? StatusChanged;

    IReadOnlyList<CameraDeviceInfo> ListCameras();
    /// <summary>
    /// name is stored with the index and may be null.
    /// </summary>
    void SetPreferredCamera(int index, string? name);
    /// <summary>
    /// Returns false when no camera could be opened.
    /// </summary>
    bool Start();
    void Stop();
    bool Retry();
    /// <summary>
    /// Returns the new flash state.
    /// </summary>
    bool ToggleFlash();

    /// <summary>
    /// Hide/show the live preview bitmap only. The camera keeps running and the
    /// ZXing decode loop keeps seeing frames, so no-motion can stay armed.
    /// </summary>
    void SetPreviewEnabled(bool enabled);
    /// <summary>
    /// Returns false when there is no frame to save.
    /// </summary>
    bool TrySaveSnapshot(string filePath);

    /// <summary>
    /// Grab the latest raw preview frame as a Bitmap clone (caller disposes it).
    /// This is the snapshot the face search probes with; no second frame is
    /// ever captured.
    /// </summary>
    Bitmap? TryCloneLatestFrame();
}
