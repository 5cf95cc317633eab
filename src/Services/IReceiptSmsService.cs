using dalsaNo.Models;

namespace dalsaNo.Services;

/// <summary>
/// Opt-in SMS receipt: only when sms_receipt_enabled and the customer has a phone
/// (and has not opted out). Never throws, so a send failure can't break checkout.
/// </summary>
public interface IReceiptSmsService
{
    /// <returns>(sent, reason) - reason surfaces on the Test button; checkout ignores it.</returns>
    Task<(bool Sent, string Note)> TrySendAsync(SaleOrder order, Customer? customer, CancellationToken cancellationToken = default);
}
