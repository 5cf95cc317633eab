/*
 * Holds the catalogue busy-overlay state and the partial hooks that the toolkit's generated
 * properties call after each value changes. Most hooks raise change notifications for computed
 * properties so bound views re-read them. The others start reloads, searches or camera changes,
 * and the async work runs fire-and-forget. Hooks for typed or scanned text cancel the previous
 * token source before making a new one, so only the latest change's debounced task holds an
 * uncancelled token. The category and brand filter hooks check the shared _suppressFilter flag and
 * the browse mode, so only the active browse column triggers a shelf reload.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Models;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    // ── Catalogue busy overlay ───────────────────────────────────────
    [ObservableProperty]
    private bool _isCatalogBusy;

    [ObservableProperty]
    private string _catalogBusyMessage = string.Empty;

    [ObservableProperty]
    private int _catalogBusyPercent;

    [ObservableProperty]
    private string _catalogBusyCountText = string.Empty;

    [ObservableProperty]
    private bool _isProductsLoading;

    // ── Property-change hooks ────────────────────────────────────────
    partial void OnSelectedChanged(Product? value)
    {
        OnPropertyChanged("HasSelectedProduct");
        if (value != null)
        {
            // The task is discarded, so selection returns at once while label-sheet suggestions
            // run in the background. A null selection skips the suggestions.
            _ = SuggestLabelSheetsAsync(value);
        }
    }

    partial void OnFilterCategoryChanged(ProductCategory? value)
    {
        OnPropertyChanged("CanEditCategory");
        OnPropertyChanged("ProductColumnHint");
        OnPropertyChanged("EmptyProductsTitle");
        // A category change reloads the shelf only in category-browse mode. While _suppressFilter
        // is set, the filter can be assigned without any reload.
        if (!_suppressFilter && !IsBrandBrowse)
        {
            _ = ReloadShelfAsync();
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // Cancelling the earlier source signals the debounced refresh started by the previous
        // edit, so it can stand down in favour of this one.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        _ = DebouncedRefreshAsync(_searchCts.Token);
    }

    partial void OnEditNameChanged(string value)
    {
        OnPropertyChanged("CanGenerateCopy");
    }

    partial void OnIsGeneratingCopyChanged(bool value)
    {
        OnPropertyChanged("CanGenerateCopy");
    }

    partial void OnEditPriceChanged(decimal value)
    {
        OnPropertyChanged("EditMarginPercent");
        OnPropertyChanged("EditSalePreview");
    }

    partial void OnEditCompareAtChanged(decimal value)
    {
        OnPropertyChanged("EditSalePreview");
    }

    partial void OnEditDiscountPercentChanged(decimal value)
    {
        OnPropertyChanged("EditSalePreview");
    }

    partial void OnEditCostChanged(decimal value)
    {
        OnPropertyChanged("EditMarginPercent");
    }

    partial void OnSelectedPoChanged(PurchaseOrder? value)
    {
        OnPropertyChanged("HasSelectedPo");
    }

    partial void OnCategoryEditorIdChanged(int? value)
    {
        OnPropertyChanged("CategoryEditorTitle");
    }

    partial void OnScanCodeChanged(string value)
    {
        // This uses the same cancel-and-replace debounce as the search text, applied to the
        // scanned code.
        _scanListCts?.Cancel();
        _scanListCts = new CancellationTokenSource();
        _ = DebouncedScanListAsync(_scanListCts.Token);
    }

    partial void OnShowInactiveChanged(bool value)
    {
        _ = ReloadBrandsAndShelfAsync();
    }

    partial void OnIsLowStockFilterChanged(bool value)
    {
        _ = ReloadShelfAsync();
    }

    // Opening the scan panel arms the USB scanner; the webcam only runs
    // while the product camera is in use or the user asks for it.
    partial void OnIsScanPanelOpenChanged(bool value)
    {
        if (value)
        {
            // Barcode handling is armed on every open, even when the webcam is about to be stopped
            // below.
            _barcodeScanLive = true;
            // A webcam running without the product camera is stopped on open, so the panel starts
            // with the USB scanner alone. The ready message below is then skipped.
            if (IsCameraOn && !IsProductCameraOpen)
            {
                StopCamera();
                return;
            }
            if (!IsProductCameraOpen)
            {
                CameraStatus = "USB scanner is ready. Tap Camera when you need the webcam.";
            }
            return;
        }
        // On close, the webcam is stopped unless the product camera still uses it.
        // _barcodeScanLive is not reset here.
        if (IsCameraOn && !IsProductCameraOpen)
        {
            StopCamera();
        }
    }

    partial void OnIsCountModeChanged(bool value)
    {
        OnPropertyChanged("IsReceiveMode");
        OnPropertyChanged("ScanPanelTitle");
    }

    partial void OnIsCameraOnChanged(bool value)
    {
        OnPropertyChanged("CameraActionLabel");
    }

    partial void OnBrandNameRowsChanged(ObservableCollection<BrandFilterRow> value)
    {
        OnPropertyChanged("HasBrandNames");
    }

    partial void OnFilterBrandChanged(BrandFilterRow? value)
    {
        OnPropertyChanged("ProductColumnHint");
        OnPropertyChanged("EmptyProductsTitle");
        OnPropertyChanged("CanReorderBrand");
        // This mirrors the category hook: a brand change reloads only in brand-browse mode.
        if (!_suppressFilter && IsBrandBrowse)
        {
            _ = ReloadShelfAsync();
        }
    }

    partial void OnIsBrandBrowseChanged(bool value)
    {
        OnPropertyChanged("IsCategoryBrowse");
        OnPropertyChanged("BrowseColumnTitle");
        OnPropertyChanged("CanEditCategory");
        OnPropertyChanged("CanReorderBrand");
        OnPropertyChanged("ProductColumnHint");
        OnPropertyChanged("EmptyProductsTitle");
        if (value)
        {
            // The editor is closed only when entering brand browse. Going back to category browse
            // does not reopen it.
            IsCategoryEditorOpen = false;
        }
        // Unlike the filter hooks, a mode switch reloads whichever mode is chosen, unless reloads
        // are suppressed.
        if (!_suppressFilter)
        {
            _ = ReloadShelfAsync();
        }
    }

    partial void OnCatalogSearchTextChanged(string value)
    {
        _cacheSearchCts?.Cancel();
        _cacheSearchCts = new CancellationTokenSource();
        _ = DebouncedCacheSearchAsync(_cacheSearchCts.Token);
    }

    partial void OnBrandLookupChanged(string value)
    {
        // The browse cards are rebuilt at once on each change of lookup text, with no debounce or
        // cancellation.
        RebuildBrowseCards();
    }

    partial void OnEditImagePathChanged(string value)
    {
        OnPropertyChanged("HasEditImage");
        OnPropertyChanged("CanRemoveBackground");
    }

    partial void OnIsRemovingBackgroundChanged(bool value)
    {
        OnPropertyChanged("CanRemoveBackground");
    }
}
