using System.Windows.Media.Imaging;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// QR encoding and decoding for cards, check-in, login and contacts.
/// </summary>
public interface IQrCodeService
{
    /// <summary>
    /// size is the image size in pixels, 256 by default.
    /// </summary>
    BitmapSource GenerateQrImage(string payload, int size = 256);

    /// <summary>
    /// Decode a QR from raw luminance pixels (same frame camera thread).
    /// Returns null if nothing valid - caller must drop to normal detection.
    /// </summary>
    string? DecodeQrFromPixels(byte[] pixels, int width, int height);

    /// <summary>
    /// Each Create method has a matching parse that reads the same format back.
    /// </summary>
    string CreateGiftCardPayload(string code);
    string CreateCheckInPayload(string qrCode);
    string CreateLoginPayload(int employeeId, string token);
    (int? EmployeeId, string Token)? ParseLoginPayload(string payload);
    string CreatePhoneNamePayload(string phone, string name);
    /// <summary>
    /// Returns false when the payload is not a phone and name pair. The out values are then not
    /// meaningful.
    /// </summary>
    bool TryParsePhoneName(string payload, out string phone, out string name);
}
