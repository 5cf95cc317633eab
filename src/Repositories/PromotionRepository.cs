/*
 * Extends the generic repository for Promotion with date-windowed lookups and a usage counter,
 * each run through the base's RunAsync. All three lookups apply the same validity test: active,
 * today within the start and end dates, and either no usage limit (zero or less) or a use count
 * below it. RecordUseAsync raises the count that this test reads, so a promotion drops out of the
 * lookups once UsedCount reaches UsageLimit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Repositories;

public class PromotionRepository : Repository<Promotion>, IPromotionRepository
{
    public PromotionRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate)
    {
    }

    public Task<IReadOnlyList<Promotion>> GetActiveAsync() => RunAsync<IReadOnlyList<Promotion>>(async () =>
    {
        var today = DateTime.Today;
        return await DbSet.AsNoTracking()
            .Where(p => p.IsActive
                        && p.StartDate <= today
                        && p.EndDate >= today
                        && (p.UsageLimit <= 0 || p.UsedCount < p.UsageLimit))
            .OrderBy(p => p.Name)
            .ToListAsync();
    });

    /// <summary>
    /// Best offer first: highest DiscountPercent, with ties going to the larger BonusAmount.
    /// </summary>
    public Task<IReadOnlyList<Promotion>> GetAutoApplyAsync() => RunAsync<IReadOnlyList<Promotion>>(async () =>
    {
        var today = DateTime.Today;
        return await DbSet.AsNoTracking()
            .Where(p => p.IsActive && p.AutoApply
                        && p.StartDate <= today
                        && p.EndDate >= today
                        && (p.UsageLimit <= 0 || p.UsedCount < p.UsageLimit))
            .OrderByDescending(p => p.DiscountPercent)
            .ThenByDescending(p => p.BonusAmount)
            .ToListAsync();
    });

    public Task<Promotion?> GetByCodeAsync(string code) => RunAsync<Promotion?>(async () =>
    {
        var c = (code ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(c))
        {
            return null;
        }
        var today = DateTime.Today;
        // Loads every active row that has a code and matches in memory, so the code comparison is
        // ordinal and case-insensitive whatever the database collation.
        var all = await DbSet.Where(p => p.IsActive && p.Code != null).ToListAsync();
        // Comparing StartDate.Date lets a promotion that starts later today match here, while
        // GetActiveAsync excludes it until tomorrow.
        return all.FirstOrDefault(p =>
            string.Equals(p.Code, c, StringComparison.OrdinalIgnoreCase)
            && p.StartDate.Date <= today && p.EndDate.Date >= today
            && (p.UsageLimit <= 0 || p.UsedCount < p.UsageLimit));
    });

    public Task RecordUseAsync(int promotionId) => RunAsync(async () =>
    {
        // Ids of zero or less, and ids with no row, are ignored without error.
        if (promotionId <= 0)
        {
            return;
        }
        // A tracked query, so the increment below is saved.
        var p = await DbSet.FirstOrDefaultAsync(x => x.Id == promotionId);
        if (p == null)
        {
            return;
        }
        p.UsedCount += 1;
        await Context.SaveChangesAsync();
    });
}
