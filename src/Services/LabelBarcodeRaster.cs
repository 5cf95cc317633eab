/*
 * Renders a barcode or QR code string into a black-on-white bitmap of an exact pixel size for
 * label printing, using ZXing to build the module matrix. Create first shrinks the quiet-zone
 * margin until the matrix fits the target. When it fits, whole-pixel modules are drawn centred in
 * the bitmap. Only when it still does not fit is a one-pixel-per-module image stretched into
 * place. Null is returned for a blank value, a side under 8 pixels, or any encoding failure, and
 * the caller owns the returned bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;

namespace dalsaNo.Services;

public static class LabelBarcodeRaster
{
    public static Bitmap? Create(string value, BarcodeFormat format, int width, int height)
    {
        if (string.IsNullOrWhiteSpace(value) || width < 8 || height < 8)
        {
            return null;
        }

        var isQr = format == BarcodeFormat.QR_CODE;
        // Margins step down from 4 to 1 for QR and from 10 to 2 in steps of 2 for linear codes.
        // The loop stops at the minimum even if the matrix is still too large.
        var margin = isQr ? 4 : 10;
        BitMatrix? matrix = null;
        var minMargin = isQr ? 1 : 2;

        while (margin >= minMargin)
        {
            matrix = Encode(value, format, margin);
            if (matrix is null)
            {
                return null;
            }

            // Since && binds tighter than ||, this breaks when the matrix fits or when the margin
            // is already at its minimum. Linear codes are checked on width only.
            if (matrix.Width <= width && (!isQr || matrix.Height <= height) || margin == minMargin)
            {
                break;
            }

            margin -= isQr ? 1 : 2;
        }

        if (matrix is null)
        {
            return null;
        }

        var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.None;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.None;
            // With no smoothing and SourceCopy, every pixel stays pure black or white.
            g.CompositingMode = CompositingMode.SourceCopy;

            using var black = new SolidBrush(Color.Black);

            // Linear barcodes: integer module widths only, so bars stay crisp.
            if (!isQr && matrix.Width <= width)
            {
                // Example: width 300 and a 95-module matrix give moduleWidth 3, content 285 and
                // offsetX 7. Each bar spans the full bitmap height.
                var moduleWidth = Math.Max(1, width / matrix.Width);
                while (moduleWidth > 1 && matrix.Width * moduleWidth > width)
                {
                    moduleWidth--;
                }

                var contentWidth = matrix.Width * moduleWidth;
                var offsetX = (width - contentWidth) / 2;
                for (var x = 0; x < matrix.Width; x++)
                {
                    // In a linear matrix each column is uniform, so one black cell marks the whole
                    // column as a bar.
                    if (!ColumnBlack(matrix, x))
                    {
                        continue;
                    }

                    g.FillRectangle(black, offsetX + x * moduleWidth, 0, moduleWidth, height);
                }

                return bmp;
            }

            // QR: integer module scaling keeps finder patterns sharp on thermal printers.
            if (isQr && matrix.Width <= width && matrix.Height <= height)
            {
                // Modules are square and sized by the tighter side: 200×150 with a 29×29 matrix
                // gives 5, a 145×145 code at offset (27, 2).
                var moduleSize = Math.Max(1, Math.Min(width / matrix.Width, height / matrix.Height));
                var qrWidth = matrix.Width * moduleSize;
                var qrHeight = matrix.Height * moduleSize;
                var offsetX = (width - qrWidth) / 2;
                var offsetY = (height - qrHeight) / 2;

                for (var y = 0; y < matrix.Height; y++)
                {
                    for (var x = 0; x < matrix.Width; x++)
                    {
                        if (!matrix[x, y])
                        {
                            continue;
                        }

                        g.FillRectangle(
                            black,
                            offsetX + x * moduleSize,
                            offsetY + y * moduleSize,
                            moduleSize,
                            moduleSize);
                    }
                }

                return bmp;
            }

            // This path is reached only when the matrix is larger than the bitmap. The matrix is
            // drawn one pixel per module and scaled down with nearest-neighbour sampling, so
            // modules are no longer whole pixels.
            using var source = ToBitmap(matrix);
            var dest = isQr ? FitSquare(width, height) : new Rectangle(0, 0, width, height);
            g.DrawImage(
                source,
                dest,
                0,
                0,
                source.Width,
                source.Height,
                GraphicsUnit.Pixel);
        }

        return bmp;
    }

    private static BitMatrix? Encode(string value, BarcodeFormat format, int margin)
    {
        try
        {
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.MARGIN] = margin,
            };
            var writer = new MultiFormatWriter();
            // Width and height 0 ask the writer for the matrix at one module per cell, so the
            // margin is the only sizing input.
            return writer.encode(value, format, 0, 0, hints);
        }
        catch
        {
            // Content the format cannot encode throws inside ZXing and is reported as null.
            return null;
        }
    }

    private static bool ColumnBlack(BitMatrix matrix, int x)
    {
        for (var y = 0; y < matrix.Height; y++)
        {
            if (matrix[x, y])
            {
                return true;
            }
        }

        return false;
    }

    private static Bitmap ToBitmap(BitMatrix matrix)
    {
        // Math.Max keeps the bitmap at least 1×1 even for an empty matrix.
        var bitmap = new Bitmap(Math.Max(1, matrix.Width), Math.Max(1, matrix.Height), PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
        }

        for (var y = 0; y < matrix.Height; y++)
        {
            for (var x = 0; x < matrix.Width; x++)
            {
                if (matrix[x, y])
                {
                    bitmap.SetPixel(x, y, Color.Black);
                }
            }
        }

        return bitmap;
    }

    private static Rectangle FitSquare(int width, int height)
    {
        // Example: 200×150 gives a 150-pixel square at (25, 0), keeping a QR code square when it
        // is stretched.
        var side = Math.Max(1, Math.Min(width, height));
        return new Rectangle((width - side) / 2, (height - side) / 2, side, side);
    }
}
