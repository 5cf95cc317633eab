using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>Store-level payment rail settings (JSON in <c>AppSetting.Key = payment_rails</c>).
/// Zelle / Cash App / Venmo need only the recipient's account name — the customer scans to pay.</summary>
public sealed class PaymentRailsConfig
{
    /// <summary>
    /// Stored as typed; Handle trims them and strips leading sigils.
    /// </summary>
    public string? ZelleHandle { get; set; }
    public string? CashAppCashtag { get; set; }
    public string? VenmoUsername { get; set; }

    /// <summary>Stripe secret key.</summary>
    public string? StripeSecretKey { get; set; }

    /// <summary>Stripe Terminal reader id.</summary>
    public string? StripeReaderId { get; set; }

    /// <summary>Stripe Connect account for connected-account charges.</summary>
    public string? StripeConnectAccountId { get; set; }

    /// <summary>
    /// Derived, so it is kept out of the stored JSON.
    /// </summary>
    [JsonIgnore]
    public bool HasCardReader => !string.IsNullOrWhiteSpace(StripeSecretKey) && !string.IsNullOrWhiteSpace(StripeReaderId);

    /// <summary>
    /// Empty, null-result or malformed JSON all give an empty config, so a bad setting disables the
    /// rails instead of throwing.
    /// </summary>
    public static PaymentRailsConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new PaymentRailsConfig();
        try { return JsonSerializer.Deserialize<PaymentRailsConfig>(json) ?? new PaymentRailsConfig(); }
        catch { return new PaymentRailsConfig(); }
    }

    /// <summary>
    /// HasCardReader is not written because of JsonIgnore.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Leading "$" and "@" are removed here so PayLink can add its own form; methods without a rail
    /// return null.
    /// </summary>
    public string? Handle(PaymentMethod method) => method switch
    {
        PaymentMethod.Zelle => Clean(ZelleHandle),
        PaymentMethod.CashApp => Clean(CashAppCashtag)?.TrimStart('$'),
        PaymentMethod.Venmo => Clean(VenmoUsername)?.TrimStart('@'),
        _ => null
    };

    /// <summary>A link that opens the recipient's app/site with the amount pre-filled. Zelle has no
    /// public deep link, so it returns the bare handle for the customer to type.</summary>
    public string? PayLink(PaymentMethod method, decimal amount, string storeName)
    {
        // No handle means no link, for every method.
        var handle = Handle(method);
        if (string.IsNullOrWhiteSpace(handle)) return null;
        // Invariant culture keeps a dot decimal separator; 12.5 becomes "12.50".
        var amt = amount.ToString("0.00", CultureInfo.InvariantCulture);
        // A blank store name becomes "Store", and spaces are escaped, so "Nail Shop" becomes
        // "Nail%20Shop".
        var note = Uri.EscapeDataString(string.IsNullOrWhiteSpace(storeName) ? "Store" : storeName.Trim());
        return method switch
        {
            PaymentMethod.Venmo => $"https://venmo.com/{Uri.EscapeDataString(handle)}?txn=pay&amount={amt}&note={note}",
            PaymentMethod.CashApp => $"https://cash.app/${Uri.EscapeDataString(handle)}/{amt}",
            PaymentMethod.Zelle => handle,
            _ => null
        };
    }

    /// <summary>
    /// Whitespace-only values count as unset.
    /// </summary>
    private static string? Clean(string? value)
    {
        var s = (value ?? "").Trim();
        return s.Length == 0 ? null : s;
    }
}
