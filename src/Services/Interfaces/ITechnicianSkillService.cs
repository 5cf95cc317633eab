/*
 * Technician skills as lists of category names: read the catalog's names, read an employee's
 * assigned ones, or replace them wholesale.
 */
namespace dalsaNo.Services.Interfaces;

public interface ITechnicianSkillService
{
    Task ReplaceAssignedCategoriesAsync(int employeeId, IReadOnlyList<string> names);
    Task<IReadOnlyList<string>> GetCatalogCategoryNamesAsync();
    Task<IReadOnlyList<string>> GetAssignedCategoriesAsync(int employeeId);
}
