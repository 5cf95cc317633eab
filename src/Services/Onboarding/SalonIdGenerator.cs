using System.Globalization;
using System.Text;
using dalsaNo.Helpers;

namespace dalsaNo.Services.Onboarding;

/// <summary>The store id a new cloud account proposes from the store name.</summary>
public static class SalonIdGenerator
{
    /// <summary>
    /// Accents dropped, then lowercase letters, digits and hyphens: "Tiệm Nail Đẹp" gives
    /// "tiem-nail-dep". The same name always gives the same id.
    /// </summary>
    public static string FromSalonName(string? salonName)
    {
        var plain = new string((salonName ?? string.Empty).Replace('đ', 'd').Replace('Đ', 'D')
            .Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .ToArray());
        return StorefrontSlug.FromName(plain, null);
    }
}
