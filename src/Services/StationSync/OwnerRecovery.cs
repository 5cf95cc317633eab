using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// Chooses who becomes the owner again when a register has staff but no active owner (for example
/// after a copy from another station turned the owner off).
/// </summary>
public static class OwnerRecovery
{
    /// <summary>
    /// In order: a stored owner (the one with the shop's phone first), a staff member with the
    /// shop's phone, one named like the shop, then the first active manager. Null when none fits.
    /// </summary>
    public static Employee? Pick(IReadOnlyList<Employee> staff, string? shopPhone, string? salonName)
    {
        var phone = PhoneNumbers.Digits(shopPhone);
        bool HasShopPhone(Employee e) => phone.Length > 0 && PhoneNumbers.Digits(e.Phone) == phone;

        var owners = staff.Where(e => e.Role == EmployeeRole.Owner).OrderBy(e => e.Id).ToList();
        if (owners.Count > 0)
            return owners.FirstOrDefault(HasShopPhone) ?? owners[0];
        return staff.OrderBy(e => e.Id).FirstOrDefault(HasShopPhone)
            ?? staff.OrderBy(e => e.Id).FirstOrDefault(e => !string.IsNullOrWhiteSpace(salonName)
                && string.Equals(e.FullName.Trim(), salonName.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? staff.Where(e => e.IsActive && e.Role == EmployeeRole.Manager).OrderBy(e => e.Id).FirstOrDefault();
    }

    /// <summary>Makes the picked employee an active owner.</summary>
    public static void Restore(Employee employee)
    {
        employee.Role = EmployeeRole.Owner;
        employee.IsActive = true;
    }
}
