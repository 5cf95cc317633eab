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
    /// <summary>
    /// Lazily loads the product embedding ONNX model (Models/product-visual.onnx, one image in,
    /// one feature vector out). When the file is missing or fails to load, IsReady is false and
    /// ProductImageBiometrics keeps its colour and edge histograms.
    /// </summary>
    internal sealed class ProductVisualModel : IDisposable
    {
        public static ProductVisualModel Shared { get; } = new();

        private readonly OnnxImageModel _model = new("product-visual.onnx", 224);

        public bool IsReady => _model.Session != null;

        /// <summary>Length of every embedding this model gives; 0 while it is not loaded.</summary>
        public int EmbeddingLength { get; private set; }

        /// <summary>
        /// Fills an L2-normalised embedding, so ProductImageBiometrics' cosine compares direction
        /// only. False when the model is unavailable, the picture is under 24 pixels, or the run
        /// fails.
        /// </summary>
        public bool TryEmbed(Bitmap image, out float[] embedding)
        {
            embedding = Array.Empty<float>();
            if (image.Width < 24 || image.Height < 24 || !IsReady) return false;
            var raw = _model.Run(image);
            if (raw == null || raw.Length == 0) return false;
            // Every embedding must have one length, or stored and probe vectors cannot be compared.
            if (EmbeddingLength == 0) EmbeddingLength = raw.Length;
            else if (raw.Length != EmbeddingLength) return false;
            double norm = Math.Sqrt(raw.Sum(v => (double)v * v));
            if (norm < 1e-9) return false;
            for (int i = 0; i < raw.Length; i++) raw[i] = (float)(raw[i] / norm);
            embedding = raw;
            return true;
        }

        public void Dispose() => _model.Dispose();
    }

    /// <summary>
    /// Lazily loads a person segmentation ONNX model (Models/product-person.onnx, one image in,
    /// one person mask out) and paints people white, so a hand or a face in front of the camera
    /// is not matched as the product. Without the model every call returns null.
    /// </summary>
    internal sealed class ProductPersonModel : IDisposable
    {
        public static ProductPersonModel Shared { get; } = new();

        private readonly OnnxImageModel _model = new("product-person.onnx", 320);

        /// <summary>
        /// A new bitmap owned by the caller with people whitened, or null when the model is
        /// unavailable, the run fails, or under 1% of the frame is a person.
        /// </summary>
        public Bitmap? TryHide(Bitmap source)
        {
            if (source.Width < 24 || source.Height < 24 || _model.Session == null) return null;
            var raw = _model.Run(source);
            int size = _model.InputSize;
            int count = size * size;
            if (raw == null || raw.Length < count) return null;
            // When the tensor holds more than one map (background, person), the last one is the
            // person map.
            int offset = raw.Length - count;
            // Logits are turned into probabilities; a map already in 0..1 is read as it is.
            bool logits = raw.Skip(offset).Any(v => v < 0f || v > 1f);
            var person = new bool[count];
            int area = 0;
            for (int i = 0; i < count; i++)
            {
                float v = raw[offset + i];
                if (logits) v = 1f / (1f + MathF.Exp(-v));
                if (v < 0.5f) continue;
                person[i] = true;
                area++;
            }
            if (area < count / 100) return null;

            var output = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(output))
                graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
            var data = output.LockBits(new Rectangle(0, 0, output.Width, output.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                var buffer = new byte[Math.Abs(data.Stride) * output.Height];
                Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                for (int y = 0; y < output.Height; y++)
                {
                    int my = Math.Clamp(y * size / output.Height, 0, size - 1);
                    for (int x = 0; x < output.Width; x++)
                    {
                        if (!person[my * size + Math.Clamp(x * size / output.Width, 0, size - 1)]) continue;
                        int o = y * data.Stride + x * 3;
                        buffer[o] = buffer[o + 1] = buffer[o + 2] = 255;
                    }
                }
                Marshal.Copy(buffer, 0, data.Scan0, buffer.Length);
            }
            finally { output.UnlockBits(data); }
            return output;
        }

        public void Dispose() => _model.Dispose();
    }

    /// <summary>
    /// One ONNX file under Models/ beside the app, loaded once on first use (a missing or broken
    /// file is never retried), fed a square ImageNet-normalised picture and run one call at a time.
    /// </summary>
    internal sealed class OnnxImageModel : IDisposable
    {
        private readonly object _gate = new();
        private readonly string _file;
        private InferenceSession? _session;
        private string? _inputName;
        private string? _outputName;
        private bool _tried;

        public OnnxImageModel(string file, int defaultSize)
        {
            _file = file;
            InputSize = defaultSize;
        }

        /// <summary>Side of the square input; a model with a fixed input size sets it.</summary>
        public int InputSize { get; private set; }

        public InferenceSession? Session
        {
            get
            {
                Ensure();
                return _session;
            }
        }

        /// <summary>The first output flattened, or null when the model is missing or the run fails.</summary>
        public float[]? Run(Bitmap source)
        {
            var session = Session;
            if (session == null) return null;
            lock (_gate)
            {
                try
                {
                    var tensor = new DenseTensor<float>(ProductForegroundModel.Preprocess(source, InputSize), new[] { 1, 3, InputSize, InputSize });
                    using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName!, tensor) });
                    return results.First(r => r.Name == _outputName).AsTensor<float>().ToArray();
                }
                catch
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            _session?.Dispose();
            _session = null;
        }

        private void Ensure()
        {
            if (_tried) return;
            lock (_gate)
            {
                if (_tried) return;
                _tried = true;
                try
                {
                    var path = Path.Combine(AppContext.BaseDirectory, "Models", _file);
                    if (!File.Exists(path)) return;
                    _session = new InferenceSession(path);
                    _inputName = _session.InputMetadata.Keys.FirstOrDefault();
                    _outputName = _session.OutputMetadata.Keys.FirstOrDefault();
                    if (_inputName == null || _outputName == null)
                    {
                        _session.Dispose();
                        _session = null;
                        return;
                    }
                    // NCHW with a fixed height: that height is the input size.
                    var dims = _session.InputMetadata[_inputName].Dimensions;
                    if (dims.Length == 4 && dims[2] > 0) InputSize = dims[2];
                }
                catch
                {
                    _session?.Dispose();
                    _session = null;
                }
            }
        }
    }
}
