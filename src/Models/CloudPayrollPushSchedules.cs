namespace dalsaNo.Models;

/// <summary>
/// How often THIS shop uploads its own payroll to the cloud sheet.
///
/// Stored on the shop, not in the cloud's config sheet: a shop only ever pushes its OWN hours.
/// </summary>
public static class CloudPayrollPushSchedules
{
    public const string DayClose = "DayClose";
    public const string Nightly  = "Nightly";
    public const string Manual   = "Manual";

    /// <summary>
    /// Trims, then matches case-sensitively; null, blank or unknown text, and "nightly" in lower
    /// case, all become DayClose.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim() switch
    {
        Nightly => Nightly,
        Manual  => Manual,
        _       => DayClose
    };
}
