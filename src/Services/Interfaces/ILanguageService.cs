/*
 * Switches language by code and looks up keys, with optional format arguments and a change event.
 */
namespace dalsaNo.Services.Interfaces;

public interface ILanguageService
{
    string CurrentCode { get; }

    void SetLanguage(string code);
    string T(string key);
    string T(string key, params object[] args);

    event EventHandler? LanguageChanged;
}
