/*
 * Finds which catalogued products look like a photo, taken either from a supplied bitmap or from a
 * short burst of camera frames. SearchAsync gets the gallery of per-product descriptors from
 * EnsureGalleryAsync. That method shares one in-flight BuildGalleryAsync and serves the cached
 * list for 30 minutes, or a stale list while a refresh runs. The build pages through products with
 * photos and reads each descriptor from a cache file tied to the image's last-write time, decoding
 * the image only when that file is absent or outdated. Probe views are scored against every
 * gallery entry, and each product's best score is filtered by a confidence floor.
 */
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using System.Drawing;
using System.IO;

namespace dalsaNo.Services;

public sealed class ProductImageSearchService : IProductImageSearchService
{
    private readonly IProductRepository _products;
    private readonly IBarcodeCameraService _camera;
    /// <summary>
    /// Held for a whole camera capture, so overlapping searches take their bursts one after
    /// another.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Latest published gallery; during a build it is replaced after every page, so it can be
    /// partial.
    /// </summary>
    private List<(Product Product, float[] Vec, string ImagePath)>? _gallery;
    /// <summary>
    /// The running or last build, which callers join while it is unfinished.
    /// </summary>
    private Task<List<(Product Product, float[] Vec, string ImagePath)>>? _galleryBuild;
    /// <summary>
    /// Stamped only when a build finishes uncancelled; until then the 30-minute checks fail, so a
    /// partial gallery never counts as fresh.
    /// </summary>
    private DateTime _galleryBuiltAt = DateTime.MinValue;

    public ProductImageSearchService(IProductRepository products, IBarcodeCameraService camera)
    {
        _products = products;
        _camera = camera;
    }

    /// <summary>
    /// Both floors switch together on the descriptor kind, since Similarity scores are compared
    /// against whichever pair matches the active descriptor.
    /// </summary>
    private double StrongFloor => ProductImageBiometrics.UsesNeuralEmbedding ? 0.72 : 0.46;

    private double SimilarFloor => ProductImageBiometrics.UsesNeuralEmbedding ? 0.58 : 0.34;

    public string StatusMessage { get; private set; } = "Hold a product in front of the camera.";

    public bool IsAvailable
    {
        get
        {
            try
            {
                // Queries DirectShow devices on every read; any failure reports no camera.
                return new AForge.Video.DirectShow.FilterInfoCollection(
                    AForge.Video.DirectShow.FilterCategory.VideoInputDevice).Count > 0;
            }
            catch
            {
                return false;
            }
        }
    }

    public Task WarmAsync()
    {
        if (_gallery != null && DateTime.UtcNow - _galleryBuiltAt < TimeSpan.FromMinutes(30))
            return Task.CompletedTask;

        // Joins or starts a build with no token, so warming is never cut short.
        return EnsureGalleryAsync(CancellationToken.None, allowStale: false);
    }

    public async Task<IReadOnlyList<ProductImageMatch>> SearchAsync(
        Bitmap? probe = null,
        int take = 24,
        CancellationToken cancellationToken = default)
    {
        StatusMessage = "Matching product photo…";

        // With allowStale, only a search made before any gallery is published waits for a build.
        var gallery = await EnsureGalleryAsync(cancellationToken, allowStale: true)
            .ConfigureAwait(false);

        if (gallery.Count == 0)
        {
            StatusMessage = "No product photos yet. Add photos in Inventory, then try again.";
            return Array.Empty<ProductImageMatch>();
        }

        if (cancellationToken.IsCancellationRequested)
            return Array.Empty<ProductImageMatch>();

        // Capture + fingerprint off the UI thread — keeps window responsive.
        List<float[]> probeViews;
        if (probe != null)
        {
            // The supplied bitmap is processed on the calling thread and is not disposed here.
            probeViews = ProductImageBiometrics.ProbeViews(probe);
        }
        else
        {
            probeViews = await Task.Run(
                () => CaptureProbes(cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        if (probeViews.Count == 0 || cancellationToken.IsCancellationRequested)
            return Array.Empty<ProductImageMatch>();

        // Several probe views; keep each item's best score.
        var bestByProduct = new Dictionary<int, (Product Product, double Confidence)>();
        foreach (var pv in probeViews)
        {
            foreach (var item in gallery)
            {
                var score = ProductImageBiometrics.Similarity(pv, item.Vec);
                // Keying by Product.Id merges all probe views: views scoring 0.61 and 0.70 for one
                // product leave it at 0.70.
                if (!bestByProduct.TryGetValue(item.Product.Id, out var prev) || score > prev.Confidence)
                    bestByProduct[item.Product.Id] = (item.Product, score);
            }
        }

        var ordered = bestByProduct.Values
            .OrderByDescending(v => v.Confidence)
            .ToList();

        // With the neural embedding, a best score of 0.80 lifts the floor to 0.72 so only strong
        // matches remain, while a best of 0.65 keeps the 0.58 floor and lets weaker look-alikes
        // through.
        var floor = ordered.Count > 0 && ordered[0].Confidence >= StrongFloor
            ? StrongFloor
            : SimilarFloor;

        // take is clamped to 1..16, so the default of 24 yields at most 16 before the runner-up
        // rule.
        var matches = ordered
            .Where(v => v.Confidence >= floor)
            .Take(Math.Clamp(take, 1, 16))
            .Select(v => new ProductImageMatch(v.Product, v.Confidence))
            .ToList();

        // When something passed the floor, the second-best product is added even below it: a 0.80
        // top and a 0.65 runner-up under a 0.72 floor returns both, one more than the clamp allows
        // at most.
        if (matches.Count >= 1 && ordered.Count > 1 && matches.All(m => m.Product.Id != ordered[1].Product.Id))
            matches.Add(new ProductImageMatch(ordered[1].Product, ordered[1].Confidence));

        StatusMessage = matches.Count == 0
            ? "No similar products. Center the item in the frame and tap Match again."
            : matches[0].Confidence >= StrongFloor
                ? $"Best match {matches[0].Confidence:P0} · {matches.Count} similar"
                : $"{matches.Count} similar product{(matches.Count == 1 ? "" : "s")}";

        return matches;
    }

    private List<float[]> CaptureProbes(CancellationToken cancellationToken)
    {
        // Up to four frames within 4.5 seconds; none means the camera could not start or delivered
        // nothing.
        var frames = CaptureFrames(4, 4500);
        var views = new List<float[]>();
        if (frames.Count == 0)
        {
            // Re-queries devices to tell a missing webcam from one that has not delivered a frame
            // yet.
            StatusMessage = IsAvailable
                ? "Camera did not return a frame. Wait for the preview, then tap Match."
                : "No camera. Connect a webcam or pick a product photo.";
            return views;
        }

        try
        {
            Bitmap? best = null;
            var bestSharp = 0d;
            foreach (var shot in frames)
            {
                if (cancellationToken.IsCancellationRequested)
                    return views;

                var bounds = new Rectangle(0, 0, shot.Width, shot.Height);
                // The comparison is strict, so ties keep the earlier frame, and a burst scoring
                // zero throughout leaves best null.
                var sharp = FaceBiometrics.Sharpness(shot, bounds);
                // Prefer sharp frames; avoid routinely locking onto a motion-blurred pick-up.
                if (sharp > bestSharp)
                {
                    bestSharp = sharp;
                    best = shot;
                }
            }

            if (best == null)
            {
                StatusMessage = "Could not read the camera frame.";
                return views;
            }

            // Views are computed before the finally block disposes every frame, best included.
            views.AddRange(ProductImageBiometrics.ProbeViews(best));
            return views;
        }
        finally
        {
            foreach (var bmp in frames)
                bmp.Dispose();
        }
    }

    /// <summary>Takes a burst so we can score blur and keep the sharpest view.</summary>
    private List<Bitmap> CaptureFrames(int keep, int timeoutMs)
    {
        lock (_gate)
        {
            var shots = new List<Bitmap>();
            try
            {
                if (!_camera.IsBusy)
                {
                    // The camera is started only when not already busy and is not stopped here.
                    if (!_camera.Start())
                        return shots;
                }

                // Polling every 140 ms, the first two frames received are discarded, so four kept
                // frames need at least six, roughly 0.8 s; null polls do not count toward the
                // skip.
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                var skipped = 0;
                while (shots.Count < keep && DateTime.UtcNow < deadline)
                {
                    var shot = _camera.TryCloneLatestFrame();
                    if (shot == null)
                    {
                        Thread.Sleep(140);
                        continue;
                    }

                    skipped++;
                    if (skipped <= 2)
                    {
                        shot.Dispose();
                        Thread.Sleep(140);
                        continue;
                    }

                    shots.Add(shot);
                    Thread.Sleep(140);
                }
            }
            catch (Exception ex)
            {
                // Frames collected before the failure are still returned for scoring.
                StatusMessage = "Camera failed: " + ex.Message;
            }

            return shots;
        }
    }

    /// <summary>
    /// Gallery warm: one shared in-flight build, cached fingerprint files under
    /// %LocalAppData%, only uncached products require image decode.
    /// </summary>
    private Task<List<(Product Product, float[] Vec, string ImagePath)>> EnsureGalleryAsync(
        CancellationToken cancellationToken,
        bool allowStale)
    {
        if (_gallery != null && DateTime.UtcNow - _galleryBuiltAt < TimeSpan.FromMinutes(30))
            return Task.FromResult(_gallery);

        if (allowStale && _gallery != null)
        {
            // Fire-and-forget refresh with no token, so it continues after this search answers
            // with the stale list.
            _ = EnsureGalleryAsync(CancellationToken.None, allowStale: false);
            return Task.FromResult(_gallery);
        }

        Task<List<(Product Product, float[] Vec, string ImagePath)>> task;
        lock (_buildGate)
        {
            // A shared build carries the token of the caller that started it, so cancelling that
            // search also stops the build for everyone.
            if (_galleryBuild != null && !_galleryBuild.IsCompleted)
                return _galleryBuild;

            _galleryBuild = BuildGalleryAsync(cancellationToken);
            task = _galleryBuild;
        }

        return task;
    }

    /// <summary>
    /// Separate from _gate, so starting or joining a build never waits behind a camera capture.
    /// </summary>
    private readonly object _buildGate = new();

    private async Task<List<(Product Product, float[] Vec, string ImagePath)>> BuildGalleryAsync(
        CancellationToken cancellationToken)
    {
        var gallery = new List<(Product Product, float[] Vec, string ImagePath)>();
        // Keyset cursor: each request asks for products after the last Id of the previous page, 80
        // at a time.
        var afterId = 0;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await DeskPace.WaitTurnAsync(cancellationToken).ConfigureAwait(false);
                var page = await _products.ListWithPhotosAsync(afterId, 80).ConfigureAwait(false);
                if (page.Count == 0)
                    break;

                foreach (var p in page)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // Products with a blank path or missing file are left out rather than failing
                    // the build.
                    if (string.IsNullOrWhiteSpace(p.ImagePath) || !File.Exists(p.ImagePath))
                        continue;

                    var vec = LoadOrBuildDescriptor(p.Id, p.ImagePath);
                    if (vec != null)
                        gallery.Add((p, vec, p.ImagePath));
                }

                // Also runs after an in-page cancellation, so the publish below includes products
                // described so far.
                afterId = page[^1].Id;

                // Publish partial gallery so the first screen is not blank while we finish.
                _gallery = gallery.ToList();

                // A short page is taken as the last, saving one empty request.
                if (page.Count < 80)
                    break;
                // Throws OperationCanceledException on cancellation, landing in the catch below.
                await Task.Delay(30, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Publishes what it has but leaves _galleryBuiltAt untouched.
            _gallery = gallery.ToList();
            return gallery;
        }

        _gallery = gallery;
        // A build cut short by its search, on the last page or before the first, is partial and
        // stays unstamped, so the next call builds it again.
        if (!cancellationToken.IsCancellationRequested)
            _galleryBuiltAt = DateTime.UtcNow;
        return gallery;
    }

    private static float[]? LoadOrBuildDescriptor(int productId, string imagePath)
    {
        var cachePath = CachePath(productId, imagePath);
        // The photo's last-write time is stored in the cache file, so editing or replacing the
        // photo invalidates its descriptor.
        var stamp = File.GetLastWriteTimeUtc(imagePath).Ticks;

        var cached = TryReadDescriptor(cachePath, stamp);
        if (cached != null)
            return cached;

        // An undecodable photo yields null, so the product is skipped and retried on the next
        // build.
        using var bmp = LoadBitmap(imagePath);
        if (bmp == null)
            return null;

        var vec = ProductImageBiometrics.Describe(bmp);
        TryWriteDescriptor(cachePath, stamp, vec);
        return vec;
    }

    private static string CacheFolder()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo",
            "ProductFingerprints");
    }

    private static string CachePath(int productId, string imagePath)
    {
        var name = Path.GetFileNameWithoutExtension(imagePath);
        // Invalid file-name characters split the name and are rejoined with underscores: on
        // Windows, product 42 with image "front?1.jpg" becomes "42_front_1.pimg".
        var safe = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe))
            safe = "img";

        return Path.Combine(CacheFolder(), $"{productId}_{safe}.pimg");
    }

    private static void TryWriteDescriptor(string path, long stamp, float[] desc)
    {
        try
        {
            // Layout is magic bytes, an 8-byte stamp, a 4-byte float count, then the floats' raw
            // bytes; the reader expects the stamp at offset 5 and floats at 17.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A write cut short leaves a shorter file, which the reader's length checks reject.
            using var fs = File.Create(path);
            fs.Write(ProductImageBiometrics.CacheMagic);
            fs.Write(BitConverter.GetBytes(stamp));
            fs.Write(BitConverter.GetBytes(desc.Length));
            var raw = new byte[desc.Length * 4];
            Buffer.BlockCopy(desc, 0, raw, 0, raw.Length);
            fs.Write(raw);
        }
        catch
        {
            /* cache is optional */
        }
    }

    private static float[]? TryReadDescriptor(string path, long stamp)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            var bytes = File.ReadAllBytes(path);
            // Seventeen bytes is the header alone: five magic bytes, the stamp and the count.
            if (bytes.Length < 17)
                return null;

            if (bytes[0] != ProductImageBiometrics.CacheMagic[0]
                || bytes[4] != ProductImageBiometrics.CacheMagic[4])
                return null;
            if (BitConverter.ToInt64(bytes, 5) != stamp)
                return null;

            var len = BitConverter.ToInt32(bytes, 13);
            // A count differing from ActiveDescriptorLength or a too-short body rejects the file,
            // and the caller then rebuilds and overwrites it.
            if (len != ProductImageBiometrics.ActiveDescriptorLength
                || bytes.Length < 17 + len * 4)
                return null;

            var vec = new float[len];
            Buffer.BlockCopy(bytes, 17, vec, 0, len * 4);
            return vec;
        }
        catch
        {
            return null;
        }
    }

    private static Bitmap? LoadBitmap(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var img = new Bitmap(fs);
            // Copying detaches the result from the stream, since a GDI+ bitmap decoded from a
            // stream needs that stream kept open; the file closes on return.
            return new Bitmap(img);
        }
        catch
        {
            return null;
        }
    }
}
