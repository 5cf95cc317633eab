/*
 * Declares one asynchronous operation that stores a drawer close row.
 */
using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

public interface IDrawerCloseRepository
{
    Task AddAsync(DrawerClose row);
}
