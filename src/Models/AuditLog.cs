using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace dalsaNo.Models;

/// <summary>
/// One row = one change to a product, its stock, a category or the catalog, with WHO did it,
/// when, and the before/after.
/// </summary>
public class AuditLog
{
    /// <summary>
    /// Primary key of the audit row; each change gets its own row, so repeated edits to one product
    /// never overwrite each other.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Null when no employee is attached, and the history then shows "System" in WhoLabel.
    /// </summary>
    public int? EmployeeId { get; set; }

    public int? ProductId { get; set; }

    /// <summary>Snapshot of the SKU — the link above can become NULL if the product is deleted.</summary>
    public string? Sku { get; set; }

    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// ChangeLabel only builds "Field: before → after" when this and both values are present;
    /// otherwise it falls back to Details, then to the action label.
    /// </summary>
    public string? Field { get; set; }
    public string? BeforeValue { get; set; }
    public string? AfterValue { get; set; }
    public string? Details { get; set; }

    /// <summary>UTC.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public Employee? Employee { get; set; }

    #region History presentation

    /// <summary>Who, for the history row — the employee's name, or <c>System</c> when there isn't one.</summary>
    [NotMapped]
    public string WhoLabel => !string.IsNullOrWhiteSpace(Employee?.FullName) ? Employee!.FullName : "System";

    /// <summary>When, in the cashier's own time. The column is UTC.</summary>
    [NotMapped]
    public string WhenLabel => Timestamp.ToLocalTime().ToString("MMM d  h:mm tt");

    /// <summary>
    /// Unknown action codes fall through and show the raw code, so a new action still renders
    /// before it gets a friendly name.
    /// </summary>
    [NotMapped]
    public string ActionLabel => Action switch
    {
        "ProductCreated" => "Added SKU",
        "ProductUpdated" => "Edited SKU",
        "ProductDeleted" => "Deleted SKU",
        "ProductHidden" => "Hid SKU",
        "ProductRestored" => "Restored SKU",
        "StockAdjusted" => "Stock",
        "StockReturned" => "Return",
        "StockExchanged" => "Exchange",
        "CatalogImported" => "Import",
        "CatalogExported" => "Export",
        "CategoryCreated" => "Added category",
        "CategoryUpdated" => "Edited category",
        "CategoryDeleted" => "Deleted category",
        _ => Action
    };

    /// <summary>The SKU line under the action — a dash when the entry carries no SKU.</summary>
    [NotMapped]
    public string SkuLabel => string.IsNullOrWhiteSpace(Sku) ? "—" : Sku!;

    /// <summary>The change itself, in one line the visitor can read without knowing the columns.</summary>
    [NotMapped]
    public string ChangeLabel =>
        !string.IsNullOrWhiteSpace(Field) && BeforeValue is not null && AfterValue is not null
            ? $"{Field}: {BeforeValue} → {AfterValue}"
            : !string.IsNullOrWhiteSpace(Details) ? Details! : ActionLabel;

    #endregion
}
