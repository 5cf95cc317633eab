/*
 * Explicit numbers keep each pay type's integer value stable when reordered.
 */
namespace dalsaNo.Models;

public enum SalaryType
{
    Hourly = 0,
    Commission = 1,
    Salary = 2,
    Hybrid = 3
}
