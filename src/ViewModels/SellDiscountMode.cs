/*
 * Five discount modes: coupon, or percent or amount per sale or item.
 */
namespace dalsaNo.ViewModels;

public enum SellDiscountMode
{
    Coupon,
    SalePercent,
    SaleAmount,
    ItemPercent,
    ItemAmount,
}
