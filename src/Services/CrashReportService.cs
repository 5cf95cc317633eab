namespace dalsaNo.Services;

/// <summary>Unhandled errors go to the crash log, naming the store they happened in.</summary>
public static class CrashReportService
{
    private static string _storeId = string.Empty;
    private static string _storeName = string.Empty;

    public static void RememberStore(string? cloudSalonId, string? salonName)
    {
        _storeId = cloudSalonId?.Trim() ?? string.Empty;
        _storeName = salonName?.Trim() ?? string.Empty;
    }

    public static void Write(Exception error) => CrashLogService.Write(error, $"Unhandled ({_storeName} {_storeId})");
}
