using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// The four roles the register shows: Cashier (Technician), Stock (Helper), Manager, Owner.
/// Receptionist is a front-desk cashier.
/// </summary>
public static class EmployeeRoleDisplay
{
    public static EmployeeRole Normalize(EmployeeRole role) =>
        role == EmployeeRole.Receptionist ? EmployeeRole.Technician : role;

    public static string Name(EmployeeRole role) => Normalize(role) switch
    {
        EmployeeRole.Owner => "Owner",
        EmployeeRole.Manager => "Manager",
        EmployeeRole.Helper => "Stock",
        _ => "Cashier"
    };

    /// <summary>A filter label back to its role; null for "All" or an unknown label.</summary>
    public static EmployeeRole? ParseFilter(string? label) => label?.Trim().ToLowerInvariant() switch
    {
        "cashier" => EmployeeRole.Technician,
        "stock" => EmployeeRole.Helper,
        "manager" => EmployeeRole.Manager,
        "owner" => EmployeeRole.Owner,
        _ => null
    };
}
