// Stand-in for the AForge.Video frame-event types, which no registry serves: the app only
// subscribes to a capture device's NewFrame event and reads the frame Bitmap from its arguments.
using System.Drawing;

namespace AForge.Video;

/// <summary>Handler for a device's NewFrame event.</summary>
public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

/// <summary>
/// One captured frame. The device owns <see cref="Frame"/> and disposes it after the handlers
/// return, so a handler that keeps the picture must clone it.
/// </summary>
public sealed class NewFrameEventArgs : EventArgs
{
    public NewFrameEventArgs(Bitmap frame) => Frame = frame;

    public Bitmap Frame { get; }
}
