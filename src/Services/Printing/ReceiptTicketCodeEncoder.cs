/*
 * Turns an order number into a scannable ticket code in two forms: a ZXing bitmap for rendered
 * receipts and raw ESC/POS bytes for thermal printers. Both derive payload and format through
 * ReceiptTicketCodes, choose Code 128 when the normalized format is CODE128 and QR otherwise, and
 * return null or an empty array when there is nothing to print. Each path can fall back to QR: the
 * bitmap when the first write throws, and the printer bytes when the payload is empty or longer
 * than 80 ASCII bytes.
 */
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace dalsaNo.Services.Printing;

/// <summary>
/// QR / Code 128 for scanning on a returned sale (renderer + ESC/POS thermal).
/// </summary>
internal static class ReceiptTicketCodeEncoder
{
    /// <summary>
    /// Requested sizes are raised to at least 64 wide and 48 high, and PureBarcode keeps
    /// human-readable text out of the image.
    /// </summary>
    public static Bitmap? Bitmap(string orderNumber, string format, int width, int height)
    {
        var payload = dalsaNo.Models.ReceiptTicketCodes.Payload(orderNumber);
        if (payload.Length == 0)
            return null;
        var f = dalsaNo.Models.ReceiptTicketCodes.Normalize(format);
        if (f == "NONE")
            return null;
        try
        {
            var writer = new BarcodeWriter
            {
                Format = f == "CODE128"
                    ? BarcodeFormat.CODE_128
                    : BarcodeFormat.QR_CODE,
                Options = new EncodingOptions
                {
                    Width = Math.Max(64, width),
                    Height = Math.Max(48, height),
                    Margin = 1,
                    PureBarcode = true
                }
            };
            return writer.Write(payload);
        }
        catch
        {
            // Any exception from the first writer retries once as QR with a 64 by 64 minimum, and
            // a second failure returns null rather than throwing.
            try
            {
                var qr = new BarcodeWriter
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new EncodingOptions
                    {
                        Width = Math.Max(64, width),
                        Height = Math.Max(64, height),
                        Margin = 1,
                        PureBarcode = true
                    }
                };
                return qr.Write(payload);
            }
            catch
            {
                return null;
            }
        }
    }

    public static byte[] EscPos(string orderNumber, string format)
    {
        var payload = dalsaNo.Models.ReceiptTicketCodes.Payload(orderNumber);
        if (payload.Length == 0 || !dalsaNo.Models.ReceiptTicketCodes.IsEnabled(format))
            return Array.Empty<byte>();
        var f = dalsaNo.Models.ReceiptTicketCodes.Normalize(format);
        return f == "CODE128"
            ? Code128(payload)
            : Qr(payload);
    }

    /// <summary>Epson GS ( k — model 2, center-friendly.</summary>
    private static byte[] Qr(string payload)
    {
        var data = System.Text.Encoding.ASCII.GetBytes(payload);
        // The store command's length counts the data plus the three bytes after pL and pH, split
        // low byte first, e.g. a 300-byte payload gives 303, so pL is 47 and pH is 1.
        var len = data.Length + 3;
        var pL = (byte)(len % 256);
        var pH = (byte)(len / 256);
        var cmd = new List<byte>();
        // model 2
        cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });
        // size 6
        cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x06 });
        // error correction L (48)
        cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x30 });
        // store
        cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, pL, pH, 0x31, 0x50, 0x30 });
        cmd.AddRange(data);
        // print
        cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });
        cmd.Add(0x0A);
        return cmd.ToArray();
    }

    private static byte[] Code128(string payload)
    {
        var data = System.Text.Encoding.ASCII.GetBytes(payload);
        // The length byte counts the data plus the two code-set bytes, e.g. 10 characters give 12;
        // with the 80-byte cap the value is at most 82.
        if (data.Length == 0 || data.Length > 80)
            return Qr(payload);
        var cmd = new List<byte>
        {
            0x1D, 0x68, 0x50, // height 80
            0x1D, 0x77, 0x02, // width multiplier
            0x1D, 0x48, 0x02, // HRI below
            0x1D, 0x6B, 0x49, // Code 128 (GS k m) m=I
            (byte)(data.Length + 2),
            0x7B, 0x42 // code set B
        };
        cmd.AddRange(data);
        cmd.Add(0x0A);
        return cmd.ToArray();
    }
}
