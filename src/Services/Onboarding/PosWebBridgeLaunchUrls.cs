/*
 * Builds browser URLs: subscription pages are pinned to the public site origin or localhost, and
 * an absolute destination can be rewritten to pass through the /pos-web-bridge page carrying the
 * login token. SubscribePageUrl builds on ResolveSubscriptionSiteOrigin, while TryBuildBridgedUrl
 * keeps the destination's own origin.
 */
namespace dalsaNo.Services.Onboarding;

/// <summary>Subscription / billing URLs must not inherit a LAN <c>web.local</c> admin portal host.</summary>
public static class PosWebBridgeLaunchUrls
{
    public const string DefaultSubscriptionSite = "https://cymerex.com";

    public const string SalonSubscribePath = "/pos-system.html#pricing-section";

    /// <summary>Public site origin for a billing portal or any cymerex.com / localhost URL.</summary>
    public static string ResolveSubscriptionSiteOrigin(string? billingPortalOrAnyAbsoluteOnSite)
    {
        // A null, relative or malformed input falls back to the default site instead of failing.
        if (!Uri.TryCreate(billingPortalOrAnyAbsoluteOnSite, UriKind.Absolute, out var uri))
        {
            return DefaultSubscriptionSite;
        }

        // Suffix match: any host ending in "cymerex.com" is accepted, including a name like
        // "xcymerex.com", not just subdomains.
        if (uri.Host.EndsWith("cymerex.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return uri.Scheme + "://" + uri.Authority;
        }

        return DefaultSubscriptionSite;
    }

    public static string SubscribePageUrl(string? billingPortalOrAnyAbsoluteOnSite, string pathAndFragment)
    {
        var origin = ResolveSubscriptionSiteOrigin(billingPortalOrAnyAbsoluteOnSite);
        // A blank path uses the pricing section; a leading slash is added when missing, so
        // "pricing" becomes "/pricing".
        var tail = string.IsNullOrWhiteSpace(pathAndFragment) ? SalonSubscribePath : pathAndFragment;
        if (!tail.StartsWith('/'))
        {
            tail = "/" + tail;
        }

        return origin + tail;
    }

    public static bool TryBuildBridgedUrl(string absoluteDestination, string? authToken, out string bridgedUrl)
    {
        // On failure bridgedUrl holds the unchanged input, so a caller can still open it directly.
        bridgedUrl = absoluteDestination;
        if (string.IsNullOrWhiteSpace(authToken)
            || !Uri.TryCreate(absoluteDestination, UriKind.Absolute, out var destination))
        {
            return false;
        }

        var origin = destination.Scheme + "://" + destination.Authority;
        var returnUrl = destination.PathAndQuery;
        if (!string.IsNullOrEmpty(destination.Fragment))
        {
            returnUrl += destination.Fragment;
        }

        bridgedUrl = $"{origin}/pos-web-bridge?returnUrl={Uri.EscapeDataString(returnUrl)}&skipCommunityBridge=true#access_token={Uri.EscapeDataString(authToken)}";
        return true;
    }
}
