/*
 * Plain settable carrier of one campaign for station sync, keyed by SyncId, with no logic.
 */
namespace dalsaNo.Services.StationSync;

public sealed class StationCampaignDto
{
    public string SyncId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Channel defaults to the Sms constant and AudienceKey to "optin" when a sender leaves them
    /// unset.
    /// </summary>
    public string Channel { get; set; } = dalsaNo.Helpers.CampaignChannels.Sms;
    public string AudienceKey { get; set; } = "optin";
    public string? Audience { get; set; }
    public string? Message { get; set; }
    public string? PromoCode { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public DateTime? LastSentAt { get; set; }
    public int SentCount { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
