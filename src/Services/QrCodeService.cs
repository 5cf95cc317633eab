/*
 * Builds QR images and the text payloads they carry, and reads QR codes back from grayscale
 * pixels. GenerateQrImage renders any payload string as a frozen bitmap, and DecodeQrFromPixels
 * returns the decoded text or null. The Create methods prefix or format the input (gift card,
 * check-in, login, MECARD contact), and the parsers split login and MECARD payloads back into
 * their parts.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using dalsaNo.Services.Interfaces;
using ZXing;
using ZXing.Common;

namespace dalsaNo.Services;

/// <summary>QR images and payloads for gift cards, check-in, staff login cards and contacts (ZXing.Net).</summary>
public sealed class QrCodeService : IQrCodeService
{
    /// <summary>
    /// Prefixes are matched case-insensitively when parsed, so "login:" is accepted as well as
    /// "LOGIN:".
    /// </summary>
    private const string GiftPrefix = "GIFTCARD:";
    private const string CheckInPrefix = "CHECKIN:";
    private const string LoginPrefix = "LOGIN:";

    public BitmapSource GenerateQrImage(string payload, int size = 256)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = size, Height = size, Margin = 1 }
        };
        var pixels = writer.Write(payload ?? string.Empty);
        // The pixel data has 4 bytes per pixel, so the stride is Width * 4; for the default 256
        // that is 1024 bytes per row, at 96 DPI.
        var image = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgra32, null,
            pixels.Pixels, pixels.Width * 4);
        // A frozen bitmap is immutable and can be used from threads other than the one that
        // created it.
        image.Freeze();
        return image;
    }

    public string? DecodeQrFromPixels(byte[] pixels, int width, int height)
    {
        try
        {
            var reader = new BarcodeReaderGeneric
            {
                Options = new DecodingOptions { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true }
            };
            // The buffer is read as Gray8, one byte per pixel, so it must hold width * height
            // bytes.
            var text = reader.Decode(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception)
        {
            // Any decoding error is reported the same way as finding no code: as null.
            return null;
        }
    }

    public string CreateGiftCardPayload(string code) => GiftPrefix + (code ?? string.Empty).Trim();

    public string CreateCheckInPayload(string qrCode) => CheckInPrefix + (qrCode ?? string.Empty).Trim();

    public string CreateLoginPayload(int employeeId, string token) => $"{LoginPrefix}{employeeId}:{token}";

    public (int? EmployeeId, string Token)? ParseLoginPayload(string payload)
    {
        var text = (payload ?? string.Empty).Trim();
        if (!text.StartsWith(LoginPrefix, StringComparison.OrdinalIgnoreCase)) return null;
        // Splitting into at most 2 parts keeps colons inside the token, so "LOGIN:12:ab:cd" gives
        // id 12 and token "ab:cd".
        var parts = text[LoginPrefix.Length..].Split(':', 2);
        if (parts.Length < 2) return null;
        // A non-numeric id still returns the token, with a null EmployeeId.
        return (int.TryParse(parts[0], out var id) ? id : null, parts[1].Trim());
    }

    /// <summary>A MECARD contact: MECARD:N:name;TEL:phone;;</summary>
    public string CreatePhoneNamePayload(string phone, string name) =>
        $"MECARD:N:{(name ?? string.Empty).Trim()};TEL:{(phone ?? string.Empty).Trim()};;";

    public bool TryParsePhoneName(string payload, out string phone, out string name)
    {
        phone = string.Empty;
        name = string.Empty;
        var text = (payload ?? string.Empty).Trim();
        if (!text.StartsWith("MECARD:", StringComparison.OrdinalIgnoreCase)) return false;
        // For "MECARD:N:Ann;TEL:555;;" the fields are "N:Ann", "TEL:555" and two empty ones; a
        // later N: or TEL: field overwrites an earlier one.
        foreach (var field in text["MECARD:".Length..].Split(';'))
        {
            if (field.StartsWith("N:", StringComparison.OrdinalIgnoreCase)) name = field[2..].Trim();
            else if (field.StartsWith("TEL:", StringComparison.OrdinalIgnoreCase)) phone = field[4..].Trim();
        }

        return phone.Length > 0 || name.Length > 0;
    }
}
