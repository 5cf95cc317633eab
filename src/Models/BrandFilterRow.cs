namespace dalsaNo.Models;

/// <summary>
/// One row in the desk's BRAND strip — a checkbox, a name and a count.
///
/// MULTI-SELECT, and the states are deliberately very different:
/// • <c>all</c> empty — EVERY brand (and the brand-less ones). All lit IS all, not nothing.
/// • some selected — just those brands.
/// • <c>none</c> — ONLY the products with no brand.
/// </summary>
public sealed class BrandFilterRow
{
    /// <summary>
    /// Sentinel id for the ALL row; a brand whose real id equals this text would be treated as ALL.
    /// </summary>
    public const string AllId = "all";
    /// <summary>
    /// Sentinel id for the brand-less row; IsUnbranded and KindLabel key off this exact string.
    /// </summary>
    public const string NoneId = "none";

    public string Id { get; init; } = AllId;
    public string Name { get; init; } = "All";

    /// <summary>Products in this brand.</summary>
    public int Count { get; init; }

    /// <summary>Of <see cref="Count"/>, the products due low.</summary>
    public int LowCount { get; init; }

    /// <summary>What this brand has on hand.</summary>
    public decimal OnHand { get; init; }

    /// <summary>Ticked. Drives the highlight, the fill, and — read together with the others — the filter.</summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// Compared by ordinal string equality, so the case of the id matters.
    /// </summary>
    public bool IsAll => Id == AllId;
    public bool IsUnbranded => Id == NoneId;

    /// <summary>"Brand" / "Missing", empty for ALL.</summary>
    public string KindLabel => IsAll ? string.Empty : IsUnbranded ? "Missing" : "Brand";

    /// <summary>The count line under the name; carries the low count when there is one.</summary>
    public string CountLabel => LowCount > 0 ? $"{Count:N0} · {LowCount} low" : Count.ToString("N0");

    /// <summary>The brand name with its count. Just the name for ALL and for MISSING.</summary>
    public string ChipLabel => IsAll || IsUnbranded ? Name : $"{Name} · {Count:N0}";
}
