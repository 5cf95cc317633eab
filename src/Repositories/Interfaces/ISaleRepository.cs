/*
 * Declares a sale order store covering adding and updating orders, lookups by id or number, held
 * and recent lists, and date-range and report queries. It also covers per-product and per-customer
 * history, open-quantity sums, the desk snapshot, ticket lookup and receipt search.
 */
using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface ISaleRepository
{
    Task<SaleOrder> AddAsync(SaleOrder order);
    Task UpdateAsync(SaleOrder order);
    Task<SaleOrder?> GetByIdAsync(int id);
    Task<IReadOnlyList<SaleOrder>> GetRecentAsync(int take = 50);
    Task<IReadOnlyList<SaleOrder>> GetHeldAsync(int take = 40);
    /// <summary>
    /// Sums quantity for one product; exceptOrderId lets the caller name one order to leave out,
    /// and defaults to null.
    /// </summary>
    Task<decimal> SumOpenQuantityAsync(int productId, int? exceptOrderId = null);
    Task<IReadOnlyList<SaleOrder>> GetRangeAsync(DateTime from, DateTime to);
    Task<IReadOnlyList<SaleOrder>> GetReportRangeAsync(DateTime from, DateTime to);
    Task<DeskSnapshot> LoadDeskAsync(DateTime today, DateTime weekStart);
    Task<IReadOnlyList<SaleOrder>> GetProductHistoryAsync(int productId, int take = 400, string? productName = null);
    Task<IReadOnlyList<SaleOrder>> GetForCustomerAsync(int customerId, int take = 80);
    Task<SaleOrder?> GetByNumberAsync(string orderNumber);
    /// <summary>Most recent tax-charged PAID ticket that hasn't been corrected — the anchor an opt-in tax fix uses.</summary>
    Task<SaleOrder?> GetLastPaidAsync();
    Task<IReadOnlyList<SaleOrder>> LookupTicketsAsync(string query, int take = 24);
    /// <summary>
    /// Unlike GetRangeAsync, the upper bound here is named toExclusive; query text and take narrow
    /// the result.
    /// </summary>
    Task<IReadOnlyList<SaleOrder>> SearchReceiptsAsync(
        DateTime from,
        DateTime toExclusive,
        string query,
        int take = 80);
}
