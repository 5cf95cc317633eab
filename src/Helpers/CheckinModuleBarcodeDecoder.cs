/*
 * Reads a barcode or QR code out of a bitmap by feeding a ZXing reader a series of images derived
 * from it: a full copy, several centred crops, and rescaled versions. Each image is turned into a
 * packed RGB luminance source and decoded once as-is and once inverted. The first result that
 * passes the plausibility checks is returned trimmed. Derived bitmaps are produced lazily and
 * disposed one at a time, so later ones are never built once a match is found; if none match, the
 * result is null.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;

namespace dalsaNo.Helpers;

internal static class CheckinModuleBarcodeDecoder
{
    private static readonly BarcodeFormat[] Formats =
    {
        BarcodeFormat.QR_CODE,
        BarcodeFormat.CODE_128,
        BarcodeFormat.CODE_39,
        BarcodeFormat.EAN_13,
        BarcodeFormat.EAN_8,
        BarcodeFormat.UPC_A,
        BarcodeFormat.UPC_E,
        BarcodeFormat.ITF,
        BarcodeFormat.CODABAR
    };

    /// <summary>
    /// Each call builds a new reader; callers that decode many frames can create one here and pass
    /// it to TryDecode to reuse it.
    /// </summary>
    public static BarcodeReaderGeneric CreateReader() => new()
    {
        AutoRotate = true,
        Options = new DecodingOptions
        {
            TryHarder = true,
            TryInverted = true,
            PureBarcode = false,
            PossibleFormats = Formats
        }
    };

    public static string? TryDecode(Bitmap? bitmap, BarcodeReaderGeneric? reader = null)
    {
        if (bitmap == null) return null;
        // A missing reader is replaced with a freshly configured one, so the optional argument
        // only saves construction cost.
        reader ??= CreateReader();
        foreach (var attempt in EnumerateAttempts(bitmap))
        {
            // The using disposes every derived bitmap, including on the early return, because the
            // enumerator is lazy and the return leaves the using block.
            using (attempt)
            {
                var source = ToLuminanceSource(attempt);
                if (source == null) continue;
                try
                {
                    // When the plain decode fails the plausibility check, the luminance is
                    // inverted and tried again, which lets light-on-dark codes read.
                    var result = reader.Decode(source);
                    if (IsPlausible(result)) return result!.Text.Trim();
                    var inverted = source.invert();
                    result = reader.Decode(inverted);
                    if (IsPlausible(result)) return result!.Text.Trim();
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Images are yielded from widest to tightest view, each a new bitmap owned by the caller. For
    /// example, on a 1000x500 source the middle band starts at (80, 90) and is 840x320.
    /// </summary>
    private static IEnumerable<Bitmap> EnumerateAttempts(Bitmap source)
    {
        yield return (Bitmap)source.Clone();
        var middleBand = Crop(source, .08, .18, .84, .64);
        if (middleBand != null) yield return middleBand;
        var centerLine = Crop(source, .02, .32, .96, .36);
        if (centerLine != null) yield return centerLine;
        // Only sources wider than 900 px get an 800 px downscaled copy.
        if (source.Width > 900)
        {
            var scaled = ScaleToWidth(source, 800);
            if (scaled != null) yield return scaled;
        }

        var small = Crop(source, .12, .22, .76, .56);
        if (small != null)
        {
            // Narrow crops are enlarged to twice their width, capped at 1200 px; a 500 px crop
            // becomes 1000 px. The crop itself is disposed because only the scaled copy is handed
            // out.
            if (small.Width < 700)
            {
                var scaled = ScaleToWidth(small, Math.Min(1200, small.Width * 2));
                small.Dispose();
                if (scaled != null) yield return scaled;
            }
            else
            {
                yield return small;
            }
        }
    }

    /// <summary>
    /// Filters false positives. It rejects a null result, text shorter than 6 characters after
    /// trimming, text made of one repeated character, and results with fewer than two result
    /// points. EAN and UPC results must also have their expected digit counts.
    /// </summary>
    private static bool IsPlausible(Result? result)
    {
        var text = result?.Text?.Trim();
        if (result == null || string.IsNullOrWhiteSpace(text) || text.Length < 6) return false;
        if (text.All(c => c == text[0])) return false;
        var points = result.ResultPoints;
        if (points == null || points.Length < 2) return false;
        return result.BarcodeFormat switch
        {
            BarcodeFormat.QR_CODE or BarcodeFormat.DATA_MATRIX => text.Length >= 4,
            BarcodeFormat.EAN_13 => text.Length is 12 or 13,
            BarcodeFormat.UPC_A => text.Length is 11 or 12,
            BarcodeFormat.EAN_8 or BarcodeFormat.UPC_E => text.Length is 6 or 8,
            _ => text.Length >= 6
        };
    }

    /// <summary>
    /// Arguments are fractions of the source size. Clamping keeps the rectangle at least 8 px wide
    /// and high and inside the image. On images under 8 px, Math.Clamp throws because its minimum
    /// exceeds its maximum, and the catch returns null.
    /// </summary>
    private static Bitmap? Crop(Bitmap source, double x, double y, double width, double height)
    {
        try
        {
            var left = Math.Clamp((int)(source.Width * x), 0, source.Width - 8);
            var top = Math.Clamp((int)(source.Height * y), 0, source.Height - 8);
            var cropWidth = Math.Clamp((int)(source.Width * width), 8, source.Width - left);
            var cropHeight = Math.Clamp((int)(source.Height * height), 8, source.Height - top);
            return source.Clone(new Rectangle(left, top, cropWidth, cropHeight), source.PixelFormat);
        }
        catch
        {
            return null;
        }
    }

    private static Bitmap? ScaleToWidth(Bitmap source, int width)
    {
        // Any target width of 16 px or less is refused rather than producing a degenerate image.
        if (width <= 16 || source.Width <= 0) return null;
        try
        {
            // The aspect ratio is kept, with a 16 px floor on height; a 1600x900 source scaled to
            // 800 becomes 800x450.
            var height = Math.Max(16, (int)Math.Round(source.Height * (width / (double)source.Width)));
            var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using var graphics = Graphics.FromImage(scaled);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, width, height);
            return scaled;
        }
        catch
        {
            return null;
        }
    }

    private static RGBLuminanceSource? ToLuminanceSource(Bitmap bitmap)
    {
        Bitmap? normalized = null;
        try
        {
            var source = bitmap;
            // Pixel formats other than these four 24/32-bit layouts are redrawn into a 24bpp copy,
            // so LockBits yields bytes in a known layout.
            if (bitmap.PixelFormat != PixelFormat.Format24bppRgb
                && bitmap.PixelFormat != PixelFormat.Format32bppArgb
                && bitmap.PixelFormat != PixelFormat.Format32bppPArgb
                && bitmap.PixelFormat != PixelFormat.Format32bppRgb)
            {
                normalized = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
                using var graphics = Graphics.FromImage(normalized);
                graphics.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
                source = normalized;
            }

            var rect = new Rectangle(0, 0, source.Width, source.Height);
            // The bits stay locked only while the bytes are copied; the inner finally unlocks them
            // even if packing throws.
            var data = source.LockBits(rect, ImageLockMode.ReadOnly, source.PixelFormat);
            try
            {
                var format = source.PixelFormat switch
                {
                    PixelFormat.Format32bppRgb => RGBLuminanceSource.BitmapFormat.BGR32,
                    PixelFormat.Format32bppArgb or PixelFormat.Format32bppPArgb => RGBLuminanceSource.BitmapFormat.BGRA32,
                    _ => RGBLuminanceSource.BitmapFormat.BGR24
                };
                var bytesPerPixel = BytesPerPixel(format);
                var packed = PackRows(data, source.Width, source.Height, bytesPerPixel);
                return new RGBLuminanceSource(packed, source.Width, source.Height, format);
            }
            finally
            {
                source.UnlockBits(data);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            // The temporary 24bpp copy is disposed after its bytes have been copied, so the
            // luminance source does not depend on it.
            normalized?.Dispose();
        }
    }

    private static int BytesPerPixel(RGBLuminanceSource.BitmapFormat format)
    {
        return format is RGBLuminanceSource.BitmapFormat.BGR32 or RGBLuminanceSource.BitmapFormat.BGRA32 ? 4 : 3;
    }

    /// <summary>
    /// Copies row by row to drop stride padding. A 101 px wide 24bpp row is 303 bytes, but the
    /// locked stride is a multiple of 4, 304, so each row loses one padding byte.
    /// </summary>
    private static byte[] PackRows(BitmapData data, int width, int height, int bytesPerPixel)
    {
        var rowLength = width * bytesPerPixel;
        var bytes = new byte[rowLength * height];
        var stride = data.Stride;
        for (var y = 0; y < height; y++)
        {
            Marshal.Copy(data.Scan0 + y * stride, bytes, y * rowLength, rowLength);
        }

        return bytes;
    }
}
