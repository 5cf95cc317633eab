namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Backup path for the staff mobile-access checkbox: the direct SQL write is
/// the primary, this is the escape hatch for a missing or misconfigured MySQL
/// driver in this desktop's stack.
/// </summary>
public interface ISalonCheckinApiClient
{
    /// <summary>
    /// revoke set to true removes access for this phone. The bool reports whether the call
    /// succeeded.
    /// </summary>
    Task<bool> SetStaffMobileAccessAsync(string phone, string? fullName, bool revoke);
}
