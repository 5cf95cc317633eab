namespace dalsaNo.Services.StationSync;

/// <summary>
/// Rules for a register joining a store: what counts as the factory setup that the main register's
/// copy replaces.
/// </summary>
public static class StationJoinMerge
{
    /// <summary>The store name a fresh install starts with (SalonSettings' default).</summary>
    public const string FactoryStoreName = "brameTia POS";

    /// <summary>True for a blank store name or the factory one, in any case or spacing.</summary>
    public static bool IsFactoryStoreName(string? name) =>
        string.IsNullOrWhiteSpace(name)
        || string.Equals(name.Trim(), FactoryStoreName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for a name that stands for nobody yet: blank, the seeded "Owner" login, or the factory
    /// store name.
    /// </summary>
    public static bool IsPlaceholderPersonName(string? name) =>
        IsFactoryStoreName(name)
        || string.Equals(name!.Trim(), "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The incoming store setup replaces this register's when it carries a real store name and
    /// this register still has the factory setup (factory name, or no hours and no address), or
    /// when it was saved later than this register's.
    /// </summary>
    public static bool ShouldApplySettings(
        string? mySalonName, string? myHoursJson, string? myAddress, DateTime myUpdatedAt, StationSettingsDto incoming)
    {
        if (IsFactoryStoreName(incoming.SalonName))
            return false;
        if (IsFactoryStoreName(mySalonName))
            return true;
        if (string.IsNullOrWhiteSpace(myHoursJson) && string.IsNullOrWhiteSpace(myAddress)
            && !string.Equals(mySalonName!.Trim(), incoming.SalonName.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;
        return incoming.UpdatedAt > myUpdatedAt;
    }
}
