namespace dalsaNo.Models;

/// <summary>
/// One row per end-of-day count: the expected-vs-counted reconciliation
/// of the cash drawer, locked in at the moment the drawer is closed.
/// </summary>
public class DrawerClose
{
    public int Id { get; set; }

    /// <summary>The store day being closed, not the wall-clock moment — see <see cref="ClosedAt"/>.</summary>
    public DateTime BusinessDate { get; set; }

    /// <summary>Local time the close was confirmed.</summary>
    public DateTime ClosedAt { get; set; } = DateTime.Now;
    public decimal OpeningFloat { get; set; }
    /// <summary>
    /// The parts below are stored as captured at close, so later edits to the day's sales do not
    /// change this record.
    /// </summary>
    public decimal CashSales { get; set; }
    public decimal PaidIn { get; set; }
    public decimal PaidOut { get; set; }
    /// <summary>OpeningFloat + CashSales + PaidIn − PaidOut — what the register should hold.</summary>
    public decimal Expected { get; set; }
    public decimal Counted { get; set; }
    /// <summary>Counted − Expected, short for a negative variance, over for a positive one.</summary>
    public decimal Variance { get; set; }
    public string? ClosedBy { get; set; }
}
