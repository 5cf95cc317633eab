using Microsoft.Win32;

namespace dalsaNo.Services;

/// <summary>
/// Windows camera privacy for desktop apps: allows this register's executable in the current
/// user's webcam consent store, so the receipt and barcode camera can open.
/// </summary>
public static class DesktopCameraAccess
{
    private const string ConsentStore =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    public static bool TryEnableForThisApp(out string message)
    {
        message = string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            message = "Camera access is set by Windows only.";
            return false;
        }
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
            {
                message = "This app's path is unknown.";
                return false;
            }
            using var desktop = Registry.CurrentUser.CreateSubKey(ConsentStore + @"\NonPackaged");
            using var app = desktop.CreateSubKey(exe.Replace('\\', '#'));
            if (string.Equals(app.GetValue("Value") as string, "Allow", StringComparison.OrdinalIgnoreCase))
                return true;
            app.SetValue("Value", "Allow", RegistryValueKind.String);
            message = "Camera allowed for this register.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Camera access could not be set: " + ex.Message;
            return false;
        }
    }
}
