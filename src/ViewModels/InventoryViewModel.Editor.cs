/*
 * Drives the inventory side panels: the product editor, product photos with optional background
 * removal, label printing, product and category deletion, category editing, receive and count
 * panels, and purchase orders. BeginEdit copies a product into the Edit* fields, and later steps
 * such as label printing read those typed values while IsEditing is set. The camera is shared with
 * barcode scanning, so closing the product camera checks whether a barcode scan still needs it.
 * Selected, SelectedPo and FilterCategory carry the current choice between commands, and reloads
 * re-find the chosen item by Id because the lists are rebuilt with new objects.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Checks access first and then null, then loads the editor. Null text fields become empty
    /// strings, so bindings never see null.
    /// </summary>
    [RelayCommand]
    private void BeginEdit(Product? product)
    {
        if (!EnsureInventoryAccess()) return;
        if (product == null) return;
        Selected = product;
        EditName = product.Name;
        EditSearchAlias = product.SearchAlias ?? string.Empty;
        EditSku = product.Sku ?? string.Empty;
        EditBarcode = product.Barcode ?? string.Empty;
        EditVendor = product.VendorName ?? string.Empty;
        EditBin = product.BinLocation ?? string.Empty;
        // A blank product type opens as "Retail" and a blank unit opens as "ea", so the pickers
        // always show a value.
        EditType = string.IsNullOrWhiteSpace(product.ProductType) ? "Retail" : product.ProductType;
        EditSize = product.Size ?? string.Empty;
        EditColor = product.Color ?? string.Empty;
        EditBrand = product.Brand ?? string.Empty;
        EditUnit = string.IsNullOrWhiteSpace(product.UnitOfMeasure) ? "ea" : product.UnitOfMeasure;
        EditDescription = product.Description ?? string.Empty;
        AiPrompt = string.Empty;
        EditPrice = product.Price;
        EditWholesale = product.WholesalePrice;
        EditCompareAt = product.CompareAtPrice;
        EditDiscountPercent = product.DiscountPercent;
        EditCost = product.Cost;
        EditQty = product.Quantity;
        EditLow = product.LowStockThreshold;
        EditReorder = product.ReorderQty;
        // A units-per-case of 0 or less opens as 1; for example, a stored 0 shows 1 and a stored
        // 12 shows 12.
        EditUnitsPerCase = product.UnitsPerCase > 0 ? product.UnitsPerCase : 1m;
        EditBreakQty1 = product.BreakQty1;
        EditBreakPrice1 = product.BreakPrice1;
        EditBreakQty2 = product.BreakQty2;
        EditBreakPrice2 = product.BreakPrice2;
        EditCategoryId = product.CategoryId;
        EditTaxable = product.Taxable;
        EditActive = product.IsActive;
        // The image path is kept only when the file still exists; File.Exists returns false for
        // null, so a missing or moved photo opens as no image.
        EditImagePath = File.Exists(product.ImagePath) ? product.ImagePath : null;
        // Closes any open product camera before the editor appears, so a new edit starts without a
        // live capture panel.
        CloseProductCamera();
        IsEditing = true;
        // EditorTitle and HasEditImage are computed properties, so they are raised by hand after
        // the fields change.
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(HasEditImage));
    }

    /// <summary>
    /// Only hides the editor. The Edit* fields keep their values, and nothing is written back to
    /// the product.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        CloseProductCamera();
        IsEditing = false;
    }

    /// <summary>
    /// Closes the scan panel so the camera serves product photos. The status text is chosen after
    /// StartCamera runs, so HasCamera reflects whether a camera actually started.
    /// </summary>
    [RelayCommand]
    private void OpenProductCamera()
    {
        if (!CanMutateInventory()) return;

        IsScanPanelOpen = false;
        IsProductCameraOpen = true;
        StartCamera();
        CameraStatus = HasCamera
            ? "Center the product, then tap Snap."
            : "No camera. Use Choose photo instead.";
        OnPropertyChanged(nameof(CanRemoveBackground));
    }

    [RelayCommand]
    private async Task SnapProductPhotoAsync()
    {
        if (!CanMutateInventory()) return;

        // The file name comes from the typed name, then the saved name, then "product", so an
        // unsaved new product still gets a name.
        var baseName = !string.IsNullOrWhiteSpace(EditName) ? EditName.Trim() : Selected?.Name ?? "product";
        var path = PhotoRoomService.NewImagePath(baseName, ".jpg");
        // Fails when no preview frame has arrived yet. The camera stays open in that case, so the
        // user can tap Snap again.
        if (!_camera.TrySaveSnapshot(path))
        {
            CameraStatus = "Wait for the live preview, then tap Snap.";
            StatusMessage = CameraStatus;
            return;
        }

        CloseProductCamera();
        await SetProductImageAsync(path, tryCutout: true);
    }

    [RelayCommand]
    private async Task ChooseProductPhotoAsync()
    {
        if (!CanMutateInventory()) return;

        var dialog = new OpenFileDialog
        {
            Title = "Product photo",
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.webp;*.bmp"
        };
        // ShowDialog returns a nullable bool; cancel and close both give something other than true
        // and abort here.
        if (dialog.ShowDialog() != true) return;

        await SetProductImageAsync(dialog.FileName, tryCutout: true);
    }

    [RelayCommand]
    private async Task CutProductBackgroundAsync()
    {
        // Does nothing when there is no current image to cut.
        if (!CanMutateInventory() || string.IsNullOrWhiteSpace(EditImagePath)) return;
        await ApplyCutoutAsync(EditImagePath);
    }

    /// <summary>
    /// Clears only the editor field. The stored product keeps its image until the product is saved.
    /// </summary>
    [RelayCommand]
    private void ClearProductPhoto()
    {
        EditImagePath = null;
        CloseProductCamera();
        OnPropertyChanged(nameof(HasEditImage));
        OnPropertyChanged(nameof(CanRemoveBackground));
        StatusMessage = "Photo cleared. Save the product to keep it off Sell.";
    }

    /// <summary>
    /// Takes a picked or snapped file into the product image folder, shows it in the editor and,
    /// when asked and a key is set, cuts out the background.
    /// </summary>
    private async Task SetProductImageAsync(string path, bool tryCutout)
    {
        // Copy into the product image folder.
        var ext = Path.GetExtension(path);
        var folder = PhotoRoomService.ProductImageFolder();
        // The prefix test ignores case, so a path already under the folder is used in place and no
        // second copy is made.
        if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
        {
            var baseName = !string.IsNullOrWhiteSpace(EditName) ? EditName.Trim() : Selected?.Name ?? "product";
            var stored = PhotoRoomService.NewImagePath(baseName, ext);
            // With overwrite on, a name clash replaces the existing file instead of throwing.
            File.Copy(path, stored, overwrite: true);
            path = stored;
        }

        EditImagePath = path;
        OnPropertyChanged(nameof(HasEditImage));
        OnPropertyChanged(nameof(CanRemoveBackground));

        if (!tryCutout)
        {
            StatusMessage = "Photo saved. Save the product to show it on Sell.";
            return;
        }

        // Without a PhotoRoom key, the uncut photo stays and the message points to Settings.
        if (!await _photoRoom.IsConfiguredAsync())
        {
            StatusMessage = "Photo saved. Add a PhotoRoom key in Settings → Labels to cut the background.";
            return;
        }

        await ApplyCutoutAsync(path);
    }

    /// <summary>
    /// IsRemovingBackground is raised before the service call, so CanRemoveBackground can turn off
    /// during the cut. The finally block resets it even if the call throws. On success the editor
    /// switches to the returned path; otherwise it keeps the original and shows the service message
    /// or a fallback.
    /// </summary>
    private async Task ApplyCutoutAsync(string path)
    {
        IsRemovingBackground = true;
        OnPropertyChanged(nameof(CanRemoveBackground));
        try
        {
            var result = await _photoRoom.RemoveBackgroundAsync(path);
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Path))
            {
                EditImagePath = result.Path;
                StatusMessage = "Background removed. Save the product to show it on Sell.";
                return;
            }

            StatusMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "Photo saved. PhotoRoom could not cut the background."
                : result.Message;
        }
        finally
        {
            IsRemovingBackground = false;
            OnPropertyChanged(nameof(HasEditImage));
            OnPropertyChanged(nameof(CanRemoveBackground));
        }
    }

    [RelayCommand]
    private void CancelProductCamera()
    {
        CloseProductCamera();
    }

    /// <summary>
    /// Returns early when the product camera is not open, so StopCamera is not called needlessly.
    /// If a barcode scan is live, the camera keeps running and the status goes back to the barcode
    /// hint; otherwise the camera stops.
    /// </summary>
    private void CloseProductCamera()
    {
        if (!IsProductCameraOpen) return;
        IsProductCameraOpen = false;
        if (_barcodeScanLive)
            CameraStatus = HasCamera
                ? "Point the barcode at the box — UPC, EAN, Code 128, and QR auto-read."
                : "No camera. Type the barcode or pick a row.";
        else
            StopCamera();
        OnPropertyChanged(nameof(CanRemoveBackground));
    }

    [RelayCommand]
    private void EditSelected()
    {
        // Needs a selection first; the message tells the user where to tap.
        if (Selected == null) { StatusMessage = "Tap a product in the middle first."; return; }
        BeginEdit(Selected);
    }

    /// <summary>
    /// Needs a selected product and a label printer name, and shows a toast for each missing one.
    /// The request starts from the saved product, and typed edits override it while the editor is
    /// open.
    /// </summary>
    [RelayCommand]
    private async Task PrintLabelAsync()
    {
        var product = Selected;
        if (product == null)
        {
            StatusMessage = "Tap a product in the middle first, then Label.";
            _toast.Show(StatusMessage);
            return;
        }

        var settings = await _settings.GetAsync();
        var options = _labels.FromSettings(settings);
        if (string.IsNullOrWhiteSpace(options.PrinterName))
        {
            StatusMessage = "Pick a label printer in Settings → Receipts, Save, then try Label again.";
            _toast.Show(StatusMessage);
            return;
        }

        var request = _labels.FromProduct(product, settings);
        var onHand = product.Quantity;

        // While editing, print what is typed, not the saved version.
        if (IsEditing)
        {
            // Typed text replaces the saved value only when it is not blank, so clearing a field
            // prints the saved value.
            request.ProductName = string.IsNullOrWhiteSpace(EditName) ? request.ProductName : EditName.Trim();
            request.Sku = string.IsNullOrWhiteSpace(EditSku) ? request.Sku : EditSku.Trim();
            request.Barcode = string.IsNullOrWhiteSpace(EditBarcode) ? request.Barcode : EditBarcode.Trim();
            // Price and on-hand take the typed numbers even when they are zero, unlike the text
            // fields above.
            request.Price = EditPrice;
            request.Size = string.IsNullOrWhiteSpace(EditSize) ? request.Size : EditSize.Trim();
            onHand = EditQty;
        }

        // One label per unit on hand by default, laid out across the
        // printer's label columns.
        var columns = Math.Max(1, options.Columns);
        // A negative on-hand counts as 0 before rounding. Math.Round uses banker's rounding, so
        // 7.4 gives 7 and 2.5 gives 2.
        var suggested = ProductLabelLayout.SheetsForQuantity(
            (int)Math.Round(Math.Max(0m, onHand)), columns);

        // A positive number typed in LabelSheetsText wins; the suggestion is used only when the
        // field is blank or invalid.
        var sheets = ReadLabelSheets(suggested);
        LabelSheetsText = sheets.ToString();
        var onHandNow = (int)Math.Round(Math.Max(0m, onHand));
        // With several columns the hint totals the labels; for example, 4 sheets across 3 columns
        // reads "12 labels".
        LabelSheetsHint = columns > 1
            ? $"{onHandNow} on hand · {columns} labels on each sheet · " +
              $"printing {sheets} sheets ({sheets * columns} labels)."
            : $"Printing {sheets} labels.";

        StatusMessage = _labels.Print(request, options, sheets);
        _toast.Show(StatusMessage);
    }

    /// <summary>
    /// Fills the sheet count and hint for a product as a default. Any exception is swallowed and
    /// the previous text stays.
    /// </summary>
    private async Task SuggestLabelSheetsAsync(Product product)
    {
        try
        {
            var settings = await _settings.GetAsync();
            // The selection can change while settings load; this stops a slower call from writing
            // another product's numbers.
            if (!ReferenceEquals(Selected, product)) return;

            var options = _labels.FromSettings(settings);
            var columns = Math.Max(1, options.Columns);
            // While editing, the typed quantity drives the suggestion instead of the saved one.
            var onHand = IsEditing && ReferenceEquals(Selected, product)
                ? EditQty
                : product.Quantity;
            var suggested = ProductLabelLayout.SheetsForQuantity(
                (int)Math.Round(Math.Max(0m, onHand)), columns);
            LabelSheetsText = suggested.ToString();
            var onHandNow = (int)Math.Round(Math.Max(0m, onHand));
            LabelSheetsHint = columns > 1
                ? $"{onHandNow} on hand · {columns} labels side by side · " +
                  $"{suggested} sheets. Type another number to print fewer or more."
                : $"{onHandNow} on hand · {suggested} labels. Type another number to print fewer or more.";
        }
        catch
        {
            // Non-critical default.
        }
    }

    /// <summary>
    /// "5000" clamps to 2000, while "0", "-3" or "abc" use the fallback. A fallback of 0 or less
    /// becomes 1, so at least one sheet always prints.
    /// </summary>
    private int ReadLabelSheets(int fallback)
    {
        var text = (LabelSheetsText ?? string.Empty).Trim();
        if (int.TryParse(text, out var n) && n > 0)
            return Math.Clamp(n, 1, 2000);

        return Math.Clamp(fallback <= 0 ? 1 : fallback, 1, 2000);
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (Selected == null) { StatusMessage = "Tap a product in the middle first."; return; }
        // The "__OPEN_ITEM__" row is refused by CloudId, in any letter case, before permissions
        // are checked.
        if (string.Equals(Selected.CloudId, "__OPEN_ITEM__", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "The open item cannot be deleted.";
            return;
        }
        if (!CanMutateInventory()) return;
        var name = Selected.Name;
        if (!await _confirm.ConfirmAsync(
                "Delete product?",
                $"Remove “{name}” from inventory? Sales history stays.",
                "Delete",
                "Keep"))
        {
            return;
        }

        // Reloads the product by Id. If it is already gone, the method stops without a message.
        var tracked = await _products.GetByIdAsync(Selected.Id);
        if (tracked == null)
        {
            return;
        }

        // The audit entry is written before the delete, while the tracked product's data is still
        // available.
        await LogCatalogAsync(
            "ProductDeleted",
            ProductAudit.Created(tracked),
            tracked,
            "SKU",
            ProductAudit.Created(tracked),
            "deleted");
        await _products.DeleteAsync(tracked);
        // Clears the selection and closes the editor before refreshing, so neither still points at
        // the removed product.
        Selected = null;
        IsEditing = false;
        await RefreshAsync();
        StatusMessage = $"Deleted “{name}”.";
    }

    [RelayCommand]
    private void BeginAddCategory()
    {
        if (!EnsureInventoryAccess()) return;
        if (IsBrandBrowse) { StatusMessage = "Switch to Category to add a shelf."; return; }
        // A null CategoryEditorId tells SaveCategoryAsync to create a new category rather than
        // update one.
        CategoryEditorId = null;
        NewCategoryName = string.Empty;
        EditCategoryActive = true;
        IsCategoryEditorOpen = true;
        OnPropertyChanged(nameof(CategoryEditorTitle));
    }

    [RelayCommand]
    private void BeginEditCategory()
    {
        if (!EnsureInventoryAccess()) return;
        if (IsBrandBrowse) { StatusMessage = "Switch to Category to edit a shelf."; return; }
        // Only a real category qualifies; the "All" row has Id 0 and is excluded.
        if (FilterCategory is not { Id: > 0 })
        {
            StatusMessage = "Tap a category first.";
            return;
        }

        CategoryEditorId = FilterCategory.Id;
        NewCategoryName = FilterCategory.Name;
        EditCategoryActive = FilterCategory.IsActive;
        IsCategoryEditorOpen = true;
        OnPropertyChanged(nameof(CategoryEditorTitle));
    }

    [RelayCommand]
    private void CancelCategoryEditor()
    {
        IsCategoryEditorOpen = false;
        NewCategoryName = string.Empty;
        CategoryEditorId = null;
    }

    [RelayCommand]
    private async Task SaveCategoryAsync()
    {
        if (!CanMutateInventory()) return;
        if (string.IsNullOrWhiteSpace(NewCategoryName))
        {
            StatusMessage = "Enter a category name.";
            return;
        }

        var name = NewCategoryName.Trim();
        // An Id above 0 means update. The before and after texts record the name and visibility
        // for the audit.
        if (CategoryEditorId is { } editId && editId > 0)
        {
            var category = await _categories.GetByIdAsync(editId);
            // If the category vanished meanwhile, this returns with the editor still open.
            if (category == null) return;

            var before = $"{category.Name} · {(category.IsActive ? "visible" : "hidden")}";
            category.Name = name;
            category.IsActive = EditCategoryActive;
            await _categories.UpdateAsync(category);
            await LogCatalogAsync(
                "CategoryUpdated",
                $"Category “{name}”",
                null,
                "Category",
                before,
                $"{name} · {(EditCategoryActive ? "visible" : "hidden")}");
            StatusMessage = $"Category “{name}” saved.";
        }
        else
        {
            var created = await _categories.AddAsync(new ProductCategory
            {
                Name = name,
                ParentId = FilterCategory is { Id: > 0, ParentId: null or 0 }
                    ? FilterCategory.Id
                    : FilterCategory?.ParentId,
                SortOrder = CategoriesList.Count,
                IsActive = EditCategoryActive
            });
            // Stores the new Id so the block below can re-select the created category.
            CategoryEditorId = created.Id;
            await LogCatalogAsync(
                "CategoryCreated",
                $"Category “{created.Name}”",
                null,
                null,
                null,
                null);
            StatusMessage = $"Category “{created.Name}” added.";
        }

        // The Id is captured before the refresh rebuilds CategoriesList. The category is then
        // found again by Id, and the current filter is kept if it is not found.
        var keep = CategoryEditorId;
        IsCategoryEditorOpen = false;
        NewCategoryName = string.Empty;
        await RefreshAsync();

        FilterCategory = CategoriesList.FirstOrDefault(c => c.Id == keep) ?? FilterCategory;
        CategoryEditorId = null;
    }

    [RelayCommand]
    private async Task DeleteCategoryAsync()
    {
        if (IsBrandBrowse) { StatusMessage = "Switch to Category to delete a shelf."; return; }
        // The pattern both rejects the "All" row (Id 0) and binds the category for the steps
        // below.
        if (FilterCategory is not { Id: > 0 } category)
        {
            StatusMessage = "Tap a category first. “All” cannot be deleted.";
            return;
        }
        if (!CanMutateInventory()) return;
        if (!await _confirm.ConfirmAsync(
                "Delete category?",
                $"Remove “{category.Name}”? Products in it stay, but they will be uncategorized.",
                "Delete",
                "Keep"))
        {
            return;
        }

        // Each product in the category is saved with no category and a fresh UTC timestamp before
        // the category is removed.
        var products = await _products.FindAsync(p => p.CategoryId == category.Id);
        foreach (var p in products)
        {
            p.CategoryId = null;
            p.UpdatedAt = DateTime.UtcNow;
            await _products.UpdateAsync(p);
        }

        // Reloads by Id; the log and delete are skipped if it no longer exists, but the panel
        // still resets.
        var tracked = await _categories.GetByIdAsync(category.Id);
        if (tracked != null)
        {
            await LogCatalogAsync(
                "CategoryDeleted",
                $"Category “{tracked.Name}”",
                null,
                null,
                null,
                null);
            await _categories.DeleteAsync(tracked);
        }
        IsCategoryEditorOpen = false;
        // Picks the "All" row from the list as it stands before the refresh.
        FilterCategory = CategoriesList.FirstOrDefault(c => c.Id == 0);
        await RefreshAsync();
        StatusMessage = $"Deleted “{category.Name}”.";
    }

    [RelayCommand]
    private void OpenReceive()
    {
        if (!EnsureInventoryAccess()) return;
        IsCountMode = false;
        AdjustReason = InventoryReason.Receive;
        // Keeps an existing positive quantity and resets only 0 or negative values to 1.
        if (AdjustQty <= 0)
        {
            AdjustQty = 1;
        }
        IsScanPanelOpen = true;
        StatusMessage = "Scan or pick a product, then tap +1 / +6 / +12.";
    }

    [RelayCommand]
    private void OpenCount()
    {
        if (!EnsureInventoryAccess()) return;
        IsCountMode = true;
        AdjustReason = InventoryReason.Count;
        // Preloads the current stock, so the user edits from the recorded count.
        if (Selected != null)
        {
            AdjustQty = Selected.Quantity;
        }
        IsScanPanelOpen = true;
        StatusMessage = "Scan or pick a product, enter the counted qty, then Apply count.";
    }

    [RelayCommand]
    private void CloseScan()
    {
        IsScanPanelOpen = false;
    }

    /// <summary>Receive one full case on the selected product — units-per-case × 1.</summary>
    [RelayCommand]
    private async Task ReceiveCaseAsync()
    {
        if (!CanMutateInventory()) return;
        if (Selected == null) { StatusMessage = "Pick a product first."; return; }
        // Example: UnitsPerCase 12 applies +12 as a Receive. A value of 0 counts as 1, and a case
        // of 1 or less is refused.
        var each = Selected.UnitsPerCase > 0 ? Selected.UnitsPerCase : 1m;
        if (each <= 1m) { StatusMessage = "Set units per case above 1 on this product and save it first."; return; }
        AdjustQty = each;
        AdjustReason = InventoryReason.Receive;
        IsCountMode = false;
        await ApplyAdjustmentAsync();
        // Selected is read again with ?. after the await, in case it was cleared meanwhile.
        StatusMessage = $"Received 1 case ({each:0.##} each) of {Selected?.Name}.";
    }

    [RelayCommand]
    private async Task OpenPurchaseOrdersAsync()
    {
        if (!EnsureInventoryAccess()) return;
        PoVendor = Selected?.VendorName ?? string.Empty;
        // Prefills the order with the product's vendor and its reorder quantity when that is
        // positive, otherwise 1. The list is reloaded before the panel opens.
        PoQty = Selected is { ReorderQty: > 0 } ? Selected.ReorderQty : 1;
        await ReloadPurchaseOrdersAsync();
        IsPoOpen = true;
    }

    [RelayCommand]
    private void ClosePurchaseOrders()
    {
        IsPoOpen = false;
    }

    /// <summary>On the Brand tab this reorders the chosen brand;
    /// otherwise everything low on stock.</summary>
    [RelayCommand]
    private async Task CreateReorderDraftsAsync()
    {
        if (!CanMutateInventory()) return;

        // A specific brand applies only on the Brand tab. The All and Unbranded rows fall back to
        // null, which reorders all low stock.
        var brandName = IsBrandBrowse
            && FilterBrand is { IsAll: false, IsUnbranded: false } brand
            ? brand.Name
            : null;

        var created = await _orders.CreateReorderDraftsAsync(brandName);
        await ReloadPurchaseOrdersAsync();

        // The message adds "s" except for exactly one order; for example, 1 gives "purchase order"
        // and 3 gives "purchase orders".
        StatusMessage = created.Count == 0
            ? (brandName == null
                ? "No low-stock SKUs to reorder."
                : brandName + " has no low-stock SKUs to reorder.")
            : brandName != null
                ? $"Started {created.Count} purchase order{(created.Count == 1 ? "" : "s")} for {brandName}."
                : $"Started {created.Count} purchase order{(created.Count == 1 ? "" : "s")} from low stock.";
        _toast.Show(StatusMessage);
    }

    [RelayCommand]
    private async Task StartPurchaseOrderAsync()
    {
        if (!CanMutateInventory()) return;
        // Uses PoVendor as typed, even if blank, and then selects the new order by its Id after
        // the reload.
        var order = await _orders.StartAsync(PoVendor);
        await ReloadPurchaseOrdersAsync();
        SelectedPo = PoOrders.FirstOrDefault(o => o.Id == order.Id);
        StatusMessage = $"Started {order.OrderNumber} for {order.VendorName}.";
    }

    [RelayCommand]
    private async Task AddSelectedToPurchaseOrderAsync()
    {
        if (!CanMutateInventory()) return;
        if (Selected == null)
        {
            StatusMessage = "Pick a product in the list first.";
            return;
        }

        // Received or cancelled orders count as closed, so a new draft is started, using the typed
        // vendor or else the product's vendor.
        if (SelectedPo == null || SelectedPo.Status is PurchaseOrderStatus.Received or PurchaseOrderStatus.Cancelled)
        {
            // Nothing open (or the last one was received) — start a new draft.
            var draft = await _orders.StartAsync(string.IsNullOrWhiteSpace(PoVendor)
                ? Selected.VendorName ?? string.Empty
                : PoVendor);
            await ReloadPurchaseOrdersAsync();
            SelectedPo = PoOrders.FirstOrDefault(o => o.Id == draft.Id);
        }

        if (SelectedPo == null) return;

        // A quantity of 0 or less adds 1 unit.
        var qty = PoQty > 0 ? PoQty : 1m;
        var (ok, message) = await _orders.AddProductAsync(SelectedPo.Id, Selected.Id, qty);
        await ReloadPurchaseOrdersAsync();
        StatusMessage = message;
        // The toast appears only on success; a failure message stays in the status line.
        if (ok)
        {
            _toast.Show(message);
        }
    }

    [RelayCommand]
    private async Task ReceivePurchaseOrderAsync()
    {
        if (!CanMutateInventory() || SelectedPo == null)
        {
            StatusMessage = "Select a purchase order first.";
            return;
        }

        // The success flag is discarded, and the returned message is shown either way.
        // RefreshAsync also runs after the orders reload.
        var (_, message) = await _orders.ReceiveOpenAsync(
            SelectedPo.Id,
            _auth.CurrentEmployee?.Id);
        await ReloadPurchaseOrdersAsync();
        await RefreshAsync();
        StatusMessage = message;
        _toast.Show(message);
    }

    private async Task ReloadPurchaseOrdersAsync()
    {
        // The selection is kept by Id because the rebuilt collection holds new objects. If that
        // order is not among the 40 recent ones, the selection becomes null; with no prior
        // selection, the first order is chosen.
        var keep = SelectedPo?.Id;
        var list = await _orders.GetRecentAsync(40);
        PoOrders = new ObservableCollection<PurchaseOrder>(list);
        SelectedPo = keep is { } id
            ? PoOrders.FirstOrDefault(o => o.Id == id)
            : PoOrders.FirstOrDefault();
        OnPropertyChanged(nameof(HasPoOrders));
        OnPropertyChanged(nameof(HasSelectedPo));
    }

    [RelayCommand]
    private void ToggleLowStock() => IsLowStockFilter = !IsLowStockFilter;

    /// <summary>Show the category shelves for picking a type group.</summary>
    [RelayCommand]
    private void ShowCategoryBrowse() => IsBrandBrowse = false;

    /// <summary>Show brands only.</summary>
    [RelayCommand]
    private void ShowBrandBrowse() => IsBrandBrowse = true;

    [RelayCommand]
    private void SelectCategory(ProductCategory? category)
    {
        // Null and negative Ids are ignored; Id 0, the "All" row, is accepted.
        if (category is not { Id: >= 0 })
        {
            return;
        }

        FilterCategory = category;
    }

    [RelayCommand]
    private void SelectBrand(BrandFilterRow? brand)
    {
        // A null row leaves the current brand filter unchanged.
        if (brand == null) return;
        FilterBrand = brand;
    }
}
