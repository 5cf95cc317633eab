/*
 * Finds a face in a camera frame and turns it into a fixed-length float vector that can be
 * compared with others. Detection shrinks the frame to at most 320 pixels on its longer edge. It
 * proposes one box from a skin-colour blob and another from a brightness-pattern window scan, maps
 * the chosen box back to full resolution, and checks its size, shape and sharpness. Description
 * needs a box from detection; it crops it with padding, resamples it to a 128×128 equalised gray
 * image and fills per-cell LBP and gray histograms. Similarity blends Hellinger and intersection
 * scores of those histograms into a value from 0 to 1.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using AForge.Imaging;

namespace dalsaNo.Services;

/// <summary>
/// Nhận diện khuôn mặt offline: tiền xử lí (đẳng hoá histogram, crop theo khuôn mặt),
/// trích đặc trưng LBP đồng nhất (bán kính 1 và 2) cùng histogram mức xám theo ô lưới.
/// </summary>
internal static class FaceBiometrics
{
    /// <summary>
    /// Side of the square gray image that every face crop is resampled to before description; with
    /// Grid it gives a cell size of 128 / 8 = 16 pixels.
    /// </summary>
    public const int FaceSize = 128;
    /// <summary>
    /// Cells per side of the description grid, so each histogram block holds 64 cells in row-major
    /// order.
    /// </summary>
    public const int Grid = 8;
    /// <summary>
    /// One bin for each of the 58 uniform 8-bit LBP codes plus one shared bin for every other code,
    /// as assigned by BuildUniformMap.
    /// </summary>
    public const int LbpBins = 59;
    /// <summary>
    /// Gray levels in each cell fall into 8 bins of 32 levels each.
    /// </summary>
    public const int GrayBins = 8;

    /// <summary>
    /// Radius-1 LBP histograms fill 0..3775, radius-2 LBP histograms fill 3776..7551 and gray
    /// histograms fill 7552..8063; Similarity, FillDescriptor and GenericFaceDescriptor all depend
    /// on these offsets.
    /// </summary>
    public const int DescriptorLength =
        Grid * Grid * LbpBins * 2 + Grid * Grid * GrayBins; // 8064

    /// <summary>
    /// Maps an 8-bit LBP code to its histogram bin and is built once when the type initialises.
    /// </summary>
    private static readonly int[] UniformMap = BuildUniformMap();

    // ---------- detection ----------

    public static Rectangle? DetectFace(Bitmap frame) =>
        DetectFace(frame, liveLogin: false);

    /// <summary>
    /// Both candidate boxes are found on the downscaled copy and stay in its coordinates until
    /// passed through Scale. On the normal path the skin box wins whenever it passes
    /// IsPlausibleFace, and the scan box is tried only after that. The live path is decided
    /// entirely by PickLiveFace. The method returns null when no candidate survives.
    /// </summary>
    public static Rectangle? DetectFace(Bitmap frame, bool liveLogin)
    {
        using Bitmap color = To24Bpp(frame);
        using Bitmap small = Downscale(color, 320, out float scale);

        Rectangle? skin = TrySkinFace(small);
        var haar = BestHaarWindow(small);

        if (liveLogin)
            return PickLiveFace(frame, color, scale, skin, haar);

        if (skin is Rectangle r)
        {
            Rectangle full = Scale(r, scale);
            if (IsPlausibleFace(frame, full)) return full;
        }

        // BestHaarWindow already drops windows scoring under 4.8, so this tighter bar of 5.6 is
        // the one that decides here.
        if (haar is { } win && win.Score >= 5.6f)
        {
            Rectangle full = Scale(win.Box, scale);
            if (IsPlausibleFace(frame, full)) return full;
        }

        return null;
    }

    /// <summary>
    /// Live login accepts only the scan window. It needs a score of at least 6.2 and a
    /// full-resolution box that passes the stricter IsPlausibleLiveFace. A window scoring under 8.5
    /// also needs skin support: either an intersection-over-union of at least 0.18 with the skin
    /// blob, both in downscaled coordinates, or at least 12% skin-coloured samples inside the
    /// full-resolution box. For example, a window scoring 7.0 with 0.10 overlap and 20% coverage
    /// passes.
    /// </summary>
    private static Rectangle? PickLiveFace(
        Bitmap frame,
        Bitmap color,
        float scale,
        Rectangle? skin,
        (Rectangle Box, float Score)? haar)
    {
        if (haar is not { Score: >= 6.2f } win) return null;

        Rectangle full = Scale(win.Box, scale);
        if (!IsPlausibleLiveFace(frame, full)) return null;

        // A missing skin blob counts as zero overlap, which leaves coverage or a high score as the
        // only ways through.
        float skinOverlap = skin is { } s ? IntersectionRatio(s, win.Box) : 0f;
        float skinCoverage = SkinRatio(color, full);
        if (win.Score < 8.5f && skinOverlap < 0.18f && skinCoverage < 0.12f)
            return null;

        return full;
    }

    /// <summary>
    /// Rejects boxes smaller than 36×44 pixels, heights outside 8–92% of the frame height, widths
    /// outside 7–88% of the frame width, and height-to-width ratios outside 0.78–1.9. Sharpness is
    /// measured after the crop is resampled to 128×128, so the threshold of 5 does not depend on
    /// the box size. Example: a 120×150 box in a 640×480 frame gives a height fraction of 0.3125, a
    /// width fraction of 0.1875 and a ratio of 1.25, all in range.
    /// </summary>
    public static bool IsPlausibleFace(Bitmap frame, Rectangle face)
    {
        if (face.Width < 36 || face.Height < 44) return false;
        double frac = (double)face.Height / Math.Max(1, frame.Height);
        double wfrac = (double)face.Width / Math.Max(1, frame.Width);
        if (frac < 0.08 || frac > 0.92 || wfrac < 0.07 || wfrac > 0.88) return false;
        float ar = (float)face.Height / Math.Max(1, face.Width);
        if (ar < 0.78f || ar > 1.9f) return false;
        return Sharpness(frame, face) >= 5;
    }

    /// <summary>
    /// Applies the same checks as IsPlausibleFace with tighter limits: at least 52×64 pixels,
    /// height 12–88% and width 10–80% of the frame, ratio 0.85–1.7 and sharpness of at least 7.
    /// </summary>
    public static bool IsPlausibleLiveFace(Bitmap frame, Rectangle face)
    {
        if (face.Width < 52 || face.Height < 64) return false;
        double frac = (double)face.Height / Math.Max(1, frame.Height);
        double wfrac = (double)face.Width / Math.Max(1, frame.Width);
        if (frac < 0.12 || frac > 0.88 || wfrac < 0.1 || wfrac > 0.80) return false;
        float ar = (float)face.Height / Math.Max(1, face.Width);
        if (ar < 0.85f || ar > 1.7f) return false;
        return Sharpness(frame, face) >= 7;
    }

    /// <summary>Giảm kích thước ảnh cho bước detection.</summary>
    private static Bitmap Downscale(Bitmap color, int maxEdge, out float scale)
    {
        // scale is the factor that maps small coordinates back to the frame. A 640×480 frame with
        // maxEdge 320 gives scale 2 and a 320×240 copy, and a 1920×1080 frame gives 6 and 320×180.
        // The 32-pixel floor stops very elongated frames from shrinking to a sliver.
        int maxDim = Math.Max(color.Width, color.Height);
        if (maxDim <= maxEdge)
        {
            // Returns a clone so the caller can always dispose the result without touching the
            // input.
            scale = 1f;
            return (Bitmap)color.Clone();
        }

        scale = maxDim / (float)maxEdge;
        int w = Math.Max(32, (int)(color.Width / scale));
        int h = Math.Max(32, (int)(color.Height / scale));
        var dst = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(dst);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;
        g.DrawImage(color, 0, 0, w, h);
        return dst;
    }

    private static Rectangle Scale(Rectangle r, float scale)
    {
        // When no downscaling happened, scale is exactly 1 and this guard returns the box
        // unchanged.
        if (scale <= 1.01f) return r;
        return new Rectangle(
            (int)(r.X * scale), (int)(r.Y * scale),
            (int)(r.Width * scale), (int)(r.Height * scale));
    }

    // ---------- description ----------

    public static float[]? Describe(Bitmap image, Rectangle? face)
    {
        // A null face and a failed extraction both give null; the aligned bitmap is disposed here
        // once its descriptor is built.
        if (face is null) return null;
        using Bitmap? aligned = ExtractNormalizedFace(image, face.Value);
        return aligned is null ? null : DescribeAligned(aligned);
    }

    /// <summary>
    /// ToGray128 resamples into a new bitmap and Equalize works on that copy, so any bitmap can be
    /// passed here, not only ExtractNormalizedFace output, and the input is left unmodified.
    /// </summary>
    public static float[]? DescribeAligned(Bitmap aligned)
    {
        using Bitmap gray = ToGray128(aligned);
        Equalize(gray);
        var desc = new float[DescriptorLength];
        FillDescriptor(gray, desc);
        return desc;
    }

    /// <summary>
    /// Builds a descriptor in which every cell histogram is flat: each of the 59 LBP bins holds
    /// 1/59 and each of the 8 gray bins holds 1/8. Every cell therefore still sums to 1, like a
    /// real descriptor, and can go through Similarity.
    /// </summary>
    public static float[] GenericFaceDescriptor()
    {
        var desc = new float[DescriptorLength];
        const float uniformLbp = 1.0f / LbpBins;
        const float uniformGray = 1.0f / GrayBins;
        const int cells = Grid * Grid;
        int offset = 0;
        for (int block = 0; block < 2; block++)
        {
            for (int i = 0; i < cells * LbpBins; i++)
                desc[offset + i] = uniformLbp;
            offset += cells * LbpBins;
        }
        for (int i = 0; i < cells * GrayBins; i++)
            desc[offset + i] = uniformGray;
        return desc;
    }

    /// <summary>
    /// Uses the live-login detection rules, so the list holds no descriptor when no face is
    /// accepted or extraction fails, and otherwise exactly one.
    /// </summary>
    public static List<float[]> ProbeDescriptors(Bitmap frame)
    {
        var descriptors = new List<float[]>();
        Rectangle? face = DetectFace(frame, liveLogin: true);
        if (face is null) return descriptors;
        using Bitmap? aligned = ExtractNormalizedFace(frame, face.Value);
        if (aligned is null) return descriptors;
        descriptors.Add(DescribeAligned(aligned));
        return descriptors;
    }

    /// <summary>
    /// Builds a box centred horizontally, with its top at topFrac of the frame height, at least
    /// 40×48 pixels and trimmed to fit inside the frame. Example: a 640×480 frame with fractions
    /// 0.4, 0.6 and 0.15 gives x 192, y 72, width 256 and height 288.
    /// </summary>
    public static Rectangle CenterBox(Bitmap frame, double widthFrac, double heightFrac, double topFrac)
    {
        int w = Math.Max(40, (int)(frame.Width * widthFrac));
        int h = Math.Max(48, (int)(frame.Height * heightFrac));
        int x = Math.Max(0, (frame.Width - w) / 2);
        int y = Math.Max(0, (int)(frame.Height * topFrac));
        w = Math.Min(w, frame.Width - x);
        h = Math.Min(h, frame.Height - y);
        return new Rectangle(x, y, w, h);
    }

    // ---------- similarity ----------

    public static double Similarity(float[] a, float[] b)
    {
        // A length mismatch, or any length other than DescriptorLength, gives 0 rather than
        // throwing.
        if (a.Length != b.Length || a.Length != DescriptorLength) return 0;
        const int cells = Grid * Grid;
        const int block59 = cells * LbpBins;
        const int block8 = cells * GrayBins;

        // Each cell histogram sums to 1, so the summed intersection over 64 cells lies in 0..64,
        // and dividing by cells brings it to 0..1. One minus the mean Hellinger distance is also
        // in 0..1. Identical descriptors make h1, h2 and gray all 1, so the result is 0.62 + 0.28
        // + 0.10 = 1.
        double h1 = 0.35 * (1 - MeanHellinger(a, b, 0, cells, LbpBins))
                  + 0.65 * HistogramIntersection(a, b, 0, block59) / cells;
        double h2 = 0.35 * (1 - MeanHellinger(a, b, block59, cells, LbpBins))
                  + 0.65 * HistogramIntersection(a, b, block59, block59) / cells;
        double gray = 0.5 * (1 - MeanHellinger(a, b, block59 * 2, cells, GrayBins))
                    + 0.5 * HistogramIntersection(a, b, block59 * 2, block8) / cells;
        // Radius-1 texture carries 62% of the weight, radius-2 texture 28% and the gray
        // distribution 10%; the clamp keeps floating-point drift inside 0..1.
        return Math.Clamp(0.62 * h1 + 0.28 * h2 + 0.10 * gray, 0, 1);
    }

    // ---------- utilities ----------

    public static double Sharpness(Bitmap image, Rectangle face)
    {
        using Bitmap crop = CropPad(image, face, 0);
        using Bitmap gray = ToGray128(crop);
        // The box is cropped without padding and resampled to 128×128 before measuring, so values
        // can be compared across box sizes.
        return LaplacianVar(gray);
    }

    /// <summary>
    /// Widens the box on each side by 12% of its width horizontally and 12% of its height
    /// vertically, clipped to the image. For example, a 100×120 box at (50,40) becomes 124×148 at
    /// (38,26). The result is an equalised 128×128 8-bit indexed gray bitmap that the caller must
    /// dispose. Any exception during cropping or conversion yields null.
    /// </summary>
    public static Bitmap? ExtractNormalizedFace(Bitmap image, Rectangle face)
    {
        try
        {
            using Bitmap plain = CropPad(image, face, 0.12);
            Bitmap gray = ToGray128(plain);
            Equalize(gray);
            return gray;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Candidate boxes come from connected regions of the skin mask built on the downscaled image.
    /// </summary>
    private static Rectangle? TrySkinFace(Bitmap color)
    {
        using Bitmap mask = BuildSkinMask(color);
        // With coupled filtering, AForge drops a blob only when it is both narrower than MinWidth
        // and shorter than MinHeight. On a 320×240 image the minimums are 28 and 36.
        var counter = new BlobCounter
        {
            FilterBlobs = true,
            MinWidth = Math.Max(28, color.Width / 14),
            MinHeight = Math.Max(36, color.Height / 12),
            CoupledSizeFiltering = true
        };
        counter.ProcessImage(mask);

        Blob? best = null;
        float bestScore = 0;
        foreach (Blob blob in counter.GetObjectsInformation())
        {
            Rectangle r = blob.Rectangle;
            float fill = r.Height / (float)Math.Max(1, r.Width);
            // The bounding box needs a height/width ratio of 0.8–1.85 and must cover 4.5–68% of
            // the image.
            if (fill < 0.8f || fill > 1.85f) continue;
            float area = r.Width * r.Height;
            float imgArea = (float)color.Width * color.Height;
            if (area / imgArea < 0.045f || area / imgArea > 0.68f) continue;

            float cx = r.Left + r.Width / 2f;
            float cy = r.Top + r.Height / 2f;
            // centerBias is 1 at the point 50% across and 42% down, and falls by the summed
            // horizontal and vertical offsets given as fractions of the image. For example, a blob
            // centred 80% across and 42% down gets 0.7. The score uses the blob's pixel count
            // rather than its box area, and the 0.2 floor keeps off-centre blobs in contention.
            float centerBias = 1f - (Math.Abs(cx / color.Width - 0.5f) + Math.Abs(cy / color.Height - 0.42f));
            float score = blob.Area * Math.Max(0.2f, centerBias);
            // Ties keep the earlier blob, and because bestScore starts at 0, a blob is picked only
            // when its score is positive.
            if (score > bestScore)
            {
                bestScore = score;
                best = blob;
            }
        }

        return best?.Rectangle;
    }

    /// <summary>
    /// Measures the share of skin-coloured pixels inside a box, using the same YCbCr rule as
    /// BuildSkinMask. It returns 0 when the box, once clipped to the image, is narrower or shorter
    /// than 8 pixels.
    /// </summary>
    private static float SkinRatio(Bitmap color, Rectangle face)
    {
        Rectangle clamped = Rectangle.Intersect(face, new Rectangle(0, 0, color.Width, color.Height));
        if (clamped.Width < 8 || clamped.Height < 8) return 0;

        // Locking only the clipped rectangle makes the buffer start at its top-left corner, so x
        // and y index relative to the box.
        var data = color.LockBits(clamped, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            byte[] buf = new byte[Math.Abs(data.Stride) * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            int skin = 0, total = 0;
            // Every second pixel is sampled in each direction, so a 100×120 box reads 50×60 = 3000
            // pixels.
            for (int y = 0; y < clamped.Height; y += 2)
            {
                for (int x = 0; x < clamped.Width; x += 2)
                {
                    int i = y * data.Stride + x * 3;
                    byte b = buf[i], g = buf[i + 1], r = buf[i + 2];
                    // BT.601 full-range conversion from RGB to Cb and Cr; the buffer stores each
                    // pixel as blue, green, red.
                    float cb = 128 - 0.168736f * r - 0.331264f * g + 0.5f * b;
                    float cr = 128 + 0.5f * r - 0.418688f * g - 0.081312f * b;
                    if (cb >= 77 && cb <= 127 && cr >= 133 && cr <= 173 && r > 40 && g > 20) skin++;
                    total++;
                }
            }

            return total > 0 ? (float)skin / total : 0;
        }
        finally
        {
            color.UnlockBits(data);
        }
    }

    /// <summary>
    /// Slides windows of six widths over a gray copy; each window is 1.25 times as tall as it is
    /// wide, capped at the image height minus 4. Sizes that do not fit inside an 8-pixel margin are
    /// skipped. The scan starts a tenth of the width from the left and a twelfth of the height from
    /// the top. The step is a fifth of the size but at least 12, so size 72 steps by 14 and size
    /// 280 by 56. Only the best window is kept, and it is rejected below 4.8.
    /// </summary>
    private static (Rectangle Box, float Score)? BestHaarWindow(Bitmap color)
    {
        using Bitmap gray = GrayscaleCopy(color);
        // The buffer is a copy, so it stays valid after gray is disposed at the end of the method.
        byte[] buf = LockGray(gray, out int stride, out int width, out int height);

        var best = (Rectangle.Empty, 0f);
        foreach (int size in new[] { 72, 96, FaceSize, 168, 220, 280 })
        {
            if (size > width - 8 || size > height - 8) continue;
            int step = Math.Max(12, size / 5);
            int winH = Math.Min((int)(size * 1.25), height - 4);
            int maxY = height - winH;
            int maxX = width - size;
            for (int y = height / 12; y <= maxY; y += step)
            {
                for (int x = width / 10; x <= maxX; x += step)
                {
                    float score = HaarFaceScore(buf, stride, width, height, x, y, size, winH);
                    if (score > best.Item2)
                        best = (new Rectangle(x, y, size, winH), score);
                }
            }
        }

        return best.Item2 < 4.8f ? null : best;
    }

    /// <summary>
    /// Scores a window by the mean gray levels of four bands: an upper band at 10–35% of its
    /// height, a lower band at 50–70%, a top strip over the first 10% and a chin band at about
    /// 60–77%. It rewards a lower band brighter than the upper band and the chin, and adds 2 when
    /// the upper band is darker than the top strip. A centring term near 1 rewards a window centred
    /// in the image. Example: upper 90, lower 110, chin 100, top 120, centred gives 2.4 + 0.5 + 2 +
    /// 1 = 5.9.
    /// </summary>
    private static float HaarFaceScore(byte[] pixels, int stride, int width, int height, int x, int y, int size, int h)
    {
        float upper = Mean(pixels, stride, width, height, x + size / 8, y + h / 10, size * 3 / 4, h / 4);
        float lower = Mean(pixels, stride, width, height, x + size / 10, y + h / 2, size * 4 / 5, h / 5);
        float forehead = Mean(pixels, stride, width, height, x + size / 6, y, size * 2 / 3, h / 10);
        float chin = Mean(pixels, stride, width, height, x + size / 4, y + h * 3 / 5, size / 2, h / 6);
        float centered = 1f - Math.Abs(x + size / 2f - width / 2f) / width;
        return (lower - upper) * 0.12f + (lower - chin) * 0.05f + (upper < forehead ? 2f : 0f) + centered;
    }

    /// <summary>
    /// Produces a 24-bit image with skin-coloured pixels white and all others black, walking each
    /// bitmap with its own stride. A pixel counts as skin when Cb is 77–127, Cr is 133–173, red is
    /// above 40 and green is above 20.
    /// </summary>
    private static Bitmap BuildSkinMask(Bitmap color)
    {
        Rectangle rect = new(0, 0, color.Width, color.Height);
        var srcData = color.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var mask = new Bitmap(color.Width, color.Height, PixelFormat.Format24bppRgb);
        var maskData = mask.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            byte[] src = new byte[Math.Abs(srcData.Stride) * srcData.Height];
            byte[] dst = new byte[Math.Abs(maskData.Stride) * maskData.Height];
            Marshal.Copy(srcData.Scan0, src, 0, src.Length);

            for (int y = 0; y < color.Height; y++)
            {
                int s = y * srcData.Stride;
                int d = y * maskData.Stride;
                for (int x = 0; x < color.Width; x++)
                {
                    int p = s + x * 3;
                    byte b = src[p], g = src[p + 1], r = src[p + 2];
                    float cb = 128 - 0.168736f * r - 0.331264f * g + 0.5f * b;
                    float cr = 128 + 0.5f * r - 0.418688f * g - 0.081312f * b;
                    bool skin = cb >= 77 && cb <= 127 && cr >= 133 && cr <= 173 && r > 40 && g > 20;
                    byte v = skin ? (byte)255 : (byte)0;
                    int q = d + x * 3;
                    dst[q] = v;
                    dst[q + 1] = v;
                    dst[q + 2] = v;
                }
            }

            // Both bitmaps are unlocked in the finally block, so a failure during the copy still
            // releases them.
            Marshal.Copy(dst, 0, maskData.Scan0, dst.Length);
        }
        finally
        {
            color.UnlockBits(srcData);
            mask.UnlockBits(maskData);
        }

        return mask;
    }

    // ---------- descriptor details ----------

    private static void FillDescriptor(Bitmap gray, float[] dest)
    {
        // Expects the 8-bit indexed 128×128 bitmap that ToGray128 produces.
        var data = gray.LockBits(new Rectangle(0, 0, gray.Width, gray.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        try
        {
            byte[] buf = new byte[Math.Abs(data.Stride) * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            int stride = data.Stride;

            // The three offsets follow the block layout described at DescriptorLength.
            FillUniformLbp(buf, stride, dest, 0, radius: 1);
            FillUniformLbp(buf, stride, dest, Grid * Grid * LbpBins, radius: 2);
            FillCellGray(buf, stride, dest, Grid * Grid * LbpBins * 2);
        }
        finally
        {
            gray.UnlockBits(data);
        }
    }

    /// <summary>
    /// For every 16×16 cell, each pixel is compared with eight neighbours at distance radius along
    /// rows, columns and diagonals. Bits are set clockwise from the right neighbour: bit 0 is
    /// right, bit 2 below, bit 4 left and bit 6 above. Each code goes through UniformMap, and the
    /// 59-bin histogram is normalised to sum to 1. Pixels within radius of the image border are
    /// skipped, so with radius 2 the top-left cell uses 14×14 pixels. A cell with no pixels stays
    /// all zero.
    /// </summary>
    private static void FillUniformLbp(byte[] buf, int stride, float[] dest, int destOffset, int radius)
    {
        const int cellSize = FaceSize / Grid;
        int r = Math.Max(1, radius);
        for (int cy = 0; cy < Grid; cy++)
        {
            for (int cx = 0; cx < Grid; cx++)
            {
                var hist = new float[LbpBins];
                int y0 = cy * cellSize, x0 = cx * cellSize;
                int y1 = Math.Min(FaceSize - r, y0 + cellSize);
                int x1 = Math.Min(FaceSize - r, x0 + cellSize);
                for (int y = Math.Max(r, y0); y < y1; y++)
                {
                    for (int x = Math.Max(r, x0); x < x1; x++)
                    {
                        byte ctr = buf[y * stride + x];
                        int code = 0;
                        // A neighbour equal to or brighter than the centre sets its bit, so a flat
                        // region gives code 255, which is a uniform pattern.
                        if (buf[y * stride + x + r] >= ctr) code |= 1;
                        if (buf[(y + r) * stride + x + r] >= ctr) code |= 2;
                        if (buf[(y + r) * stride + x] >= ctr) code |= 4;
                        if (buf[(y + r) * stride + x - r] >= ctr) code |= 8;
                        if (buf[y * stride + x - r] >= ctr) code |= 16;
                        if (buf[(y - r) * stride + x - r] >= ctr) code |= 32;
                        if (buf[(y - r) * stride + x] >= ctr) code |= 64;
                        if (buf[(y - r) * stride + x + r] >= ctr) code |= 128;
                        hist[UniformMap[code]]++;
                    }
                }

                float n = hist.Sum();
                int o = destOffset + (cy * Grid + cx) * LbpBins;
                if (n > 0)
                    for (int i = 0; i < LbpBins; i++)
                        dest[o + i] = hist[i] / n;
            }
        }
    }

    /// <summary>
    /// Places each pixel of a 16×16 cell in bin value × 8 / 256, which is its top three bits; a
    /// value of 200 falls in bin 6. Each cell's histogram is then divided by its 256 pixels.
    /// </summary>
    private static void FillCellGray(byte[] buf, int stride, float[] dest, int destOffset)
    {
        const int cellSize = FaceSize / Grid;
        for (int cy = 0; cy < Grid; cy++)
        {
            for (int cx = 0; cx < Grid; cx++)
            {
                var hist = new float[GrayBins];
                int y0 = cy * cellSize, x0 = cx * cellSize;
                for (int y = y0; y < y0 + cellSize; y++)
                {
                    for (int x = x0; x < x0 + cellSize; x++)
                    {
                        int b = Math.Clamp(buf[y * stride + x] * GrayBins / 256, 0, GrayBins - 1);
                        hist[b]++;
                    }
                }

                float n = hist.Sum();
                int o = destOffset + (cy * Grid + cx) * GrayBins;
                if (n > 0)
                    for (int i = 0; i < GrayBins; i++)
                        dest[o + i] = hist[i] / n;
            }
        }
    }

    private static void FillTiny(Bitmap gray, float[] dest, int offset)
    {
        using var tiny = new Bitmap(32, 32, PixelFormat.Format24bppRgb);
        using (var tg = Graphics.FromImage(tiny))
        {
            tg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            tg.DrawImage(gray, 0, 0, 32, 32);
        }

        var data = tiny.LockBits(new Rectangle(0, 0, 32, 32), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            byte[] buf = new byte[Math.Abs(data.Stride) * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            double sum = 0;
            for (int i = 0; i < 1024; i++)
            {
                int p = (i / 32) * data.Stride + (i % 32) * 3;
                float v = buf[p] / 255f;
                dest[offset + i] = v;
                sum += v;
            }

            double mean = sum / 1024;
            double norm = 0;
            for (int i = 0; i < 1024; i++)
            {
                dest[offset + i] -= (float)mean;
                norm += dest[offset + i] * dest[offset + i];
            }

            float len = (float)Math.Sqrt(norm);
            if (len < 1e-6f) return;
            for (int i = 0; i < 1024; i++)
                dest[offset + i] /= len;
        }
        finally
        {
            tiny.UnlockBits(data);
        }
    }

    /// <summary>
    /// Equalises the histogram of the whole 8-bit bitmap in place. Each level v becomes (cdf[v] −
    /// cdfMin) × 255 / (n − cdfMin), where cdfMin is the count at the darkest level present, so
    /// that level maps to 0 and the brightest maps to 255. With 16384 pixels and 400 at the darkest
    /// level, a cumulative count of 8192 maps to 7792 × 255 / 15984 = 124. In a single-colour image
    /// n equals cdfMin, and the Max guard sets every pixel to 0.
    /// </summary>
    private static void Equalize(Bitmap gray)
    {
        var data = gray.LockBits(new Rectangle(0, 0, gray.Width, gray.Height), ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);
        try
        {
            byte[] buf = new byte[Math.Abs(data.Stride) * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            int[] hist = new int[256];
            for (int y = 0; y < gray.Height; y++)
                for (int x = 0; x < gray.Width; x++)
                    hist[buf[y * data.Stride + x]]++;

            var cdf = new int[256];
            int c = 0;
            int n = gray.Width * gray.Height;
            for (int i = 0; i < 256; i++)
            {
                c += hist[i];
                cdf[i] = c;
            }

            int cdfMin = cdf.First(v => v > 0);
            for (int y = 0; y < gray.Height; y++)
            {
                for (int x = 0; x < gray.Width; x++)
                {
                    int idx = y * data.Stride + x;
                    buf[idx] = (byte)Math.Clamp((cdf[buf[idx]] - cdfMin) * 255 / Math.Max(1, n - cdfMin), 0, 255);
                }
            }

            Marshal.Copy(buf, 0, data.Scan0, buf.Length);
        }
        finally
        {
            gray.UnlockBits(data);
        }
    }

    /// <summary>
    /// Returns the variance of the absolute 4-neighbour Laplacian over interior pixels, which is
    /// 126×126 of them for a 128×128 image; blur lowers the value. An image under 3 pixels in
    /// either dimension returns 0.
    /// </summary>
    private static double LaplacianVar(Bitmap gray)
    {
        var data = gray.LockBits(new Rectangle(0, 0, gray.Width, gray.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        try
        {
            byte[] buf = new byte[Math.Abs(data.Stride) * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            double sum = 0, sumSq = 0;
            int n = 0;
            for (int y = 1; y < gray.Height - 1; y++)
            {
                for (int x = 1; x < gray.Width - 1; x++)
                {
                    int idx = y * data.Stride + x;
                    int lap = Math.Abs(4 * buf[idx]
                        - buf[idx - 1] - buf[idx + 1]
                        - buf[idx - data.Stride] - buf[idx + data.Stride]);
                    sum += lap;
                    sumSq += lap * lap;
                    n++;
                }
            }

            if (n == 0) return 0;
            double mean = sum / n;
            return sumSq / n - mean * mean;
        }
        finally
        {
            gray.UnlockBits(data);
        }
    }

    /// <summary>
    /// pad widens the box on every side by that fraction of its size before it is clipped to the
    /// image. A clipped result under 8 pixels in either dimension is replaced by the whole image.
    /// The returned 24-bit bitmap is new and belongs to the caller.
    /// </summary>
    private static Bitmap CropPad(Bitmap image, Rectangle face, double pad)
    {
        int px = (int)(face.Width * pad);
        int py = (int)(face.Height * pad);
        Rectangle r = Rectangle.Intersect(new Rectangle(0, 0, image.Width, image.Height), new Rectangle(
            face.X - px, face.Y - py, face.Width + px * 2, face.Height + py * 2));
        if (r.Width < 8 || r.Height < 8) r = new Rectangle(0, 0, image.Width, image.Height);
        var dst = new Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(dst);
        g.DrawImage(image, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
        return dst;
    }

    /// <summary>
    /// Stretches the source to 128×128 without keeping its aspect ratio, then converts it to 8-bit
    /// luma using weights of 29, 150 and 77 out of 256 for blue, green and red.
    /// </summary>
    private static Bitmap ToGray128(Bitmap src)
    {
        var dst = new Bitmap(FaceSize, FaceSize, PixelFormat.Format8bppIndexed);
        var palette = dst.Palette;
        // Palette entry i is set to gray level i so each stored byte equals the intensity it
        // shows.
        for (int i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
        dst.Palette = palette;

        using var resized = new Bitmap(FaceSize, FaceSize, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(resized))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.DrawImage(src, 0, 0, FaceSize, FaceSize);
        }

        var rd = resized.LockBits(new Rectangle(0, 0, FaceSize, FaceSize), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var dd = dst.LockBits(new Rectangle(0, 0, FaceSize, FaceSize), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
        try
        {
            byte[] rs = new byte[Math.Abs(rd.Stride) * rd.Height];
            byte[] ds = new byte[Math.Abs(dd.Stride) * dd.Height];
            Marshal.Copy(rd.Scan0, rs, 0, rs.Length);
            for (int y = 0; y < FaceSize; y++)
            {
                for (int x = 0; x < FaceSize; x++)
                {
                    int s = y * rd.Stride + x * 3;
                    ds[y * dd.Stride + x] = (byte)((rs[s] * 29 + rs[s + 1] * 150 + rs[s + 2] * 77) >> 8);
                }
            }

            Marshal.Copy(ds, 0, dd.Scan0, ds.Length);
        }
        finally
        {
            resized.UnlockBits(rd);
            dst.UnlockBits(dd);
        }

        return dst;
    }

    /// <summary>
    /// Uses the same luma conversion as ToGray128 but keeps the source size, for the window scan.
    /// </summary>
    private static Bitmap GrayscaleCopy(Bitmap src)
    {
        using Bitmap color = To24Bpp(src);
        var dst = new Bitmap(color.Width, color.Height, PixelFormat.Format8bppIndexed);
        var pal = dst.Palette;
        for (int i = 0; i < 256; i++) pal.Entries[i] = Color.FromArgb(i, i, i);
        dst.Palette = pal;

        var sd = color.LockBits(new Rectangle(0, 0, color.Width, color.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var dd = dst.LockBits(new Rectangle(0, 0, dst.Width, dst.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
        try
        {
            byte[] s = new byte[Math.Abs(sd.Stride) * sd.Height];
            byte[] d = new byte[Math.Abs(dd.Stride) * dd.Height];
            Marshal.Copy(sd.Scan0, s, 0, s.Length);
            for (int y = 0; y < color.Height; y++)
            {
                for (int x = 0; x < color.Width; x++)
                {
                    int p = y * sd.Stride + x * 3;
                    d[y * dd.Stride + x] = (byte)((s[p] * 29 + s[p + 1] * 150 + s[p + 2] * 77) >> 8);
                }
            }

            Marshal.Copy(d, 0, dd.Scan0, d.Length);
        }
        finally
        {
            color.UnlockBits(sd);
            dst.UnlockBits(dd);
        }

        return dst;
    }

    /// <summary>
    /// Returns a new bitmap that the caller owns: 24-bit input is cloned and other formats are
    /// redrawn.
    /// </summary>
    private static Bitmap To24Bpp(Bitmap src)
    {
        if (src.PixelFormat == PixelFormat.Format24bppRgb)
            return (Bitmap)src.Clone();
        var dst = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(dst);
        g.DrawImage(src, 0, 0, src.Width, src.Height);
        return dst;
    }

    /// <summary>
    /// Copies the 8-bit pixels into a managed array and unlocks before returning, so callers index
    /// that array with the stride returned here.
    /// </summary>
    private static byte[] LockGray(Bitmap gray, out int stride, out int width, out int height)
    {
        width = gray.Width;
        height = gray.Height;
        var data = gray.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        try
        {
            stride = data.Stride;
            byte[] buf = new byte[Math.Abs(stride) * height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            return buf;
        }
        finally
        {
            gray.UnlockBits(data);
        }
    }

    /// <summary>
    /// Returns the mean gray level of a rectangle, clipped at the right and bottom edges of the
    /// image, with negative start coordinates moved to 0. An empty rectangle gives 0.
    /// </summary>
    private static float Mean(byte[] buf, int stride, int width, int height, int x, int y, int w, int h)
    {
        x = Math.Max(0, x); y = Math.Max(0, y);
        w = Math.Min(w, width - x); h = Math.Min(h, height - y);
        if (w <= 0 || h <= 0) return 0;
        long sum = 0;
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                sum += buf[yy * stride + xx];
        return (float)sum / (w * h);
    }

    // ---------- distances ----------

    private static double MeanHellinger(float[] a, float[] b, int start, int cells, int bins)
    {
        // For each cell, the Bhattacharyya coefficient (the sum of square roots of bin products)
        // becomes the Hellinger distance sqrt(1 − bc), and these distances are averaged over
        // cells. Identical normalised cells give 0 and disjoint ones give 1. Negative bins count
        // as 0 and bc is capped at 1.
        double sum = 0;
        for (int c = 0; c < cells; c++)
        {
            int off = start + c * bins;
            double bc = 0;
            for (int i = 0; i < bins; i++)
                bc += Math.Sqrt(Math.Max(0, a[off + i]) * Math.Max(0, b[off + i]));
            sum += Math.Sqrt(Math.Max(0, 1 - Math.Min(1, bc)));
        }

        return cells > 0 ? sum / cells : 1;
    }

    /// <summary>
    /// Sums the bin-wise minima over one contiguous range of the two descriptors.
    /// </summary>
    private static double HistogramIntersection(float[] a, float[] b, int start, int len)
    {
        double sum = 0;
        for (int i = start, end = start + len; i < end; i++)
            sum += Math.Min(a[i], b[i]);
        return sum;
    }

    private static double Cosine(float[] a, float[] b, int start, int len)
    {
        double dot = 0, na = 0, nb = 0;
        for (int i = start, end = start + len; i < end; i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }

        double den = Math.Sqrt(na) * Math.Sqrt(nb);
        return den < 1e-9 ? 0 : dot / den;
    }

    /// <summary>
    /// Intersection over union: two 10×10 boxes offset 5 pixels horizontally share 50 of 150
    /// pixels, giving 0.33.
    /// </summary>
    private static float IntersectionRatio(Rectangle a, Rectangle b)
    {
        Rectangle i = Rectangle.Intersect(a, b);
        if (i.IsEmpty) return 0;
        int inter = i.Width * i.Height;
        int union = a.Width * a.Height + b.Width * b.Height - inter;
        return union > 0 ? (float)inter / union : 0;
    }

    /// <summary>
    /// Counts the circular bit changes of each code by repeating it in the next 8 bits and
    /// comparing neighbouring bits 0..8. Codes with at most two changes get indexes 0..57 in
    /// ascending code order, and all others share 58. Example: code 0 gets 0, code 1 gets 1, and
    /// code 5, with four changes, gets 58.
    /// </summary>
    private static int[] BuildUniformMap()
    {
        var map = new int[256];
        int next = 0;
        for (int code = 0; code < 256; code++)
        {
            int rot = code | (code << 8);
            int transitions = 0;
            for (int b = 0; b < 8; b++)
                if (((rot >> b) & 1) != ((rot >> (b + 1)) & 1)) transitions++;
            map[code] = transitions <= 2 ? next++ : 58;
        }

        return map;
    }
}
