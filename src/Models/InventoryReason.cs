/*
 * Implicitly numbered from zero, so inserting members renumbers later ones.
 */
namespace dalsaNo.Models;

public enum InventoryReason
{
    Receive,
    Adjustment,
    Damage,
    Return,
    Count,
    Sale,
    Exchange
}
