namespace dalsaNo.Models;

/// <summary>How the product list is ordered.</summary>
public enum ProductBrowseSort
{
    /// <summary>Alphabetical.</summary>
    Name = 0,

    /// <summary>Newest rows first.</summary>
    Recent = 1,

    /// <summary>Best sellers first.</summary>
    Popular = 2
}
