using System.Globalization;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// UI text by key. The register ships in English; a key with no text is shown as itself.
/// </summary>
public sealed class LanguageService : ILanguageService
{
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["DaySunday"] = "Sunday",
        ["DayMonday"] = "Monday",
        ["DayTuesday"] = "Tuesday",
        ["DayWednesday"] = "Wednesday",
        ["DayThursday"] = "Thursday",
        ["DayFriday"] = "Friday",
        ["DaySaturday"] = "Saturday",
        ["EmployeeDelete"] = "Delete employee",
        ["EmployeeDeleteConfirm"] = "Delete {0}? Their sales history stays.",
        ["EmployeeDeleteSelf"] = "You cannot delete yourself while signed in.",
        ["EmployeeDeleteLastOwner"] = "Keep at least one active owner.",
        ["EmployeeDeleted"] = "{0} deleted.",
        ["EmployeeAvatarHint"] = "Look at the camera, then tap Take photo.",
        ["EmployeeAvatarSaved"] = "Photo saved for {0}.",
        ["EmployeeTurnedOn"] = "{0} is on.",
        ["EmployeeTurnedOff"] = "{0} is off.",
        ["EmployeePhoneAppNeedPhone"] = "Add a phone number first.",
        ["EmployeeRevokePhoneApp"] = "Revoke phone app",
        ["EmployeeRevokePhoneAppConfirm"] = "Turn off the phone app for {0}?",
        ["EmployeePhoneAppRevoked"] = "Phone app turned off for {0}.",
        ["EmployeePhoneAppAllowed"] = "Phone app allowed for {0}.",
        ["EmployeePhoneAppCloudFail"] = "Could not reach the cloud. Try again.",
    };

    public string CurrentCode { get; private set; } = "en";

    public event EventHandler? LanguageChanged;

    public void SetLanguage(string code)
    {
        var next = string.IsNullOrWhiteSpace(code) ? "en" : code.Trim();
        if (next == CurrentCode) return;
        CurrentCode = next;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string T(string key) => English.TryGetValue(key, out var text) ? text : key;

    public string T(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);
}
