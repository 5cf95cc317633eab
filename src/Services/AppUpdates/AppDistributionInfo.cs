using System.Reflection;
using System.Runtime.InteropServices;

namespace dalsaNo.Services.AppUpdates;

/// <summary>How this copy was installed and the version the shell shows.</summary>
public static class AppDistributionInfo
{
    private const int AppModelErrorNoPackage = 15700;

    public static string DisplayVersion { get; } = "v" + (Assembly.GetEntryAssembly() ?? typeof(AppDistributionInfo).Assembly)
        .GetName().Version?.ToString(3);

    public static Version CurrentVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppDistributionInfo).Assembly).GetName().Version ?? new Version(0, 0);

    /// <summary>Unpackaged unless Windows reports a package identity; a Store package is signed by the Store.</summary>
    public static AppDistributionKind Kind { get; } = DetectKind();

    private static AppDistributionKind DetectKind()
    {
        try
        {
            var length = 0;
            if (GetCurrentPackageFullName(ref length, null) == AppModelErrorNoPackage) return AppDistributionKind.Unpackaged;
            var name = new char[length];
            GetCurrentPackageFullName(ref length, name);
            // Store package full names end with the Store publisher id "_8wekyb3d8bbwe".
            return new string(name, 0, Math.Max(0, length - 1)).EndsWith("_8wekyb3d8bbwe", StringComparison.OrdinalIgnoreCase)
                ? AppDistributionKind.MicrosoftStore
                : AppDistributionKind.SideloadMsix;
        }
        catch (Exception)
        {
            return AppDistributionKind.Unpackaged;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);
}
