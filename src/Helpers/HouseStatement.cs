using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// The VIP house account (debit): what a customer owes the store, its limit and the statement.
/// </summary>
public static class HouseStatement
{
    /// <summary>A limit of zero or less means no limit.</summary>
    public static bool ExceedsLimit(Customer customer, decimal newDebit) =>
        customer.CreditLimit > 0m && customer.HouseBalance + Math.Max(0m, newDebit) > customer.CreditLimit + 0.001m;

    /// <summary>
    /// A payment (negative debit) counts as zero. The room left never goes below zero.
    /// </summary>
    public static string LimitMessage(Customer customer, decimal newDebit) =>
        $"{customer.FullName} would owe {customer.HouseBalance + Math.Max(0m, newDebit):C}, over the {customer.CreditLimit:C} limit. " +
        $"Room left {Math.Max(0m, customer.CreditLimit - customer.HouseBalance):C}.";

    /// <summary>Balance, due date by the customer's terms, and the last charge and payment.</summary>
    public static string Summary(Customer customer, IEnumerable<CustomerLedger> ledger, DateTime today)
    {
        // Only Debit entries, newest first, so FirstOrDefault below finds the latest charge and
        // payment.
        var house = ledger.Where(l => l.Kind == CustomerLedgerKind.Debit).OrderByDescending(l => l.CreatedAt).ToList();
        // 0.001 absorbs rounding: a balance of 0.0005 counts as paid.
        if (customer.HouseBalance <= 0.001m && house.Count == 0)
            return "No house account balance.";
        var parts = new List<string> { customer.HouseBalance > 0.001m ? $"Owes {customer.HouseBalance:C}" : "Paid up" };
        if (customer.CreditLimit > 0m) parts.Add($"limit {customer.CreditLimit:C}");
        // Positive amounts are charges; negative amounts are payments.
        var lastCharge = house.FirstOrDefault(l => l.Amount > 0m);
        var lastPay = house.FirstOrDefault(l => l.Amount < 0m);
        if (lastCharge is not null && customer.HouseBalance > 0.001m)
        {
            // Due = the last charge's date plus TermsDays, with negative terms treated as 0. A
            // charge on day 1 with 30-day terms is due on day 31.
            var due = lastCharge.CreatedAt.Date.AddDays(Math.Max(0, customer.TermsDays));
            parts.Add(due < today.Date ? $"past due since {due:MMM d}" : $"due {due:MMM d}");
        }
        if (lastPay is not null) parts.Add($"last paid {Math.Abs(lastPay.Amount):C} on {lastPay.CreatedAt:MMM d}");
        return string.Join("  ·  ", parts);
    }

    /// <summary>Text lines of a printed statement: store, customer, house lines and the balance.</summary>
    public static IReadOnlyList<string> PrintLines(Customer customer, IEnumerable<CustomerLedger> ledger,
        SalonSettings settings, DateTime today)
    {
        var lines = new List<string>
        {
            string.IsNullOrWhiteSpace(settings.SalonName) ? "Store" : settings.SalonName.Trim(),
            "STATEMENT",
            today.ToString("D"),
            "--------------------------------",
            customer.FullName,
        };
        if (!string.IsNullOrWhiteSpace(customer.Phone)) lines.Add(customer.Phone!);
        if (!string.IsNullOrWhiteSpace(customer.Address)) lines.Add(customer.Address!);
        lines.Add("--------------------------------");
        // The statement lists entries oldest first, the reverse of Summary.
        foreach (var row in ledger.Where(l => l.Kind == CustomerLedgerKind.Debit).OrderBy(l => l.CreatedAt))
            lines.Add($"{row.CreatedAt:MM/dd} {row.NoteLabel}  {row.AmountLabel}");
        lines.Add("--------------------------------");
        lines.Add($"Balance owed {customer.HouseBalance:C}");
        if (customer.CreditLimit > 0m) lines.Add($"Credit limit {customer.CreditLimit:C}");
        lines.Add(Summary(customer, ledger, today));
        return lines;
    }
}
