using dalsaNo.Helpers;

namespace dalsaNo.Models;

/// <summary>
/// A person the shop serves with a tracked wallet: a regular, a phone name, a VIP.
/// The balance fields hold loyalty points earned at the till, store credit and a
/// house account owed; their movements are recorded in <see cref="CustomerLedger"/>.
/// </summary>
public class Customer
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }

    /// <summary>Mailing address / ship-to — used on commercial invoices.</summary>
    public string? Address { get; set; }

    // The wallet.
    public decimal LoyaltyPoints { get; set; }
    public decimal StoreCredit { get; set; }
    /// <summary>Amount owed on the house account.</summary>
    public decimal HouseBalance { get; set; }

    /// <summary>Max owing allowed on the house account.</summary>
    public decimal CreditLimit { get; set; }

    // CRM fields — nullable because a row is usually a walk-in first
    // and only fills these in as the shop learns its customers.
    public decimal LifetimeSpend { get; set; }
    public int VisitCount { get; set; }
    public DateTime? Birthday { get; set; }
    public CustomerTier Tier { get; set; }
    public bool MarketingOptIn { get; set; } = true;
    public string? PreferredContact { get; set; } = "SMS";

    /// <summary>Resale / wholesale certificate number — only used on the Wholesale tier.</summary>
    public string? TaxExemptNumber { get; set; }
    /// <summary>Copy of the resale certificate, scanned or photographed (a path on this PC).</summary>
    public string? TaxExemptImagePath { get; set; }
    /// <summary>When the certificate expires.</summary>
    public DateTime? TaxExemptExpiresAt { get; set; }

    /// <summary>Days between ringing the ticket and the house-account money coming due.</summary>
    public int TermsDays { get; set; } = 30;

    public bool IsActive { get; set; } = true;
    public DateTime? LastVisitUtc { get; set; }

    public string SyncId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // ---------------------------------------------------------------
    // Display helpers
    // ---------------------------------------------------------------
    public string TierLabel => Tier switch
    {
        CustomerTier.Vip => "VIP",
        CustomerTier.Wholesale => "Wholesale",
        _ => "Regular",
    };

    /// <summary>
    /// Inactive customers read "Off" regardless of tier.
    /// </summary>
    public string StatusLabel => IsActive ? TierLabel : "Off";

    public string PhoneLabel => string.IsNullOrWhiteSpace(Phone) ? "No phone" : Phone!;

    // ---- card-grid / detail display (the richer POS chrome) ---------

    /// <summary>Two-letter avatar initials, from the first and last word of the name.</summary>
    public string Initials
    {
        get
        {
            // A null FullName reads as empty, so a blank or missing name shows "?" rather than
            // throwing.
            var name = (FullName ?? string.Empty).Trim();
            if (name.Length == 0) return "?";
            // RemoveEmptyEntries keeps double spaces from producing an empty word, so parts[0][0]
            // and parts[^1][0] always exist; "Ana Maria Lopez" gives "AL".
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
            // A single word gives one letter, not two: "Cher" shows "C".
            return char.ToUpperInvariant(name[0]).ToString();
        }
    }

    /// <summary>Last visit, in plain words — never raw UTC, never a blank.</summary>
    public string LastVisitLabel
    {
        get
        {
            // With no visit date, a non-zero VisitCount means visits happened but the date was
            // never recorded, so the label avoids claiming "Never in".
            if (LastVisitUtc is not { } visited)
                return VisitCount != 0 ? "Visit date unknown" : "Never in";

            var local = visited.ToLocalTime();
            // Compares calendar dates in local time, so a visit at 11pm yesterday counts as 1 day
            // even if under 24 hours ago.
            var days = (DateTime.Today - local.Date).Days;
            // Zero or negative days, such as a clock set behind a synced timestamp, both read as
            // today; 60 days and beyond switch to a dated label.
            return days switch
            {
                <= 0 => "In today",
                1 => "In yesterday",
                < 60 => $"Last in {days} days ago",
                _ => $"Last in {local:MMM d, yyyy}",
            };
        }
    }

    /// <summary>
    /// The wallet, flattened for a card: always points and store credit — so a fresh,
    /// zero-everything customer reads "0 pts  ·  $0.00 credit", not a dash — with house
    /// credit limit (if any) and owing when it exists.
    /// </summary>
    public string WalletLabel
    {
        get
        {
            var parts = new List<string>();
            // The owed part comes first and only when positive; a credit limit is shown only
            // alongside a balance, e.g. "$40.00 owed of $200.00".
            if (HouseBalance > 0m)
                parts.Add(CreditLimit > 0m ? $"{HouseBalance:C} owed of {CreditLimit:C}" : $"{HouseBalance:C} owed");
            // Points are rounded to whole numbers for display: 12.6 shows as "13 pts".
            parts.Add($"{LoyaltyPoints:0} pts");
            parts.Add($"{StoreCredit:C} credit");
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// A tiny threshold rather than zero, so rounding residue on the house account does not show as
    /// owing.
    /// </summary>
    public bool HasHouseBalance => HouseBalance > 0.001m;

    public string OwedLabel => HasHouseBalance ? $"Owes {HouseBalance:C}" : string.Empty;

    /// <summary>
    /// Pluralises by count: 1 reads "1 visit", 3 reads "3 visits".
    /// </summary>
    public string SpendLabel => VisitCount != 0
        ? $"{VisitCount} visit{(VisitCount == 1 ? "" : "s")}  ·  {LifetimeSpend:C} lifetime"
        : "No tickets yet";

    /// <summary>How birthdays read everywhere else — never the raw "2024-05-10 00:00".</summary>
    public string BirthdayLabel => Birthday is { } birthday ? birthday.ToString("MMM d") : "No birthday";

    /// <summary>True when a resale / tax-exempt certificate number is on file.</summary>
    public bool HasTaxCertificate => WholesaleCheckout.HasCertificate(this);

    /// <summary>True when the next sale should drop sales tax — see <see cref="WholesaleCheckout.CanApply"/>.</summary>
    public bool CanWholesaleCheckout => WholesaleCheckout.CanApply(this);

    /// <summary>Short badge for card rows so non-taxable orders are obvious.</summary>
    public string TaxCertLabel =>
        Tier != CustomerTier.Wholesale ? string.Empty
        : WholesaleCheckout.CertificateExpired(this) ? "Tax cert expired"
        : !string.IsNullOrWhiteSpace(TaxExemptNumber) ? "Tax cert " + TaxExemptNumber.Trim()
        : HasTaxCertificate ? "Tax cert on file"
        : "Needs tax certificate";

    /// <summary>Haven't come in for 60 days (or, never in, created over 60 days ago).</summary>
    public bool IsLapsed => LastVisitUtc is { } visited
        ? visited < DateTime.UtcNow.AddDays(-60)
        : CreatedAt < DateTime.UtcNow.AddDays(-60);

    /// <summary>Birthday within 21 days, comparing month/day only.</summary>
    public bool IsBirthdaySoon
    {
        get
        {
            if (Birthday is not { } birthday) return false;
            // Uses this year's occurrence of the month/day; the birth year itself is ignored.
            var year = DateTime.Today.Year;
            // Feb 29 doesn't exist most years — falls back to Feb 28.
            var day = Math.Min(birthday.Day, DateTime.DaysInMonth(year, birthday.Month));
            var target = new DateTime(year, birthday.Month, day);
            var daysUntil = (target.Date - DateTime.Today).Days;
            // A birthday already passed this year wraps to next year, e.g. Jan 5 seen on Dec 20
            // gives -349 + 365 = 16 days, so it counts as soon.
            if (daysUntil < 0) daysUntil += DateTime.IsLeapYear(year) ? 366 : 365;
            return daysUntil <= 21;
        }
    }

    /// <summary>
    /// Falls back to "SMS" when the preferred channel is blank, matching the property's default.
    /// </summary>
    public string ContactLabel => string.IsNullOrWhiteSpace(PreferredContact) ? "SMS" : PreferredContact!;
}
