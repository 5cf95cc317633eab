using System.Linq;

namespace dalsaNo.Helpers;

/// <summary>Normalizes US/international phone input to E.164 and detects partial numbers.</summary>
public static class PhoneNumbers
{
    /// <summary>True when <paramref name="input"/> can be stored as a valid E.164 number.</summary>
    public static bool TryNormalizeE164(string? input, out string e164)
    {
        // e164 is always empty on a false return.
        e164 = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Every non-digit is dropped, so "+1 (555) 555-0123" keeps 11 digits.
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return false;

        // A leading "+" means the country code is already present, so no "+1" is added.
        if (trimmed.StartsWith('+'))
        {
            var candidate = "+" + digits;
            // The length includes "+", so 10 to 15 digits are accepted.
            if (candidate.Length >= 11 && candidate.Length <= 16)
            {
                e164 = candidate;
                return true;
            }

            return false;
        }

        // Ten bare digits are taken as a US number with no country code.
        if (digits.Length == 10)
        {
            e164 = "+1" + digits;
            return true;
        }

        // Eleven digits starting with 1 already carry the US code.
        if (digits.Length == 11 && digits[0] == '1')
        {
            e164 = "+" + digits;
            return true;
        }

        return false;
    }

    /// <summary>Digits only (no + or spaces).</summary>
    public static string Digits(string? value) =>
        new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>US number arity only.</summary>
    public static bool IsComplete(string? value)
    {
        // Letters are ignored here; IsCompleteEntry rejects them.
        var digits = Digits(value);
        return digits.Length == 10 || (digits.Length == 11 && digits[0] == '1');
    }

    /// <summary>Save-worthy entry: US arity and no letters.</summary>
    public static bool IsCompleteEntry(string? value)
    {
        var s = (value ?? string.Empty).Trim();
        if (s.Length == 0)
            return false;
        if (s.Any(char.IsLetter))
            return false;
        return IsComplete(s);
    }

    /// <summary>Format NANP as (555) 555-0123 when possible.</summary>
    public static string Display(string? phone)
    {
        if (!TryNormalizeE164(phone, out var e164))
            return (phone ?? "").Trim();

        // Only US numbers, "+1" plus ten digits, are reformatted; others stay E.164.
        if (e164.StartsWith("+1", StringComparison.Ordinal) && e164.Length == 12)
        {
            // Drops "+1", so "+15555550123" shows as "(555) 555-0123".
            var n = e164[2..];
            return $"({n[..3]}) {n[3..6]}-{n[6..]}";
        }

        return e164;
    }
}
