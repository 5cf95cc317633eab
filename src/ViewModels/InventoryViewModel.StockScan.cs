/*
 * Runs the inventory screen's catalog work, cache search and add, catalog export, stock
 * adjustments and barcode scanning from a USB scanner or the webcam. A typed or scanned code goes
 * through LookupCodeAsync, which tries an exact barcode, then a product search, then the catalog
 * cache, and finally opens the add form. When the scan panel is open, a found product flows
 * straight into ApplyAdjustmentAsync. The add-from-cache, hide/restore and adjustment commands
 * reload the product, save it, write an audit entry, refresh Items and reselect. Camera events are
 * marshalled to the UI thread through RunOnUi, and _lastScan and _lastScanUtc make a repeated read
 * within a short window count only once.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Printing;
using dalsaNo.Services.StationSync;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    [RelayCommand]
    private void CancelCatalogWork()
    {
        // The busy text changes only when RequestStop reports true, and the status bar gets the
        // same wording so both places say the load is stopping.
        if (!_catalogWork.RequestStop())
            return;
        CatalogBusyMessage = "Stopping the load. Products already written stay saved.";
        StatusMessage = CatalogBusyMessage;
    }

    private void ApplyCatalogProgress(CatalogWorkProgress progress)
    {
        // Progress reports that arrive after a stop request are dropped, so they cannot overwrite
        // the stopping message set by CancelCatalogWork.
        if (_catalogWork.StopRequested)
            return;
        CatalogBusyPercent = progress.Percent;
        // A report of 51 percent or more counts as the writing phase and anything lower as
        // reading. For example, 40 percent with 1,200 of 3,000 shows "Reading 1,200 of 3,000",
        // while 75 percent shows "Written". A Total of 0 shows the generic file-reading text.
        var writing = progress.Percent >= 51;
        CatalogBusyCountText = progress.Total > 0
            ? writing
                ? $"Written {progress.Loaded:N0} of {progress.Total:N0}"
                : $"Reading {progress.Loaded:N0} of {progress.Total:N0}. Not in the cache yet."
            : "Reading the catalog file…";
        // Only read-phase messages starting with Importing, Continuing or Reading are replaced by
        // the saving text, so any other busy message is left alone.
        if (writing &&
            (CatalogBusyMessage.StartsWith("Importing", StringComparison.Ordinal) ||
             CatalogBusyMessage.StartsWith("Continuing", StringComparison.Ordinal) ||
             CatalogBusyMessage.StartsWith("Reading", StringComparison.Ordinal)))
            CatalogBusyMessage = "Saving the catalog into this register.";
    }

    private void StartShelfPhotoDownload()
    {
        StatusMessage = "Shelf is ready. Photos save in the background, and you can keep using the register.";
        _shelfPhotos.Start(true);
    }

    [RelayCommand]
    private async Task SearchCacheAsync()
    {
        if (!EnsureInventoryAccess()) return;
        var query = CatalogSearchText?.Trim() ?? string.Empty;
        // The cache count is re-read on every search, so the hint reflects the cache as it is now.
        CatalogCacheCount = await _catalogIo.CacheCountAsync();
        // An empty query clears the hits and shows a hint about the cache size instead of
        // searching.
        if (query.Length == 0)
        {
            CatalogHits = new ObservableCollection<CatalogProduct>();
            CatalogHint = CatalogCacheCount == 0
                ? "No local cache yet. A barcode still searches the sample catalog on the server."
                : $"{CatalogCacheCount:N0} cached items. Type a name, shop shorthand, or barcode, then Add to my inventory.";
            // HasCatalogHits is raised explicitly after CatalogHits is replaced, so bindings to it
            // re-read.
            OnPropertyChanged(nameof(HasCatalogHits));
            return;
        }
        // A single-character query clears the hits and asks for more input.
        if (query.Length < 2 && !(query.Length >= 8 && query.All(char.IsLetterOrDigit)))
        {
            CatalogHits = new ObservableCollection<CatalogProduct>();
            CatalogHint = "Type at least 2 letters, or a full barcode.";
            OnPropertyChanged(nameof(HasCatalogHits));
            return;
        }

        // At most 40 results come back.
        var hits = await _catalogIo.SearchCacheAsync(query, 40);
        CatalogHits = new ObservableCollection<CatalogProduct>(hits);
        // A hit whose VendorName is "Sample catalog" only changes the hint wording to say the
        // matches came from the sample catalog.
        var fromRemote = hits.Any(h => h.VendorName == "Sample catalog");
        CatalogHint = hits.Count == 0
            ? "No match in your cache or the sample catalog."
            : fromRemote
                ? $"{hits.Count} match(es) from the sample catalog. Add copies the item into your store inventory at qty 0."
                : $"{hits.Count} cache match(es). Add copies the item into your store inventory at qty 0.";
        OnPropertyChanged(nameof(HasCatalogHits));
    }

    [RelayCommand]
    private async Task AddCacheToStoreAsync(CatalogProduct? hit)
    {
        if (hit == null) return;
        if (!CanMutateInventory() || !EnsureCatalogOwner("Add to inventory")) return;
        // The match is looked up by barcode and SKU before adding, so the log and message can tell
        // a new product from one already in inventory.
        var existing = await _products.FindImportMatchAsync(hit.Barcode, hit.Sku);
        // A null result means nothing was added, and no audit entry is written.
        var added = await _catalogIo.AddCacheItemToStoreAsync(hit.Id);
        if (added == null)
        {
            StatusMessage = "Could not add that cache item.";
            return;
        }

        // The audit before value is "cache" for a new product and "exists" otherwise. The after
        // value is the SKU, else the barcode, else the name.
        await LogCatalogAsync(
            existing == null ? "ProductCreated" : "ProductOpened",
            (existing == null ? "Added from cache · " : "Already in inventory · ") + added.Name,
            added,
            "SKU",
            existing == null ? "cache" : "exists",
            added.Sku ?? added.Barcode ?? added.Name);
        await RefreshAsync();
        // The reloaded list may not hold the product because of the current filters, so the
        // returned product is edited instead.
        var match = Items.FirstOrDefault(p => p.Id == added.Id) ?? added;
        BeginEdit(match);
        StatusMessage = existing == null
            ? $"Added “{added.Name}” to your inventory at qty 0. Set your price, then receive stock."
            : $"“{added.Name}” is already in your inventory.";
    }

    [RelayCommand]
    private async Task ExportCatalogAsync()
    {
        // Export checks inventory access and the main-register role, but not the subscription gate
        // used for edits.
        if (!EnsureInventoryAccess() || !EnsureCatalogOwner("Export")) return;
        var settings = await _settings.GetAsync();
        var storeId = settings.CloudSalonId?.Trim() ?? string.Empty;
        var storeName = settings.SalonName?.Trim() ?? string.Empty;
        // Both values are required because they are passed to PublishAsync to name the store.
        if (storeId.Length == 0 || storeName.Length == 0)
        {
            StatusMessage = "Set the store name and store ID in setup before exporting this catalog.";
            _toast.Show(StatusMessage);
            return;
        }

        // The file name is fixed, so each export overwrites the previous temp file.
        var path = Path.Combine(Path.GetTempPath(), "brametia-store-catalog.csv");
        try
        {
            await _catalogIo.ExportToFileAsync(path);
            // The message is shown when publishing did not work. The audit entry is written either
            // way.
            var (published, message) = await _manufacturer.PublishAsync(storeId, storeName, path);
            await LogCatalogAsync("CatalogExported", $"{storeName} · {storeId}");
            StatusMessage = published
                ? $"Exported to the API for {storeName} ({storeId})."
                : message;
            _toast.Show(StatusMessage);
        }
        finally
        {
            // The temp file is deleted whether export and publishing succeed or throw. A failed
            // delete is swallowed so it cannot replace an exception already in flight.
            try { File.Delete(path); } catch { }
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        if (Selected == null)
            return;
        if (!CanMutateInventory()) return;
        // Selected supplies only the Id; the product is reloaded and changed in its stored form.
        var tracked = await _products.GetByIdAsync(Selected.Id);
        if (tracked == null)
            return;
        tracked.IsActive = !tracked.IsActive;
        tracked.UpdatedAt = DateTime.UtcNow;
        await _products.UpdateAsync(tracked);
        // Hiding logs the Active field going from yes to no, and restoring logs no to yes.
        await LogCatalogAsync(
            tracked.IsActive ? "ProductRestored" : "ProductHidden",
            $"{tracked.Name} · {(tracked.IsActive ? "selling" : "hidden")}",
            tracked,
            "Active",
            tracked.IsActive ? "no" : "yes",
            tracked.IsActive ? "yes" : "no");
        await RefreshAsync();
        // There is no fallback here, so Selected becomes null when the reloaded list no longer
        // contains the product.
        Selected = Items.FirstOrDefault(p => p.Id == tracked.Id);
        StatusMessage = tracked.IsActive ? "SKU is selling again." : "SKU hidden from sell.";
    }

    [RelayCommand]
    private async Task ApplyAdjustmentAsync()
    {
        if (Selected == null)
        {
            StatusMessage = "Scan or pick a product first.";
            return;
        }
        if (!CanMutateInventory()) return;
        // Zero is accepted in count mode, since zero on hand is a valid count.
        if (AdjustQty == 0 && !IsCountMode)
        {
            StatusMessage = "Enter a quantity.";
            return;
        }

        var tracked = await _products.GetByIdAsync(Selected.Id);
        if (tracked == null) return;
        decimal delta;
        // Counting sets an absolute quantity and logs the difference: 12 on hand counted as 9
        // gives delta -3 and quantity 9. The reason is forced to Count so the record and log agree
        // with what happened.
        if (IsCountMode || AdjustReason == InventoryReason.Count)
        {
            delta = AdjustQty - tracked.Quantity;
            tracked.Quantity = AdjustQty;
            AdjustReason = InventoryReason.Count;
        }
        else if (AdjustReason is InventoryReason.Damage or InventoryReason.Sale)
        {
            // Damage and Sale always subtract the magnitude, so an AdjustQty of 3 or -3 both give
            // delta -3.
            delta = -Math.Abs(AdjustQty);
            tracked.Quantity += delta;
        }
        else
        {
            // Every other reason, such as Receive, adds the magnitude.
            delta = Math.Abs(AdjustQty);
            tracked.Quantity += delta;
        }
        tracked.UpdatedAt = DateTime.UtcNow;
        await _products.UpdateAsync(tracked);
        // The record keeps both the delta and the resulting quantity. EmployeeId is null when no
        // one is signed in.
        await _adjustments.AddAsync(new InventoryAdjustment
        {
            ProductId = tracked.Id,
            ProductSyncId = tracked.SyncId,
            EmployeeId = _auth.CurrentEmployee?.Id,
            Reason = AdjustReason,
            QuantityDelta = delta,
            QuantityAfter = tracked.Quantity,
            Note = NullIfEmpty(AdjustNote)
        });
        // The earlier quantity is rebuilt from the saved one: 9 - (-3) = 12.
        var before = tracked.Quantity - delta;
        await LogCatalogAsync(
            "StockAdjusted",
            $"{tracked.Name} · {AdjustReason} · {before:0.##} → {tracked.Quantity:0.##}" +
            (string.IsNullOrWhiteSpace(AdjustNote) ? string.Empty : " · " + AdjustNote.Trim()),
            tracked,
            AdjustReason.ToString(),
            before.ToString("0.##"),
            tracked.Quantity.ToString("0.##"));
        AdjustNote = string.Empty;
        // Outside count mode the quantity resets to 1 for the next scan, while count mode keeps
        // the entered value.
        if (!IsCountMode)
            AdjustQty = 1;
        await RefreshAsync();
        // The drawer keeps its product when the reloaded list does not hold it (no aisle or search).
        Selected = Items.FirstOrDefault(p => p.Id == tracked.Id) ?? tracked;
        StatusMessage = IsCountMode
            ? $"Counted {tracked.Name} at {tracked.Quantity:0.##}."
            : $"{tracked.Name} is now {tracked.Quantity:0.##} on hand.";
    }

    [RelayCommand]
    private async Task QuickReceiveAsync(string? amount)
    {
        // An amount that does not parse, or is zero or negative, falls back to 1.
        if (!decimal.TryParse(amount, out var qty) || qty <= 0)
            qty = 1;
        AdjustQty = qty;
        AdjustReason = InventoryReason.Receive;
        // Receive mode is forced and the panel opened, then ApplyAdjustmentAsync acts on the
        // current Selected product, or reports that none is picked.
        IsCountMode = false;
        IsScanPanelOpen = true;
        await ApplyAdjustmentAsync();
    }

    [RelayCommand]
    private async Task ScanBarcodeAsync()
    {
        if (string.IsNullOrWhiteSpace(ScanCode)) return;
        // The box is cleared only when a product was found. Misses, multi-matches and ignored
        // repeats keep the text for correction.
        if (await LookupCodeAsync(ScanCode))
            ScanCode = string.Empty;
    }


    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    [RelayCommand]
    private void ClearScanCode() => ScanCode = string.Empty;

    [RelayCommand]
    private void ToggleCamera()
    {
        // While the product-photo camera is open, the toggle does not stop the webcam; it marks
        // barcode scanning live and runs StartCamera again.
        if (IsCameraOn && !IsProductCameraOpen)
        {
            _barcodeScanLive = false;
            StopCamera();
            return;
        }
        _barcodeScanLive = true;
        StartCamera();
    }

    [RelayCommand]
    private void ToggleFlash() => FlashOn = _camera.ToggleFlash();

    public void Enter()
    {
        // Entering the screen never resumes the barcode webcam: it is stopped if running for
        // barcodes, and the product camera is left untouched.
        _barcodeScanLive = false;
        if (IsCameraOn && !IsProductCameraOpen)
            StopCamera();
        else if (!IsProductCameraOpen)
            CameraStatus = "USB scanner is ready. Tap Camera when you need the webcam.";
    }

    public void Leave()
    {
        IsScanPanelOpen = false;
        _barcodeScanLive = false;
        CloseProductCamera();
        StopCamera();
    }

    private void StartCamera()
    {
        HasCamera = _camera.HasCamera;
        // Handlers are attached before starting so the first frames, codes and status changes are
        // received.
        AttachCamera();
        _camera.SetPreviewEnabled(true);
        if (!_camera.IsRunning)
            _camera.Start();
        // The camera counts as on while it is still busy starting, before it reports running.
        IsCameraOn = _camera.IsRunning || _camera.IsBusy;
        CameraPreview = _camera.Preview;
        FlashOn = _camera.FlashOn;
        // The prompt depends on whether the camera serves product photos or barcodes. Barcode mode
        // prefers the camera's own status when it has one.
        if (IsProductCameraOpen)
            CameraStatus = HasCamera
                ? "Center the product, then tap Snap."
                : "No camera. Use Choose photo instead.";
        else
            CameraStatus = !HasCamera
                ? "No camera. Type a barcode, or tap a product."
                : string.IsNullOrEmpty(_camera.Status)
                    ? "Point the barcode at the box — UPC, EAN, Code 128, and QR auto-read."
                    : _camera.Status;
    }

    private void StopCamera()
    {
        // Handlers are detached first so events raised during shutdown cannot bring back the
        // preview or start lookups.
        DetachCamera();
        if (_camera.IsBusy)
            _camera.Stop();
        IsCameraOn = false;
        FlashOn = false;
        CameraPreview = null;
        CameraStatus = "USB scanner is ready. Tap Camera when you need the webcam.";
    }

    private void AttachCamera()
    {
        // Removing before adding keeps one subscription each, so repeated StartCamera calls do not
        // run every lookup twice. Removing an absent handler does nothing.
        _camera.PreviewUpdated -= OnPreview;
        _camera.CodeDetected -= OnCodeDetected;
        _camera.StatusChanged -= OnCameraStatus;
        _camera.PreviewUpdated += OnPreview;
        _camera.CodeDetected += OnCodeDetected;
        _camera.StatusChanged += OnCameraStatus;
    }

    private void DetachCamera()
    {
        _camera.PreviewUpdated -= OnPreview;
        _camera.CodeDetected -= OnCodeDetected;
        _camera.StatusChanged -= OnCameraStatus;
    }

    private async Task<bool> LookupCodeAsync(string code)
    {
        var trimmed = code.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return false;
        // The same code, ignoring case, within 1.2 seconds is ignored. A read at 0 s and again at
        // 0.8 s is handled once, while a read at 1.5 s is handled again.
        if (string.Equals(_lastScan, trimmed, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _lastScanUtc < TimeSpan.FromSeconds(1.2))
            return false;
        // Only accepted scans move the timestamp, so ignored repeats do not extend the window.
        _lastScan = trimmed;
        _lastScanUtc = DateTime.UtcNow;

        var product = await _products.GetByBarcodeAsync(trimmed, false);
        if (product == null)
        {
            // A single search match counts as found. Several matches replace Items with up to 40
            // results and clear the selection so the user picks one.
            var matches = await _products.SearchAsync(trimmed, null, false, false, 40, ProductBrowseSort.Name, null, false, false, true);
            if (matches.Count == 1)
                product = matches[0];
            else if (matches.Count > 1)
            {
                Items = new ObservableCollection<Product>(matches);
                Selected = null;
                OnPropertyChanged(nameof(HasProducts));
                StatusMessage = $"{matches.Count} products match. Tap one.";
                return false;
            }
        }

        if (product == null)
        {
            // Cache hits are offered for Add rather than creating a new product.
            var cacheHits = await _catalogIo.SearchCacheAsync(trimmed, 40);
            if (cacheHits.Count > 0)
            {
                CatalogSearchText = trimmed;
                CatalogHits = new ObservableCollection<CatalogProduct>(cacheHits);
                OnPropertyChanged(nameof(HasCatalogHits));
                CatalogHint = cacheHits.Count == 1
                    ? $"“{cacheHits[0].Name}” is in the cache. Tap Add to put it in inventory."
                    : $"{cacheHits.Count} cache matches. Tap Add to put one in inventory.";
                StatusMessage = CatalogHint;
                return false;
            }

            // With no match anywhere, the add form opens with the code filled in as both barcode
            // and SKU.
            BeginAdd();
            EditBarcode = trimmed;
            EditSku = trimmed;
            LastFoundName = null;
            StatusMessage = "No product for " + trimmed + ". Add it on the right.";
            return false;
        }

        LastFoundName = product.Name;
        BeginEdit(product);
        // With the panel open outside count mode, every found scan receives stock. A positive
        // AdjustQty is kept, otherwise 1 is used, and IsEditing is cleared to close the editor
        // BeginEdit opened.
        if (IsScanPanelOpen && !IsCountMode)
        {
            if (AdjustQty <= 0)
                AdjustQty = 1;
            AdjustReason = InventoryReason.Receive;
            IsEditing = false;
            await ApplyAdjustmentAsync();
        }
        else if (IsScanPanelOpen && IsCountMode)
        {
            IsEditing = false;
            // Count mode prefills the current on-hand quantity for the user to overwrite.
            AdjustQty = product.Quantity;
            StatusMessage = "Counted " + product.Name + "? Enter the on-hand qty, then Apply count.";
        }
        else
            StatusMessage = "Found " + product.Name + ".";
        SearchText = string.Empty;
        return true;
    }

    private void OnPreview(object? sender, BitmapSource frame)
    {
        RunOnUi(() =>
        {
            // Assigning only a different frame object avoids needless change notifications. Any
            // frame also marks the camera as on.
            if (!ReferenceEquals(CameraPreview, frame))
                CameraPreview = frame;
            IsCameraOn = true;
        });
    }

    private void OnCodeDetected(object? sender, string code)
    {
        RunOnUi(() =>
        {
            // Codes are ignored while the product-photo camera is open, so a photo session does
            // not trigger lookups. The lookup task is not awaited.
            if (IsProductCameraOpen) return;
            ScanCode = code;
            _ = LookupCodeAsync(code);
        });
    }

    private void OnCameraStatus(object? sender, string status)
    {
        RunOnUi(() =>
        {
            // Camera status is ignored during product photos so the snap prompt stays visible.
            if (!IsProductCameraOpen)
                CameraStatus = status;
        });
    }


    private bool EnsureInventoryAccess()
    {
        if (_auth.CanOpenInventory)
            return true;
        StatusMessage = "Cashiers cannot open inventory. Price and stock stay with the owner, manager, or stock.";
        return false;
    }

    private bool CanMutateInventory()
    {
        // The subscription gate runs only after inventory access passes, so a denied cashier sees
        // only the access message.
        return EnsureInventoryAccess()
            && dalsaNo.Services.Subscription.SubscriptionUiGate.EnsureMutation("Inventory");
    }

    private void ApplyStationRole(StationRoleRules.Decision role)
    {
        CanImportCatalog = role.CanImportExport;
        StationRoleHint = role.Message;
    }

    private bool EnsureCatalogOwner(string action)
    {
        // The station role is re-read on every check, so a role change takes effect without
        // reopening the screen.
        ApplyStationRole(_stationRole.Current);
        if (CanImportCatalog)
            return true;
        StatusMessage = string.IsNullOrWhiteSpace(StationRoleHint)
            ? "Import and export stay on the main register."
            : StationRoleHint;
        _toast.Show($"{action} stays on the main register.");
        return false;
    }

    /// <summary>
    /// The audit entry names the product by SKU, or by name when the SKU is blank. It falls back to
    /// null for the product and employee when either is absent.
    /// </summary>
    private Task LogCatalogAsync(
        string action,
        string? details,
        Product? product = null,
        string? field = null,
        string? before = null,
        string? after = null) =>
        _audit.LogAsync(
            action,
            details,
            _auth.CurrentEmployee?.Id,
            product?.Id,
            !string.IsNullOrWhiteSpace(product?.Sku) ? product!.Sku : product?.Name,
            field,
            before,
            after);

    /// <summary>
    /// Whitespace-only text becomes null, and other text is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // The action runs inline on the UI thread or when there is no application dispatcher.
        // Otherwise it is queued with BeginInvoke and the caller does not wait.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.BeginInvoke(action);
    }
}
