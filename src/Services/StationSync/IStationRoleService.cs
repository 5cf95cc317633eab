namespace dalsaNo.Services.StationSync;

/// <summary>
/// This PC's work label - main worksheet vs helper flat - enforced, not a
/// sticker. The SalonPOS beacon carries nothing about the shot, so the
/// no-phone-home rule holds (no cloud probe at the window).
/// </summary>
public interface IStationRoleService
{
    /// <summary>Act of record - reads once if not warmed by Begin().</summary>
    StationRoleRules.Decision Current { get; }

    /// <summary>Last decision if already computed - the POS mark, never the cloud.</summary>
    StationRoleRules.Decision ReadCached();

    /// <summary>
    /// Force a re-read - short window after the LAN beacon or cloud WRITE
    /// reference is well formed + fresh, else the env file.
    /// </summary>
    Task<StationRoleRules.Decision> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Make this pairing permanent as the main station.
    /// Writes the env file when it can and always stamps the POS acknowledgement.
    /// </summary>
    Task<bool> KeepAsMainAfterLinkAsync(CancellationToken cancellationToken = default);

    /// <summary>Owner turns this PC into helper or main.</summary>
    Task<(bool Ok, string Message, StationRoleRules.Decision Role)> MakeThisMainAsync(
        CancellationToken cancellationToken = default);
}
