namespace dalsaNo.Models;

/// <summary>
/// One movement on a customer's wallet: points, store credit or the house account.
/// </summary>
public class CustomerLedger
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public CustomerLedgerKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public int? EmployeeId { get; set; }
    public int? SaleOrderId { get; set; }
    /// <summary>
    /// Local time, unlike Customer timestamps, which are UTC; WhenLabel formats it as-is.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");

    public string KindLabel => Kind switch
    {
        CustomerLedgerKind.Credit => "Store credit",
        CustomerLedgerKind.Debit => "House account",
        _ => "Points",
    };

    /// <summary>
    /// Money kinds show a sign and currency ("+$5.00", "-$5.00"); points show a signed whole number
    /// ("+20 pts", "-20 pts").
    /// </summary>
    public string AmountLabel => Kind != CustomerLedgerKind.Points
        ? $"{(Amount >= 0m ? "+" : "-")}{Math.Abs(Amount):C}"
        : $"{Amount:+0;-0} pts";

    public string WhenLabel => CreatedAt.ToString("MMM d  h:mm tt");

    /// <summary>
    /// A blank note falls back to the kind, so the row never reads empty.
    /// </summary>
    public string NoteLabel => string.IsNullOrWhiteSpace(Note) ? KindLabel : Note!;
}

/// <param name="Active">Customers with <c>IsActive</c> set.</param>
/// <param name="Vip">Active customers on <see cref="CustomerTier.Vip"/>.</param>
/// <summary>Headline numbers for the whole customer list.</summary>
public sealed record CustomerListSummary(int Active, int Vip, decimal Points, decimal Credit, decimal Debit);
