using dalsaNo.Services.Storefront;

namespace dalsaNo.ViewModels;

/// <summary>One lane of the web pickup rack (here, moving, missed) with its order cards.</summary>
public sealed class PickupLaneView
{
    public PickupLaneView(PickupLaneModel model, List<PickupOrderCardView> cards)
    {
        Model = model;
        Cards = cards;
    }

    public PickupLaneModel Model { get; }
    public IReadOnlyList<PickupOrderCardView> Cards { get; }
    public string Key => Model.Key;
    public string Title => Model.Title;
    public string Hint => Model.Hint;
    public string Accent => Model.Accent;
    public string CountText => Cards.Count == 1 ? "1 order" : $"{Cards.Count} orders";
}
