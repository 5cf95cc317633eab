/*
 * Writes and reads audit log rows through a shared Entity Framework context, and every database
 * call runs inside _gate.RunAsync. A write adds one row stamped with UTC time and saves it through
 * SalonSqlite.RetryAsync. Reads are untracked, load the related Employee, sort newest first and
 * clamp the row count to between 1 and 400. The overload that takes a set of actions falls back to
 * the single-action read when no usable names remain, and the catalog search only looks at rows
 * whose action is in ProductAudit.CatalogActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

public class AuditService : IAuditService
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;

    public AuditService(SalonDbContext db, SalonDbGate gate)
    {
        _db = db;
        _gate = gate;
    }

    public Task LogAsync(string action, string? details = null, int? employeeId = null, int? productId = null,
        string? sku = null, string? field = null, string? before = null, string? after = null)
    {
        return _gate.RunAsync(async () =>
        {
            _db.AuditLogs.Add(new AuditLog
            {
                Action = action,
                Details = details,
                EmployeeId = employeeId,
                ProductId = productId,
                Sku = sku,
                Field = field,
                BeforeValue = before,
                AfterValue = after,
                Timestamp = DateTime.UtcNow
            });
            // The save is retried through the helper with CancellationToken.None, so callers have
            // no way to cancel a pending write.
            await SalonSqlite.RetryAsync(() => _db.SaveChangesAsync(), CancellationToken.None).ConfigureAwait(false);
        });
    }

    public Task<IReadOnlyList<AuditLog>> GetRecentAsync(string? action = null, int take = 40)
    {
        return _gate.RunAsync<IReadOnlyList<AuditLog>>(async () =>
        {
            // A take of 0 becomes 1 and a take of 1000 becomes 400, so a read is never empty
            // because of the limit and never unbounded.
            take = Math.Clamp(take, 1, 400);
            IQueryable<AuditLog> query = _db.AuditLogs.AsNoTracking()
                .Include(a => a.Employee)
                .AsQueryable();
            // A null, empty or whitespace action applies no filter and returns entries of every
            // action.
            if (!string.IsNullOrWhiteSpace(action))
                query = query.Where(a => a.Action == action);
            return await query
                .OrderByDescending(a => a.Timestamp)
                .Take(take)
                .ToListAsync().ConfigureAwait(false);
        });
    }

    public Task<IReadOnlyList<AuditLog>> GetRecentAsync(IReadOnlyCollection<string>? actions, int take = 40)
    {
        // Blank names are dropped and duplicates are removed by ordinal comparison, so ["Sale", "
        // ", "Sale"] becomes ["Sale"].
        var set = actions?.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.Ordinal).ToList()
                  ?? new List<string>();
        if (set.Count == 0)
            return GetRecentAsync((string?)null, take);

        return _gate.RunAsync<IReadOnlyList<AuditLog>>(async () =>
        {
            take = Math.Clamp(take, 1, 400);
            return await _db.AuditLogs.AsNoTracking()
                .Include(a => a.Employee)
                .Where(a => set.Contains(a.Action))
                .OrderByDescending(a => a.Timestamp)
                .Take(take)
                .ToListAsync().ConfigureAwait(false);
        });
    }

    public Task<IReadOnlyList<AuditLog>> GetCatalogChangesAsync(string? query = null, int take = 200)
    {
        return _gate.RunAsync<IReadOnlyList<AuditLog>>(async () =>
        {
            take = Math.Clamp(take, 1, 400);
            var actions = ProductAudit.CatalogActions;
            IQueryable<AuditLog> q = _db.AuditLogs.AsNoTracking()
                .Include(a => a.Employee)
                .Where(a => actions.Contains(a.Action));

            var term = query?.Trim();
            if (!string.IsNullOrWhiteSpace(term))
            {
                // The term is lowered once, and each column is lowered inside the query, so
                // matching ignores case: "abc" matches the SKU "XABC-1".
                var like = term.ToLowerInvariant();
                q = q.Where(a =>
                    (a.Details != null && a.Details.ToLower().Contains(like)) ||
                    (a.Sku != null && a.Sku.ToLower().Contains(like)) ||
                    (a.Field != null && a.Field.ToLower().Contains(like)) ||
                    (a.BeforeValue != null && a.BeforeValue.ToLower().Contains(like)) ||
                    (a.AfterValue != null && a.AfterValue.ToLower().Contains(like)) ||
                    (a.Employee != null && a.Employee.FullName.ToLower().Contains(like)));
            }

            return await q.OrderByDescending(a => a.Timestamp)
                .Take(take)
                .ToListAsync().ConfigureAwait(false);
        });
    }
}
