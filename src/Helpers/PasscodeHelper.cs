/*
 * Validates four-digit staff passcodes, then checks them against staff records or allocates new
 * ones by comparing hashes from the seed-data hasher without regard to case.
 */
using dalsaNo.Data;
using dalsaNo.Models;

namespace dalsaNo.Helpers;

public static class PasscodeHelper
{
    public static string Hash(string passcode) => SeedData.HashPasscode(passcode);

    public static bool IsFourDigit(string passcode) =>
        !string.IsNullOrWhiteSpace(passcode) && passcode.Length == 4 && passcode.All(char.IsDigit);

    /// <summary>
    /// Only staff whose Id equals excludeEmployeeId are skipped. Pass the edited employee's Id so
    /// that their own current passcode is not reported as taken.
    /// </summary>
    public static bool IsTaken(string passcode, IEnumerable<Employee> staff, int? excludeEmployeeId = null)
    {
        var hash = Hash(passcode);
        return staff.Any(e =>
            e.Id != excludeEmployeeId &&
            string.Equals(e.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>First 4-digit PIN from 2100–9999 not already assigned to staff.</summary>
    public static string SuggestUnused(IEnumerable<Employee> staff, int start = 2100)
    {
        var used = staff.Select(e => e.PasscodeHash).Where(h => !string.IsNullOrWhiteSpace(h))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each candidate is hashed, and HashSet.Add returns false when that hash is already in
        // use, so the first free number wins; an unused 2100 returns "2100". A start below 1000 is
        // zero-padded by D4.
        for (var n = start; n <= 9999; n++)
        {
            var candidate = n.ToString("D4");
            if (used.Add(Hash(candidate)))
                return candidate;
        }

        throw new InvalidOperationException("No unused 4-digit passcodes remain.");
    }
}
