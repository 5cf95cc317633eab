using System.Text.Json;
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// One place that names and filters the checkout payment methods.
/// Store Settings records which methods this shop accepts; the checkout panel and the
/// multi-tender breakdown only ever show those methods.
/// </summary>
public static class CheckoutPayments
{
    /// <summary>Every payment method, in enum order.</summary>
    public static readonly IReadOnlyList<PaymentMethod> All = Enum.GetValues<PaymentMethod>();

    /// <summary>Phone funding sources a confirmation can be recorded against.</summary>
    public static readonly IReadOnlyList<PaymentMethod> PhonePays = new[]
    {
        PaymentMethod.Zelle,
        PaymentMethod.CashApp,
        PaymentMethod.Venmo
    };

    /// <summary>
    /// Methods without a friendly label show their enum name.
    /// </summary>
    public static string Name(PaymentMethod method) => method switch
    {
        PaymentMethod.GiftCard => "Gift card",
        PaymentMethod.StoreCredit => "Store credit",
        PaymentMethod.HouseAccount => "VIP debit",
        PaymentMethod.Check => "Check",
        PaymentMethod.CashApp => "Cash App",
        PaymentMethod.Zelle => "Zelle",
        PaymentMethod.Venmo => "Venmo",
        _ => method.ToString()
    };

    public static bool IsPhonePay(PaymentMethod method) => PhonePays.Contains(method);

    /// <summary>
    /// The two tenders a clerk uses all day. Everything else - gift card, store credit,
    /// VIP debit, bank check and the phone wallets - lives in the More menu, so the main
    /// row stays large enough to tap.
    /// </summary>
    public static bool IsPrimary(PaymentMethod method) =>
        method == PaymentMethod.Cash || method == PaymentMethod.Card;

    /// <summary>
    /// Primary tenders in their enum order.
    /// Falls back to the first two tenders so a store set up for anything other
    /// than cash / card still gets a usable row.
    /// </summary>
    public static IReadOnlyList<PaymentMethod> PrimaryOf(IReadOnlyList<PaymentMethod> methods)
    {
        var primary = methods
            .Where(IsPrimary)
            .OrderBy(m => (int)m)
            .ToList();
        // With neither cash nor card enabled, the first two enabled methods in the given order
        // become the main row.
        if (primary.Count == 0) primary = methods.Take(2).ToList();
        return primary;
    }

    /// <summary>Every tender that is not in the primary row - the More menu rows.</summary>
    public static IReadOnlyList<PaymentMethod> MoreOf(IReadOnlyList<PaymentMethod> methods)
    {
        var primary = PrimaryOf(methods);
        // Recomputes the primary row with the same fallback, so main and More rows never overlap
        // and together cover every enabled method.
        return methods.Where(m => !primary.Contains(m)).ToList();
    }

    /// <summary>True for card and phone wallet tenders.</summary>
    public static bool IsRecordedPay(PaymentMethod method) =>
        method == PaymentMethod.Card || IsPhonePay(method);

    /// <summary>Only an active VIP customer with a complete phone number can be charged house.</summary>
    public static bool CanChargeHouse(Customer? customer) =>
        customer is not null && customer.IsActive && customer.Tier == CustomerTier.Vip &&
        PhoneNumbers.IsComplete(customer.Phone);

    /// <summary>Reads the <c>EnabledPaymentMethods</c> setting. Anything unreadable or empty means every method.</summary>
    public static IReadOnlyList<PaymentMethod> Enabled(string? json)
    {
        // Blank settings mean every method, so an unconfigured store can still take payment.
        if (string.IsNullOrWhiteSpace(json)) return All;
        try
        {
            var names = JsonSerializer.Deserialize<List<string>>(json);
            if (names is null || names.Count == 0) return All;

            var parsed = new List<PaymentMethod>();
            foreach (var name in names)
            {
                // Unknown names are skipped and duplicates dropped; the order written in the
                // setting is kept.
                if (TryParse(name, out var method) && !parsed.Contains(method)) parsed.Add(method);
            }
            // A list with no readable names also falls back to every method rather than leaving
            // checkout with none.
            return parsed.Count == 0 ? All : parsed;
        }
        catch
        {
            return All;
        }
    }

    public static string ToJson(IEnumerable<PaymentMethod> methods)
    {
        var names = methods.Distinct().OrderBy(m => (int)m).Select(m => m.ToString()).ToList();
        // Never writes an empty list; cash stands in, because Enabled would read an empty list as
        // every method.
        if (names.Count == 0) names.Add(nameof(PaymentMethod.Cash));
        return JsonSerializer.Serialize(names);
    }

    /// <summary>
    /// Case-, space- and dash-insensitive parse. "Cash App", "Cash App Pay" and "Square Cash"
    /// are all read as the CashApp method.
    /// </summary>
    public static bool TryParse(string? text, out PaymentMethod method)
    {
        var value = (text ?? string.Empty).Trim();
        // On failure method is set to Cash only to satisfy the out parameter; callers must check
        // the return value.
        if (value.Length == 0) { method = PaymentMethod.Cash; return false; }

        // Stripping spaces and dashes lets spellings like "Gift card" or "store-credit" match enum
        // names.
        var nospace = value.Replace(" ", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
        if (nospace.Equals("CashApp", StringComparison.OrdinalIgnoreCase) ||
            nospace.Equals("CashAppPay", StringComparison.OrdinalIgnoreCase) ||
            nospace.Equals("SquareCash", StringComparison.OrdinalIgnoreCase))
        {
            method = PaymentMethod.CashApp;
            return true;
        }

        // Enum.TryParse also accepts numeric strings, so "2" parses to whatever member has that
        // value.
        if (Enum.TryParse(nospace, ignoreCase: true, out method)) return true;
        method = PaymentMethod.Cash;
        return false;
    }
}
