using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;

namespace dalsaNo.Repositories;

/// <summary>Day-close drawer counts (table DrawerCloses).</summary>
public class DrawerCloseRepository : Repository<DrawerClose>, IDrawerCloseRepository
{
    public DrawerCloseRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate) { }

    /// <summary>
    /// The interface returns a plain Task; this adapts the base method, which returns the saved
    /// row.
    /// </summary>
    Task IDrawerCloseRepository.AddAsync(DrawerClose row) => AddAsync(row);
}
