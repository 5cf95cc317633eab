// Stand-in for ZXing.Net.Bindings.Windows.Compatibility (namespace ZXing.Windows.Compatibility),
// which no registry serves: the System.Drawing.Bitmap binding of ZXing.Net's writer. Encoding is
// left entirely to ZXing.Net's core writer; this file only paints the resulting BitMatrix.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Windows.Compatibility;

/// <summary>A ZXing.Net barcode writer whose output is a System.Drawing Bitmap.</summary>
public class BarcodeWriter : BarcodeWriter<Bitmap>
{
    public BarcodeWriter()
    {
        Renderer = new BitmapRenderer();
    }
}

/// <summary>
/// Paints a BitMatrix one pixel per module into a 32bpp Bitmap: set modules black, others white.
/// Human-readable text under 1D codes is not drawn (the app always asks for PureBarcode).
/// </summary>
public class BitmapRenderer : IBarcodeRenderer<Bitmap>
{
    public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content) =>
        Render(matrix, format, content, new EncodingOptions());

    public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        int width = matrix.Width, height = matrix.Height;
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            var black = Color.Black.ToArgb();
            var white = Color.White.ToArgb();
            var row = new int[width];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                    row[x] = matrix[x, y] ? black : white;
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, width);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }
}
