using System.Globalization;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// UI text by key in the chosen language (English, Vietnamese or Spanish); a key the language
/// lacks is shown in English, and a key with no text as itself.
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

    private static readonly Dictionary<string, string> Vietnamese = new(StringComparer.Ordinal)
    {
        ["DaySunday"] = "Chủ nhật",
        ["DayMonday"] = "Thứ hai",
        ["DayTuesday"] = "Thứ ba",
        ["DayWednesday"] = "Thứ tư",
        ["DayThursday"] = "Thứ năm",
        ["DayFriday"] = "Thứ sáu",
        ["DaySaturday"] = "Thứ bảy",
        ["EmployeeDelete"] = "Xóa nhân viên",
        ["EmployeeDeleteConfirm"] = "Xóa {0}? Lịch sử bán hàng của họ vẫn được giữ.",
        ["EmployeeDeleteSelf"] = "Bạn không thể tự xóa mình khi đang đăng nhập.",
        ["EmployeeDeleteLastOwner"] = "Cần giữ ít nhất một chủ tiệm đang hoạt động.",
        ["EmployeeDeleted"] = "Đã xóa {0}.",
        ["EmployeeAvatarHint"] = "Nhìn vào camera, rồi bấm Take photo.",
        ["EmployeeAvatarSaved"] = "Đã lưu ảnh cho {0}.",
        ["EmployeeTurnedOn"] = "Đã bật {0}.",
        ["EmployeeTurnedOff"] = "Đã tắt {0}.",
        ["EmployeePhoneAppNeedPhone"] = "Hãy thêm số điện thoại trước.",
        ["EmployeeRevokePhoneApp"] = "Thu hồi ứng dụng điện thoại",
        ["EmployeeRevokePhoneAppConfirm"] = "Tắt ứng dụng điện thoại cho {0}?",
        ["EmployeePhoneAppRevoked"] = "Đã tắt ứng dụng điện thoại cho {0}.",
        ["EmployeePhoneAppAllowed"] = "Đã cho phép ứng dụng điện thoại cho {0}.",
        ["EmployeePhoneAppCloudFail"] = "Không kết nối được với đám mây. Hãy thử lại.",
    };

    private static readonly Dictionary<string, string> Spanish = new(StringComparer.Ordinal)
    {
        ["DaySunday"] = "Domingo",
        ["DayMonday"] = "Lunes",
        ["DayTuesday"] = "Martes",
        ["DayWednesday"] = "Miércoles",
        ["DayThursday"] = "Jueves",
        ["DayFriday"] = "Viernes",
        ["DaySaturday"] = "Sábado",
        ["EmployeeDelete"] = "Eliminar empleado",
        ["EmployeeDeleteConfirm"] = "¿Eliminar a {0}? Su historial de ventas se conserva.",
        ["EmployeeDeleteSelf"] = "No puede eliminarse a sí mismo con la sesión iniciada.",
        ["EmployeeDeleteLastOwner"] = "Mantenga al menos un propietario activo.",
        ["EmployeeDeleted"] = "Se eliminó a {0}.",
        ["EmployeeAvatarHint"] = "Mire a la cámara y toque Take photo.",
        ["EmployeeAvatarSaved"] = "Foto guardada para {0}.",
        ["EmployeeTurnedOn"] = "Se activó a {0}.",
        ["EmployeeTurnedOff"] = "Se desactivó a {0}.",
        ["EmployeePhoneAppNeedPhone"] = "Agregue primero un número de teléfono.",
        ["EmployeeRevokePhoneApp"] = "Revocar la app del teléfono",
        ["EmployeeRevokePhoneAppConfirm"] = "¿Desactivar la app del teléfono para {0}?",
        ["EmployeePhoneAppRevoked"] = "App del teléfono desactivada para {0}.",
        ["EmployeePhoneAppAllowed"] = "App del teléfono permitida para {0}.",
        ["EmployeePhoneAppCloudFail"] = "No se pudo conectar con la nube. Inténtelo de nuevo.",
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

    public string T(string key)
    {
        var table = CurrentCode switch { "vi" => Vietnamese, "es" => Spanish, _ => English };
        return table.TryGetValue(key, out var text) || English.TryGetValue(key, out text) ? text : key;
    }

    public string T(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);
}
