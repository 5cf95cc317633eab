/*
 * Extends the generic repository with lookups for active, auto-applied or coded promotions, and
 * records a promotion's use by id.
 */
using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface IPromotionRepository : IRepository<Promotion>
{
    Task<IReadOnlyList<Promotion>> GetActiveAsync();

    Task<IReadOnlyList<Promotion>> GetAutoApplyAsync();

    Task<Promotion?> GetByCodeAsync(string code);

    Task RecordUseAsync(int promotionId);
}
