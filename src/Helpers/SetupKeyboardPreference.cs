namespace dalsaNo.Helpers;

/// <summary>
/// Whether text fields use the on-screen keyboard (a touch register) or the hardware keyboard.
/// Shared by every screen and kept across restarts.
/// </summary>
public static class SetupKeyboardPreference
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalsaNo", "on-screen-keyboard.txt");

    private static bool? _enabled;

    /// <summary>Raised after the preference changes; may come from any thread.</summary>
    public static event Action? Changed;

    /// <summary>On until the operator turns it off.</summary>
    public static bool IsEnabled => _enabled ??= Load();

    public static void Set(bool keyboardOn)
    {
        if (IsEnabled == keyboardOn) return;
        _enabled = keyboardOn;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, keyboardOn ? "on" : "off");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        Changed?.Invoke();
    }

    private static bool Load()
    {
        try
        {
            return !File.Exists(FilePath) || File.ReadAllText(FilePath).Trim() != "off";
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
