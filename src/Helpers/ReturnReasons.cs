using System.Text.Json;
using System.Text.RegularExpressions;
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// The return and exchange reasons a cashier picks from, stored in SalonSettings.ReturnReasonsJson
/// as a list of <see cref="ReturnReasonChoice"/>.
/// </summary>
public static class ReturnReasons
{
    public static readonly string DefaultJson = JsonSerializer.Serialize(new[]
    {
        "Defective", "Wrong color", "Wrong size", "Changed mind", "Allergic reaction", "Damaged in transit",
    }.Select(name => new ReturnReasonChoice { Name = name, Enabled = true }));

    /// <summary>Trimmed, with inner runs of white space folded to one space; empty for null.</summary>
    public static string Normalize(string? reason) =>
        Regex.Replace(reason ?? string.Empty, @"\s+", " ").Trim();

    /// <summary>Every stored reason; a blank or unreadable value gives an empty list.</summary>
    public static IReadOnlyList<ReturnReasonChoice> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<ReturnReasonChoice>();
        try
        {
            return (JsonSerializer.Deserialize<List<ReturnReasonChoice>>(json) ?? new())
                .Where(r => Normalize(r.Name).Length > 0).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<ReturnReasonChoice>();
        }
    }

    /// <summary>The reasons the cashier sees, in stored order, each name once.</summary>
    public static IReadOnlyList<string> EnabledNames(string? json) =>
        Parse(json).Where(r => r.Enabled).Select(r => Normalize(r.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
