using CommunityToolkit.Mvvm.ComponentModel;

namespace dalsaNo.ViewModels;

/// <summary>One sold line in the return picker. Qty is how many units to refund.</summary>
public partial class ReturnLineRow : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private decimal _returnQty;

    /// <summary>Id of the sold line.</summary>
    public int LineId { get; init; }
    /// <summary>How many units can still be refunded.</summary>
    public decimal RemainingQty { get; init; }
    /// <summary>Merchandise value of one unit.</summary>
    public decimal UnitShare { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>Extra wording shown for the line.</summary>
    public string Detail { get; init; } = string.Empty;
    /// <summary>Called when a row is ticked or its qty changes, so the running total can be recomputed.</summary>
    public Action? Changed { get; set; }

    /// <summary>Qty can only be adjusted when more than one unit is left.</summary>
    public bool CanAdjustQty => RemainingQty > 1m;

    /// <summary>20.0 should read as "20", but 7.5 has to stay 7.5, so no blind "0" or "0.00".</summary>
    public string QtyLabel => ReturnQty % 1m == 0m
        ? ReturnQty.ToString("0")
        : ReturnQty.ToString("0.##");

    /// <summary>
    /// Uses the same rule as QtyLabel: 3.0 reads "3" and 2.25 reads "2.25".
    /// </summary>
    public string RemainingLabel => RemainingQty % 1m == 0m
        ? RemainingQty.ToString("0")
        : RemainingQty.ToString("0.##");

    /// <summary>What this one row adds to the refund.</summary>
    public decimal SelectedMerchandise => IsSelected ? Math.Round(UnitShare * ReturnQty, 2) : 0m;

    partial void OnIsSelectedChanged(bool value)
    {
        // Ticking a row that has no qty selects everything that is left, so a tick always adds to
        // the refund. Unticking keeps the qty.
        if (value && ReturnQty <= 0m)
            ReturnQty = RemainingQty;
        NotifyLine();
        // The owner recomputes the total only through this callback; when it is null, the total is
        // left as it is.
        Changed?.Invoke();
    }

    /// <summary>Any qty change updates the labels and the running total.</summary>
    partial void OnReturnQtyChanged(decimal value)
    {
        // Notifies even while unticked; SelectedMerchandise is then still 0.
        NotifyLine();
        Changed?.Invoke();
    }

    private void NotifyLine()
    {
        OnPropertyChanged(nameof(QtyLabel));
        OnPropertyChanged(nameof(SelectedMerchandise));
    }
}
