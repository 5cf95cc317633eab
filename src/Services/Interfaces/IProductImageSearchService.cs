namespace dalsaNo.Services.Interfaces;

using System.Drawing;
/// <summary>
/// Local image-similarity search: the catalog builder GIVES every product image
/// a descriptor (a few ms each, resumable) and LOOKS UP a shot by comparing
/// descriptors entirely on this PC - no cloud, no per-scan fee, no upload of the
/// product photo stream anywhere. Matching is appearance, not identity: a new
/// release of the same shoe in the same colorway is expected and wanted.
/// </summary>
public interface IProductImageSearchService
{
    /// <summary>ONNX model on disk? False = no descriptors this run, lookup reports unavailable.</summary>
    bool IsAvailable { get; }

    /// <summary>How many descriptors are stored (the Recognize page's readout).</summary>
    string StatusMessage { get; }

    /// <summary>Load the model (once) ahead of the first scan so the camera never waits for it.</summary>
    Task WarmAsync();

    /// <summary>
    /// Top <paramref name="take"/> catalog products whose product image looks most
    /// like <paramref name="probe"/> (any size; caller disposes it), best first.
    /// ALWAYS returns a list; empty when there is nothing to say: model missing,
    /// catalog not yet described, probe unreadable, or nothing close enough.
    /// </summary>
    Task<IReadOnlyList<ProductImageMatch>> SearchAsync(Bitmap? probe = null, int take = 24, CancellationToken cancellationToken = default);
}
