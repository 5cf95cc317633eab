/*
 * Models for product categories and label printing. Free-text label settings (size, layout type,
 * design, barcode format) are mapped to a small set of canonical values, and anything unrecognised
 * falls back to a default. ProductLabelOptions.Normalize applies these mappings and clamps the
 * numeric settings; Paper, FromJson and ToJson all run it first. ProductLabelLayout then turns
 * normalized options and printer figures into layout results: faces across the sheet, barcodes per
 * face, sheet counts, a sanitized DPI, a scaled drawing box, and which driver paper to use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace dalsaNo.Models;

public sealed record ProductListSummary(int Total, int Low, int Out, decimal OnHandCost);

public class ProductCategory
{
    public int Id { get; set; }

    public int? ParentId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string? Slug { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens ("N" format), unless a
    /// caller assigns one.
    /// </summary>
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set to UTC at construction, not local time.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? CloudId { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// True only when ParentId has a value greater than zero, so a null, zero or negative ParentId
    /// counts as a top-level category.
    /// </summary>
    public bool IsShelf => ParentId is > 0;

    public ICollection<Product> Products { get; set; } = new List<Product>();

    public string DisplayName { get; set; } = string.Empty;
    public string AssignLabel { get; set; } = string.Empty;
}

public static class ProductLabelSizes
{
    public const string Inch15x1    = "1.5x1";
    public const string Inch2x1     = "2x1";
    public const string Inch225x125 = "2.25x1.25";
    public const string Inch3x2     = "3x2";
    public const string Inch4x2     = "4x2";

    /// <summary>
    /// Matching is trimmed and case-insensitive, with "15x1" and "jewelry" as aliases. "2x1" has no
    /// case of its own, so it reaches 2x1 through the default arm, together with null, empty and
    /// unknown input.
    /// </summary>
    public static string Normalize(string? size) => (size ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "1.5x1" or "15x1" or "jewelry"  => Inch15x1,
        "avery" or "2.25x1.25"          => Inch225x125,
        "3x2"                           => Inch3x2,
        "4x2"                           => Inch4x2,
        _                               => Inch2x1
    };

    /// <summary>Physical W×H of one face (not the whole sheet).</summary>
    public static (int W, int H) Paper(string? size) => Normalize(size) switch
    {
        Inch15x1    => (150, 100),
        Inch225x125 => (225, 125),
        Inch3x2     => (300, 200),
        Inch4x2     => (400, 200),
        _           => (200, 100)
    };

    /// <summary>
    /// Shares Normalize, so an unknown or null size displays as "2 × 1 in".
    /// </summary>
    public static string Display(string? size) => Normalize(size) switch
    {
        Inch15x1    => "1.5 × 1 in",
        Inch225x125 => "2.25 × 1.25 in",
        Inch3x2     => "3 × 2 in",
        Inch4x2     => "4 × 2 in",
        _           => "2 × 1 in"
    };
}

public static class ProductLabelTypes
{
    public const string Single  = "SINGLE";
    public const string Twin    = "TWIN";
    public const string HangTag = "HANGTAG";
    public const string Wrap    = "WRAP";

    /// <summary>
    /// Matching is trimmed and upper-cased. Aliases such as "2UP", "TAG" or "BOTTLE" map to their
    /// canonical type, and anything else, including null, becomes Single.
    /// </summary>
    public static string Normalize(string? type) => (type ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        Twin or "2UP" or "TWO" or "SIDEBYSIDE"  => Twin,
        "HANG" or "TAG" or HangTag              => HangTag,
        Wrap or "BOTTLE"                        => Wrap,
        _                                       => Single
    };

    /// <summary>
    /// Two faces for Twin and HangTag; Single and Wrap both give one.
    /// </summary>
    public static int Columns(string? type) => Normalize(type) is Twin or HangTag ? 2 : 1;

    public static string Display(string? type) => Normalize(type) switch
    {
        Twin     => "Side by side — 2 labels",
        HangTag  => "Hang tag — 2-up fold",
        Wrap     => "Wrap — extra barcodes on one sticker",
        _        => "Single label"
    };
}

public static class ProductLabelDesigns
{
    public const string Classic    = "CLASSIC";
    public const string Compact    = "COMPACT";
    public const string Shelf      = "SHELF";
    public const string Jewelry    = "JEWELRY";

    /// <summary>
    /// Only the exact canonical names are kept (case and spacing aside), with no aliases; every
    /// other value becomes Classic.
    /// </summary>
    public static string Normalize(string? design) => (design ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        Compact => Compact,
        Shelf   => Shelf,
        Jewelry => Jewelry,
        _       => Classic
    };
}

public static class ProductLabelBarcodes
{
    public const string Code128    = "CODE128";
    public const string Code39     = "CODE39";
    public const string UpcA       = "UPCA";
    public const string Ean13      = "EAN13";
    public const string Qr         = "QR";

    /// <summary>
    /// Accepts numeric and hyphenated aliases such as "39", "UPC-A" or "EAN-13"; unknown formats
    /// default to Code128.
    /// </summary>
    public static string Normalize(string? format) => (format ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        Code39 or "39"                  => Code39,
        UpcA or "UPC" or "UPC-A"        => UpcA,
        "EAN-13" or "EAN" or Ean13      => Ean13,
        "QRCODE" or Qr                  => Qr,
        _                               => Code128
    };
}

/// <summary>
/// Label print settings that persist as JSON. Values may arrive unnormalized, so the methods that
/// read or write them call Normalize first.
/// </summary>
public sealed class ProductLabelOptions
{
    public string PrinterName     { get; set; } = string.Empty;
    public string Type            { get; set; } = ProductLabelTypes.Single;
    public string Size            { get; set; } = ProductLabelSizes.Inch2x1;
    public string Design          { get; set; } = ProductLabelDesigns.Classic;
    public string BarcodeFormat   { get; set; } = ProductLabelBarcodes.Code128;
    /// <summary>
    /// Normalize keeps this between 1 and 3, and BarcodesOnEachFace decides how many are actually
    /// drawn.
    /// </summary>
    public int BarcodesPerFace    { get; set; } = 1;
    public int Copies             { get; set; } = 1;
    public bool ShowStoreName     { get; set; } = true;
    public bool ShowProductName   { get; set; } = true;
    public bool ShowPrice         { get; set; } = true;
    public bool ShowSku           { get; set; } = true;
    public bool ShowBarcodeText   { get; set; } = true;

    /// <summary>
    /// Derived from Type on each read: 1 for Wrap, otherwise the type's column count.
    /// </summary>
    public int Columns => ProductLabelLayout.FacesAcross(this);

    /// <summary>Total render size (printer + PrintDocument pixels).</summary>
    public static (int W, int H) Paper(ProductLabelOptions options)
    {
        // Mutates the passed options before reading them. Sizes are inches times 100, so a Twin
        // 2x1 label gives (200, 100) per face, doubled across to (400, 100).
        options.Normalize();
        var (w, h) = ProductLabelSizes.Paper(options.Size);
        var cols = Math.Max(1, options.Columns);
        return (w * cols, h);
    }

    public static ProductLabelOptions FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new ProductLabelOptions();
        try
        {
            // A JSON literal null yields defaults rather than a null result.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<ProductLabelOptions>(json) ?? new ProductLabelOptions();
            parsed.Normalize();
            return parsed;
        }
        catch
        {
            // Any parse failure silently returns all defaults, which also discards valid fields in
            // the same text.
            return new ProductLabelOptions();
        }
    }

    public string ToJson()
    {
        // Normalizing before serializing means stored JSON only ever holds canonical values.
        Normalize();
        return System.Text.Json.JsonSerializer.Serialize(this);
    }

    public void Normalize()
    {
        PrinterName    = (PrinterName ?? string.Empty).Trim();
        Type           = ProductLabelTypes.Normalize(Type);
        Size           = ProductLabelSizes.Normalize(Size);
        Design         = ProductLabelDesigns.Normalize(Design);
        BarcodeFormat  = ProductLabelBarcodes.Normalize(BarcodeFormat);
        // Zero or negative becomes 1 before clamping, so -2 gives 1 and 5 gives 3.
        BarcodesPerFace = Math.Clamp(BarcodesPerFace <= 0 ? 1 : BarcodesPerFace, 1, 3);
        // Same scheme with an upper bound of 2000: 0 gives 1 and 5000 gives 2000.
        Copies         = Math.Clamp(Copies <= 0 ? 1 : Copies, 1, 2000);
    }
}

public readonly record struct LabelPrintFit(int X, int Y, int Width, int Height, float Scale);

public readonly record struct LabelPageSetup(int PaperWidth, int PaperHeight, bool Landscape);

public readonly record struct LabelPaperChoice(int Width, int Height, bool FromDriver);

public static class ProductLabelLayout
{
    /// <summary>
    /// Normalizes the type itself, so options that have not been normalized still work.
    /// </summary>
    public static int FacesAcross(ProductLabelOptions options)
    {
        var type = ProductLabelTypes.Normalize(options.Type);
        if (type == ProductLabelTypes.Wrap)
            return 1;
        return Math.Max(1, ProductLabelTypes.Columns(type));
    }

    /// <summary>
    /// Wrap always gets at least two barcodes (requested 1 gives 2). Other single-column types get
    /// 3 only when 3 is requested, and Twin and HangTag always get 1. A request of 2 outside Wrap
    /// therefore yields 1.
    /// </summary>
    public static int BarcodesOnEachFace(ProductLabelOptions options)
    {
        var type      = ProductLabelTypes.Normalize(options.Type);
        var requested = Math.Clamp(options.BarcodesPerFace <= 0 ? 1 : options.BarcodesPerFace, 1, 3);
        if (type == ProductLabelTypes.Wrap)
            return Math.Max(2, requested);

        if (requested >= 3 && ProductLabelTypes.Columns(type) < 2)
            return 3;

        return 1;
    }

    /// <summary>
    /// Ceiling division: 5 labels at 2 across gives (5 + 1) / 2 = 3 sheets. Zero or negative
    /// quantities still return one sheet.
    /// </summary>
    public static int SheetsForQuantity(int quantity, int facesAcross)
    {
        var total = Math.Max(0, quantity);
        var across = Math.Max(1, facesAcross);
        return total <= 0 ? 1 : (total + across - 1) / across;
    }

    public static int PrintDpi(float reported)
    {
        // Rounded readings outside 180–600 are replaced by 203, so 96 gives 203 and 300 stays 300.
        var dpi = (int)Math.Round(reported);
        return dpi is < 180 or > 600 ? 203 : dpi;
    }

    public static LabelPageSetup PageSetup(int designWidth, int designHeight)
    {
        // Sizes are clamped to at least 1, and the page is always portrait.
        var w = Math.Max(1, designWidth);
        var h = Math.Max(1, designHeight);
        return new LabelPageSetup(w, h, Landscape: false);
    }

    /// <summary>
    /// Scale a fixed W×H label into the printer's printable area.
    /// Fixes narrow label stock (e.g. 200 mm roll for 400 mm sticker) and mis-set margins.
    /// </summary>
    public static LabelPrintFit Fit(int pageWidth, int pageHeight, int designWidth, int designHeight, int originX, int originY)
    {
        designWidth = Math.Max(1, designWidth);
        designHeight = Math.Max(1, designHeight);
        originX = Math.Max(0, originX);
        originY = Math.Max(0, originY);

        // Space left after the printable origin, kept at least 1 so the divisions below never
        // divide by zero.
        var availW = Math.Max(1, pageWidth - originX);
        var availH = Math.Max(1, pageHeight - originY);
        // The smaller ratio keeps the aspect ratio and can also enlarge. With a 220×200 page,
        // origin (20, 0) and a 400×200 design, available 200×200 gives min(0.5, 1.0) = 0.5, so the
        // draw box is 200×100.
        var raw = Math.Min(availW / (float)designWidth, availH / (float)designHeight);
        if (float.IsNaN(raw) || raw <= 0f)
            raw = 1f;

        var drawW = Math.Max(1, (int)Math.Floor(designWidth * raw));
        var drawH = Math.Max(1, (int)Math.Floor(designHeight * raw));

        return new LabelPrintFit(originX, originY, drawW, drawH, raw);
    }

    /// <summary>
    /// Pick label stock that matches a sticker's W×H (e.g. 266×177 on a 288-wide roll).
    /// <paramref name="driverPapers"/> are label/custom stock sizes from the printer driver, not letter sheets.
    /// </summary>
    public static LabelPaperChoice ChoosePaper(
        int designWidth,
        int designHeight,
        IEnumerable<(int Width, int Height)> driverPapers)
    {
        designWidth = Math.Max(1, designWidth);
        designHeight = Math.Max(1, designHeight);

        // Tolerance is the larger of 50 or a quarter of the width: a 400 design allows 100, a 150
        // design allows 50.
        var widthTol = Math.Max(50, designWidth / 4);
        (int Width, int Height)? best = null;
        var bestScore = int.MaxValue;

        foreach (var paper in driverPapers)
        {
            // Papers under 80 wide or 40 tall are ignored.
            if (paper.Width < 80 || paper.Height < 40)
                continue;

            var wDiff = Math.Abs(paper.Width - designWidth);
            if (wDiff > widthTol)
                continue;

            var hDiff = Math.Abs(paper.Height - designHeight);
            // Width misses weigh five times height misses, and ties keep the earlier paper. For a
            // 266×177 design, 288×177 scores 110 and beats 266×300 at 123.
            var score = wDiff * 5 + hDiff;
            if (score >= bestScore)
                continue;

            bestScore = score;
            best = paper;
        }

        if (best is { } b)
            return new LabelPaperChoice(b.Width, b.Height, FromDriver: true);

        // With no paper in tolerance, the design size is returned and flagged as not from the
        // driver.
        return new LabelPaperChoice(designWidth, designHeight, FromDriver: false);
    }
    /// <summary>
    /// Pick a driver roll for a sticker's W×H.
    /// A loaded roll narrower than the sticker keeps its width.
    /// </summary>
    public static LabelPaperChoice FitRoll(
        int designWidth,
        int designHeight,
        IEnumerable<(int Width, int Height)> labelPapers,
        int loadedWidth = 0,
        int loadedHeight = 0)
    {
        designWidth = Math.Max(1, designWidth);
        designHeight = Math.Max(1, designHeight);

        // Loaded stock narrower than the sticker: keep its width, take the height closest to the design.
        const int fitSlack = 15;
        // Used only for a loaded width of 80–699 that is more than 15 narrower than the design.
        // The height starts at the loaded height, or the design height if under 40, and is
        // replaced by any listed paper within 8 of the loaded width whose height is strictly
        // closer to the design.
        if (loadedWidth >= 80 && loadedWidth < 700 && loadedWidth + fitSlack < designWidth)
        {
            var loadedH = loadedHeight >= 40 ? loadedHeight : designHeight;
            foreach (var paper in labelPapers)
            {
                if (Math.Abs(paper.Width - loadedWidth) <= 8 && paper.Height >= 40
                    && Math.Abs(paper.Height - designHeight) < Math.Abs(loadedH - designHeight))
                    loadedH = paper.Height;
            }

            return new LabelPaperChoice(loadedWidth, loadedH, FromDriver: true);
        }

        // Prefer rolls about 2 in wide (180–260 dots).
        (int Width, int Height)? rollCandidate = null;
        // Among papers 180–260 wide and at least 40 tall, the widest wins, with ties broken by the
        // height closer to the design.
        foreach (var paper in labelPapers)
        {
            var w = paper.Width;
            if (w is < 180 or > 260 || paper.Height < 40)
                continue;
            if (rollCandidate is null
                || paper.Width > rollCandidate.Value.Width
                || (paper.Width == rollCandidate.Value.Width
                    && Math.Abs(paper.Height - designHeight) < Math.Abs(rollCandidate.Value.Height - designHeight)))
            {
                rollCandidate = paper;
            }
        }

        // For any design wider than 260, a roll candidate is returned before closer matches are
        // scored. A 400×200 design with 203×100 and 406×203 listed yields 203×100.
        if (designWidth > 260 && rollCandidate is { } rc)
            return new LabelPaperChoice(rc.Width, rc.Height, FromDriver: true);

        (int Width, int Height)? exactFit = null;
        var exactScore = int.MaxValue;
        (int Width, int Height)? widestUsable = null;
        foreach (var paper in labelPapers)
        {
            // Papers 700 or wider are excluded from both trackers below.
            if (paper.Width < 80 || paper.Height < 40 || paper.Width >= 700)
                continue;

            var wDiff = Math.Abs(paper.Width - designWidth);
            var widthTol = Math.Max(50, designWidth / 4);
            if (wDiff <= widthTol)
            {
                var hDiff = Math.Abs(paper.Height - designHeight);
                var score = wDiff * 5 + hDiff;
                if (score < exactScore)
                {
                    exactScore = score;
                    exactFit = paper;
                }
            }

            // Tracked for every usable paper, whether or not it is within the width tolerance.
            var hDist = Math.Abs(paper.Height - designHeight);
            if (widestUsable is null
                || paper.Width > widestUsable.Value.Width
                || (paper.Width == widestUsable.Value.Width
                    && hDist < Math.Abs(widestUsable.Value.Height - designHeight)))
            {
                widestUsable = paper;
            }
        }

        // The closest match is accepted unless it is more than 15 narrower than the design.
        if (exactFit is { } ef && ef.Width + fitSlack >= designWidth)
            return new LabelPaperChoice(ef.Width, ef.Height, FromDriver: true);

        // Roll narrower than the label (400 mm sticker, 200 mm roll): use the wide roll.
        if (widestUsable is { } wu && wu.Width + fitSlack < designWidth)
            return new LabelPaperChoice(wu.Width, wu.Height, FromDriver: true);

        // Reached only when the closest match is more than 15 narrower than the design and the
        // widest usable paper is not.
        if (exactFit is { } oversized)
            return new LabelPaperChoice(oversized.Width, oversized.Height, FromDriver: true);

        // No usable driver paper at all, so the design size is returned.
        return new LabelPaperChoice(designWidth, designHeight, FromDriver: false);
    }
    public static LabelPrintFit SheetBox(int pageWidth, int pageHeight, int designWidth, int designHeight, int columns)
    {
        pageWidth = Math.Max(1, pageWidth);
        pageHeight = Math.Max(1, pageHeight);
        designWidth = Math.Max(1, designWidth);
        designHeight = Math.Max(1, designHeight);
        // Integer arithmetic sets the thresholds (designWidth * 3 / 2, designWidth * 5 / 4). A
        // page at or below the threshold is used as-is, even when smaller than the design. In one
        // column, a 200 design on a 240 page fills 240, while on a 300 page it stays 200.
        columns = Math.Max(1, columns);

        // With a roll just above the design width, fill that width.
        var targetW = columns > 1
            ? (pageWidth <= designWidth * 3 / 2 ? pageWidth : designWidth)
            : (pageWidth <= designWidth * 5 / 4 ? pageWidth : designWidth);
        var targetH = pageHeight <= designHeight * 5 / 4 ? pageHeight : designHeight;

        // The box always starts at the origin with scale 1, unlike Fit.
        return new LabelPrintFit(0, 0, Math.Max(1, targetW), Math.Max(1, targetH), 1f);
    }
}
