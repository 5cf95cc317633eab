/*
 * Decides whether a station checkout may proceed. Mutation must be allowed; trial or cloud
 * licensing then skips the device count, and otherwise the used devices must not exceed the
 * allowance.
 */
namespace dalsaNo.Services.StationSync;

/// <summary>Pure checkout-capacity rule shared by sync and tests.</summary>
public static class StationCheckoutSeats
{
    public static bool Allows(
        bool allowsMutation,
        bool trialPhase,
        bool cloudLicensed,
        int devicesUsed,
        int devicesAllowed)
    {
        if (!allowsMutation)
        {
            return false;
        }

        if (trialPhase || cloudLicensed)
        {
            return true;
        }

        // A non-positive allowance counts as one device. For example, with devicesAllowed 0, one
        // used device is allowed but two are refused.
        var allowed = devicesAllowed <= 0 ? 1 : devicesAllowed;
        return devicesUsed <= allowed;
    }
}
