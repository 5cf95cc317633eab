/*
 * Records one change to a gift card's balance as a row tied to its card by GiftCardId, and
 * optionally to a sale by SaleOrderId.
 */
namespace dalsaNo.Models;

/// <summary>
/// One balance movement on a <see cref="GiftCard"/>.
/// </summary>
public class GiftCardLedger
{
    public int Id { get; set; }
    public int GiftCardId { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public int? SaleOrderId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");

    public GiftCard GiftCard { get; set; } = null!;
}
