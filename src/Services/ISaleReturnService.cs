using dalsaNo.Models;

namespace dalsaNo.Services;

/// <summary>
/// Reverses a paid ticket, in full or by line.
/// </summary>
public interface ISaleReturnService
{
    /// <param name="exchange">Replace the sold lines with new picks — store credit only, and only from the desk.</param>
    /// <param name="lines">Exact-return flow: null = restore the whole ticket, otherwise only these sold lines.</param>
    /// <param name="cashierReason">Written in front of the generated reason ("Wrong color").</param>
    Task<(bool Ok, string Message, decimal CreditIssued)> ReturnAsync(
        SaleOrder order,
        bool addStoreCredit,
        bool exchange = false,
        IReadOnlyList<ReturnLinePick>? lines = null,
        string? cashierReason = null,
        CancellationToken cancellationToken = default);
}
