/*
 * One async update check taking an optional sideload manifest URL, an owner window handle, a
 * timeout and a cancel token.
 */
namespace dalsaNo.Services.AppUpdates;

public interface IAppUpdateCheckService
{
    Task<AppUpdateCheckResult> CheckForUpdatesAsync(
        string? sideloadManifestUrl,
        nint ownerWindowHandle,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
