/*
 * Holds a storefront publish outcome as settable properties: success flag, public URL, product
 * count, error and message.
 */
namespace dalsaNo.Services.Storefront;

public sealed class StorefrontPublishResult
{
    public bool Ok { get; set; }
    public string PublicUrl { get; set; }
    public int ProductCount { get; set; }
    public string Error { get; set; }
    public string Message { get; set; }
}
