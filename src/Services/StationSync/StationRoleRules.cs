/*
 * Picks which device in a list acts as the primary register and turns that choice into a Decision
 * with flags and a message for the user. Decide narrows the list, chooses the primary, settles
 * whether this device is it, then hands off to Describe. Describe builds the message and sets
 * CanImportExport to match IsMain. Unknown leaves import and export enabled while the role can't
 * be determined.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dalsaNo.Services.StationSync;

/// <summary>
/// Decides which register is the primary catalog host from the device list.
/// Among active devices, the earliest-enrolled row flagged as main wins; otherwise the earliest-enrolled device.
/// </summary>
public static class StationRoleRules
{
    public sealed record DeviceRow(
        string DeviceId,
        string MachineName,
        string? Status,
        DateTime? FirstSeenUtc,
        bool? IsMain);

    public sealed record Decision(
        bool IsMain,
        bool Known,
        bool CanImportExport,
        string? MainDeviceId,
        string? MainName,
        string Message);

    public static Decision Decide(string thisDeviceId, IReadOnlyList<DeviceRow> devices, bool? thisDeviceIsMain)
    {
        var active = devices.Where(d => IsActive(d.Status)).ToList();
        // If no device is active, every row is considered, so a list of only inactive devices
        // still yields a primary.
        var pool = active.Count > 0 ? active : devices.ToList();

        DeviceRow? primary = null;
        if (pool.Count > 0)
        {
            // A missing FirstSeenUtc sorts last through MaxValue, and ties break on DeviceId
            // ignoring case, so two main rows enrolled at the same instant pick "A1" over "b2".
            primary = pool.Where(d => d.IsMain == true)
                          .OrderBy(d => d.FirstSeenUtc ?? DateTime.MaxValue)
                          .ThenBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase)
                          .FirstOrDefault();

            // Runs only when no row in the pool is flagged main; First cannot throw because the
            // pool is non-empty here.
            primary ??= pool.OrderBy(d => d.FirstSeenUtc ?? DateTime.MaxValue)
                            .ThenBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase)
                            .First();
        }

        // An explicit caller flag wins; otherwise an empty device list makes this device main, and
        // ids compare trimmed and case-insensitively.
        var thisPc = thisDeviceIsMain
            ?? (primary is null || string.Equals(primary.DeviceId, thisDeviceId?.Trim(), StringComparison.OrdinalIgnoreCase));

        // The main register's name is reported only when this device is a station.
        var mainName = thisPc ? null : primary?.MachineName;
        return Describe(thisPc, primary?.DeviceId, mainName);
    }

    /// <summary>When the caller already resolved the primary flag for this device.</summary>
    public static Decision Describe(bool isMain, string? mainDeviceId, string? mainName)
    {
        var msg = isMain
            ? "This register is the main one. The product list stays on this PC. Catalog import and export stay here. Other stations sell and count, and those counts sync back to this PC."
            : (string.IsNullOrWhiteSpace(mainName)
                ? "This PC is a station. Import and export stay on the main register. Counts and deliveries on this PC still sync to that register."
                : $"This PC is a station. Import and export stay on the main register ({mainName.Trim()}). Counts and deliveries on this PC still sync to that register.");

        return new Decision(
            IsMain: isMain,
            Known: true,
            CanImportExport: isMain,
            MainDeviceId: mainDeviceId,
            MainName: string.IsNullOrWhiteSpace(mainName) ? null : mainName.Trim(),
            Message: msg);
    }

    /// <summary>
    /// Known is false but CanImportExport stays true, unlike a station decision from Describe.
    /// </summary>
    public static Decision Unknown() => new(
        IsMain: false,
        Known: false,
        CanImportExport: true,
        MainDeviceId: null,
        MainName: null,
        Message: "Catalog import stays available until this register can ask which PC signed up first.");

    /// <summary>
    /// A null or blank status counts as active, and "active" matches trimmed and ignoring case, so
    /// " Active " passes.
    /// </summary>
    private static bool IsActive(string? status)
        => string.IsNullOrWhiteSpace(status) || string.Equals(status.Trim(), "active", StringComparison.OrdinalIgnoreCase);
}
