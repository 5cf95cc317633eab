using dalsaNo.Helpers;

namespace dalsaNo.Services;

/// <summary>Writes a crash report to the logs folder, naming the store it happened in.</summary>
public static class CrashReportService
{
    private static string _storeId = string.Empty;
    private static string _storeName = string.Empty;

    public static void RememberStore(string? cloudSalonId, string? salonName)
    {
        _storeId = cloudSalonId?.Trim() ?? string.Empty;
        _storeName = salonName?.Trim() ?? string.Empty;
    }

    public static void Write(Exception error)
    {
        try
        {
            Directory.CreateDirectory(PosPaths.Logs);
            File.WriteAllText(Path.Combine(PosPaths.Logs, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt"),
                $"{DateTime.Now:O}\nStore: {_storeName} ({_storeId})\n{error}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
