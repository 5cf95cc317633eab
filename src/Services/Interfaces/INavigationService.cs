/*
 * Navigates by view-model type parameter, Type object or instance, and exposes the current view
 * plus a Navigated event.
 */
namespace dalsaNo.Services.Interfaces;

public interface INavigationService
{
    object? CurrentView { get; }

    void NavigateTo<TViewModel>() where TViewModel : class;

    void NavigateTo(Type viewModelType);

    void NavigateTo(object viewModel);

    event EventHandler? Navigated;
}
