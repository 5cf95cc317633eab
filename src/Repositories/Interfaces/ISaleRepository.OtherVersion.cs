/*
 * Declares an asynchronous sale store contract in which each call takes an optional cancellation
 * token. It covers checking out a draft with an admin approver, lookups by id or number, listing
 * and summing revenue over UTC ranges, loading the desk snapshot, and voiding with a reason.
 */
using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface ISaleRepository
{
	Task<SaleOrder> CheckoutAsync(SaleDraft draft, string adminApprover, CancellationToken ct = default);
	Task<SaleOrder?> GetByIdAsync(int id, CancellationToken ct = default);
	Task<SaleOrder?> GetByNumberAsync(string number, CancellationToken ct = default);
	Task<IReadOnlyList<SaleOrder>> RecentAsync(DateTime fromUtc, DateTime toUtc, int take = 50, CancellationToken ct = default);
	/// <summary>
	/// For each requested order id, returns a tuple of its line count and a list of names.
	/// </summary>
	Task<IReadOnlyDictionary<int, (int lineCount, IReadOnlyList<string> names)>> LineSummaryDeskAsync(IEnumerable<int> orderIds, CancellationToken ct = default);
	Task<DeskSnapshot> LoadDeskAsync(DateTime today, DateTime weekStart, CancellationToken ct = default);
	Task<decimal> RevenueSumAsync(DateTime fromUtc, DateTime toUtc, int? employeeId = null, CancellationToken ct = default);
	Task VoidAsync(int id, string reason, string adminApprover, CancellationToken ct = default);
}
