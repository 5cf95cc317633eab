/*
 * Three feature access levels: denied, read-only, or full.
 */
namespace dalsaNo.Services.Subscription;

public enum FeatureAccessMode
{
    Denied,
    ReadOnly,
    Full,
}
