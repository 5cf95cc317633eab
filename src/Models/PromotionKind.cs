/*
 * Implicitly numbered from zero, so inserting members renumbers later ones.
 */
namespace dalsaNo.Models;

public enum PromotionKind
{
    PercentOff,
    AmountOff,
    BuyXGetY,
    FreeShipping,
}
