/*
 * Recognizes one fixed test salon and its credentials, so sign-in and OTP steps can be answered on
 * the device, and builds an always-active Pro profile for it. IsTesterStore gates every other
 * check. Matches adds checks on username, passcode and phone, and compares passcode and phone by
 * their digits only. TryHandleOtpRequest returns true for any request that names the test store,
 * and its accepted output tells a full match apart from a hint.
 */
namespace dalsaNo.Services.Subscription;

/// <summary>
/// Microsoft Store certification tester — bypasses cloud HQ and SMS.
/// Salon ID "MSSTORE", user storetester, phone (555) 000-1234, passcode 2468.
/// </summary>
public static class StoreTesterAccounts
{
    public const string StoreId = "MSSTORE";
    public const string Username = "storetester";
    public const string Phone = "5550001234";
    public const string Passcode = "2468";
    public const string CredentialsHintMessage =
        "MSSTORE is for Microsoft Store testing only. Use username storetester, phone 5550001234, and passcode 2468. No SMS is sent — OTP code is 2468.";

    public static bool IsTesterStore(string? storeId) =>
        string.Equals((storeId ?? string.Empty).Trim(), StoreId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares digits only, by suffix in either direction: "+1 (555) 000-1234" gives 15550001234,
    /// which ends with the expected digits, and a short tail such as "1234" also matches; blank or
    /// digit-free input never matches.
    /// </summary>
    public static bool IsTesterPhone(string? phone)
    {
        var digits = Digits(phone);
        if (string.IsNullOrWhiteSpace(digits))
            return false;
        var expected = Digits(Phone);
        return digits == expected
               || digits.EndsWith(expected, StringComparison.Ordinal)
               || expected.EndsWith(digits, StringComparison.Ordinal);
    }

    public static bool Matches(string? storeId, string? username, string? phone, string? passcode)
    {
        if (!IsTesterStore(storeId))
            return false;
        if (!string.Equals((username ?? string.Empty).Trim(), Username, StringComparison.OrdinalIgnoreCase))
            return false;
        // Non-digits are removed before the comparison, so "24-68" passes.
        if (!string.Equals(Digits(passcode), Passcode, StringComparison.Ordinal))
            return false;
        return IsTesterPhone(phone);
    }

    /// <summary>Handled on-device so Microsoft reviewers never wait on SMS.</summary>
    public static bool TryHandleOtpRequest(
        string? storeId,
        string? username,
        string? phone,
        string? passcode,
        out bool accepted,
        out string message)
    {
        accepted = false;
        message = string.Empty;
        // False tells the caller to handle the request normally; true means it was answered here,
        // either accepted or with the credential hint.
        if (!IsTesterStore(storeId))
            return false;

        if (Matches(storeId, username, phone, passcode))
        {
            accepted = true;
            message = "Tester verified. Use code 2468 (no SMS). Then tap Verify.";
            return true;
        }

        message = CredentialsHintMessage;
        return true;
    }

    /// <summary>
    /// Trial end and period end are both ten years out, with MaxStaff at int.MaxValue and
    /// UnlimitedStaff set, so no date or staff cap limits this profile.
    /// </summary>
    public static SalonSubscriptionProfile BuildProProfile()
    {
        var plan = SalonPlanCatalog.Pro;
        var now = DateTime.UtcNow;
        return new SalonSubscriptionProfile
        {
            Status = "active",
            Plan = plan.Key,
            Tier = plan.Key,
            TrialEndsAtUtc = now.AddYears(10),
            CurrentPeriodEndUtc = now.AddYears(10),
            GraceEndsAtUtc = null,
            LastSyncUtc = now,
            IsPaused = false,
            IsTrialActive = false,
            IsPackageAcknowledged = true,
            DevicesAllowed = plan.DevicesAllowed,
            MaxStaff = int.MaxValue,
            UnlimitedStaff = true,
            BillingPortalUrl = SalonSubscriptionProfile.DefaultBillingPortalUrl,
            SubscriptionId = "store-tester-salon"
        };
    }

    /// <summary>
    /// Keeps only digit characters and returns an empty string for null.
    /// </summary>
    private static string Digits(string? value) =>
        new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
