/*
 * Turns a product picture into a float vector and scores how alike two such vectors are. Embed
 * returns ProductVisualModel's embedding when TryEmbed succeeds, and otherwise the 352-value
 * handmade descriptor of a centred 96x96 square. Describe and ProbeViews first pick the image to
 * embed: the foreground crop when ProductForegroundModel gives one, and for probes, the result of
 * ProductPersonModel.TryHide when that is non-null. Similarity chooses cosine or weighted
 * histogram intersection from the vector lengths. CacheMagic yields a different byte tag for each
 * of the three model setups.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace dalsaNo.Services
{
    /// <summary>
    /// Appearance descriptor for a product picture: a neural embedding when the visual model
    /// is available, otherwise a coarse grid of (hue,sat,val) colour histograms + edge-orientation
    /// histograms, so it keeps WHICH colours appear WHERE. The product is isolated from the
    /// background first when the foreground model is available.
    /// </summary>
    internal static class ProductImageBiometrics
    {
        /// <summary>
        /// Side of the square from which the handmade descriptor is computed; every cell covers 24
        /// x 24 pixels of it.
        /// </summary>
        public const int Size = 96;
        public const int Grid = 4;          // 4x4 spatial cells
        private const int HueBins = 8;      // 8 hue + 3 sat + 3 val = 14
        private const int SatBins = 3;
        private const int ValBins = 3;
        private const int ColorCell = HueBins + SatBins + ValBins; // 14
        private const int OriBins = 8;      // 8-direction orientation histogram
        /// <summary>
        /// Cells are stored in row-major order, each as 14 colour values followed by 8 orientation
        /// values.
        /// </summary>
        public const int DescriptorLength = Grid * Grid * (ColorCell + OriBins); // 16 * 22 = 352

        public static float[] Describe(Bitmap image)
        {
            // TryIsolate returns a new bitmap or null, so the using statement only disposes the
            // crop and never the caller's image.
            using var foreground = ProductForegroundModel.Shared.TryIsolate(image);
            return Embed(foreground ?? image);
        }

        /// <summary>
        /// Returns two or three vectors. One is for the chosen source and one for its centred 82%
        /// crop. Only when no foreground crop was made is a third added, from a salient crop of the
        /// person-hidden image, or its 62% centre crop when CropSalient returns null.
        /// </summary>
        public static List<float[]> ProbeViews(Bitmap image)
        {
            using var cleanImage = ProductPersonModel.Shared.TryHide(image);
            var cleanSource = cleanImage ?? image;
            using var foreground = ProductForegroundModel.Shared.TryIsolate(cleanSource);
            var source = foreground ?? cleanSource;
            var views = new List<float[]>();
            views.Add(Embed(source));
            using var wideProduct = CropCenter(source, 0.82);
            views.Add(Embed(wideProduct));
            if (foreground == null)
            {
                // Whichever bitmap the ?? picks is disposed when the block ends.
                using var largeSubject = CropSalient(cleanSource) ?? CropCenter(cleanSource, 0.62);
                views.Add(Embed(largeSubject));
            }
            return views;
        }

        private static float[] Embed(Bitmap image)
        {
            if (ProductVisualModel.Shared.TryEmbed(image, out var embedding)) return embedding;
            using var prepared = ToSquare(image, Size);
            return DescribeSquare(prepared);
        }

        public static bool UsesNeuralEmbedding => ProductVisualModel.Shared.IsReady;
        public static int ActiveDescriptorLength => UsesNeuralEmbedding
            ? ProductVisualModel.Shared.EmbeddingLength
            : DescriptorLength;
        /// <summary>
        /// Reading this can trigger loading of both the visual and the foreground models through
        /// their IsReady getters.
        /// </summary>
        public static byte[] CacheMagic => UsesNeuralEmbedding
            ? (ProductForegroundModel.Shared.IsReady ? "PIMG4"u8.ToArray() : "PIMG3"u8.ToArray())
            : "PIMG2"u8.ToArray();

        public static double Similarity(float[] a, float[] b)
        {
            // Equal, nonzero lengths other than 352 are compared by dot product; two 352-long
            // vectors always take the histogram path below.
            if (a.Length == b.Length && a.Length != 0 && a.Length != DescriptorLength)
                return Cosine(a, b);
            // A 352-long vector paired with any other length scores 0.
            if (a.Length != DescriptorLength || b.Length != DescriptorLength) return 0;
            double cSim = 0, oSim = 0, wSum = 0;
            int stride = ColorCell + OriBins;
            for (int cell = 0; cell < Grid * Grid; cell++)
            {
                int baseI = cell * stride;
                double w = CellWeight[cell];
                // The colour block holds three normalised groups (hue, saturation, value) that
                // each sum to 1, so its intersection runs up to 3; dividing by 3 brings it into
                // [0,1].
                cSim += w * Intersection(a, b, baseI, ColorCell) / 3.0;
                oSim += w * Intersection(a, b, baseI + ColorCell, OriBins);
                wSum += w;
            }
            if (wSum <= 0) return 0;
            // Colour counts for 68% and edges 32%; each block's intersection lies in [0,1] because
            // its bins are normalised (the colour block's three groups are averaged), so the
            // weighted mean does too.
            return Math.Clamp((0.68 * cSim + 0.32 * oSim) / wSum, 0, 1);
        }

        /// <summary>
        /// Fills the 16 cells of the 352-value descriptor from a 96x96 image. In each 24 x 24 cell
        /// it samples every second pixel, skipping a one-pixel margin, which gives 11 x 11 = 121
        /// samples. Each sample's left, right, up and down neighbours stay inside the same cell.
        /// </summary>
        private static float[] DescribeSquare(Bitmap rgb)
        {
            var d = new float[DescriptorLength];
            var bd = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                int len = Math.Abs(bd.Stride) * bd.Height;
                var buf = new byte[len];
                Marshal.Copy(bd.Scan0, buf, 0, len);
                int cell = Size / Grid; // 24
                int stride = bd.Stride;
                for (int gy = 0; gy < Grid; gy++)
                {
                    for (int gx = 0; gx < Grid; gx++)
                    {
                        var color = new float[ColorCell];
                        var ori = new float[OriBins];
                        int y0 = gy * cell, x0 = gx * cell;
                        double n = 0, oSum = 0;
                        for (int y = y0 + 1; y < y0 + cell - 1; y += 2)
                        {
                            for (int x = x0 + 1; x < x0 + cell - 1; x += 2)
                            {
                                // BGR → colour histogram
                                int o = y * stride + x * 3;
                                byte B = buf[o], G = buf[o + 1], R = buf[o + 2];
                                ToHsv(R, G, B, out float h, out float s, out float v);
                                // Hue is in [0,1), so hue 0.5 lands in bin 4 of 8.
                                color[Math.Clamp((int)(h * HueBins), 0, HueBins - 1)] += 1;
                                color[HueBins + Math.Clamp((int)(s * SatBins), 0, SatBins - 1)] += 1;
                                color[HueBins + SatBins + Math.Clamp((int)(v * ValBins), 0, ValBins - 1)] += 1;
                                n += 1;

                                // gradient → orientation histogram (magnitude weighted)
                                int iL = y * stride + (x - 1) * 3;
                                int iR = y * stride + (x + 1) * 3;
                                int iU = (y - 1) * stride + x * 3;
                                int iD = (y + 1) * stride + x * 3;
                                int gxv = Gray(buf, iR) - Gray(buf, iL);
                                int gyv = Gray(buf, iD) - Gray(buf, iU);
                                int mag = Math.Abs(gxv) + Math.Abs(gyv);
                                // Gradients whose summed absolute components are under 12 are
                                // ignored, so a flat cell keeps an all-zero orientation block and
                                // adds nothing to the edge score.
                                if (mag >= 12)
                                {
                                    double ang = Math.Atan2(gyv, gxv); // [-pi, pi]
                                    // Opposite directions share a bin: -π/4 folds to 3π/4, which
                                    // gives bin (0.75 * 8) = 6.
                                    if (ang < 0) ang += Math.PI;        // fold to [0, pi)
                                    int bin = Math.Clamp((int)(ang / Math.PI * OriBins), 0, OriBins - 1);
                                    ori[bin] += mag;
                                    oSum += mag;
                                }
                            }
                        }
                        int baseI = (gy * Grid + gx) * (ColorCell + OriBins);
                        // Each colour entry becomes the fraction of samples in that bin, so each
                        // of the three groups sums to 1.
                        if (n > 0) for (int i = 0; i < ColorCell; i++) d[baseI + i] = (float)(color[i] / n);
                        // Orientation entries are normalised to sum to 1 only when at least one
                        // strong edge was found.
                        if (oSum > 0) for (int i = 0; i < OriBins; i++) d[baseI + ColorCell + i] = (float)(ori[i] / oSum);
                    }
                }
            }
            finally { rgb.UnlockBits(bd); }
            return d;
        }

        /// <summary>
        /// Salient-object crop. Saliency = edge magnitude + colour saturation, with a bonus for
        /// mid-range brightness. We keep the pixels at/above the 72nd-percentile saliency and crop
        /// to that bounding box with a small pad, so the product fills the grid regardless of how
        /// much background surrounds it. Returns null if the object is too small/absent.
        /// </summary>
        public static Bitmap? CropSalient(Bitmap src)
        {
            // Works on the centred square only, so the box found here is later offset back into
            // the full image.
            using var small = ToSquare(src, 48);
            // saliency per pixel = edge magnitude + 0.85 * colourfulness(HSV sat) + brightness bonus
            var bd = small.LockBits(new Rectangle(0, 0, 48, 48), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            int len = Math.Abs(bd.Stride) * 48;
            var buf = new byte[len];
            Marshal.Copy(bd.Scan0, buf, 0, len);
            small.UnlockBits(bd);

            var sal = new float[48 * 48];
            var vals = new List<float>(48 * 48);
            // The outer ring of the 48 x 48 image is skipped and keeps saliency 0, leaving 46 x 46
            // = 2116 scored pixels.
            for (int y = 1; y < 47; y++)
            {
                for (int x = 1; x < 47; x++)
                {
                    int i = y * bd.Stride + x * 3;
                    ToHsv(buf[i + 2], buf[i + 1], buf[i], out _, out float s, out float v);
                    int gxv = Gray(buf, y * bd.Stride + (x + 1) * 3) - Gray(buf, y * bd.Stride + (x - 1) * 3);
                    int gyv = Gray(buf, (y + 1) * bd.Stride + x * 3) - Gray(buf, (y - 1) * bd.Stride + x * 3);
                    float m = (Math.Abs(gxv) + Math.Abs(gyv)) / 255f;
                    // Edge 0.2, saturation 0.5 and value 0.5 give 0.2 + 0.425 + 0.15 = 0.775.
                    float sum = m + s * 0.85f + (v > 0.08f && v < 0.97f ? 0.15f : 0f);
                    sal[y * 48 + x] = sum;
                    vals.Add(sum);
                }
            }
            if (vals.Count == 0) return null;
            vals.Sort();
            // With 2116 values the cut is the value at sorted index 1523; ties at the cut can keep
            // more than 28% of the pixels.
            float cut = vals[(int)(vals.Count * 0.72)];
            int xmin = 48, ymin = 48, xmax = 0, ymax = 0, kept = 0;
            for (int y = 1; y < 47; y++)
                for (int x = 1; x < 47; x++)
                    if (sal[y * 48 + x] >= cut)
                    {
                        kept++;
                        if (x < xmin) xmin = x;
                        if (y < ymin) ymin = y;
                        if (x > xmax) xmax = x;
                        if (y > ymax) ymax = y;
                    }
            if (kept < 24) return null;
            // pad the bounding box a little so the whole product is included
            int pad = 2;
            xmin = Math.Max(0, xmin - pad);
            ymin = Math.Max(0, ymin - pad);
            xmax = Math.Min(47, xmax + pad);
            ymax = Math.Min(47, ymax + pad);
            int bw = xmax - xmin + 1, bh = ymax - ymin + 1;
            // require a meaningful object (>=18% of frame each side) but NOT a full-frame box
            if (bw < 48 * 0.18 || bh < 48 * 0.18 || (bw > 48 * 0.92 && bh > 48 * 0.92)) return null;

            // map the 48-grid crop back to the original image and re-crop (square source)
            int S = Math.Min(src.Width, src.Height);
            int ox0 = (src.Width - S) / 2, oy0 = (src.Height - S) / 2;
            // For an 800 x 600 source, S is 600, ox0 is 100 and s48 is 12.5, so xmin 10 maps to X
            // = 225.
            float s48 = S / 48f;
            int X = ox0 + (int)(xmin * s48), Y = oy0 + (int)(ymin * s48);
            int W = Math.Max(16, (int)(bw * s48)), H = Math.Max(16, (int)(bh * s48));
            // Width and height are cut back at the image edge, which can bring them under 16 again
            // and so cause the null return.
            W = Math.Min(W, src.Width - X);
            H = Math.Min(H, src.Height - Y);
            if (W < 16 || H < 16) return null;
            var crop = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(crop);
            g.DrawImage(src, new Rectangle(0, 0, W, H), new Rectangle(X, Y, W, H), GraphicsUnit.Pixel);
            return crop;
        }

        /// <summary>Centre crop taking the given fraction of the width and height — a zoomed-in
        /// closeup view of the product.</summary>
        public static Bitmap CropCenter(Bitmap src, double frac)
        {
            // A 1000 x 800 source at frac 0.82 gives an 820 x 656 crop starting at (90, 72).
            int W = Math.Max(32, (int)(src.Width * frac));
            int H = Math.Max(32, (int)(src.Height * frac));
            int X = Math.Max(0, (src.Width - W) / 2);
            int Y = Math.Max(0, (src.Height - H) / 2);
            var crop = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(crop);
            g.DrawImage(src, new Rectangle(0, 0, W, H), new Rectangle(X, Y, W, H), GraphicsUnit.Pixel);
            return crop; // caller rescales to Size
        }

        /// <summary>
        /// Takes the largest centred square and rescales it to size x size; an 800 x 600 source
        /// uses the 600 x 600 square at x offset 100.
        /// </summary>
        public static Bitmap ToSquare(Bitmap src, int size)
        {
            int S = Math.Min(src.Width, src.Height);
            int ox = Math.Max(0, (src.Width - S) / 2);
            int oy = Math.Max(0, (src.Height - S) / 2);
            var dst = new Bitmap(size, size, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(dst);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.DrawImage(src, new Rectangle(0, 0, size, size), new Rectangle(ox, oy, S, S), GraphicsUnit.Pixel);
            return dst;
        }

        /// <summary>
        /// Takes a plain dot product without dividing by the norms, and clamps it, so negatively
        /// related vectors score 0.
        /// </summary>
        private static double Cosine(float[] a, float[] b)
        {
            double dot = 0;
            for (int i = 0; i < a.Length; i++) dot += a[i] * b[i];
            return Math.Clamp(dot, 0, 1);
        }

        /// <summary>
        /// Sums element-wise minimums; for two blocks that each sum to 1, the result lies in [0,1].
        /// </summary>
        private static double Intersection(float[] a, float[] b, int start, int len)
        {
            double s = 0;
            for (int i = 0; i < len; i++) s += Math.Min(a[start + i], b[start + i]);
            return s;
        }

        /// <summary>
        /// Gives h, s and v in [0,1]; pure blue (0, 0, 255) has hh = 4, so h ≈ 0.667.
        /// </summary>
        private static void ToHsv(byte r, byte g, byte b, out float h, out float s, out float v)
        {
            float rf = r / 255f, gf = g / 255f, bf = b / 255f;
            float max = Math.Max(rf, Math.Max(gf, bf));
            float min = Math.Min(rf, Math.Min(gf, bf));
            float c = max - min;
            v = max;
            s = max <= 0 ? 0 : c / max;
            if (c <= 1e-6f) { h = 0; return; }
            float hh;
            // C#'s % keeps the sign of its dividend, so r = 1, g = 0, b = 0.5 gives hh = -0.5. The
            // step below turns that into h ≈ 0.917.
            if (max == rf) hh = ((gf - bf) / c) % 6f;
            else if (max == gf) hh = ((bf - rf) / c) + 2f;
            else hh = ((rf - gf) / c) + 4f;
            h = hh / 6f;
            if (h < 0) h += 1f;
        }

        /// <summary>
        /// The weights add up to 256, so the shift by 8 keeps the result in 0..255; bytes are read
        /// in B, G, R order.
        /// </summary>
        private static int Gray(byte[] buf, int i)
            => (buf[i] * 29 + buf[i + 1] * 150 + buf[i + 2] * 77) >> 8; // 0.114B+0.587G+0.299R

        // Centre-weighted spatial trust: 4x4 grid. Interior cells count fully; the border
        // cells are down-weighted so background clutter can't dominate the match.
        private static readonly float[] CellWeight = BuildCellWeights();
        /// <summary>
        /// Gives 0.65 to each of the 12 edge cells and 1.7 to each of the 4 inner ones, 14.6 in
        /// total, so an inner cell counts about 2.6 times as much as an edge cell.
        /// </summary>
        private static float[] BuildCellWeights()
        {
            var w = new float[Grid * Grid];
            for (int gy = 0; gy < Grid; gy++)
                for (int gx = 0; gx < Grid; gx++)
                {
                    bool border = gx == 0 || gy == 0 || gx == Grid - 1 || gy == Grid - 1;
                    w[gy * Grid + gx] = border ? 0.65f : 1.7f;
                }
            return w;
        }
    }
}
