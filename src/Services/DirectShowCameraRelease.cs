using AForge.Video.DirectShow;

namespace dalsaNo.Services;

/// <summary>
/// Releases a DirectShow webcam. Some drivers never return from WaitForStop, so the wait runs
/// on a worker and is given up after two seconds; the device thread ends on its own later.
/// </summary>
internal static class DirectShowCameraRelease
{
    public static void Stop(VideoCaptureDevice device)
    {
        try
        {
            device.SignalToStop();
        }
        catch
        {
            return;
        }

        var wait = Task.Run(() =>
        {
            try { device.WaitForStop(); } catch { }
        });
        wait.Wait(TimeSpan.FromSeconds(2));
    }
}
