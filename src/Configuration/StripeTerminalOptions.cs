using System.Text.Json;

namespace dalsaNo.Configuration;

/// <summary>StripeTerminal section of appsettings.json: where the card reader's Stripe API answers.</summary>
public sealed class StripeTerminalOptions
{
    public const string SectionName = "StripeTerminal";

    /// <summary>Stripe API origin; a local stand-in can answer here instead.</summary>
    public string ApiBase { get; set; } = "https://api.stripe.com";

    /// <summary>How long the reader may wait for the customer's card.</summary>
    public int TimeoutSeconds { get; set; } = 120;

    /// <summary>The section from appsettings.json next to the executable; defaults when absent.</summary>
    public static StripeTerminalOptions FromAppSettings()
    {
        var options = new StripeTerminalOptions();
        try
        {
            if (!File.Exists(SalonCheckinApiOptionsStore.AppSettingsPath)) return options;
            using var doc = JsonDocument.Parse(File.ReadAllText(SalonCheckinApiOptionsStore.AppSettingsPath));
            if (!doc.RootElement.TryGetProperty(SectionName, out var section)) return options;
            if (section.TryGetProperty("ApiBase", out var apiBase) && !string.IsNullOrWhiteSpace(apiBase.GetString()))
                options.ApiBase = apiBase.GetString()!.Trim();
            if (section.TryGetProperty("TimeoutSeconds", out var t) && t.TryGetInt32(out var seconds) && seconds > 0)
                options.TimeoutSeconds = seconds;
        }
        catch
        {
            // A broken file keeps the defaults.
        }
        return options;
    }
}
