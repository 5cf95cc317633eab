using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// Merging another register's staff list into this one without duplicating people or losing the
/// owner login.
/// </summary>
public static class StationStaffMerge
{
    private static bool IsOwner(StationEmployeeDto dto) => dto.Role == (int)EmployeeRole.Owner;

    private static bool HasSyncId(IEnumerable<Employee> employees, string? syncId) =>
        !string.IsNullOrWhiteSpace(syncId)
        && employees.Any(e => string.Equals(e.SyncId, syncId.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The other register's seeded "Owner" login (placeholder name), unknown here, while this
    /// register already has an active owner: copying it would add a second default owner.
    /// </summary>
    public static bool IsPlaceholderOwnerEcho(IReadOnlyList<Employee> employees, StationEmployeeDto dto) =>
        IsOwner(dto)
        && StationJoinMerge.IsPlaceholderPersonName(dto.FullName)
        && !HasSyncId(employees, dto.SyncId)
        && employees.Any(e => e.IsActive && e.Role == EmployeeRole.Owner);

    /// <summary>
    /// The same person stored here under another id: the same phone number, or the same real name
    /// with the same passcode.
    /// </summary>
    public static Employee? FindLooseMatch(IReadOnlyList<Employee> employees, StationEmployeeDto dto)
    {
        var phone = PhoneNumbers.Digits(dto.Phone);
        if (phone.Length > 0)
        {
            var byPhone = employees.FirstOrDefault(e => PhoneNumbers.Digits(e.Phone) == phone);
            if (byPhone != null)
                return byPhone;
        }

        if (StationJoinMerge.IsPlaceholderPersonName(dto.FullName) || string.IsNullOrWhiteSpace(dto.PasscodeHash))
            return null;
        return employees.FirstOrDefault(e =>
            string.Equals(e.FullName.Trim(), dto.FullName.Trim(), StringComparison.OrdinalIgnoreCase)
            && e.PasscodeHash == dto.PasscodeHash);
    }

    /// <summary>
    /// An owner row the other register has already switched off (a retired placeholder owner):
    /// it is never created here.
    /// </summary>
    public static bool IsDemotedOwnerEcho(IReadOnlyList<Employee> employees, StationEmployeeDto dto) =>
        IsOwner(dto) && !dto.IsActive && !HasSyncId(employees, dto.SyncId);

    /// <summary>True when the copy would turn this register's active owner into a non-owner or switch them off.</summary>
    public static bool WouldDemoteOwner(Employee existing, StationEmployeeDto dto) =>
        existing.IsActive && existing.Role == EmployeeRole.Owner && (!IsOwner(dto) || !dto.IsActive);

    public static void CopyOnto(Employee existing, StationEmployeeDto dto)
    {
        existing.FullName = dto.FullName;
        existing.Phone = dto.Phone;
        existing.Position = dto.Position;
        existing.Role = (EmployeeRole)dto.Role;
        existing.SalaryType = (SalaryType)dto.SalaryType;
        existing.HourlyRate = dto.HourlyRate;
        existing.MonthlySalary = dto.MonthlySalary;
        existing.CommissionPercent = dto.CommissionPercent;
        existing.AllowOwnBatch = dto.AllowOwnBatch;
        existing.TaxForm = (TaxForm)dto.TaxForm;
        existing.StartDate = dto.StartDate;
        if (!string.IsNullOrWhiteSpace(dto.PasscodeHash))
            existing.PasscodeHash = dto.PasscodeHash;
        if (!string.IsNullOrWhiteSpace(dto.LoginQrToken))
            existing.LoginQrToken = dto.LoginQrToken;
        existing.IsActive = dto.IsActive;
        existing.SmsNotifyEnabled = dto.SmsNotifyEnabled;
        existing.WorkScheduleJson = dto.WorkScheduleJson;
        existing.UpdatedAt = dto.UpdatedAt;
    }

    /// <summary>
    /// Once a real owner is on the list, active owners still named like the seeded placeholder are
    /// switched off; with only placeholder owners, the oldest stays and the rest go.
    /// </summary>
    public static void RetirePlaceholderOwners(IReadOnlyList<Employee> employees)
    {
        var owners = employees.Where(e => e.IsActive && e.Role == EmployeeRole.Owner).OrderBy(e => e.Id).ToList();
        var placeholders = owners.Where(e => StationJoinMerge.IsPlaceholderPersonName(e.FullName)).ToList();
        if (placeholders.Count == owners.Count)
            placeholders = placeholders.Skip(1).ToList();
        foreach (var owner in placeholders)
        {
            owner.IsActive = false;
            owner.UpdatedAt = DateTime.UtcNow;
        }
    }
}
