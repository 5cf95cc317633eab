/*
 * Header of one sale, with stored totals, tender details, tax exemption and links to its customer,
 * employee, lines and payments. None of the amounts are computed here. They are plain set values,
 * not derived from Lines or Payments.
 */
namespace dalsaNo.Models;

public class SaleOrder
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public int? EmployeeId { get; set; }
    /// <summary>
    /// Defaults to local time, while promotions and settings stamp UpdatedAt in UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    public OrderStatus Status { get; set; }
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal Total { get; set; }
    /// <summary>Cash handed across the counter (change = Tendered − Total).</summary>
    public decimal Tendered { get; set; }
    /// <summary>
    /// Stored next to Tendered rather than worked out from it.
    /// </summary>
    public decimal ChangeDue { get; set; }
    /// <summary>Primary tender; multi-leg sales also have rows in <see cref="Payments"/>.</summary>
    public PaymentMethod PaymentMethod { get; set; }
    public bool IsWholesale { get; set; }
    public bool TaxExempt { get; set; }
    public string? TaxExemptNumber { get; set; }
    public string? PromotionCode { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Null means no payment time has been recorded.
    /// </summary>
    public DateTime? PaidAt { get; set; }
    public string? OriginStationId { get; set; }

    public Customer Customer { get; set; }
    public Employee Employee { get; set; }
    public ICollection<SaleLine> Lines { get; set; } = new List<SaleLine>();
    public ICollection<SalePayment> Payments { get; set; } = new List<SalePayment>();
}
