namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Publishes week-ahead appointments to the website schedule (signed POST to
/// the same PHP file the call reports use). Scoped as a whole-week snapshot
/// and debounced, so exact stamp parity is not required — the one hard rule
/// is that no send ever leaves a stale blob in place after an edit.
/// </summary>
public interface IAppointmentService
{
    /// <summary>
    /// Sends the full week snapshot rather than a diff, so a repeated call gives the same result.
    /// </summary>
    Task PublishOnlineScheduleAsync();
}
