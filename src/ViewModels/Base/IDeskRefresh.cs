/*
 * Internal view-model contract with one async refresh-if-stale operation.
 */
namespace dalsaNo.ViewModels.Base;

internal interface IDeskRefresh
{
    Task RefreshIfStaleAsync();
}
