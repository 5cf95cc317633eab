/*
 * Audit log: write one action with optional employee, product, SKU and field before/after values,
 * and read recent entries back.
 */
using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

public interface IAuditService
{
    Task LogAsync(
        string action,
        string? details = null,
        int? employeeId = null,
        int? productId = null,
        string? sku = null,
        string? field = null,
        string? before = null,
        string? after = null);
    Task<IReadOnlyList<AuditLog>> GetRecentAsync(string? action = null, int take = 40);
    /// <summary>One read for a set of actions (ManageStaff's maintenance log).</summary>
    Task<IReadOnlyList<AuditLog>> GetRecentAsync(
        IReadOnlyCollection<string> actions,
        int take = 40);
    /// <summary>
    /// Catalog changes are read with a larger default window of 200 and an optional query string.
    /// </summary>
    Task<IReadOnlyList<AuditLog>> GetCatalogChangesAsync(string? query = null, int take = 200);
}
