/*
 * Issues gift cards, looks them up by code and redeems them; the customer and order links are
 * optional ints.
 */
using dalsaNo.Models;

namespace dalsaNo.Services;

public interface IGiftCardService
{
    Task<GiftCard> IssueAsync(decimal amount, int? customerId, int? soldOrderId, CancellationToken cancellationToken = default);

    Task<GiftCard?> GetByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// A failed redeem comes back as Ok=false with a Message, and Card may then be null.
    /// </summary>
    Task<(bool Ok, string Message, GiftCard? Card)> RedeemAsync(
        string code,
        decimal amount,
        int? saleOrderId,
        CancellationToken cancellationToken = default);
}
