using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using dalsaNo.Configuration;

namespace dalsaNo.Services.AppUpdates;

/// <summary>At start: check for a newer build and offer to open its download.</summary>
public static class StartupAppUpdatePrompt
{
    public static async Task RunAsync(IAppUpdateCheckService check, AppUpdateOptions options)
    {
        var owner = Application.Current?.MainWindow;
        var handle = owner is null ? nint.Zero : new WindowInteropHelper(owner).Handle;
        var result = await check.CheckForUpdatesAsync(options.SideloadUpdateManifestUrl, handle,
            TimeSpan.FromSeconds(Math.Max(1, options.StartupUpdateCheckTimeoutSeconds))).ConfigureAwait(true);
        if (!result.UpdateAvailable || App.KioskConfirm is not { } confirm) return;

        if (!await confirm.ConfirmAsync("Update available", $"{result.Message} Install it now?", "Install", "Later")
                .ConfigureAwait(true))
            return;

        var url = string.IsNullOrWhiteSpace(result.DownloadUrl) ? options.FallbackDownloadPageUrl : result.DownloadUrl;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            await confirm.AcknowledgeAsync("Update", $"Open {url} to install the update.").ConfigureAwait(true);
        }
    }
}
