/*
 * Sends a product photo to the PhotoRoom segment endpoint and saves the returned cut-out PNG
 * beside the original, only when Settings enables background removal and holds an API key. It also
 * owns the local product image folder: building new timestamped file names there and deleting an
 * old image once a new one replaces it. Every failure, including exceptions, comes back as a
 * PhotoRoomResult carrying a user-facing message rather than being thrown.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using dalsaNo.Configuration;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

public sealed class PhotoRoomService : IPhotoRoomService
{
    private const string SegmentUrl = "https://sdk.photoroom.com/v1/segment";

    private readonly ISalonSettingsRepository _settings;
    private readonly HttpClient _http;
    private readonly string _segmentUrl;

    public PhotoRoomService(ISalonSettingsRepository settings, SalonCheckinApiOptions? options = null)
    {
        _settings = settings;
        // A blank configured URL falls back to the built-in endpoint; a non-blank one is trimmed
        // before use.
        _segmentUrl = string.IsNullOrWhiteSpace(options?.PhotoRoomSegmentUrl) ? SegmentUrl : options.PhotoRoomSegmentUrl.Trim();
        // One client per service instance; 45 seconds leaves room for the upload and server-side
        // processing.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
    }

    public async Task<bool> IsConfiguredAsync()
    {
        var s = await _settings.GetAsync();
        // Both conditions must hold: the switch on and a key that is not blank.
        return s.PhotoRoomRemoveBackground && !string.IsNullOrWhiteSpace(s.PhotoRoomApiKey);
    }

    public async Task<PhotoRoomResult> RemoveBackgroundAsync(string inputPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            return PhotoRoomResult.Fail("Take or pick a photo first.");
        }

        // Settings are read on every call, so a key entered in Settings takes effect without
        // rebuilding the service.
        var settings = await _settings.GetAsync();
        var apiKey = (settings.PhotoRoomApiKey ?? string.Empty).Trim();
        if (!settings.PhotoRoomRemoveBackground || apiKey.Length == 0)
        {
            return PhotoRoomResult.Fail("Add a PhotoRoom API key in Settings → Labels.");
        }

        try
        {
            await using var stream = File.OpenRead(inputPath);
            using var content = new MultipartFormDataContent();
            using var image = new StreamContent(stream);
            // The MIME type comes from the file extension alone, not from the file contents.
            image.Headers.ContentType = new MediaTypeHeaderValue(GuessMime(inputPath));
            content.Add(image, "image_file", Path.GetFileName(inputPath));
            // These form fields ask for a PNG with an alpha channel, medium size, cropped to the
            // subject.
            content.Add(new StringContent("png"), "format");
            content.Add(new StringContent("rgba"), "channels");
            content.Add(new StringContent("medium"), "size");
            content.Add(new StringContent("true"), "crop");

            using var request = new HttpRequestMessage(HttpMethod.Post, _segmentUrl);
            request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
            // Accepting JSON as well lets error bodies arrive in a form TryJsonMessage can read.
            request.Headers.Accept.ParseAdd("image/png");
            request.Headers.Accept.ParseAdd("application/json");
            request.Content = content;

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var media = response.Content.Headers.ContentType?.MediaType ?? string.Empty;

            if (!response.IsSuccessStatusCode)
            {
                // Prefers the service's own error text; with none, the result reads like
                // "PhotoRoom 402".
                var message = TryJsonMessage(bytes) ?? $"PhotoRoom {(int)response.StatusCode}";
                return PhotoRoomResult.Fail(message);
            }

            // A successful status carrying JSON is still treated as a failure, since only an image
            // body is usable.
            if (media.Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                var message = TryJsonMessage(bytes) ?? "PhotoRoom did not return an image.";
                return PhotoRoomResult.Fail(message);
            }

            // Fewer than 32 bytes is taken as no real image.
            if (bytes.Length < 32)
            {
                return PhotoRoomResult.Fail("PhotoRoom returned an empty image.");
            }

            // GetDirectoryName returns null for a root path, so the shared product folder is used
            // instead.
            var folder = Path.GetDirectoryName(inputPath) ?? ProductImageFolder();
            // "C:\img\shampoo.jpg" becomes "C:\img\shampoo-cut.png"; an existing file of that name
            // is overwritten.
            var outputPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(inputPath) + "-cut.png");
            await File.WriteAllBytesAsync(outputPath, bytes, cancellationToken).ConfigureAwait(false);
            return PhotoRoomResult.Done(outputPath, "Background removed.");
        }
        catch (Exception ex)
        {
            // Cancellation and timeouts also end here and are reported as a failed result.
            return PhotoRoomResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Creates the folder if it is absent, so callers can write into the returned path at once.
    /// </summary>
    public static string ProductImageFolder()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo",
            "ProductImages");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string NewImagePath(string label, string extension)
    {
        // Each invalid file-name character splits the label and the pieces are rejoined with
        // underscores, so "Gel/Top" becomes "Gel_Top"; a null label becomes "product".
        var safeLabel = string.Join("_", (label ?? "product").Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safeLabel))
        {
            safeLabel = "product";
        }

        // A missing extension defaults to ".jpg", and "png" gets its leading dot, becoming ".png".
        var ext = string.IsNullOrWhiteSpace(extension) ? ".jpg" : extension;
        if (!ext.StartsWith('.'))
        {
            ext = "." + ext;
        }

        // Second-level stamp: two calls with the same label in the same second produce the same
        // path.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        return Path.Combine(ProductImageFolder(), $"{safeLabel}_{stamp}{ext}");
    }

    /// <summary>
    /// Deletes the previous image only when both paths are given, they differ, and the old one lies
    /// inside the product folder; any error is ignored.
    /// </summary>
    public static void DeleteReplacedImage(string? previousPath, string? newPath)
    {
        if (string.IsNullOrWhiteSpace(previousPath) || string.IsNullOrWhiteSpace(newPath))
        {
            return;
        }

        try
        {
            var root = Path.GetFullPath(ProductImageFolder());
            var oldFull = Path.GetFullPath(previousPath);
            var newFull = Path.GetFullPath(newPath);
            if (string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The root gets exactly one trailing separator, so a sibling such as
            // "ProductImagesOld" does not match the prefix.
            if (!oldFull.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (File.Exists(oldFull))
            {
                File.Delete(oldFull);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    private static string GuessMime(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Any other extension, ".jpg" included, is sent as JPEG.
        return ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };
    }

    /// <summary>
    /// Returns the body's "error" value (raw JSON text when it is not a string) or else its
    /// "message" string; a body that is not JSON, or a non-string message, yields null.
    /// </summary>
    private static string? TryJsonMessage(byte[] bytes)
    {
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                return err.ValueKind == JsonValueKind.String ? err.GetString() : err.ToString();
            }

            if (doc.RootElement.TryGetProperty("message", out var msg))
            {
                return msg.GetString();
            }
        }
        catch
        {
            // Not JSON.
        }

        return null;
    }
}
