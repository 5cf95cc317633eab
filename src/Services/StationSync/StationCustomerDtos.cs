/*
 * Plain carriers for customer sync: customer records keyed by SyncId, and ledger entries linked to
 * a customer through CustomerSyncId.
 */
namespace dalsaNo.Services.StationSync;

public sealed class StationCustomerDto
{
    public string SyncId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
    public string? Address { get; set; }
    public decimal LoyaltyPoints { get; set; }
    public decimal StoreCredit { get; set; }
    public decimal HouseBalance { get; set; }
    public decimal CreditLimit { get; set; }
    /// <summary>
    /// Defaults of 30 terms days and "SMS" as preferred contact apply when a sender omits them.
    /// </summary>
    public int TermsDays { get; set; } = 30;
    public DateTime? Birthday { get; set; }
    public bool MarketingOptIn { get; set; }
    public string PreferredContact { get; set; } = "SMS";
    public decimal LifetimeSpend { get; set; }
    public int VisitCount { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Tier, like the ledger's Kind, is carried as a plain int.
    /// </summary>
    public int Tier { get; set; }
    public string? TaxExemptNumber { get; set; }
    public string? TaxExemptImagePath { get; set; }
    public DateTime? TaxExemptExpiresAt { get; set; }
    /// <summary>
    /// Tax-exempt data travels as a file name plus base64 text, alongside the local image path.
    /// </summary>
    public string? TaxExemptFileName { get; set; }
    public string? TaxExemptBase64 { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastVisitUtc { get; set; }
}

public sealed class StationLedgerDto
{
    public string SyncId { get; set; } = string.Empty;
    public string CustomerSyncId { get; set; } = string.Empty;
    public int Kind { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}
