namespace dalsaNo.Services;

/// <summary>
/// Manager approval gate for restricted actions.
/// </summary>
public interface IManagerOverrideService
{
    /// <summary>
    /// The softer gate. Money writes use TryForcedAsync, which prompts for the PIN except for a
    /// manager on shift.
    /// </summary>
    Task<bool> TryAsync(string reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gate a real-world money write (refund, checkout discount, PO receive):
    /// lets a manager current on shift through silently; anyone else - elevated
    /// kiosk or not - gets the one-time PIN prompt.
    /// </summary>
    Task<bool> TryForcedAsync(string reason, CancellationToken cancellationToken = default);
}
