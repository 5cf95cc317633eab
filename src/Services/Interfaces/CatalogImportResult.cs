namespace dalsaNo.Services.Interfaces;

public sealed class CatalogImportResult
{
    /// <summary>Shelf rows added (new rows) in this run.</summary>
    public int Cached { get; set; }
    public int Skipped { get; set; }
    /// <summary>Existing <c>catalog_item</c> rows updated from the sheet.</summary>
    public int CacheUpdated { get; set; }
    public int CacheAdded { get; set; }
    /// <summary>Aligned live SKUs backfilled from the matched ORGANIZED row.</summary>
    public int ProductsUpdated { get; set; }
    /// <summary>True when only princess/friendly names were applied (no manufacturer URLs).</summary>
    public bool WasEnrichment { get; set; }
    /// <summary>Distinct customer-browse rows in the sheet (after serial de-dupe).</summary>
    public int Total { get; set; }
    /// <summary>True when the user chose Stop — saved rows stay; re-import resumes.</summary>
    public bool Stopped { get; set; }

    public List<string> Errors { get; } = new();

    /// <summary>
    /// Precedence is fixed: Stopped wins over errors, errors over enrichment, and the
    /// manufacturer-cache text is the fallback.
    /// </summary>
    public string Summary
    {
        get
        {
            if (Stopped)
                return $"Saved {Cached:N0} of {Total:N0}. Import again later to continue.";

            // Only the first error is quoted; the count covers the rest.
            if (Errors.Count > 0)
                return $"Cached {Cached} · skipped {Skipped} · {Errors.Count} issue(s). {Errors[0]}";

            // Reports updated plus added cache rows, e.g. 3 updated + 2 added shows 5.
            if (WasEnrichment)
                return $"Princess names on {CacheUpdated + CacheAdded} cache rows · {ProductsUpdated} live SKUs updated. Shop shorthand stays searchable. Qty and price were not changed.";

            return $"Cached {Cached} manufacturer items for search. They are not in Inventory or Sell until you add them.";
        }
    }
}
