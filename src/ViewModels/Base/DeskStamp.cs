namespace dalsaNo.ViewModels.Base;

/// <summary>
/// When a screen's data, stamped at its last load (UTC), is stale enough to reload on return.
/// </summary>
public static class DeskStamp
{
    /// <summary>Coming back within this window keeps what the screen holds.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    /// <summary>True when never loaded (default stamp) or loaded longer ago than the window.</summary>
    public static bool Due(DateTime stampUtc) =>
        stampUtc == default || DateTime.UtcNow - stampUtc >= Window;
}
