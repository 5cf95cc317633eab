using dalsaNo.Helpers;

namespace dalsaNo.Services;

/// <summary>
/// Writes failures that the register keeps running through to a dated log file under PosPaths.Logs.
/// </summary>
public static class CrashLogService
{
    static readonly object Sync = new();

    public static void Write(Exception ex, string context)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(PosPaths.Logs);
                File.AppendAllText(
                    Path.Combine(PosPaths.Logs, $"crash-{DateTime.Now:yyyyMMdd}.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {ex}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
            // A log that cannot be written never stops the register.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
