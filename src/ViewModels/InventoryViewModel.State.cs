/*
 * Holds the inventory screen's injected services, its private working state and the fields and
 * computed properties the page binds to. Each [ObservableProperty] field becomes a generated
 * public property that raises change notification, and the save, scan and adjustment commands read
 * and write those properties. The computed getters below raise no events of their own, so the page
 * sees a new value only when a change is raised for that name, as the catalog search does for
 * HasCatalogHits.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.StationSync;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>
/// The injected services, the screen's state and the values derived from it, which the other
/// pieces read. The editor and purchase-order properties come from the older piece .OlderEditor, the
/// browse, scan and camera properties from .OlderBrowse; the rest was lost.
/// </summary>
public partial class InventoryViewModel
{
    /// <summary>
    /// Used for reads and writes by id, barcode lookup with search fallback, the editor save and
    /// the import match that tells a new item from an existing one.
    /// </summary>
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    /// <summary>
    /// Takes every InventoryAdjustment row: opening stock on create, editor quantity changes and
    /// each manual or scanned adjustment.
    /// </summary>
    private readonly IInventoryRepository _adjustments;
    private readonly IAuthService _auth;
    private readonly IAuditService _audit;
    private readonly IBarcodeCameraService _camera;
    private readonly IProductCatalogIoService _catalogIo;
    private readonly IProductAiCopyService _aiCopy;
    private readonly ILanguageService _language;
    private readonly IKioskConfirmService _confirm;
    private readonly IProductLabelPrintService _labels;
    private readonly IKioskPadService _pad;
    private readonly ISalonSettingsRepository _settings;
    private readonly IPhotoRoomService _photoRoom;
    private readonly IAppToastService _toast;
    private readonly IPurchaseOrderRepository _orders;
    private readonly IStationRoleService _stationRole;
    private readonly IManufacturerCatalogClient _manufacturer;
    /// <summary>
    /// Its RequestStop and StopRequested decide whether a catalog load's stop message stands and
    /// whether late progress reports are dropped.
    /// </summary>
    private readonly CatalogWorkSession _catalogWork;
    private readonly IShelfPhotoDownloadHost _shelfPhotos;

    /// <summary>Set while a reload resets the filters, so their change hooks do not reload again.</summary>
    private bool _suppressFilter;

    /// <summary>True while scans should act at once (scan panel open or camera asked for).</summary>
    private bool _barcodeScanLive;

    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _scanListCts;
    private CancellationTokenSource? _cacheSearchCts;

    /// <summary>When the shelf was last loaded; default means "load on the next visit".</summary>
    private DateTime _deskStamp;

    /// <summary>
    /// Null means the editor is creating a product. SaveAsync adds on null and otherwise reloads by
    /// this Id, and EditorTitle and HasSelectedProduct follow it.
    /// </summary>
    [ObservableProperty]
    private Product? _selected;

    [ObservableProperty]
    private ProductCategory? _filterCategory;

    // ── Editor and purchase orders (from .OlderEditor) ──
    [ObservableProperty]
    private bool _isGeneratingCopy;

    /// <summary>
    /// The edit fields are copied into the product unchanged on save, with no range checks.
    /// </summary>
    [ObservableProperty]
    private decimal _editPrice;

    [ObservableProperty]
    private decimal _editWholesale;

    [ObservableProperty]
    private decimal _editCompareAt;

    [ObservableProperty]
    private decimal _editDiscountPercent;

    [ObservableProperty]
    private decimal _editCost;

    /// <summary>
    /// On create, a nonzero value logs an opening Receive. On edit, a change logs an Adjustment
    /// whose delta comes from the saved values, for example 12 to 9 gives -3.
    /// </summary>
    [ObservableProperty]
    private decimal _editQty;

    [ObservableProperty]
    private decimal _editLow;

    [ObservableProperty]
    private decimal _editReorder;

    [ObservableProperty]
    private decimal _editBreakQty1;

    [ObservableProperty]
    private decimal _editBreakPrice1;

    [ObservableProperty]
    private decimal _editBreakQty2;

    [ObservableProperty]
    private decimal _editBreakPrice2;

    [ObservableProperty]
    private bool _isPoOpen;

    [ObservableProperty]
    private PurchaseOrder? _selectedPo;

    /// <summary>
    /// Zero or less is saved as no category.
    /// </summary>
    [ObservableProperty]
    private int? _editCategoryId;

    /// <summary>
    /// Save and a scan-panel receive or count both set this false to close the editor.
    /// </summary>
    [ObservableProperty]
    private bool _isEditing;

    // ── Browse, scan, camera and photo (from .OlderBrowse) ──
    [ObservableProperty]
    private bool _isCategoryEditorOpen;

    [ObservableProperty]
    private int? _categoryEditorId;

    [ObservableProperty]
    private bool _showInactive;

    [ObservableProperty]
    private bool _isLowStockFilter;

    /// <summary>
    /// When open outside count mode, each matched scan receives at least 1 at once. When closed, a
    /// scan only selects the product.
    /// </summary>
    [ObservableProperty]
    private bool _isScanPanelOpen;

    /// <summary>
    /// In count mode an adjustment sets the absolute quantity, zero is accepted, and the reason is
    /// forced to Count.
    /// </summary>
    [ObservableProperty]
    private bool _isCountMode;

    [ObservableProperty]
    private BitmapSource? _cameraPreview;

    /// <summary>
    /// Also set true while the device is only busy starting, and by each preview frame.
    /// </summary>
    [ObservableProperty]
    private bool _isCameraOn;

    [ObservableProperty]
    private bool _hasCamera;

    [ObservableProperty]
    private bool _flashOn;

    /// <summary>
    /// Cleared to null when a scanned code matches no product and a new one is started.
    /// </summary>
    [ObservableProperty]
    private string? _lastFoundName = string.Empty;

    /// <summary>New adjustments start as stock received until the user picks another reason.</summary>
    [ObservableProperty]
    private InventoryReason _adjustReason = InventoryReason.Receive;

    [ObservableProperty]
    private BrandFilterRow? _filterBrand;

    [ObservableProperty]
    private bool _isBrandBrowse;

    [ObservableProperty]
    private int _catalogCacheCount;

    /// <summary>
    /// On save the file at the previous path is removed only after the new path is stored.
    /// </summary>
    [ObservableProperty]
    private string? _editImagePath;

    [ObservableProperty]
    private bool _isProductCameraOpen;

    [ObservableProperty]
    private bool _isRemovingBackground;

    // ── Derived values the page binds to ──
    public bool HasProducts => Items.Count > 0;

    public bool HasSelectedProduct => Selected != null;

    public int LowStockCount => _storeSummary.Low;

    public int OutOfStockCount => _storeSummary.Out;

    public decimal OnHandValue => _storeSummary.OnHandCost;

    public bool IsCategoryBrowse => !IsBrandBrowse;

    public string BrowseColumnTitle => IsBrandBrowse ? "Brands" : "Categories";

    public string CameraActionLabel => IsCameraOn ? "Stop camera" : "Camera";

    /// <summary>
    /// True only in category browse with a category id above zero.
    /// </summary>
    public bool CanEditCategory => !IsBrandBrowse && FilterCategory is { Id: > 0 };

    public bool CanGenerateCopy => !IsGeneratingCopy && !string.IsNullOrWhiteSpace(EditName);

    public bool HasEditImage => !string.IsNullOrWhiteSpace(EditImagePath);

    public bool CanRemoveBackground => HasEditImage && !IsRemovingBackground && !IsProductCameraOpen;

    /// <summary>
    /// Excludes the all-brands and unbranded rows, which have no place in the order.
    /// </summary>
    public bool CanReorderBrand => IsBrandBrowse && FilterBrand is { IsAll: false, IsUnbranded: false };

    public string CategoryEditorTitle => CategoryEditorId is > 0 ? "Edit category" : "New category";

    /// <summary>Margin on the sale price: 10.00 at cost 6.00 gives 40.</summary>
    public decimal EditMarginPercent => EditPrice > 0m ? Math.Round((EditPrice - EditCost) / EditPrice * 100m, 1) : 0m;

    /// <summary>
    /// Shown only when compare-at is above a positive price, so the divisor is never zero. Price
    /// 8.00 and compare-at 10.00 give (10 - 8) / 10 * 100 = 20, shown as 20% off.
    /// </summary>
    public string EditSalePreview => EditCompareAt > EditPrice && EditPrice > 0m
        ? $"Sells for {EditPrice:C} · was {EditCompareAt:C} ({(EditCompareAt - EditPrice) / EditCompareAt * 100m:0.#}% off)"
        : $"Sells for {EditPrice:C}";

    public string EditorTitle => Selected is null ? "New product" : "Edit product";

    /// <summary>
    /// While products load the empty state means no match. Otherwise it prompts for a brand or a
    /// scan.
    /// </summary>
    public string EmptyProductsTitle => ShouldLoadProducts
        ? "No products match"
        : IsBrandBrowse ? "Pick a brand" : "Ready to scan";

    public string EmptyProductsHint => ShouldLoadProducts
        ? "Try another search, or tap Add to create the product."
        : IsBrandBrowse ? "Tap a brand to see its products." : "Scan a barcode, search, or pick an aisle.";

    public bool HasBrandNames => BrandNameRows.Count > 0;

    public bool HasCatalogHits => CatalogHits.Count > 0;

    public bool HasPoOrders => PoOrders.Count > 0;

    public bool HasSelectedPo => SelectedPo != null;

    public bool IsReceiveMode => !IsCountMode;

    /// <summary>No filter is set, so the list waits for a scan.</summary>
    public bool IsScanReady => !ShouldLoadProducts;

    /// <summary>
    /// The all-brands row and a category id of zero or less both fall back to a prompt instead of a
    /// count.
    /// </summary>
    public string ProductColumnHint => IsBrandBrowse
        ? FilterBrand is { IsAll: false } brand ? $"{brand.Name} · {_storeSummary.Total:N0} products" : "Pick a brand"
        : FilterCategory is { Id: > 0 } aisle ? $"{aisle.Name} · {_storeSummary.Total:N0} products" : "Scan, search, or pick an aisle";

    public string ScanPanelTitle => IsCountMode ? "Count stock" : "Receive stock";
}
