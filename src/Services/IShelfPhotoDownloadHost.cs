namespace dalsaNo.Services;

/// <summary>
/// Host visibility/start/stop for the first-run product-photo download
/// underlay.
/// </summary>
public interface IShelfPhotoDownloadHost
{
    /// <summary>Underlay appears; background pull runs until the shelf is well-stocked.</summary>
    void Start(bool resetAttempts = false);

    /// <summary>Call on every shell load: resume the background pull if the shelf is still thin.</summary>
    void ResumeIfNeeded();
}
