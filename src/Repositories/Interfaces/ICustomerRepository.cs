/*
 * Declares customer data operations beyond the generic repository. These cover search, filtered
 * browsing capped at 80 by default, summaries and wallet ledger reads. They also cover wallet
 * adjustments by ledger kind, profile deletion, and full listing for backup.
 */
using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface ICustomerRepository : IRepository<Customer>
{
    Task<IReadOnlyList<Customer>> SearchAsync(string query);

    Task<IReadOnlyList<Customer>> BrowseAsync(string query, string filter, int take = 80);

    Task<CustomerListSummary> SummarizeAsync();

    Task<int> CountActiveAsync();

    Task<IReadOnlyList<CustomerLedger>> GetLedgerAsync(int customerId, int take = 80);

    Task AdjustWalletAsync(int customerId, CustomerLedgerKind kind, decimal amount, string? note, int? employeeId = null, int? saleOrderId = null);

    Task DeleteProfileAsync(int customerId);

    Task<IReadOnlyList<Customer>> ListAllAsync();

    Task<IReadOnlyList<CustomerHistorySale>> ListHistoryAsync();

    /// <summary>Backup restore upsert.</summary>
    Task<(int Added, int Updated, int Skipped)> UpsertImportedAsync(IReadOnlyList<Customer> rows);

    /// <summary>Restores sale history for imported customers.</summary>
    Task<int> ImportHistoryAsync(IReadOnlyList<CustomerHistorySale> sales, IReadOnlyList<Customer> importedCustomers);
}
