/*
 * Brings the ProductCategories table in line with the static nail-supply taxonomy, then moves
 * products into it and deactivates unused stray categories. EnsureAsync upserts every root and
 * child, matching rows by slug and then by name, and saves. It then reloads the rows to set each
 * child's parent and sort order, because newly added roots have no Id before the first save.
 * RemapProductsAsync finishes with its own save, for three saves in all.
 */
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Services;

public static class CategoryTaxonomyService
{
    public static async Task EnsureAsync(SalonDbContext db, CancellationToken cancellationToken = default)
    {
        var rows = await db.ProductCategories.ToListAsync(cancellationToken).ConfigureAwait(false);
        // The lookups are case-insensitive, and when several rows share a slug or name, the first
        // loaded row wins.
        var bySlug = rows.Where(c => !string.IsNullOrWhiteSpace(c.Slug))
            .GroupBy(c => c.Slug!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byName = rows.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var r in NailSupplyCategoryTaxonomy.Roots)
        {
            // Roots are passed a null parent, so any existing ParentId on a root row is left as it
            // was.
            var root = Upsert(r, null, r.SortOrder);
            var i = 1;
            foreach (var child in r.Children)
                Upsert(child, root.Id > 0 ? root.Id : null, i++);
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Reload parent ids after save so children link correctly.
        rows = await db.ProductCategories.ToListAsync(cancellationToken).ConfigureAwait(false);
        bySlug = rows.Where(c => !string.IsNullOrWhiteSpace(c.Slug))
            .GroupBy(c => c.Slug!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var r in NailSupplyCategoryTaxonomy.Roots)
        {
            // Nodes whose rows cannot be found by slug are skipped. Child sort order is renumbered
            // from 1 in taxonomy order, as in the first pass.
            if (!bySlug.TryGetValue(r.Slug, out var root)) continue;
            var i = 1;
            foreach (var child in r.Children)
            {
                if (!bySlug.TryGetValue(child.Slug, out var row)) continue;
                row.ParentId = root.Id;
                row.SortOrder = i++;
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await RemapProductsAsync(db, cancellationToken).ConfigureAwait(false);

        // Matches by slug first and falls back to a case-insensitive name match, in which case the
        // row takes the node's slug. Otherwise it adds a new row with a 32-hex-digit SyncId. Both
        // lookups are updated so later nodes with the same slug or name reuse this row instead of
        // adding another.
        ProductCategory Upsert(
            NailSupplyCategoryTaxonomy.Node node,
            int? parentId,
            int sort)
        {
            if (!bySlug.TryGetValue(node.Slug, out var row)
                && byName.TryGetValue(node.Name, out row))
            {
                row.Slug = node.Slug;
            }

            if (row == null)
            {
                row = new ProductCategory { SyncId = Guid.NewGuid().ToString("N") };
                db.ProductCategories.Add(row);
                rows.Add(row);
            }

            row.Name = node.Name;
            row.Slug = node.Slug;
            row.Description = node.Description;
            // A null or non-positive parent id keeps the row's current parent.
            row.ParentId = parentId is > 0 ? parentId : row.ParentId;
            row.SortOrder = sort;
            row.IsActive = true;
            row.UpdatedAt = DateTime.UtcNow;
            bySlug[node.Slug] = row;
            byName[node.Name] = row;
            return row;
        }
    }

    private static async Task RemapProductsAsync(SalonDbContext db, CancellationToken cancellationToken)
    {
        var cats = await db.ProductCategories.ToListAsync(cancellationToken).ConfigureAwait(false);
        var bySlug = cats.Where(c => !string.IsNullOrWhiteSpace(c.Slug))
            .GroupBy(c => c.Slug!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byId = cats.ToDictionary(c => c.Id);
        // Leaf slugs are the children of the roots; products already in one of them stay there
        // unless a catch-all rule below applies.
        var leafSlugs = NailSupplyCategoryTaxonomy.Roots
            .SelectMany(r => r.Children)
            .Select(c => c.Slug)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Products whose CloudId is "__OPEN_ITEM__" are never reclassified, and they also do not
        // count as users when categories are deactivated below.
        var products = await db.Products
            .Where(p => p.CloudId != "__OPEN_ITEM__")
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var product in products)
        {
            var legacyName = product.CategoryId.HasValue && byId.TryGetValue(product.CategoryId.Value, out var legacy)
                ? legacy.Name
                : null;
            var currentSlug = product.CategoryId.HasValue && byId.TryGetValue(product.CategoryId.Value, out var cur)
                ? cur.Slug
                : null;
            // The classifier receives the product's name, its SKU and its current category name. A
            // null proposal, or a slug with no row, leaves the product untouched.
            var proposed = PosCategoryClassifier.Classify(product.Name, product.Sku, legacyName);
            if (proposed == null || !bySlug.TryGetValue(proposed, out var match)) continue;
            // For example, a product in "furniture-chairs" proposed for "furniture-pedi-chairs"
            // moves, while one already in any other leaf stays.
            var migrateOff =
                string.IsNullOrWhiteSpace(currentSlug)
                || !leafSlugs.Contains(currentSlug)
                || ShouldMigrateCatchAll(currentSlug, proposed);
            if (!migrateOff) continue;
            if (product.CategoryId != match.Id)
                product.CategoryId = match.Id;
        }

        var activeSlugs = NailSupplyCategoryTaxonomy.AllNodes()
            .Select(n => n.Slug)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Categories outside the taxonomy, or with a blank slug, are deactivated only when no
        // loaded product points at them. Taxonomy categories are not touched here.
        var usedCatIds = products.Where(p => p.CategoryId > 0).Select(p => p.CategoryId!.Value).ToHashSet();
        foreach (var c in cats)
        {
            if (string.IsNullOrWhiteSpace(c.Slug) || !activeSlugs.Contains(c.Slug))
                if (!usedCatIds.Contains(c.Id))
                    c.IsActive = false;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the broad leaves that may give up products to a narrower proposal. The same slug, or
    /// any pair not listed, returns false.
    /// </summary>
    private static bool ShouldMigrateCatchAll(string currentSlug, string proposedSlug)
    {
        if (string.Equals(currentSlug, proposedSlug, StringComparison.OrdinalIgnoreCase))
            return false;
        if (currentSlug.Equals("nail-care-treatments", StringComparison.OrdinalIgnoreCase)
            && proposedSlug.StartsWith("pedi-", StringComparison.OrdinalIgnoreCase))
            return true;
        if (currentSlug.Equals("furniture-chairs", StringComparison.OrdinalIgnoreCase)
            && proposedSlug.Equals("furniture-pedi-chairs", StringComparison.OrdinalIgnoreCase))
            return true;
        if (currentSlug.Equals("nail-art-chrome-glitter", StringComparison.OrdinalIgnoreCase)
            && proposedSlug.Equals("nail-polish-gel-colors", StringComparison.OrdinalIgnoreCase))
            return true;
        // "tools-implements" yields to any other "tools-" slug, but not to itself.
        if (currentSlug.Equals("tools-implements", StringComparison.OrdinalIgnoreCase)
            && proposedSlug.StartsWith("tools-", StringComparison.OrdinalIgnoreCase)
            && !proposedSlug.Equals("tools-implements", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }
}
