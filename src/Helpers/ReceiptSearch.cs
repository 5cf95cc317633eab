using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// Finds orders paid (or created) inside a date window. A query of seven or more digits and no
/// letters is treated as a phone number; any other query matches order number, customer name
/// or the digits of the customer's phone.
/// </summary>
public static class ReceiptSearch
{
    public static bool IsPhoneQuery(string? query)
    {
        string raw = (query ?? string.Empty).Trim();
        if (raw.Length == 0) return false;
        if (raw.Any(char.IsLetter)) return false;

        string digits = new(raw.Where(char.IsDigit).ToArray());
        return digits.Length >= 7;
    }

    /// <summary>
    /// Compares only the digits of the stored phone: a match when either digit string
    /// contains the other (at least four digits on both sides).
    /// </summary>
    public static bool PhoneMatches(string? phone, string digits)
    {
        // Fewer than four digits on either side never matches, which keeps short fragments like an
        // area code from hitting most customers.
        if (digits.Length < 4 || string.IsNullOrWhiteSpace(phone)) return false;

        string stored = new(phone.Where(char.IsDigit).ToArray());
        return stored.Length >= 4 &&
               (stored.Contains(digits, StringComparison.Ordinal) ||
                digits.Contains(stored, StringComparison.Ordinal) ||
                stored.EndsWith(digits, StringComparison.Ordinal) ||
                digits.EndsWith(stored, StringComparison.Ordinal));
    }

    public static IReadOnlyList<SaleOrder> Filter(IEnumerable<SaleOrder> orders,
        DateTime from, DateTime toExclusive, string? query, int take)
    {
        string raw = (query ?? string.Empty).Trim();
        string digits = new(raw.Where(char.IsDigit).ToArray());
        bool phoneQuery = IsPhoneQuery(raw);

        // take below 1 becomes 1 and above 200 becomes 200, so a zero or negative limit still
        // returns one order.
        take = Math.Clamp(take, 1, 200);

        IEnumerable<SaleOrder> scoped = orders.Where(order =>
        {
            // Unpaid orders fall back to their creation time for the date window.
            DateTime when = order.PaidAt ?? order.CreatedAt;
            // The upper bound is exclusive, so passing midnight of the next day covers the whole
            // last day.
            return when >= from && when < toExclusive;
        });

        if (phoneQuery)
            scoped = scoped.Where(order => PhoneMatches(order.Customer?.Phone, digits));
        else if (raw.Length > 0)
        {
            scoped = scoped.Where(order =>
                (!string.IsNullOrWhiteSpace(order.OrderNumber) &&
                 order.OrderNumber.Contains(raw, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(order.Customer?.FullName) &&
                 order.Customer!.FullName.Contains(raw, StringComparison.OrdinalIgnoreCase)) ||
                PhoneMatches(order.Customer?.Phone, digits));
        }

        // No ordering is applied here; results come back in the order the source supplies them.
        return scoped.Take(take).ToList();
    }
}
