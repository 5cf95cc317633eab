namespace dalsaNo.Services;

/// <summary>
/// End-of-day close. Commissions and the ledger are closed before the Z journal is written.
/// </summary>
public interface IDayCloseService
{
    /// <summary>
    /// Close today's books: commissions + ledger for the day, then the Z journal.
    /// Safe to call more than once per day (re-closes idempotently).
    /// </summary>
    Task<(bool Ok, string Message)> CloseTodayAsync(CancellationToken cancellationToken = default);
}
