/*
 * Theme control: toggle dark or set it explicitly, an accent string, and a change event.
 */
namespace dalsaNo.Services.Interfaces;

public interface IThemeManager
{
    bool IsDarkTheme { get; }
    string AccentColor { get; }

    void ToggleTheme();
    void SetDarkTheme(bool isDark);
    void SetAccent(string accent);

    event EventHandler? ThemeChanged;
}
