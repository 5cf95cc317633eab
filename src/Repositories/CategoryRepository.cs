using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Repositories;

public class CategoryRepository : Repository<ProductCategory>, ICategoryRepository
{
    public CategoryRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate) { }

    public Task<IReadOnlyList<ProductCategory>> GetActiveAsync() =>
        RunAsync(async () =>
        {
            // Rows are read untracked, so the labels set by LabelAndSort are never saved.
            List<ProductCategory> rows = await DbSet.AsNoTracking().Where(c => c.IsActive).ToListAsync();
            return (IReadOnlyList<ProductCategory>)LabelAndSort(rows);
        });

    /// <summary>
    /// Bulk-updates <see cref="ProductCategory.Description"/> of active categories from a
    /// name → description dictionary. Names not in the dict are left untouched.
    /// </summary>
    public Task SetDescriptionsAsync(IReadOnlyDictionary<string, string> descriptions) =>
        RunAsync(async () =>
        {
            List<ProductCategory> rows = await DbSet.Where(category => category.IsActive).ToListAsync().ConfigureAwait(false);
            foreach (ProductCategory category in rows)
            {
                // Keys are matched on the trimmed name with the dictionary's own comparer, so "
                // Hair " finds "Hair".
                string name = category.Name?.Trim() ?? string.Empty;
                if (name.Length == 0 || !descriptions.TryGetValue(name, out string? desc)) continue;
                // A blank description clears the field to null rather than storing whitespace.
                string? next = string.IsNullOrWhiteSpace(desc) ? null : desc.Trim();
                // Unchanged rows keep their UpdatedAt, so an identical rerun writes nothing.
                if (string.Equals(category.Description, next, StringComparison.Ordinal)) continue;
                category.Description = next;
                category.UpdatedAt = DateTime.UtcNow;
            }
            await Context.SaveChangesAsync().ConfigureAwait(false);
        });

    /// <summary>
    /// Sets <see cref="ProductCategory.DisplayName"/> + <see cref="ProductCategory.AssignLabel"/>
    /// on each row, then re-orders for the picker: roots by sort order, then each
    /// root's children immediately after, child names indented with two spaces.
    /// </summary>
    public static List<ProductCategory> LabelAndSort(IReadOnlyList<ProductCategory> rows)
    {
        // Ids must be unique: ToDictionary throws on a duplicate Id, so a repeated row fails the
        // whole load.
        Dictionary<int, ProductCategory> map = rows.ToDictionary(c => c.Id);
        foreach (ProductCategory c in rows)
        {
            // Only a parent present in the active rows counts; a child whose parent is inactive or
            // missing is labelled as a root.
            if (c.ParentId is int parentId && map.TryGetValue(parentId, out ProductCategory? parent))
            {
                c.DisplayName = "  " + (c.Name ?? string.Empty);
                c.AssignLabel = (parent.Name ?? string.Empty) + " · " + (c.Name ?? string.Empty);
            }
            else
            {
                c.DisplayName = c.Name;
                c.AssignLabel = c.Name;
            }
        }

        // Roots first, then children-of-that-root right after each root.
        List<ProductCategory> ordered = new(rows.Count);
        // A ParentId of 0 is also treated as a root, since no parent lookup can match it.
        foreach (ProductCategory root in rows.Where(c => c.ParentId == null || c.ParentId == 0)
                                              .OrderBy(c => c.SortOrder)
                                              .ThenBy(c => c.Name))
        {
            ordered.Add(root);
            // Only one level is nested: a grandchild is placed by the final append, not under its
            // own parent.
            ordered.AddRange(rows.Where(c => c.ParentId == root.Id)
                                 .OrderBy(c => c.SortOrder)
                                 .ThenBy(c => c.Name));
        }

        // Defensive: append anything still orphaned (parent exists but root not active, etc.)
        foreach (ProductCategory orphan in rows.Where(c => ordered.All(o => o.Id != c.Id))
                                                .OrderBy(c => c.SortOrder)
                                                .ThenBy(c => c.Name))
        {
            ordered.Add(orphan);
        }

        return ordered;
    }
}
