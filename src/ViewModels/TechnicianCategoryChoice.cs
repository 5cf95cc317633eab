using CommunityToolkit.Mvvm.ComponentModel;

namespace dalsaNo.ViewModels;

/// <summary>A category name that can be ticked.</summary>
public partial class TechnicianCategoryChoice : ObservableObject
{
    /// <summary>
    /// Backing field for the category name that is shown.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>
    /// Backing field for the tick state.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
