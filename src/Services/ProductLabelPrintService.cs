/*
 * Turns settings or a product into a label request and draws it as one bitmap, used both for the
 * on-screen preview and for each printed page. Label options are read from and written back to the
 * settings' JSON. Render normalises the options, sizes the sheet in hundredths of an inch times a
 * scale, and splits it into equal column faces. DrawFace stacks text rows from the top and gives
 * the remaining height to the barcodes and their footer. Print binds the named printer, picks a
 * paper size, and renders every page again at the printer's resolution.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Media.Imaging;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;
using ZXing;

namespace dalsaNo.Services;

/// <summary>
/// Shelf labels: the options kept in settings, one drawing used for both the preview and the
/// printer, faces side by side as the label type says.
/// </summary>
public sealed class ProductLabelPrintService : IProductLabelPrintService
{
    /// <summary>Preview pixels per hundredth of an inch.</summary>
    private const float PreviewScale = 2f;

    public ProductLabelOptions FromSettings(SalonSettings settings) =>
        ProductLabelOptions.FromJson(settings.ProductLabelJson);

    public void ApplyToSettings(SalonSettings settings, ProductLabelOptions options) =>
        settings.ProductLabelJson = options.ToJson();

    /// <summary>
    /// Fixed demo values for the preview; the store name is blank when the salon has none.
    /// </summary>
    public ProductLabelRequest Sample(SalonSettings settings) => new()
    {
        StoreName = settings.SalonName ?? string.Empty,
        ProductName = "Gel Polish · Ballet Pink",
        Sku = "GP-1042",
        Barcode = "012345678905",
        Price = 12.50m,
        Size = "0.5 oz",
    };

    public ProductLabelRequest FromProduct(Product product, SalonSettings settings) => new()
    {
        StoreName = settings.SalonName ?? string.Empty,
        ProductName = product.Name,
        Sku = product.Sku,
        Barcode = product.Barcode,
        Price = product.Price,
        Size = product.Size,
    };

    public BitmapSource RenderPreview(ProductLabelRequest request, ProductLabelOptions options)
    {
        // At PreviewScale 2, a 200×100 label (2 in by 1 in) becomes a 400×200 pixel bitmap.
        using var bitmap = Render(request, options, PreviewScale);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        // The stream is rewound so the decoder reads the PNG from its start.
        stream.Position = 0;
        // OnLoad decodes the whole image now, so the stream can be disposed when the method
        // returns.
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Freezing makes the frame read-only and usable from threads other than the one that made
        // it.
        frame.Freeze();
        return frame;
    }

    /// <returns>What was printed, or why nothing was.</returns>
    public string Print(ProductLabelRequest request, ProductLabelOptions options, int? copies = null)
    {
        // Normalising comes first so the printer name and copy count are checked in their normal
        // form.
        options.Normalize();
        if (string.IsNullOrWhiteSpace(options.PrinterName))
            return "Pick a label printer first.";

        // An explicit copies argument overrides the saved count; 0 becomes 1 and 5000 becomes
        // 2000.
        var sheets = Math.Clamp(copies ?? options.Copies, 1, 2000);
        var (width, height) = ProductLabelOptions.Paper(options);
        try
        {
            using var doc = new PrintDocument { DocumentName = "Label " + request.ResolveCode() };
            var bindError = WindowsPrinterJob.Bind(doc, options.PrinterName);
            if (bindError != null)
                return bindError;

            // Label stock from the driver that fits the sticker, else a custom size of the sticker.
            var driverPapers = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
            var paper = ProductLabelLayout.ChoosePaper(width, height, driverPapers.Select(p => (p.Width, p.Height)));
            // Driver stock is used only when ChoosePaper marked it as coming from the driver and
            // its size matches exactly. Otherwise a custom size named "Label" is built in
            // hundredths of an inch.
            doc.DefaultPageSettings.PaperSize = driverPapers.FirstOrDefault(p => paper.FromDriver && p.Width == paper.Width && p.Height == paper.Height)
                ?? new PaperSize("Label", paper.Width, paper.Height);
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            // The PrintPage handler counts this down and asks for another page until the set
            // number of sheets has been printed.
            var left = sheets;
            doc.PrintPage += (_, e) =>
            {
                var page = e.PageBounds;
                var fit = ProductLabelLayout.Fit(page.Width, page.Height, width, height, 0, 0);
                // The scale is this value over 100. For example, 300 gives 3 pixels per hundredth
                // of an inch.
                var dpi = ProductLabelLayout.PrintDpi(e.Graphics!.DpiX);
                using var face = Render(request, options, dpi / 100f);
                // Nearest-neighbour scaling into the fitted rectangle keeps the bar edges hard
                // rather than grey.
                e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                e.Graphics.DrawImage(face, new Rectangle(fit.X, fit.Y, fit.Width, fit.Height));
                left--;
                e.HasMorePages = left > 0;
            };
            doc.Print();
            return $"Printed {sheets} label{(sheets == 1 ? "" : "s")} on {options.PrinterName}.";
        }
        catch (Exception ex)
        {
            // Any failure from binding, paper setup or printing becomes a message instead of an
            // exception.
            return "The label did not print. " + ex.Message;
        }
    }

    /// <summary>One sheet: every face across, scale pixels for each hundredth of an inch.</summary>
    private static Bitmap Render(ProductLabelRequest request, ProductLabelOptions options, float scale)
    {
        options.Normalize();
        var (width, height) = ProductLabelOptions.Paper(options);
        var columns = Math.Max(1, options.Columns);
        // Each side is at least 8 pixels, even for a tiny or zero-sized label.
        var bitmap = new Bitmap(Math.Max(8, (int)(width * scale)), Math.Max(8, (int)(height * scale)), PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Integer division leaves any remainder blank at the right edge. For example, 401 pixels
        // across 2 columns gives two 200-pixel faces and one white column.
        var faceWidth = bitmap.Width / columns;
        for (var c = 0; c < columns; c++)
            DrawFace(g, new Rectangle(c * faceWidth, 0, faceWidth, bitmap.Height), request, options);
        return bitmap;
    }

    private static void DrawFace(Graphics g, Rectangle box, ProductLabelRequest request, ProductLabelOptions options)
    {
        // The padding is a twentieth of the face height, but never less than 2 pixels.
        var pad = Math.Max(2, box.Height / 20);
        var inner = Rectangle.Inflate(box, -pad, -pad);
        var y = inner.Top;
        // The base row height is a ninth of the inner height, at least 6 pixels, and the other
        // fonts scale from it.
        var line = Math.Max(6f, inner.Height / 9f);
        using var small = new Font("Arial", line * 0.8f, GraphicsUnit.Pixel);
        using var bold = new Font("Arial", line, FontStyle.Bold, GraphicsUnit.Pixel);
        using var price = new Font("Arial", line * 1.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        var center = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

        // A blank string draws nothing and does not move y. Otherwise y moves down by the
        // truncated height of the given number of font rows.
        void Text(string? text, Font font, float rows = 1f)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var h = font.Height * rows;
            g.DrawString(text, font, Brushes.Black, new RectangleF(inner.Left, y, inner.Width, h), center);
            y += (int)h;
        }

        if (options.ShowStoreName) Text(request.StoreName, small);
        if (options.ShowProductName) Text(request.ProductName, bold, 2f);
        // The price uses the current culture's currency format, with the size after two spaces
        // when there is one.
        if (options.ShowPrice) Text(request.Price.ToString("C") + (string.IsNullOrWhiteSpace(request.Size) ? string.Empty : "  " + request.Size), price);

        // The barcodes take the room left over, minus a line for the code text and SKU.
        var code = request.ResolveCode();
        var footer = (options.ShowBarcodeText ? small.Height : 0) + (options.ShowSku && !string.IsNullOrWhiteSpace(request.Sku) ? small.Height : 0);
        var barHeight = inner.Bottom - y - footer;
        var count = ProductLabelLayout.BarcodesOnEachFace(options);
        var barWidth = inner.Width / count;
        // When less than 8 pixels are left, no barcode is drawn.
        for (var i = 0; i < count && barHeight >= 8; i++)
        {
            // If the chosen format gives null, for example a code that format cannot encode, Code
            // 128 is tried instead.
            using var bars = LabelBarcodeRaster.Create(code, Format(options.BarcodeFormat), barWidth, barHeight)
                ?? LabelBarcodeRaster.Create(code, BarcodeFormat.CODE_128, barWidth, barHeight);
            if (bars != null)
                g.DrawImageUnscaled(bars, inner.Left + i * barWidth, y);
        }

        // A negative leftover height counts as zero, so the footer text starts directly under the
        // upper rows.
        y += Math.Max(0, barHeight);
        if (options.ShowBarcodeText) Text(code, small);
        if (options.ShowSku && !string.Equals(request.Sku, code, StringComparison.OrdinalIgnoreCase)) Text(request.Sku, small);
    }

    /// <summary>
    /// Any unrecognised or empty format name falls back to Code 128.
    /// </summary>
    private static BarcodeFormat Format(string format) => ProductLabelBarcodes.Normalize(format) switch
    {
        ProductLabelBarcodes.Code39 => BarcodeFormat.CODE_39,
        ProductLabelBarcodes.UpcA => BarcodeFormat.UPC_A,
        ProductLabelBarcodes.Ean13 => BarcodeFormat.EAN_13,
        ProductLabelBarcodes.Qr => BarcodeFormat.QR_CODE,
        _ => BarcodeFormat.CODE_128,
    };
}
