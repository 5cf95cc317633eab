/*
 * Explicit numbers keep each role's integer value stable when reordered.
 */
namespace dalsaNo.Models;

public enum EmployeeRole
{
    Technician = 0,
    Manager = 1,
    Owner = 2,
    Helper = 3,
    Receptionist = 4
}
