namespace dalsaNo.Helpers;

/// <summary>
/// Campaigns are SMS only. Any other channel is reported as not sent.
/// </summary>
public static class CampaignChannels
{
    public const string Sms = "SMS";

    /// <summary>
    /// Blank or null channels are never sendable.
    /// </summary>
    public static bool CanSend(string? channel) =>
        string.Equals((channel ?? string.Empty).Trim(), Sms, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every channel normalises to SMS regardless of input.
    /// </summary>
    public static string Normalize(string? channel) => Sms;

    public static string Label(string? channel) => CanSend(channel) ? Sms : "Not sent";
}
