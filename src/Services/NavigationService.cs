using dalsaNo.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace dalsaNo.Services;

/// <summary>
/// The shell's current page: view models come from the container and MainWindow shows each one
/// through its DataTemplate.
/// </summary>
public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _services;

    public NavigationService(IServiceProvider services)
    {
        _services = services;
    }

    public object? CurrentView { get; private set; }

    public event EventHandler? Navigated;

    public void NavigateTo<TViewModel>() where TViewModel : class => NavigateTo(typeof(TViewModel));

    public void NavigateTo(Type viewModelType) => NavigateTo(_services.GetRequiredService(viewModelType));

    public void NavigateTo(object viewModel)
    {
        CurrentView = viewModel;
        Navigated?.Invoke(this, EventArgs.Empty);
    }
}
