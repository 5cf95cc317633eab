/*
 * Holds the edit form state for one inventory item: text fields, pricing, stock levels, two
 * quantity price breaks, the purchase-order panel, an AI copy prompt and a stock adjustment.
 * Price, regular (compare-at) price and cost are linked, so changing any of them runs
 * RecomputeEditDiscount, while typing a discount percent writes a new price instead. Some change
 * hooks re-query command availability.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Infrastructure.Data;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels
{
  public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
  {
    [ObservableProperty] private string editSku = "";
    [ObservableProperty] private string editBarcode = "";
    [ObservableProperty] private string editVendor = "";
    [ObservableProperty] private string editBin = "";
    [ObservableProperty] private string editType = "";
    [ObservableProperty] private string editSize = "";
    [ObservableProperty] private string editColor = "";
    [ObservableProperty] private string editBrand = "";
    [ObservableProperty] private string editUnit = "";
    [ObservableProperty] private string editDescription = "";

    // AI review/regeneration
    [ObservableProperty] private string aiPrompt = "";
    [ObservableProperty] private bool isGeneratingCopy = false;
    /// <summary>
    /// Each change of the generating flag makes RegenerateCopyCommand re-evaluate whether it can
    /// run.
    /// </summary>
    partial void OnIsGeneratingCopyChanged(bool value)
        => RegenerateCopyCommand.NotifyCanExecuteChanged();
    [ObservableProperty] private decimal editPrice = 0m;
    partial void OnEditPriceChanged(decimal value) => RecomputeEditDiscount();
    [ObservableProperty] private decimal editWholesale = 0m;
    [ObservableProperty] private decimal editCompareAt = 0m;
    partial void OnEditCompareAtChanged(decimal value) => RecomputeEditDiscount();
    [ObservableProperty] private decimal editDiscountPercent = 0m;
    /// <summary>
    /// Example: a regular price of 50 at 20% gives 50 × 0.8 = 40.00. A regular price of 19.99 at
    /// 15% gives 16.9915, which rounds to 16.99 (Math.Round uses banker's rounding at exact
    /// midpoints). A percent below 0 or above 100, or a regular price of 0, leaves the price
    /// unchanged.
    /// </summary>
    partial void OnEditDiscountPercentChanged(decimal value)
    {
      // When user types a discount%, derive Price = Regular × (1 − %/100).
      // Skip if regular price is 0 to avoid dividing badness.
      if (EditCompareAt > 0m && value >= 0m && value <= 100m)
        EditPrice = Math.Round(EditCompareAt * (1m - value / 100m), 2);
    }
    [ObservableProperty] private decimal editCost = 0m;
    partial void OnEditCostChanged(decimal value) => RecomputeEditDiscount();
    [ObservableProperty] private decimal editQty = 0m;
    [ObservableProperty] private decimal editLow = 0m;
    [ObservableProperty] private decimal editReorder = 0m;
    [ObservableProperty] private decimal editUnitsPerCase = 0m;
    [ObservableProperty] private decimal editBreakQty1 = 0m;
    [ObservableProperty] private decimal editBreakPrice1 = 0m;
    [ObservableProperty] private decimal editBreakQty2 = 0m;
    [ObservableProperty] private decimal editBreakPrice2 = 0m;
    [ObservableProperty] private bool isPoOpen = false;
    [ObservableProperty] private ObservableCollection<PurchaseOrder> poOrders;
    [ObservableProperty] private PurchaseOrder selectedPo = null;
    /// <summary>
    /// Changing the selected order, including to null, makes ClosePoCommand re-evaluate whether it
    /// can run.
    /// </summary>
    partial void OnSelectedPoChanged(PurchaseOrder value) => ClosePoCommand.NotifyCanExecuteChanged();
    [ObservableProperty] private string poVendor = "";
    [ObservableProperty] private decimal poQty = 0m;
    /// <summary>
    /// Nullable, so the form can hold an item with no category chosen.
    /// </summary>
    [ObservableProperty] private int? editCategoryId;
    [ObservableProperty] private bool editTaxable;
    /// <summary>
    /// New edits start active, while the other flags here start false.
    /// </summary>
    [ObservableProperty] private bool editActive = true;
    [ObservableProperty] private bool isEditing = false;
    [ObservableProperty] private decimal adjustQty = 0m;
    [ObservableProperty] private string adjustNote = "";
  }
}
