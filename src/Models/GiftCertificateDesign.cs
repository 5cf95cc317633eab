/*
 * Keeps gift-certificate print settings as strings and maps stray values back to known ones. Three
 * static classes hold the allowed keys for style, orientation and expiry policy, each with a
 * Normalize that returns the canonical spelling of a case-insensitive match or falls back to a
 * default. GiftCertificateDesign stores the chosen values and derives flags by comparing them to
 * those keys, also ignoring case.
 */
namespace dalsaNo.Models;

/// <summary>Canonical certificate presentation values persisted in settings.</summary>
public static class GiftCertificateStyles
{
    public const string Classic = "Classic";
    public const string Christmas = "Christmas";
    public const string NewYear = "NewYear";
    public const string Birthday = "Birthday";
    public const string Valentine = "Valentine";
    public const string ThankYou = "ThankYou";
    public const string Custom = "Custom";

    /// <summary>
    /// Normalize searches this array, so a new style needs an entry here as well as a constant, or
    /// it is reset to Classic.
    /// </summary>
    public static readonly string[] All =
        [Classic, Christmas, NewYear, Birthday, Valentine, ThankYou, Custom];

    /// <summary>
    /// Example: "christmas" matches and returns "Christmas"; null or "Halloween" matches nothing
    /// and returns Classic.
    /// </summary>
    public static string Normalize(string? value) =>
        All.Contains(value, StringComparer.OrdinalIgnoreCase)
            ? All.First(k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase))
            : Classic;
}

/// <summary>Certificate page orientation. Stored separately from style so holiday themes can be printed portrait or landscape.</summary>
public static class GiftCertificateOrientations
{
    public const string Portrait = "Portrait";
    public const string Landscape = "Landscape";

    /// <summary>
    /// Anything but a case-insensitive "Landscape", null included, becomes Portrait.
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, Landscape, StringComparison.OrdinalIgnoreCase)
            ? Landscape
            : Portrait;
}

/// <summary>Preset printed terms for gift certificate expiration.</summary>
public static class GiftCertificatePolicies
{
    public const string Standard = "Standard";
    public const string NoExpire = "NoExpire";
    public const string Custom = "Custom";

    public static readonly string[] All = [Standard, NoExpire, Custom];

    public static string Normalize(string? value) =>
        All.Contains(value, StringComparer.OrdinalIgnoreCase)
            ? All.First(k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase))
            : Standard;
}

/// <summary>
/// Persisted gift-certificate design separate from the denominations.
/// </summary>
public sealed class GiftCertificateDesign
{
    /// <summary>
    /// The defaults equal the Normalize fallbacks, but the setters accept any string; the flags
    /// below ignore case, so odd casing still reads correctly.
    /// </summary>
    public string Orientation { get; set; } = "Portrait";
    public string Style { get; set; } = "Classic";
    public string SalonName { get; set; } = "Salon";
    public string? CustomText { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? PrinterName { get; set; }
    public bool ShowPolicy { get; set; } = true;
    public string PolicyKind { get; set; } = "Standard";
    public string? PolicyText { get; set; }

    public bool IsLandscape => string.Equals(Orientation, GiftCertificateOrientations.Landscape, StringComparison.OrdinalIgnoreCase);
    public bool IsCustom => string.Equals(Style, GiftCertificateStyles.Custom, StringComparison.OrdinalIgnoreCase);
    public bool IsPolicyCustom => string.Equals(PolicyKind, GiftCertificatePolicies.Custom, StringComparison.OrdinalIgnoreCase);
    public bool NeverExpires => string.Equals(PolicyKind, GiftCertificatePolicies.NoExpire, StringComparison.OrdinalIgnoreCase);
}
