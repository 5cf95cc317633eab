/*
 * Predicts a per-pixel foreground mask for a bitmap with an ONNX model, then uses that mask to
 * crop the bitmap to the detected object and whiten everything around it. The model session is
 * loaded lazily and only once, from Models/product-foreground.onnx under the application base
 * directory. If the file is missing or loading fails, the session stays null and TryIsolate
 * returns null. TryIsolate calls Ensure, runs Run under the shared lock, and hands the rescaled
 * mask to Compose. Run feeds the network through Preprocess, and Compose either builds a new
 * bitmap or rejects a mask that looks unusable.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace dalsaNo.Services
{
    internal sealed class ProductForegroundModel : IDisposable
    {
        /// <summary>
        /// Process-wide instance. Dispose clears the session, and _tried stays set once Ensure has
        /// run, so a disposed instance does not load the model again.
        /// </summary>
        public static ProductForegroundModel Shared { get; } = new();

        /// <summary>
        /// Side length of the square model input; the mask is read as Size*Size values, 102400 in
        /// all.
        /// </summary>
        private const int Size = 320;
        /// <summary>
        /// Per-channel mean and standard deviation, applied in R, G, B order by Preprocess.
        /// </summary>
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };
        /// <summary>
        /// Guards both the one-time load and every inference, so the shared session only runs one
        /// image at a time.
        /// </summary>
        private readonly object _gate = new();
        private InferenceSession? _session;
        private string? _inputName;
        private string? _outputName;
        /// <summary>
        /// Set before the load attempt, so a missing file or a failed load is never retried.
        /// </summary>
        private bool _tried;

        public bool IsReady
        {
            get
            {
                // Reading IsReady triggers the lazy load.
                Ensure();
                return _session != null;
            }
        }

        public Bitmap? TryIsolate(Bitmap source)
        {
            // Images narrower or shorter than 24 px are never sent to the model.
            if (source.Width < 24 || source.Height < 24) return null;
            Ensure();
            var session = _session;
            // Any of these can be null when loading failed, and then there is no mask to use.
            if (session == null || _inputName == null || _outputName == null) return null;
            float[] mask;
            lock (_gate)
            {
                // Any exception from preprocessing or inference becomes a null result instead of
                // propagating to the caller.
                try { mask = Run(session, source); }
                catch { return null; }
            }
            // Compose runs outside the lock because it only touches the source bitmap and the
            // local mask.
            return Compose(source, mask);
        }

        public void Dispose()
        {
            _session?.Dispose();
            _session = null;
        }

        private void Ensure()
        {
            // Fast path without the lock; the check is repeated inside the lock, so only one
            // thread performs the load.
            if (_tried) return;
            lock (_gate)
            {
                if (_tried) return;
                _tried = true;
                try
                {
                    var model = Path.Combine(AppContext.BaseDirectory, "Models", "product-foreground.onnx");
                    if (!File.Exists(model)) return;
                    var options = new SessionOptions
                    {
                        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_EXTENDED,
                        IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                    };
                    _session = new InferenceSession(model, options);
                    // The first declared input and output are used; a model declaring none of
                    // either is discarded below.
                    _inputName = _session.InputMetadata.Keys.FirstOrDefault();
                    _outputName = _session.OutputMetadata.Keys.FirstOrDefault();
                    if (_inputName == null || _outputName == null)
                    {
                        _session.Dispose();
                        _session = null;
                    }
                }
                catch
                {
                    _session?.Dispose();
                    _session = null;
                }
            }
        }

        /// <summary>
        /// Feeds a [1,3,320,320] tensor to the session and reads the named output. It keeps its
        /// last 102400 values and min-max rescales them to [0,1].
        /// </summary>
        private float[] Run(InferenceSession session, Bitmap source)
        {
            var tensor = new DenseTensor<float>(Preprocess(source), new[] { 1, 3, Size, Size });
            using var results = session.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor(_inputName!, tensor)
            });
            var raw = results.First(r => r.Name == _outputName).AsTensor<float>().ToArray();
            const int count = Size * Size;
            // Throwing here lands in TryIsolate's catch, which returns null.
            if (raw.Length < count) throw new InvalidOperationException("Foreground mask is too small.");
            var mask = new float[count];
            // When the output holds more than one plane, the last plane is taken; a two-plane
            // output of 204800 values gives an offset of 102400.
            int offset = raw.Length == count ? 0 : raw.Length - count;
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                float value = raw[offset + i];
                mask[i] = value;
                if (value < min) min = value;
                if (value > max) max = value;
            }
            float span = max - min;
            // A nearly flat output is returned unscaled, since dividing by a near-zero span would
            // blow the values up.
            if (span < 0.0001f) return mask;
            // With min -2 and max 6, a raw value of 2 becomes (2 + 2) / 8 = 0.5.
            for (int i = 0; i < count; i++) mask[i] = (mask[i] - min) / span;
            return mask;
        }

        /// <summary>
        /// Finds the bounding box of mask cells at or above 0.45, pads it, and maps it onto source
        /// pixels. It copies that region onto white, then fades pixels toward white where mask
        /// confidence is low.
        /// </summary>
        private static Bitmap? Compose(Bitmap source, float[] mask)
        {
            const int count = Size * Size;
            if (mask.Length < count) return null;

            int minX = Size, minY = Size, maxX = 0, maxY = 0, area = 0;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    if (mask[y * Size + x] < 0.45f) continue;
                    area++;
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                }

            float ratio = (float)area / count;
            // The object must cover between 5% and 92% of the mask (5120 to 94208 cells) and have
            // a nonzero width and height; otherwise there is no crop.
            if (ratio < 0.05f || ratio > 0.92f || maxX <= minX || maxY <= minY) return null;

            // Pads by 6% of the box extent, at least 2 cells; a box 200 cells wide gets 12 cells
            // on each side.
            int padX = Math.Max(2, (int)((maxX - minX) * 0.06f));
            int padY = Math.Max(2, (int)((maxY - minY) * 0.06f));
            minX = Math.Max(0, minX - padX);
            minY = Math.Max(0, minY - padY);
            maxX = Math.Min(Size - 1, maxX + padX);
            maxY = Math.Min(Size - 1, maxY + padY);

            // Scales mask cells to source pixels: for a 640-pixel-wide source, minX 50 maps to
            // left 100 and maxX 249 maps to right (250 * 640 / 320) = 500.
            int left = minX * source.Width / Size;
            int top = minY * source.Height / Size;
            int right = Math.Min(source.Width, (maxX + 1) * source.Width / Size);
            int bottom = Math.Min(source.Height, (maxY + 1) * source.Height / Size);
            int width = right - left, height = bottom - top;
            if (width < 24 || height < 24) return null;

            // The crop is copied at 1:1 scale onto a 24-bit canvas cleared to white.
            var output = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(output))
            {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, new Rectangle(0, 0, width, height), new Rectangle(left, top, width, height), GraphicsUnit.Pixel);
            }

            var data = output.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                int stride = data.Stride;
                var buffer = new byte[Math.Abs(stride) * height];
                Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                for (int y = 0; y < height; y++)
                {
                    // Each output pixel is mapped back through its source position to the mask
                    // cell that covers it.
                    int my = Math.Clamp((top + y) * Size / source.Height, 0, Size - 1);
                    for (int x = 0; x < width; x++)
                    {
                        int mx = Math.Clamp((left + x) * Size / source.Width, 0, Size - 1);
                        float confidence = mask[my * Size + mx];
                        // Confident foreground, at 0.72 or above, keeps its original colour.
                        if (confidence >= 0.72f) continue;
                        int offset = y * stride + x * 3;
                        // Confident background, at 0.22 or below, becomes pure white in all three
                        // bytes.
                        if (confidence <= 0.22f)
                        {
                            buffer[offset] = 255;
                            buffer[offset + 1] = 255;
                            buffer[offset + 2] = 255;
                            continue;
                        }
                        // Between the two thresholds the pixel is blended linearly toward white:
                        // confidence 0.47 gives keep 0.5, so a byte of 100 becomes 100 * 0.5 +
                        // 127.5 = 177.
                        float keep = (confidence - 0.22f) / 0.50f;
                        buffer[offset] = (byte)(buffer[offset] * keep + 255 * (1 - keep));
                        buffer[offset + 1] = (byte)(buffer[offset + 1] * keep + 255 * (1 - keep));
                        buffer[offset + 2] = (byte)(buffer[offset + 2] * keep + 255 * (1 - keep));
                    }
                }
                Marshal.Copy(buffer, 0, data.Scan0, buffer.Length);
            }
            finally { output.UnlockBits(data); }
            return output;
        }

        /// <summary>
        /// Stretches the whole bitmap to size x size without keeping its aspect ratio. It then
        /// writes the channels as three planes, R then G then B, each normalised as (byte / 255 -
        /// mean) / std; a red byte of 255 gives (1 - 0.485) / 0.229 ≈ 2.249.
        /// </summary>
        internal static float[] Preprocess(Bitmap source, int size = Size)
        {
            using var square = new Bitmap(size, size, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(square))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, new Rectangle(0, 0, size, size));
            }
            var data = square.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var buffer = new byte[Math.Abs(data.Stride) * size];
                Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                int plane = size * size;
                var tensor = new float[3 * plane];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // 24bpp pixels are stored as B, G, R in memory, so o + 2 is the red byte
                        // and o is the blue byte.
                        int o = y * data.Stride + x * 3;
                        int p = y * size + x;
                        tensor[p] = (buffer[o + 2] / 255f - Mean[0]) / Std[0];
                        tensor[plane + p] = (buffer[o + 1] / 255f - Mean[1]) / Std[1];
                        tensor[plane * 2 + p] = (buffer[o] / 255f - Mean[2]) / Std[2];
                    }
                return tensor;
            }
            finally { square.UnlockBits(data); }
        }
    }
}
