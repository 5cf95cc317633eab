/*
 * Decides whether a customer may check out at wholesale, and what unit price and catalog discount
 * follow from that. CanApply requires an active wholesale-tier customer whose certificate has not
 * expired and has a number or an existing photo file. UnitPrice and CatalogOff both depend on it,
 * and BlockReason tells the cashier why a wholesale customer fails. The last two methods place
 * certificate photos in a per-user folder.
 */
using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// Cashier wholesale exemption. Wholesale removes the catalog offering and may use a wholesale price.
/// </summary>
public static class WholesaleCheckout
{
    public static bool HasCertificate(Customer? customer)
    {
        if (customer is null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(customer.TaxExemptNumber))
        {
            return true;
        }

        // A photo path counts only while its file exists on this machine, so a record whose image
        // was removed loses its certificate.
        return !string.IsNullOrWhiteSpace(customer.TaxExemptImagePath)
            && File.Exists(customer.TaxExemptImagePath);
    }

    /// <summary>
    /// Expired means strictly before today: a certificate expiring today still passes, and one with
    /// no expiry date never expires.
    /// </summary>
    public static bool CertificateExpired(Customer? customer)
        => customer?.TaxExemptExpiresAt is { } expires && expires.Date < DateTime.Today;

    public static bool CanApply(Customer? customer)
        => customer is { IsActive: true, Tier: CustomerTier.Wholesale }
           && HasCertificate(customer)
           && !CertificateExpired(customer);

    public static string BlockReason(Customer? customer)
    {
        // Non-wholesale customers get an empty reason, the same as an eligible wholesale customer.
        // The checks run in the order inactive, expired, missing, so an expired certificate
        // reports expiry first.
        if (customer is null || customer.Tier != CustomerTier.Wholesale)
        {
            return string.Empty;
        }

        if (!customer.IsActive)
        {
            return "This wholesale account is off.";
        }

        if (CertificateExpired(customer))
        {
            return "Tax certificate expired. Update it on Customers before wholesale checkout.";
        }

        if (!HasCertificate(customer))
        {
            return "Add a tax-exempt certificate number or photo on Customers before wholesale checkout.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Unit price before line discounts. A positive WholesalePrice overrides the catalog list price
    /// for an eligible wholesale customer.
    /// </summary>
    public static decimal UnitPrice(Product product, Customer? customer)
        => CanApply(customer) && product.WholesalePrice > 0m ? product.WholesalePrice : product.CatalogListPrice;

    /// <summary>
    /// Eligible wholesale customers get no catalog amount off; everyone else gets CatalogOffEach.
    /// </summary>
    public static decimal CatalogOff(Product product, Customer? customer)
        => CanApply(customer) ? 0m : product.CatalogOffEach;

    public static string CertificateFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo",
            "TaxCertificates");
        // Runs on every call; an existing folder is left as it is.
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string NewImagePath(string? label, string extension)
    {
        // Each invalid filename character splits the label and is replaced by an underscore.
        // Example: "A/B" becomes "A_B".
        var safe = string.Join("_", (label ?? "tax").Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "tax";
        }

        extension = string.IsNullOrWhiteSpace(extension) ? ".jpg" : extension;
        if (!extension.StartsWith('.'))
        {
            extension = "." + extension;
        }

        // The name gets a second-resolution UTC timestamp and a dot-prefixed extension, with .jpg
        // used when none is given.
        return Path.Combine(CertificateFolder(), $"{safe}_{DateTime.UtcNow:yyyyMMddHHmmss}{extension}");
    }
}
