namespace dalsaNo.Models;

/// <summary>
/// Percent is carried alongside Loaded and Total rather than derived here, so callers supply all
/// three, e.g. 50, 120, 240.
/// </summary>
public readonly record struct CatalogWorkProgress(int Percent, int Loaded, int Total);

/// <summary>
/// One chip in the category browser. Aisles are backed by product categories; shelves are
/// shop-local sub-bins under an aisle.
/// </summary>
public sealed class CategoryChip
{
    /// <summary>
    /// Defaults to a fresh empty category so bindings never see null; a chip built without one
    /// points at an unsaved category.
    /// </summary>
    public ProductCategory Category { get; init; } = new();

    public string Name { get; init; } = string.Empty;

    /// <summary>True for the generated "All in aisle" pill under an aisle with shelves.</summary>
    public bool IsAllInAisle { get; init; }

    /// <summary>Hidden from the Dashboard.</summary>
    public bool IsHidden { get; init; }

    public bool IsSelected { get; init; }
}

/// <summary>Category browser card model.</summary>
public sealed class CategoryBrowseCard
{
    public bool IsAll { get; init; }

    public ProductCategory Aisle { get; init; } = new();

    public IReadOnlyList<CategoryChip> Shelves { get; init; } = Array.Empty<CategoryChip>();

    public string KindLabel { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true; a card must opt out of letting the aisle itself be chosen.
    /// </summary>
    public bool CanSelectAisle { get; init; } = true;

    public bool IsAisleSelected { get; init; }

    public bool IsCardActive { get; init; }

    /// <summary>
    /// False for a card built with the default empty list, so no shelf row is drawn.
    /// </summary>
    public bool HasShelves => Shelves.Count > 0;
}
