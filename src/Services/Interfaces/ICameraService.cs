/*
 * Captures an avatar or a single frame, each returned as a nullable string.
 */
namespace dalsaNo.Services.Interfaces;

public interface ICameraService
{
    Task<string?> CaptureAvatarAsync(string employeeName);
    Task<string?> CaptureFrameAsync();
    bool IsPreviewAvailable { get; }

}
