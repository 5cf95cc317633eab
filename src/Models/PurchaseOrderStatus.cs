/*
 * Explicit numbers keep each status's integer value stable when reordered.
 */
namespace dalsaNo.Models;

public enum PurchaseOrderStatus
{
    Draft = 0,
    Partial = 1,
    Received = 2,
    Cancelled = 3,
}
