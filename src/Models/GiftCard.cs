namespace dalsaNo.Models;

/// <summary>
/// A gift card the shop sells, with a code and a running balance. The buyer may be
/// a known <see cref="Customer"/> or nobody on file; on a sale the card's line uses
/// the pseudo-SKU <see cref="Sku"/>.
/// </summary>
public class GiftCard
{
    /// <summary>Register pseudo-SKU; never a row in <see cref="Product"/>.</summary>
    public const string Sku = "GIFT";

    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public decimal IssuedAmount { get; set; }
    /// <summary>
    /// Starts from IssuedAmount and moves through GiftCardLedger rows.
    /// </summary>
    public decimal Balance { get; set; }
    public int? CustomerId { get; set; }
    public int? SoldOrderId { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Local time, while UpdatedAt below is UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");

    public Customer? Customer { get; set; }

    /// <summary>
    /// A voided card shows "Void" whatever balance remains.
    /// </summary>
    public string BalanceLabel => IsActive ? $"{Balance:C} left" : "Void";
}
