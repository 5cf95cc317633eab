/*
 * Explicit numbers keep each tier's integer value stable when reordered.
 */
namespace dalsaNo.Models;

public enum CustomerTier
{
    Regular = 0,
    Vip = 1,
    Wholesale = 2
}
