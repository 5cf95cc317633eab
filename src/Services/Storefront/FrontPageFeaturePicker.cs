/*
 * Picks which product keys and category names the customer front page features in a given week.
 * The section name and the week's start date are hashed into a seed, so the same inventory,
 * section and week give the same pick, and a new week reshuffles. Products are shuffled with that
 * seed and chosen one per brand first, with repeat brands filling any slots left over. Categories
 * are ranked by brand variety and then rotated by the seed.
 */
using System.Security.Cryptography;
using System.Text;
using dalsaNo.Helpers;

namespace dalsaNo.Services.Storefront;

public sealed record FrontPageCandidate(
    string Key,
    string Name,
    string Brand,
    string? Category,
    DateTime? CreatedAt,
    bool OnOffer);

/// <summary>
/// Deterministic weekly feature pick for the customer front page. Brands are spread
/// first, and the pick is stable for the whole week.
/// </summary>
public static class FrontPageWeekPick
{
    public const string Arrivals = "arrivals";
    public const string Offers = "offers";
    public const string Trending = "trending";

    /// <summary>
    /// The key is the week's start date as text, so every day of one week maps to the same key and
    /// seed.
    /// </summary>
    public static string WeekKey(DateTime day, string? weekStartsOn) =>
        WeekCalendar.StartOfWeek(day, weekStartsOn).ToString("yyyy-MM-dd");

    public static DateTime NextWeekStart(DateTime day, string? weekStartsOn) =>
        WeekCalendar.StartOfWeek(day, weekStartsOn).AddDays(7);

    public static IReadOnlyList<string> PickProducts(
        IReadOnlyList<FrontPageCandidate> inventory,
        int count,
        string section,
        string weekKey,
        DateTime today)
    {
        // Counts are clamped to 1–20, so zero or a negative count still asks for one pick.
        var n = Math.Clamp(count, 1, 20);
        var pool = Eligible(inventory).ToList();

        // Section names are compared case-insensitively. Any other name, including Trending, uses
        // the whole eligible pool.
        if (string.Equals(section, Offers, StringComparison.OrdinalIgnoreCase))
            pool = pool.Where(row => row.OnOffer).ToList();
        else if (string.Equals(section, Arrivals, StringComparison.OrdinalIgnoreCase))
            pool = RecentArrivals(pool, n, today);

        // For example, the offers section when no item is on offer.
        if (pool.Count == 0) return [];

        var shuffled = Shuffle(pool, Seed(section, weekKey));
        var picked = new List<FrontPageCandidate>();
        var brands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in shuffled)
        {
            // First pass: the first item of each brand in shuffled order. Blank brands all share
            // the "Unbranded" key, so they count as one brand.
            if (!brands.Add(BrandKey(row.Brand))) continue;
            picked.Add(row);
            if (picked.Count == n) return picked.Select(row => row.Key).ToList();
        }

        // Second pass: slots are filled with items skipped for a repeat brand, in the same order.
        // A pool smaller than n returns fewer keys.
        foreach (var row in shuffled)
        {
            if (picked.Any(chosen =>
                string.Equals(chosen.Key, row.Key, StringComparison.OrdinalIgnoreCase)))
                continue;
            picked.Add(row);
            if (picked.Count == n) break;
        }
        return picked.Select(row => row.Key).ToList();
    }

    public static IReadOnlyList<string> PickCategories(
        IReadOnlyList<FrontPageCandidate> inventory,
        int count,
        string weekKey)
    {
        var n = Math.Clamp(count, 1, 3);
        // Sorted by most distinct brands, then most items, then name, which gives a full order so
        // the rotation below stays stable.
        var ranked = Eligible(inventory)
            .Where(row => !string.IsNullOrWhiteSpace(row.Category))
            .GroupBy(row => row.Category!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => (
                Name: group.Key,
                Brands: group.Select(row => BrandKey(row.Brand))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                Items: group.Count()))
            .OrderByDescending(row => row.Brands)
            .ThenByDescending(row => row.Items)
            .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (ranked.Count == 0) return [];

        // The Trending seed is reused here. For example, 5 ranked categories with a seed of 3 mod
        // 5 and n = 3 pick indexes 3, 4 and 0.
        var offset = Seed(Trending, weekKey) % ranked.Count;
        var picked = new List<string>();
        for (var i = 0; i < ranked.Count && picked.Count < n; i++)
            picked.Add(ranked[(offset + i) % ranked.Count].Name);
        return picked;
    }

    private static List<FrontPageCandidate> RecentArrivals(
        List<FrontPageCandidate> pool,
        int count,
        DateTime today)
    {
        // Kept if created within the last 90 days, boundary included; rows with no CreatedAt are
        // left out.
        var recent = pool
            .Where(row => row.CreatedAt is { } created && created.Date >= today.Date.AddDays(-90))
            .ToList();

        var recentBrands = recent.Select(row => BrandKey(row.Brand)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Recent items are used only if they cover at least min(count, 4) brands, e.g. 4 brands
        // when 6 are wanted. Otherwise the full pool is used.
        return recentBrands >= Math.Min(count, 4) ? recent : pool;
    }

    private static IEnumerable<FrontPageCandidate> Eligible(IReadOnlyList<FrontPageCandidate> inventory) =>
        inventory.Where(row => !string.IsNullOrWhiteSpace(row.Key));

    private static List<FrontPageCandidate> Shuffle(List<FrontPageCandidate> pool, int seed)
    {
        // Fisher–Yates shuffle on a copy, so the caller's list keeps its order.
        var result = pool.ToList();
        var random = new Random(seed);
        for (var index = result.Count - 1; index > 0; index--)
        {
            var other = random.Next(index + 1);
            (result[index], result[other]) = (result[other], result[index]);
        }
        return result;
    }

    private static int Seed(string section, string weekKey)
    {
        var bytes = SHA256.HashData(
            Encoding.UTF8.GetBytes($"{section.Trim().ToLowerInvariant()}|{weekKey}"));
        // The first four hash bytes are masked to a non-negative int, so the modulo in
        // PickCategories stays in range.
        return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
    }

    private static string BrandKey(string? brand) =>
        string.IsNullOrWhiteSpace(brand) ? "Unbranded" : brand.Trim();
}
