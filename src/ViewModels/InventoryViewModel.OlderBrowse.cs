/*
 * Holds the backing fields for one part of the inventory screen's bindable state: category
 * editing, barcode scanning and count mode, the camera preview, catalog and brand browsing, and
 * product image editing. Each field carries CommunityToolkit's ObservableProperty attribute, so
 * the source generator emits a public PascalCase property that raises change notifications for the
 * view to bind to. The fields hold data only and contain no logic.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Models;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>
/// ViewModel cho Kho hàng.
/// </summary>
public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    [ObservableProperty] string newCategoryName = "";
    [ObservableProperty] bool isCategoryEditorOpen;
    /// <summary>
    /// Nullable, so the editor can hold no category id at all, and the generated CategoryEditorId
    /// property exposes the same int? type.
    /// </summary>
    [ObservableProperty] int? categoryEditorId;

    [ObservableProperty] bool editCategoryActive;

    [ObservableProperty] string scanCode = "";

    [ObservableProperty]
    bool showInactive;

    [ObservableProperty]
    bool isLowStockFilter;

    [ObservableProperty] bool isScanPanelOpen;
    [ObservableProperty] bool isCountMode;
    [ObservableProperty] ObservableCollection<ProductCategory> manageCategories = new();

    [ObservableProperty] System.Windows.Media.Imaging.BitmapSource? cameraPreview;
    [ObservableProperty] bool isCameraOn;
    [ObservableProperty] bool hasCamera;
    [ObservableProperty] bool flashOn;
    [ObservableProperty] string cameraStatus = "Quét mã vạch · chọn camera nếu máy có nhiều cam";
    [ObservableProperty] string? lastFoundName = "";
    /// <summary>
    /// Starts at StockIn, so an adjustment made before a reason is picked uses StockIn.
    /// </summary>
    [ObservableProperty] InventoryReason adjustReason = InventoryReason.StockIn;

    /// <summary>
    /// Every collection starts as an empty instance rather than null, so bindings and callers can
    /// enumerate it before any data is loaded.
    /// </summary>
    [ObservableProperty] ObservableCollection<CatalogProduct> catalogHits = new();
    [ObservableProperty] ObservableCollection<BrandFilterRow> brandsList = new();
    [ObservableProperty] ObservableCollection<CategoryBrowseCard> categoryCards = new();
    [ObservableProperty] ObservableCollection<BrandFilterRow> brandSpecialRows = new();
    [ObservableProperty]
    ObservableCollection<BrandFilterRow> brandNameRows = new();
    [ObservableProperty]
    ObservableCollection<string> knownBrands = new();
    [ObservableProperty]
    BrandFilterRow? filterBrand;
    [ObservableProperty] bool isBrandBrowse;
    [ObservableProperty] string catalogSearchText = "";
    [ObservableProperty] string brandLookup = "";
    [ObservableProperty] string catalogHint = "";
    [ObservableProperty] bool canImportCatalog;
    [ObservableProperty] string stationRoleHint = "";
    [ObservableProperty] int catalogCacheCount;

    [ObservableProperty] string? editImagePath;

    // ── Camera chụp ảnh sản phẩm ──────────
    [ObservableProperty] bool isProductCameraOpen;
    [ObservableProperty]
    bool isRemovingBackground;
}
