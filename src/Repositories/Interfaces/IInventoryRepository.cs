/*
 * Reads recent inventory adjustments, capped at 80 by default, or one product's adjustments
 * between two dates, and adds new rows.
 */
using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface IInventoryRepository
{
    Task<IReadOnlyList<InventoryAdjustment>> GetRecentAsync(int take = 80);

    Task<IReadOnlyList<InventoryAdjustment>> GetForProductAsync(int productId, DateTime from, DateTime to);

    Task AddAsync(InventoryAdjustment row);
}
