/*
 * Reads and appends inventory adjustment rows, wrapping each database call in the shared gate's
 * RunAsync rather than touching the context directly. Both reads are untracked and return newest
 * rows first, while the write adds one row and saves it at once.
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

public class InventoryRepository : IInventoryRepository
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;
    public InventoryRepository(SalonDbContext db, SalonDbGate gate)
    {
        _db = db;
        _gate = gate;
    }
    /// <summary>
    /// Caps the result at take rows, 80 by default, and includes Product so callers can show
    /// product details without another query.
    /// </summary>
    public Task<IReadOnlyList<InventoryAdjustment>> GetRecentAsync(int take = 80) => _gate.RunAsync<IReadOnlyList<InventoryAdjustment>>(async () =>
        await _db.InventoryAdjustments.AsNoTracking()
            .Include(a => a.Product)
            .OrderByDescending(a => a.CreatedAt)
            .Take(take)
            .ToListAsync());
    /// <summary>
    /// The date window is half-open: from is inclusive and to is exclusive, so a to of midnight on
    /// a day leaves out every row from that day.
    /// </summary>
    public Task<IReadOnlyList<InventoryAdjustment>> GetForProductAsync(int productId, DateTime from, DateTime to) => _gate.RunAsync<IReadOnlyList<InventoryAdjustment>>(async () =>
        await _db.InventoryAdjustments.AsNoTracking()
            .Include(a => a.Employee)
            .Where(a => a.ProductId == productId && a.CreatedAt >= from && a.CreatedAt < to)
            .OrderByDescending(a => a.CreatedAt)
            .ToListAsync());
    public Task AddAsync(InventoryAdjustment row) => _gate.RunAsync(async () =>
    {
        await _db.InventoryAdjustments.AddAsync(row);
        // Saving here also writes any other pending changes tracked by the same context.
        await _db.SaveChangesAsync();
    });
}
