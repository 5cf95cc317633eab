/*
 * One payment leg of a sale. Its Label shows the method's display name from CheckoutPayments, the
 * gift card code when one is set, and the amount in currency format.
 */
using dalsaNo.Helpers;

namespace dalsaNo.Models;

/// <summary>One tender leg on a sale (multi-payment checkout).</summary>
public class SalePayment
{
    public int Id { get; set; }
    public int SaleOrderId { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public string? GiftCardCode { get; set; }
    public string? Note { get; set; }
    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");

    public SaleOrder SaleOrder { get; set; }

    /// <summary>
    /// A null or whitespace gift card code is left out, so a cash leg reads like "Cash  $20.00".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(GiftCardCode)
        ? $"{CheckoutPayments.Name(Method)}  {Amount:C}"
        : $"{CheckoutPayments.Name(Method)} {GiftCardCode}  {Amount:C}";
}
