using CommunityToolkit.Mvvm.ComponentModel;

namespace dalsaNo.ViewModels.Base;

/// <summary>
/// Base of every screen's view model: a status line and a busy flag the pages bind to.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;
}
