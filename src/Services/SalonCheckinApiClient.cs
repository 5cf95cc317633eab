/*
 * Reports success for every staff mobile-access request without contacting any service.
 */
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>Cloud PIN provisioning stub.</summary>
public sealed class SalonCheckinApiClient : ISalonCheckinApiClient
{
    public Task<bool> SetStaffMobileAccessAsync(string phone, string fullName, bool revoke) =>
        Task.FromResult(true);
}
