/*
 * Holds the customer name being entered for an appointment and a list of client name suggestions.
 * The select command copies a chosen suggestion's name into CustomerName.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace dalsaNo.ViewModels;

public sealed class ClientNameSuggestion
{
    public string Name { get; init; } = string.Empty;
    public string? Phone { get; init; }
}

public partial class AppointmentViewModel : Base.ViewModelBase
{
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private bool _hasNameSuggestions;
    public ObservableCollection<ClientNameSuggestion> NameSuggestions { get; } = new();

    public ICommand SelectNameSuggestionCommand { get; }

    public AppointmentViewModel()
    {
        SelectNameSuggestionCommand = new RelayCommand<ClientNameSuggestion>(s =>
        {
            // A null selection leaves CustomerName unchanged.
            if (s is null) return;
            // Only the name is copied; the suggestion's Phone is not used here.
            CustomerName = s.Name;
        });
    }

}
