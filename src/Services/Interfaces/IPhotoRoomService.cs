namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Cloud background removal (white-on-glass mannequin photos). Requires the
/// salon_photoroom_api_key row in store_settings; failures must never throw
/// past these methods into the catalog import / sync path.
/// </summary>
public interface IPhotoRoomService
{
    /// <summary>
    /// Check this before calling RemoveBackgroundAsync. It depends on the API key row.
    /// </summary>
    Task<bool> IsConfiguredAsync();
    /// <summary>
    /// The result carries success or failure, since these calls must not throw into the import
    /// path.
    /// </summary>
    Task<PhotoRoomResult> RemoveBackgroundAsync(string inputPath, CancellationToken cancellationToken = default);
}
