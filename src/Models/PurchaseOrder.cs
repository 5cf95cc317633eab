/*
 * Holds a vendor purchase order and its lines, and builds one-line text for the order list.
 * StatusLabel maps Status to text and treats any unnamed value as Draft. SummaryLabel joins the
 * order number, vendor, status and line count.
 */
namespace dalsaNo.Models;

public class PurchaseOrder
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string VendorName { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public PurchaseOrderStatus Status { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? ReceivedAt { get; set; }

    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    public ICollection<PurchaseOrderLine> Lines { get; set; } = new List<PurchaseOrderLine>();

    // Display helpers for the PO list.
    public string StatusLabel => Status switch
    {
        PurchaseOrderStatus.Partial => "Partial",
        PurchaseOrderStatus.Received => "Received",
        PurchaseOrderStatus.Cancelled => "Cancelled",
        _ => "Draft"
    };

    /// <summary>
    /// Pluralizes by count: 1 gives "1 line", while 0 or 3 give "lines".
    /// </summary>
    public string SummaryLabel =>
        $"{OrderNumber}  ·  {VendorName}  ·  {StatusLabel}  ·  {Lines.Count} line{(Lines.Count == 1 ? "" : "s")}";

    /// <summary>
    /// Blank or whitespace notes become an empty string.
    /// </summary>
    public string NotesLabel =>
        !string.IsNullOrWhiteSpace(Notes) ? Notes!.Trim() : string.Empty;
}
