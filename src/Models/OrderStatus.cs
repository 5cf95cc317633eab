/*
 * Explicit numbers keep each status's integer value stable when reordered.
 */
namespace dalsaNo.Models;

public enum OrderStatus
{
    Open = 0,
    Paid = 1,
    Voided = 2,
    Refunded = 3,
    PartialRefund = 4
}
