using dalsaNo.Helpers;

namespace dalsaNo.Models;

/// <summary>
/// A retention message the shop sends to a group of customers. One row per campaign, not one
/// row per send.
/// </summary>
public class Campaign
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>The channel the campaign is sent on.</summary>
    public string Channel { get; set; } = "SMS";

    /// <summary>Which audience, named by the rule that selects it. Never the display name.</summary>
    public string AudienceKey { get; set; } = "optin";

    /// <summary>Display name shown for an audience that is not one of the built-in keys.</summary>
    public string? Audience { get; set; }

    public string? Message { get; set; }

    /// <summary>When the campaign is due to go out.</summary>
    public DateTime? ScheduledAt { get; set; }

    /// <summary>e.g. IT-BDAY. The code the message ties back to so a redemption can find its campaign.</summary>
    public string? PromoCode { get; set; }

    /// <summary>Campaigns are put away and their history stays.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Local time, unlike UpdatedAt, which is UTC; compare the two only after converting.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public DateTime? LastSentAt { get; set; }

    /// <summary>How many customers it has been sent to.</summary>
    public int SentCount { get; set; }

    /// <summary>Stable identity of the campaign across synced peers.</summary>
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// UTC, set on creation; StatusLabel uses local DateTime.Now against ScheduledAt instead.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    #region Desk presentation

    /// <summary>
    /// Derived each read from Channel, so changing Channel changes the card wording with no extra
    /// bookkeeping.
    /// </summary>
    public string ChannelLabel => CampaignChannels.Label(Channel);

    /// <summary>Who it goes to. Built-in keys get their fixed wording; otherwise the display name,
    /// or "Opted-in customers" when there is none.</summary>
    public string AudienceLabel => AudienceKey switch
    {
        "birthday" => "Birthdays (21 days)",
        "lapsed"   => "Lapsed 60+ days",
        "loyalty"  => "Loyalty 50+ pts",
        _ => string.IsNullOrWhiteSpace(Audience) ? "Opted-in customers" : Audience!
    };

    /// <summary>Paused, Sent, Scheduled (due later) or Ready.</summary>
    public string StatusLabel =>
        !IsActive ? "Paused"
        : SentCount > 0 ? "Sent"
        : ScheduledAt is { } due && due > DateTime.Now ? "Scheduled"
        : "Ready";

    /// <summary>Channel · audience · code · sends, for the card's second line.</summary>
    public string MetaLabel
    {
        // Order is fixed: channel, audience, optional promo code, then the send count, which
        // always appears even when zero, e.g. "SMS · Lapsed 60+ days · 0 sent".
        get
        {
            var parts = new List<string> { ChannelLabel, AudienceLabel };
            if (!string.IsNullOrWhiteSpace(PromoCode)) parts.Add(PromoCode!);
            parts.Add($"{SentCount} sent");
            return string.Join("  ·  ", parts);
        }
    }

    #endregion
}
