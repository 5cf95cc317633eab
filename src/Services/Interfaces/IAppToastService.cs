namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Shell-wide transient message, so every success/alert toast (catalog import changes, cloud
/// sync, etc.) shows on whatever screen is current instead of lost once the page scrolls.
/// </summary>
public interface IAppToastService
{
    /// <summary>
    /// Fired once for each Show call.
    /// </summary>
    event Action<string>? ToastRequested;
    /// <summary>
    /// The sticky banner stays until StickyToastCleared fires.
    /// </summary>
    event Action<string>? StickyToastRequested;
    event Action? StickyToastCleared;

    /// <summary>
    /// A transient message that clears itself.
    /// </summary>
    void Show(string message);

    /// <summary>Station out-of-sync banner: above the page, stays until Fix or the cure arrives.</summary>
    void ShowSticky(string message);

    /// <summary>
    /// Raises StickyToastCleared to remove the banner.
    /// </summary>
    void ClearSticky();
}
