/*
 * Drives the inventory screen. It loads aisles, brands, a shelf page of at most 40 products with
 * SQL totals, recent stock adjustments, the catalog change log and the catalog cache count, and it
 * holds the product editor fields the UI binds to. RefreshAsync is the full reload. Typed search,
 * scans and catalog-cache search go through debounced passes that wait 220 or 180 ms and drop out
 * when a newer pass cancels them. The reloads skip the shelf, or keep the picked product, while
 * the editor is open, so Save keeps working on the same product.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.StationSync;
using dalsaNo.ViewModels.Base;
using System.Windows;

namespace dalsaNo.ViewModels;

public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    private string _lastScan = string.Empty;
    private DateTime _lastScanUtc = DateTime.MinValue;

    // Shelf totals from SQL — not page sums, not capped at page size.
    private ProductListSummary _storeSummary = new(0, 0, 0, 0m);
    /// <summary>
    /// The current shelf page. ReloadShelfAsync and the scan search fill it with up to 40 rows, so
    /// it is not the whole store.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Product> _items = [];

    [ObservableProperty]
    private ObservableCollection<ProductCategory> _categoriesList = [];

    [ObservableProperty]
    private ObservableCollection<InventoryAdjustment> _history = [];

    [ObservableProperty]
    private ObservableCollection<AuditLog> _changeLog = [];

    [ObservableProperty]
    private string _labelSheetsText = "1";

    [ObservableProperty]
    private string _labelSheetsHint = "Type how many sheets to print.";
    /// <summary>
    /// Choices for EditType. BeginAdd resets the type to "Retail", the first entry.
    /// </summary>
    public string[] ProductTypes { get; } = ["Retail", "Supply", "Polish", "Gel", "Acrylic", "Tool", "Care", "Kit", "Service"];
    /// <summary>
    /// Choices for EditUnit. BeginAdd resets the unit to "ea", the first entry.
    /// </summary>
    public string[] Units { get; } = ["ea", "oz", "ml", "g", "set", "box"];

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editSearchAlias = string.Empty;

    [ObservableProperty]
    private string _editSku = string.Empty;

    [ObservableProperty]
    private string _editBarcode = string.Empty;

    [ObservableProperty]
    private string _editVendor = string.Empty;

    [ObservableProperty]
    private string _editBin = string.Empty;

    [ObservableProperty]
    private string _editType = "Retail";

    [ObservableProperty]
    private string _editSize = string.Empty;

    [ObservableProperty]
    private string _editColor = string.Empty;

    [ObservableProperty]
    private string _editBrand = string.Empty;

    [ObservableProperty]
    private string _editUnit = "ea";

    [ObservableProperty]
    private string _editDescription = string.Empty;

    [ObservableProperty]
    private string _aiPrompt = string.Empty;

    [ObservableProperty]
    private decimal _editUnitsPerCase = 1m;

    [ObservableProperty]
    private ObservableCollection<PurchaseOrder> _poOrders = [];

    [ObservableProperty]
    private string _poVendor = string.Empty;

    [ObservableProperty]
    private decimal _poQty = 1m;

    [ObservableProperty]
    private bool _editTaxable = true;

    [ObservableProperty]
    private bool _editActive = true;

    [ObservableProperty]
    private decimal _adjustQty = 1m;

    [ObservableProperty]
    private string _adjustNote = string.Empty;

    [ObservableProperty]
    private string _newCategoryName = string.Empty;

    [ObservableProperty]
    private bool _editCategoryActive = true;

    [ObservableProperty]
    private string _scanCode = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ProductCategory> _manageCategories = [];

    [ObservableProperty]
    private string _cameraStatus = string.Empty;

    // ── Catalog import (receive → build catalog) ──
    [ObservableProperty]
    private ObservableCollection<CatalogProduct> _catalogHits = [];

    [ObservableProperty]
    private ObservableCollection<BrandFilterRow> _brandsList = [];

    [ObservableProperty]
    private ObservableCollection<CategoryBrowseCard> _categoryCards = [];

    [ObservableProperty]
    private ObservableCollection<BrandFilterRow> _brandSpecialRows = [];

    [ObservableProperty]
    private ObservableCollection<BrandFilterRow> _brandNameRows = [];

    /// <summary>
    /// Starts as the catalog names only. LoadBrandsAsync replaces it with those names merged with
    /// the brands already typed on products.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _knownBrands = [.. BrandCatalog.Names];

    /// <summary>Search cache and the sample catalog together — barcode, name, or shop shorthand.</summary>
    [ObservableProperty]
    private string _catalogSearchText = string.Empty;

    [ObservableProperty]
    private string _brandLookup = string.Empty;

    [ObservableProperty]
    private string _catalogHint = "Scan a barcode to search your cache and the sample catalog, even before anything is cached.";

    [ObservableProperty]
    private bool _canImportCatalog = true;

    [ObservableProperty]
    private string _stationRoleHint = string.Empty;

    public InventoryViewModel(
        IProductRepository products,
        ICategoryRepository categories,
        IInventoryRepository adjustments,
        IAuthService auth,
        IAuditService audit,
        IBarcodeCameraService camera,
        IProductCatalogIoService catalogIo,
        IProductAiCopyService aiCopy,
        ILanguageService language,
        IKioskConfirmService confirm,
        IProductLabelPrintService labels,
        IKioskPadService pad,
        ISalonSettingsRepository settings,
        IPhotoRoomService photoRoom,
        IAppToastService toast,
        IPurchaseOrderRepository orders,
        IStationRoleService stationRole,
        IManufacturerCatalogClient manufacturer,
        CatalogWorkSession catalogWork,
        IShelfPhotoDownloadHost shelfPhotos)
    {
        _products = products;
        _categories = categories;
        _adjustments = adjustments;
        _auth = auth;
        _audit = audit;
        _camera = camera;
        _catalogIo = catalogIo;
        _aiCopy = aiCopy;
        _language = language;
        _confirm = confirm;
        _labels = labels;
        _pad = pad;
        _settings = settings;
        _photoRoom = photoRoom;
        _toast = toast;
        _orders = orders;
        _stationRole = stationRole;
        _manufacturer = manufacturer;
        _catalogWork = catalogWork;
        _shelfPhotos = shelfPhotos;
        // Uses the role already known so the hint shows at once. RefreshAsync then fetches the
        // role again and reapplies it.
        ApplyStationRole(_stationRole.Current);
        // Any sign-in change runs ForgetDeskSession, which acts only when nobody is left signed
        // in.
        _auth.AuthChanged += (_, _) => ForgetDeskSession();
        // Not awaited, so the constructor returns before the first load finishes.
        _= RefreshAsync();
    }

    /// <summary>
    /// Reloads only when DeskStamp.Due says the stamp that RefreshAsync last set has come due, and
    /// never while the editor is open.
    /// </summary>
    public Task RefreshIfStaleAsync()
    {
        if (IsEditing || !DeskStamp.Due(_deskStamp))
        {
            return Task.CompletedTask;
        }

        return RefreshAsync();
    }

    /// <summary>
    /// After sign-out the stamp is reset to its default and the editor is closed. Typed values stay
    /// in the edit fields, but the editor no longer shows them.
    /// </summary>
    private void ForgetDeskSession()
    {
        if (_auth.CurrentEmployee != null)
        {
            return;
        }

        _deskStamp = default;
        if (IsEditing)
        {
            IsEditing = false;
        }
    }

    public async Task ApplyRemoteShelfCountAsync()
    {
        // The id is captured before the reload, because ReloadShelfAsync clears Selected when the
        // product is not on the new page.
        var editingId = IsEditing ? Selected?.Id : null;

        // Toast first — the status bar can lag a whole shelf reload behind the wall change.
        _toast.Show("Saved from the phone is on this register.");
        await RefreshAsync();

        if (editingId is not { } id)
        {
            return;
        }

        // Looks first on the reloaded page. If the product falls outside the filters or the 40-row
        // limit, it is fetched by id instead.
        var again = Items.FirstOrDefault(p => p.Id == id)
            ?? await _products.GetByIdAsync(id);
        if (again == null)
        {
            return;
        }

        // Prefers the instance in Items so the list highlight matches; otherwise the fetched
        // product is selected on its own.
        Selected = Items.FirstOrDefault(p => p.Id == id) ?? again;
        // Only the stock, price, cost and image fields are refreshed from the saved row. Other
        // fields keep whatever the clerk has typed.
        EditQty = again.Quantity;
        EditLow = again.LowStockThreshold;
        EditPrice = again.Price;
        // A zero cost from the remote save does not wipe a cost already in the editor.
        if (again.Cost > 0m)
        {
            EditCost = again.Cost;
        }
        // The image path is copied only when the file exists on this machine.
        if (File.Exists(again.ImagePath))
        {
            EditImagePath = again.ImagePath;
        }

        OnPropertyChanged(nameof(HasEditImage));
    }

    /// <summary>
    /// Each keystroke cancels the previous token, so only a pause of 220 ms reaches the reload;
    /// Task.Delay throws on cancellation.
    /// </summary>
    private async Task DebouncedRefreshAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(220, token);
            // An open editor keeps its product: the list behind it is not reloaded (as in RefreshIfStaleAsync).
            if (IsEditing)
            {
                return;
            }
            await ReloadShelfAsync();
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke replaced this pass — it will search again.
        }
    }

    /// <summary>
    /// Handles the scan box after a 180 ms pause. A blank code either keeps the scan drawer's
    /// product, clears the list for scanning, or falls back to the filtered shelf.
    /// </summary>
    private async Task DebouncedScanListAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(180, token);
            // A scan that opened the editor keeps its product; clearing Selected here would make Save add a copy.
            if (IsEditing)
            {
                return;
            }
            var query = (ScanCode ?? string.Empty).Trim();
            // A code that ShelfQuery.ForShelf reduces to nothing is treated the same as an empty
            // box.
            if (query.Length == 0 || ShelfQuery.ForShelf(query).Length == 0)
            {
                // In the scan drawer the product the last scan found stays picked for +6 / +12 or Apply count.
                if (IsScanPanelOpen && Selected != null)
                {
                    return;
                }

                // In ready-to-scan mode the list is cleared rather than reloaded, so an empty scan
                // box shows no shelf.
                if (IsScanReady)
                {
                    Items = [];
                    Selected = null;
                    IsProductsLoading = false;
                    OnPropertyChanged(nameof(HasProducts));
                    OnPropertyChanged(nameof(EmptyProductsTitle));
                    OnPropertyChanged(nameof(EmptyProductsHint));
                    StatusMessage = "Ready to scan.";
                    return;
                }

                await ReloadShelfAsync();
                return;
            }

            IsProductsLoading = true;
            try
            {
                // The scan search ignores the aisle and brand filters and matches the code across
                // every product. Only the active-only setting is passed on.
                var rows = await _products.SearchAsync(query, activeOnly: !ShowInactive, take: 40, sort: ProductBrowseSort.Name, matchNameWithCode: true);
                // The search itself takes no token, so the pass checks the token after the await
                // and throws away rows from a scan that has been replaced.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var scannedId = Selected?.Id;
                Items = [.. rows];
                // A product the scan drawer is acting on stays picked when it is in the list.
                Selected = IsScanPanelOpen ? rows.FirstOrDefault(r => r.Id == scannedId) : null;
                OnPropertyChanged(nameof(HasProducts));
                OnPropertyChanged(nameof(EmptyProductsTitle));
                OnPropertyChanged(nameof(EmptyProductsHint));
                // Example: 0 rows gives "No product for ABC."; 1 row gives that product's name; 3
                // rows give "3 products match. Tap one."
                StatusMessage = rows.Count switch
                {
                    0 => "No product for " + query + ".",
                    1 => rows[0].Name,
                    _ => $"{rows.Count} products match. Tap one."
                };
            }
            finally
            {
                // A cancelled pass leaves the loading flag set, because the newer pass that
                // replaced it owns the flag.
                if (!token.IsCancellationRequested)
                {
                    IsProductsLoading = false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A newer scan replaced this pass.
        }
    }

    /// <summary>
    /// Catalog-cache search is debounced the same way, with a 220 ms pause before SearchCacheAsync
    /// runs.
    /// </summary>
    private async Task DebouncedCacheSearchAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(220, token);
            await SearchCacheAsync();
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke replaced this pass — it will search again.
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // The stamp is set before the access check, so a denied refresh also counts as fresh for
        // RefreshIfStaleAsync.
        _deskStamp = DateTime.UtcNow;
        // Without inventory access, all lists are emptied and the selection is cleared instead of
        // loading anything.
        if (!EnsureInventoryAccess())
        {
            Items = [];
            History = [];
            ChangeLog = [];
            Selected = null;
            return;
        }

        var role = await _stationRole.RefreshAsync();
        ApplyStationRole(role);

        // Captured before the loads so ReloadShelfAsync can re-pick the same product if it is
        // still on the page.
        var keepProductId = Selected?.Id;
        await LoadCategoriesAsync();
        // A failure to count brands only sets the status message. Aisles, the shelf and history
        // still load.
        try
        {
            await LoadBrandsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Brands could not be counted. " + ex.Message;
        }
        await ReloadShelfAsync(keepProductId);
        // History and the change log each hold the 80 most recent entries.
        var adjustments = await _adjustments.GetRecentAsync(80);
        History = new ObservableCollection<InventoryAdjustment>(adjustments);
        var catalogChanges = await _audit.GetCatalogChangesAsync(take: 80);
        ChangeLog = new ObservableCollection<AuditLog>(catalogChanges);
        CatalogCacheCount = await _catalogIo.CacheCountAsync();
        // The hint is rewritten only when the catalog search box is empty, so it does not replace
        // the hint a search has shown. Example: 1234 cached items show as "1,234 cached items…"
        // with the N0 format.
        if (string.IsNullOrWhiteSpace(CatalogSearchText))
        {
            CatalogHint = CatalogCacheCount == 0
                ? "No local cache yet. A barcode still searches the sample catalog on the server."
                : $"{CatalogCacheCount:N0} cached items. Type a name, shop shorthand, or barcode, then Add to my inventory.";
        }
    }

    /// <summary>
    /// Rebuilds the aisle lists and restores the aisle filter by id, so the new list objects do not
    /// lose the pick.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        var keepId = FilterCategory?.Id ?? 0;
        // Rows with an id of 0 or less are dropped, so only the synthetic "All" entry added next
        // uses id 0.
        var stored = CategoryRepository.LabelAndSort((await _categories.GetAllAsync()).Where(c => c.Id > 0).ToList());
        CategoriesList = new ObservableCollection<ProductCategory>(
            new[] { new ProductCategory { Id = 0, Name = "All" } }
                .Concat(stored));
        // The manage list has no "All" entry.
        ManageCategories = new ObservableCollection<ProductCategory>(stored);
        // If the kept aisle is gone, the filter falls back to the first entry, which is "All".
        var keep = CategoriesList.FirstOrDefault(c => c.Id == keepId)
            ?? CategoriesList.FirstOrDefault();
        _suppressFilter = true;
        FilterCategory = keep;
        _suppressFilter = false;
        RebuildBrowseCards();
    }

    /// <summary>
    /// Reloads the brand filter rows, honouring the inactive toggle, then restores the brand pick
    /// by its string id.
    /// </summary>
    private async Task LoadBrandsAsync()
    {
        var rows = await _products.ListBrandsAsync(activeOnly: !ShowInactive);
        BrandsList = new ObservableCollection<BrandFilterRow>(rows);

        // Known names come from the catalog plus what is already typed on products.
        KnownBrands = new ObservableCollection<string>(
            BrandCatalog.Names
                .Concat(rows.Where(b => !b.IsAll && !b.IsUnbranded).Select(b => b.Name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));

        // With no brand picked, the "all" id is tried, then the first row.
        var keepBrand = FilterBrand?.Id ?? "all";
        _suppressFilter = true;
        FilterBrand = BrandsList.FirstOrDefault(b => b.Id == keepBrand) ?? BrandsList.FirstOrDefault();
        _suppressFilter = false;

        RebuildBrowseCards();
    }

    /// <summary>
    /// Used when the brand list itself may have changed. The brand rows reload before the shelf so
    /// the brand filter is current when the shelf query is built.
    /// </summary>
    private async Task ReloadBrandsAndShelfAsync()
    {
        if (!EnsureInventoryAccess())
        {
            return;
        }

        await LoadBrandsAsync();
        await ReloadShelfAsync(Selected?.Id);
    }

    private Task ReloadShelfAsync() => ReloadShelfAsync(Selected?.Id);

    /// <summary>
    /// Builds the filter from one mode only: in brand browse the aisle is ignored, and in aisle
    /// browse the brand is ignored.
    /// </summary>
    private async Task ReloadShelfAsync(int? keepProductId)
    {
        int? categoryId = null;
        string? brand = null;
        var unbranded = false;
        if (IsBrandBrowse)
        {
            // The unbranded row filters to products with no brand. The All row leaves both brand
            // and unbranded unset.
            if (FilterBrand is { IsUnbranded: true })
            {
                unbranded = true;
            }
            else if (FilterBrand is { IsAll: false })
            {
                brand = FilterBrand.Name;
            }
        }
        else
        {
            // The "All" aisle (id 0) becomes a null category, meaning no aisle filter.
            categoryId = FilterCategory is { Id: > 0 } ? FilterCategory.Id : null;
        }

        if (!ShouldLoadProducts)
        {
            // Nothing narrows the shelf, so the totals are zeroed and the list stays empty instead
            // of listing the whole store.
            _storeSummary = new ProductListSummary(0, 0, 0, 0m);
            Items = [];
            IsProductsLoading = false;
        }
        else
        {
            IsProductsLoading = true;
            try
            {
                // A non-blank scan code takes precedence over the search box.
                var lookup = ShelfQuery.ForShelf(string.IsNullOrWhiteSpace(ScanCode) ? SearchText : ScanCode);
                var rows = await _products.SearchAsync(
                    lookup,
                    categoryId: categoryId,
                    activeOnly: !ShowInactive,
                    lowStockOnly: IsLowStockFilter,
                    take: 40,
                    sort: ProductBrowseSort.Name,
                    brand: brand,
                    unbrandedOnly: unbranded,
                    matchNameWithCode: true);
                Items = [.. rows];
                try
                {
                    // The totals cover every matching product, not just the 40 rows shown.
                    _storeSummary = await _products.SummarizeAsync(
                        lookup,
                        categoryId,
                        activeOnly: !ShowInactive,
                        lowStockOnly: IsLowStockFilter,
                        brand: brand,
                        unbrandedOnly: unbranded);
                }
                catch
                {
                    // If the totals query fails, the count falls back to the rows on the page and
                    // the other totals show zero.
                    _storeSummary = new ProductListSummary(rows.Count, 0, 0, 0m);
                }
            }
            finally
            {
                IsProductsLoading = false;
            }
        }

        // The kept product stays selected only when it is on the new page; otherwise the selection
        // is cleared.
        Selected = keepProductId is { } id ? Items.FirstOrDefault(p => p.Id == id) : null;
        // These properties are derived from the totals and the list, so they are raised by hand
        // after every reload.
        OnPropertyChanged(nameof(LowStockCount));
        OnPropertyChanged(nameof(OutOfStockCount));
        OnPropertyChanged(nameof(OnHandValue));
        OnPropertyChanged(nameof(HasProducts));
        OnPropertyChanged(nameof(ProductColumnHint));
        OnPropertyChanged(nameof(EmptyProductsTitle));
        OnPropertyChanged(nameof(EmptyProductsHint));
        OnPropertyChanged(nameof(IsScanReady));
        StatusMessage = ShouldLoadProducts
            ? BrandStatusMessage()
            : IsBrandBrowse ? "Pick a brand. The full shelf stays off this list." : "Ready to scan. Pick an aisle to see its products.";
    }

    /// <summary>
    /// True when something narrows the shelf: the low-stock filter, a scan or search text, a real
    /// aisle in aisle mode, or any brand row except All (the unbranded row included) in brand mode.
    /// </summary>
    private bool ShouldLoadProducts =>
        IsLowStockFilter
        || ShelfQuery.ForShelf(ScanCode).Length > 0
        || ShelfQuery.ForShelf(SearchText).Length > 0
        || (!IsBrandBrowse && FilterCategory is { Id: > 0 })
        || (IsBrandBrowse && FilterBrand is { IsAll: false });

    [RelayCommand]
    private async Task GenerateSkuAsync()
    {
        if (!EnsureInventoryAccess())
        {
            return;
        }
        // Only the SKU is always replaced. The barcode follows only when it was blank or matched
        // the old SKU. Example: SKU "A1" with barcode "A1" both become the new code, but a barcode
        // of "0123" is kept and the message leaves out the barcode sentence.
        var code = await NextFreeSkuAsync();
        var hadSku = (EditSku ?? string.Empty).Trim();
        var hadBarcode = (EditBarcode ?? string.Empty).Trim();
        EditSku = code;

        // New items scan with their own SKU; never ship an empty barcode leftover that
        // surprises the clerk later ("hi" in the wrong box). Same digits = easy receiving.
        if (string.IsNullOrWhiteSpace(hadBarcode) || string.Equals(hadBarcode, hadSku, StringComparison.OrdinalIgnoreCase))
        {
            EditBarcode = code;
        }

        StatusMessage = string.Equals(EditBarcode, code, StringComparison.OrdinalIgnoreCase)
            ? "SKU " + code + " is new and is not in inventory yet. Barcode uses the same code."
            : "SKU " + code + " is new and is not in inventory yet.";
        _toast.Show(StatusMessage);
    }

    /// <summary>Date-based code not already on a shelf (normally one try).</summary>
    private async Task<string> NextFreeSkuAsync()
    {
        // Tries up to 12 random suffixes from 0 to 999,999 on today's date. A match on the product
        // being edited does not count as a clash.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var code = StoreSku.Format(DateTime.UtcNow, Random.Shared.Next(0, 1_000_000));
            var clash = await _products.FindImportMatchAsync(code, code);
            if (clash == null || (Selected != null && clash.Id == Selected.Id))
            {
                return code;
            }
        }

        // After 12 clashes, a code is returned without being checked.
        return StoreSku.Format(DateTime.UtcNow, Random.Shared.Next(0, 1_000_000));
    }

    [RelayCommand]
    private void BeginAdd()
    {
        if (!EnsureInventoryAccess())
        {
            return;
        }
        // A null Selected is what marks the editor as adding a new product rather than editing
        // one.
        Selected = null;
        EditName = string.Empty;
        EditSearchAlias = string.Empty;
        EditSku = string.Empty;
        EditBarcode = string.Empty;
        EditVendor = string.Empty;
        EditBin = string.Empty;
        EditType = "Retail";
        EditSize = string.Empty;
        EditColor = string.Empty;

        // Brand shelf opens on a real brand? The new item must live there — not unbranded.
        EditBrand = IsBrandBrowse && FilterBrand is { IsAll: false, IsUnbranded: false }
            ? FilterBrand.Name
            : string.Empty;
        EditUnit = "ea";
        EditDescription = string.Empty;
        AiPrompt = string.Empty;
        EditPrice = 0m;
        EditWholesale = 0m;
        EditCompareAt = 0m;
        EditDiscountPercent = 0m;
        EditCost = 0m;
        EditQty = 0m;
        // New products start with a low-stock level of 5 and a reorder quantity of 12.
        EditLow = 5m;
        EditReorder = 12m;
        EditUnitsPerCase = 1m;
        EditBreakQty1 = 0m;
        EditBreakPrice1 = 0m;
        EditBreakQty2 = 0m;
        EditBreakPrice2 = 0m;

        // Aisle shelf opens on its aisle; otherwise the first aisle.
        EditCategoryId = FilterCategory is { Id: > 0 }
            ? FilterCategory.Id
            : CategoriesList.FirstOrDefault(c => c.Id > 0)?.Id;
        EditTaxable = true;
        EditActive = true;
        EditImagePath = null;
        // The product camera is closed before the editor opens.
        CloseProductCamera();
        IsEditing = true;
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(HasEditImage));
    }

}
