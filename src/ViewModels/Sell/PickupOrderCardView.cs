using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Services.Storefront;

namespace dalsaNo.ViewModels;

/// <summary>One web order card on a pickup lane; IsSelected follows the selected web order.</summary>
public sealed partial class PickupOrderCardView : ObservableObject
{
    public PickupOrderCardView(PickupCardModel model)
    {
        Model = model;
    }

    public PickupCardModel Model { get; }
    public StorefrontPickupOrder Order => Model.Order;
    public string OrderNumber => Model.Order.OrderNumber;

    [ObservableProperty]
    private bool _isSelected;
}
