/*
 * Return reason name with a generated IsSelected flag that notifies bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace dalsaNo.ViewModels;

public partial class SellReturnReasonRow : ObservableObject
{
    public string Name { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;
}
