/*
 * Keeps no technician categories: replacing one does nothing, and both reads return an empty list.
 */
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Technician skill stub; no categories are stored or returned.
/// </summary>
public sealed class TechnicianSkillService : ITechnicianSkillService
{
    public Task ReplaceAssignedCategoriesAsync(int employeeId, IReadOnlyList<string> names) => Task.CompletedTask;

    public Task<IReadOnlyList<string>> GetCatalogCategoryNamesAsync() =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    public Task<IReadOnlyList<string>> GetAssignedCategoriesAsync(int employeeId) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}
