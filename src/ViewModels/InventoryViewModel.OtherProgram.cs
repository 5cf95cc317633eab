using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using dalsaNo.Desktop.Core;
using dalsaNo.Desktop.Data.Repositories;
using dalsaNo.Desktop.Infrastructure;
using dalsaNo.ViewModels.Base;
using System.Windows.Threading;
using AForge.Video;
using AForge.Video.DirectShow;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using dalsaNo.Desktop.Messages;
using dalsaNo.Desktop.IRepositories;
using dalsaNo.Models;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.Messaging;

namespace dalsaNo.ViewModels;

public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    [RelayCommand]
    private void SelectCategory(ProductCategory? parentCat)
    {
        // Passing null clears only the category and leaves SelectedBrand and SelectedParent as
        // they were; choosing a parent category resets the brand because a brand picked under
        // another parent may not belong to it.
        if (parentCat == null)
        {
            SelectedCategory = null;
        }
        else
        {
            SelectedBrand   = null;
            SelectedParent  = parentCat;
            SelectedCategory = parentCat;
        }
        // The filter is reapplied on both paths so the list always matches the new selection.
        ApplyFilter();
    }

    // Fires when user picks a brand in the Level-2 secondary list. Sets both
    // SelectedBrand (the filter scope) AND SelectedCategory (so the EP
    // editor's Category combo reflects the current Type×Brand cell). This
    // is what makes the brand-first mental model work: once you've locked
    // onto a brand, the combo already points at the right child.
    [RelayCommand]
    private void SelectBrand(BrandFilterRow? row)
    {
        // A null row is ignored rather than clearing the brand filter; clearing happens through
        // SelectCategory instead.
        if (row == null) return;
        SelectedBrand = row;
        // A brand row without a category keeps the previous SelectedCategory, so the editor combo
        // is left unchanged.
        if (row.Cat != null) SelectedCategory = row.Cat;
        ApplyFilter();
    }

    [RelayCommand]
    private async Task FillMissingBrandsAsync()
    {
        // With no built-in brands there is nothing to match against, so the command exits before
        // asking the user anything.
        if (BuiltInBrands.Count == 0) return;
        var result = await Current.ShowConfirmationAsync(
            _isEnglish ? "Fill Missing Brands" : "Điền Hãng Thiếu",
            _isEnglish
                ? $"This will find products without a brand and assign one from a built-in list of {BuiltInBrands.Count} brands based on product name. Continue?"
                : $"Hệ thống sẽ tìm các sản phẩm chưa có hãng và gán từ danh sách {BuiltInBrands.Count} hãng có sẵn dựa trên tên sản phẩm. Tiếp tục?");
        // Only an explicit true proceeds; false and null (dialog dismissed) both cancel.
        if (result != true) return;

        try
        {
            var products = await _products.GetAllAsync();
            // Keys are the diacritic-stripped brand names compared case-insensitively, so a
            // product name written with or without Vietnamese accents still matches. ToDictionary
            // throws if two built-in brands normalize to the same key, and the catch below then
            // reports it.
            var normBuiltIn = BuiltInBrands.ToDictionary(b => NormalizeDiacritics(b), b => b, StringComparer.OrdinalIgnoreCase);
            int filled = 0;
            // Only products with a null, empty or whitespace brand are touched here; brands that
            // are already set are never overwritten.
            foreach (var p in products.Where(p => string.IsNullOrWhiteSpace(p.Brand)))
            {
                var norm = NormalizeDiacritics(p.Name);
                string mappedBrand;
                // First the whole normalized name is tried as a brand; failing that, only its
                // first word is tried. For example "Sony WH-1000" misses on the full name and
                // matches "Sony" on its first word.
                if (!normBuiltIn.TryGetValue(norm, out mappedBrand))
                {
                    // Probe for a first word in the name that is a built-in
                    // brand. (the operator often names products "Brand ModelName")
                    var normWord = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    // A name that is empty or all spaces yields an empty first word, which
                    // normally finds no key, so the product is skipped.
                    if (!normBuiltIn.TryGetValue(normWord, out mappedBrand))
                        continue;
                }
                // The stored value is the built-in spelling (the dictionary value), not the text
                // found in the product name.
                p.Brand = mappedBrand;
                p.UpdatedAt = DateTime.UtcNow;
                // Each product is saved on its own; if one update throws, earlier updates stay
                // saved and the count shown to the user is never reached.
                await _products.UpdateAsync(p);
                filled++;
            }
            await Current.ShowMessageAsync(
                _isEnglish ? "Done" : "Xong",
                _isEnglish
                    ? $"Assigned {filled} product{(filled == 1 ? "" : "s")} to a brand."
                    : $"Đã gán hãng cho {filled} sản phẩm.");
            // Reloading rebuilds the brand list so the newly assigned brands appear as filter
            // rows.
            await LoadAsync(); // refresh Brands list
        }
        catch (Exception ex)
        {
            await Current.ShowMessageAsync(_isEnglish ? "Error" : "Lỗi", ExceptionExtensions.GetFullMessage(ex));
        }
    }

    // Same matching as FillMissingBrandsAsync but applied to every product,
    // overwriting brands that are already set when the rules map to a
    // different one.
    [RelayCommand]
    private async Task ReorderBrandAsync()
    {
        // Same guard as FillMissingBrandsAsync: an empty built-in list means no rule can match.
        if (BuiltInBrands.Count == 0) return;
        var result = await Current.ShowConfirmationAsync(
            _isEnglish ? "Reorder Brands" : "Sắp Xếp Lại Hãng",
            _isEnglish
                ? $"This will re-apply all {BuiltInBrands.Count} built-in brand rules to every product, possibly overwriting brands already set. Continue?"
                : $"Hệ thống sẽ áp dụng lại {BuiltInBrands.Count} hãng có sẵn lên mọi sản phẩm, có thể ghi đè các hãng đã đặt. Tiếp tục?");
        if (result != true) return;

        try
        {
            var products = await _products.GetAllAsync();
            var normBuiltIn = BuiltInBrands.ToDictionary(b => NormalizeDiacritics(b), b => b, StringComparer.OrdinalIgnoreCase);
            int updated = 0;
            // Unlike FillMissingBrandsAsync, every product is checked, including ones that already
            // have a brand.
            foreach (var p in products)
            {
                var norm = NormalizeDiacritics(p.Name);
                string? mappedBrand = null;
                if (!normBuiltIn.TryGetValue(norm, out mappedBrand))
                {
                    var normWord = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    if (!normBuiltIn.TryGetValue(normWord, out mappedBrand))
                        continue;
                }
                // The comparison is ordinal and case-sensitive, so a brand differing only in case
                // is rewritten to the built-in spelling and counted; an identical brand is skipped
                // to avoid a needless write and UpdatedAt bump.
                if (p.Brand == mappedBrand) continue;
                p.Brand = mappedBrand;
                p.UpdatedAt = DateTime.UtcNow;
                await _products.UpdateAsync(p);
                updated++;
            }
            await Current.ShowMessageAsync(
                _isEnglish ? "Done" : "Xong",
                _isEnglish
                    ? $"Brands refreshed for {updated} product{(updated == 1 ? "" : "s")}."
                    : $"Đã làm mới hãng cho {updated} sản phẩm.");
            await LoadAsync();
            // ApplyFilter runs after reload because brands of the currently filtered products may
            // have changed.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            await Current.ShowMessageAsync(_isEnglish ? "Error" : "Lỗi", ExceptionExtensions.GetFullMessage(ex));
        }
    }

    [SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Command method")]
    [RelayCommand]
    private async Task SaveAsync() => await SaveInternalAsync(stayInEditMode: false);

    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        var input = await Current.ShowInputAsync(
            _isEnglish ? "Add Category" : "Thêm loại",
            _isEnglish ? "CATEGORY NAME" : "TÊN LOẠI", string.Empty);
        // Null means the dialog was cancelled; an empty or whitespace-only name is ignored after
        // trimming.
        if (input == null) return;

        input = input.Trim();
        if (string.IsNullOrEmpty(input)) return;

        var catRepo = Current.Services.GetRequiredService<ICategoryRepository>();
        // On failure the message is shown and the reload is skipped, so the list keeps its
        // previous contents.
        try { await catRepo.CreateAsync(new ProductCategory { Name = input }); }
        catch (Exception ex) { await Current.ShowMessageAsync(_isEnglish ? "Error" : "Lỗi", ExceptionExtensions.GetFullMessage(ex)); return; }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ToggleCategoryAsync(ProductCategory? cat)
    {
        if (cat == null) return;
        var catRepo = Current.Services.GetRequiredService<ICategoryRepository>();
        // The entity is reread from the repository so the flip is based on the stored IsActive,
        // not on the possibly stale bound copy.
        var entity = await catRepo.GetByIdAsync(cat.Id);
        if (entity == null) return;
        entity.IsActive = !entity.IsActive;
        await catRepo.UpdateAsync(entity);
        await LoadAsync();
    }

    [RelayCommand]
    private void ApplyDiscount()
    {
        // Price is derived only when a compare-at price is set. For example a compare-at of 200
        // with 15 percent gives 200 × (1 − 0.15) = 170. The percent is not clamped, so over 100
        // yields a negative price.
        if (EditCompareAt > 0)
            EditPrice = EditCompareAt * (1 - EditDiscountPercent / 100m);
    }

    [RelayCommand]
    private void DuplicateSelected()
    {
        if (SelectedProduct == null) return;
        // Setting IsAdding means the save path treats the form as a new product rather than an
        // edit of the selected one.
        IsAdding = true;
        IsEditing = true;
        IsCatalogSearchActive = false;
        IsCatalogPendingRequestsActive = false;
        CatalogStatusMessage = null;
        // The SKU gets a "-copy" suffix so the duplicate does not reuse the original SKU; a null
        // SKU stays null.
        EditSku = SelectedProduct.Sku != null ? SelectedProduct.Sku + "-copy" : null;
        // The barcode is copied unchanged, so the duplicate starts with the same barcode as the
        // original.
        EditBarcode = SelectedProduct.Barcode;
        EditName = SelectedProduct.Name + (_isEnglish ? " (copy)" : " (bản sao)");
        EditSearchAlias = SelectedProduct.SearchAlias;
        EditCategoryId = SelectedProduct.CategoryId;
        EditBrand = SelectedProduct.Brand;
        EditDescription = SelectedProduct.Description;
        EditPrice = SelectedProduct.Price;
        EditWholesale = SelectedProduct.WholesalePrice;
        EditCompareAt = SelectedProduct.CompareAtPrice;
        EditDiscountPercent = SelectedProduct.DiscountPercent;
        EditCost = SelectedProduct.Cost;
        EditQty = SelectedProduct.Quantity;
        EditLow = SelectedProduct.LowStockThreshold;
        EditReorder = SelectedProduct.ReorderQty;
        EditUnitsPerCase = SelectedProduct.UnitsPerCase;
        EditBreakQty1 = SelectedProduct.BreakQty1;
        EditBreakPrice1 = SelectedProduct.BreakPrice1;
        EditBreakQty2 = SelectedProduct.BreakQty2;
        EditBreakPrice2 = SelectedProduct.BreakPrice2;
        EditUnit = SelectedProduct.UnitOfMeasure;
        EditVendor = SelectedProduct.VendorName;
        EditBin = SelectedProduct.BinLocation;
        EditType = SelectedProduct.ProductType;
        EditSize = SelectedProduct.Size;
        EditColor = SelectedProduct.Color;
        EditTaxable = SelectedProduct.Taxable;
        EditActive = SelectedProduct.IsActive;
    }

    [RelayCommand]
    private async Task GenerateDescriptionAsync()
    {
        // The form must be in edit mode, because the generated text is written into
        // EditDescription.
        if (!IsEditing)
        {
            await Current.ShowMessageAsync(_isEnglish ? "Info" : "Thông báo", _isEnglish ? "Please select or create a product first." : "Vui lòng chọn hoặc tạo sản phẩm trước.");
            return;
        }
        var genService = Current.Services.GetRequiredService<AiDescriptionService>();
        if (string.IsNullOrWhiteSpace(EditName))
        {
            await Current.ShowMessageAsync(_isEnglish ? "Info" : "Thông báo", _isEnglish ? "Product name is required to generate description." : "Cần có tên sản phẩm để tạo mô tả.");
            return;
        }

        // The category name is looked up in the loaded ProductCategories; an id absent from that
        // list gives null, the same as having no category.
        string? catName = null;
        if (EditCategoryId.HasValue)
            catName = ProductCategories.FirstOrDefault(c => c.Id == EditCategoryId)?.Name;

        // Blank brand, category and SKU are passed as null so the service sees missing values the
        // same way whether a field is empty or just spaces.
        var result = await genService.GenerateDescriptionAsync(
            EditName,
            string.IsNullOrWhiteSpace(EditBrand) ? null : EditBrand,
            string.IsNullOrWhiteSpace(catName) ? null : catName,
            string.IsNullOrWhiteSpace(EditSku) ? null : EditSku);

        // A null result is treated as the service being unavailable, and the user may choose the
        // default text built from the same inputs.
        if (result != null)
        {
            EditDescription = result;
        }
        else
        {
            var useDefault = await Current.ShowConfirmationAsync(
                _isEnglish ? "AI Unavailable" : "AI không khả dụng",
                _isEnglish ? "Unable to generate description. Would you like to use the default description instead?" : "Không thể tạo mô tả. Bạn có muốn sử dụng mô tả mặc định?");
            if (useDefault == true)
            {
                EditDescription = AiDescriptionService.DefaultDescription(
                    EditName,
                    string.IsNullOrWhiteSpace(EditBrand) ? null : EditBrand,
                    string.IsNullOrWhiteSpace(catName) ? null : catName,
                    string.IsNullOrWhiteSpace(EditSku) ? null : EditSku);
            }
        }
    }

    [RelayCommand]
    private async Task DownloadManufacturerCacheAsync()
    {
        var result = await Current.ShowConfirmationAsync(
            _isEnglish ? "Download Catalog" : "Tải danh mục",
            _isEnglish
                ? "This will download the pre-built catalog database from R2 and save it locally. Manual product additions in your local database will not be affected. After downloading, you will need to restart the application. Continue?"
                : "Tải danh mục từ R2 và lưu về máy. Không ảnh hưởng đến sản phẩm đã thêm thủ công. Sau khi tải xong cần khởi động lại ứng dụng. Tiếp tục?",
            _isEnglish ? "Download" : "Tải về",
            _isEnglish ? "Cancel" : "Huỷ");
        if (result != true) return;

        // The progress screen opens only after confirmation, and the finally block always closes
        // it, even if the download throws.
        Current.OpenProgressScreen();

        try
        {
            // Progress messages are queued onto the dispatcher because the callback may run off
            // the UI thread.
            await SearchCacheRepository.DownloadAndReplaceCacheFileAsync(msg =>
                Current.DispatcherQueue.TryEnqueue(() => Current.UpdateProgressScreen(msg)));

            await Current.ShowMessageAsync(
                _isEnglish ? "Update Complete" : "Cập nhật Xong",
                _isEnglish
                    ? "Catalog downloaded successfully. Please restart the application for changes to take full effect."
                    : "Đã tải danh mục thành công. Vui lòng khởi động lại ứng dụng để áp dụng thay đổi.");
        }
        catch (Exception ex)
        {
            await Current.ShowMessageAsync(
                _isEnglish ? "Error" : "Lỗi",
                _isEnglish
                    ? $"Failed to download catalog: {ex.Message}"
                    : $"Không thể tải danh mục: {ex.Message}",
                _isEnglish ? "Ok" : "Đồng ý");
        }
        finally
        {
            Current.CloseProgressScreen();
        }
    }

    [SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Command method")]
    [RelayCommand]
    private async Task ResetShelfAsync()
    {
        // Reading the API key runs on a worker thread to keep the UI responsive; without a key
        // nothing is deleted.
        var apiKey = await Task.Run(() => dalsaNo.Desktop.Data.Repositories.ApiKeyRepository.Read());
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            await Current.ShowMessageAsync(
                _isEnglish ? "Error" : "Lỗi",
                _isEnglish ? "API key not configured. Go to Settings to set it up." : "API key chưa được cấu hình. Vào Cài đặt để thiết lập.");
            return;
        }
        Current.OpenProgressScreen();
        try
        {
            // The transport is checked before anything is deleted, so a failed check leaves the
            // products and the settings as they were.
            var cmms = Current.Services.GetRequiredService<dalsaNo.Desktop.Services.CmmsService>();
            var (transportOk, transportError) = await cmms.CheckTransportAccessAsync();
            if (!transportOk)
            {
                await Current.ShowMessageAsync(
                    _isEnglish ? "Transport Check Failed" : "Kiểm tra kết nối thất bại",
                    transportError ?? (_isEnglish ? "Unknown transport error" : "Lỗi HTTPS không xác định"));
                return;
            }
            await _products.DeleteAllAsync();
            Current.UpdateProgressScreen(_isEnglish ? "Enabling empty shelf mode..." : "Đang bật chế độ rảnh trống...");
            // These settings are written before the download, so they stay changed even if the
            // download later fails.
            await dalsaNo.Desktop.Core.AppSettings.SetBoolAsync(AppSettingKeys.ShelfStockDefault, false);
            await dalsaNo.Desktop.Core.AppSettings.SetStringAsync(AppSettingKeys.ShowUnpricedSale, "0");
            // The download runs through Task.Run, and its progress callback is marshalled back
            // through the dispatcher queue.
            await Task.Run(() => cmms.DownloadFullDatabaseAsync(apiKey, msg =>
                Current.DispatcherQueue.TryEnqueue(() => Current.UpdateProgressScreen(msg))));
            await LoadAsync();
            await Current.ShowMessageAsync(
                _isEnglish ? "Done" : "Hoàn tất",
                _isEnglish ? "Shelf reset successfully." : "Đã dọn sạch giá sách.");
        }
        catch (Exception ex)
        {
            await Current.ShowMessageAsync(_isEnglish ? "Error" : "Lỗi", ExceptionExtensions.GetFullMessage(ex));
        }
        finally
        {
            // The progress text is updated right before the screen closes, on both the success and
            // the failure path.
            Current.UpdateProgressScreen(_isEnglish ? "Applying changes..." : "Đang áp dụng thay đổi...");
            Current.CloseProgressScreen();
        }
    }

    [SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Command method")]
    [RelayCommand]
    private async Task LoadEmptyShelfAsync()
    {
        // Loading requires the toggle to be on first, so the action cannot run by accident.
        if (!LoadEmptyShelfToggle)
        {
            await Current.ShowMessageAsync(
                _isEnglish ? "Toggle Required" : "Cần bật",
                _isEnglish ? "Please turn on the 'Create empty shelf products' toggle before loading." : "Vui lòng bật nút 'Tạo sản phẩm rảnh' trước khi nhập.");
            return;
        }
        var (count, skipped) = await _products.LoadEmptyShelfAsync();
        await LoadAsync();
        // The repository returns how many rows were loaded and how many were skipped. Zero of both
        // means everything already existed; zero loaded with some skipped means every candidate
        // was blocked by the unpriced-sale setting.
        if (count == 0 && skipped == 0)
        {
            await Current.ShowMessageAsync(
                _isEnglish ? "Already Loaded" : "Đã có sẵn",
                _isEnglish ? "Empty shelf products already exist in the database." : "Sản phẩm rảnh đã tồn tại trong cơ sở dữ liệu.");
        }
        else if (count == 0 && skipped > 0)
        {
            await Current.ShowMessageAsync(
                _isEnglish ? "Cannot Load" : "Không thể nhập",
                _isEnglish
                    ? $"All {skipped} items on the shelf would be loaded; turn on 'Show unpriced items for sale' from Settings first."
                    : $"{skipped} mặt hàng trên giá sách sẽ bị tải. Vui lòng bật 'Bán mặt hàng chưa định giá' từ Cài đặt trước.");
        }
        else if (skipped > 0)
        {
            await Current.ShowMessageAsync(
                _isEnglish ? "Loaded" : "Đã nhập",
                _isEnglish
                    ? $"Loaded {count} empty shelf substitute product{(count == 1 ? "" : "s")}. Skipped {skipped} unpriced battery item{(skipped == 1 ? "" : "s")} due to 'Show unpriced items for sale' setting."
                    : $"Đã tải {count} sản phẩm giá sách. Đã bỏ qua {skipped} mặt hàng chưa định giá do cài đặt 'Bán mặt hàng chưa định giá'.");
        }
        else
        {
            await Current.ShowMessageAsync(
                _isEnglish ? "Loaded" : "Đã xong",
                _isEnglish ? $"Loaded {count} empty shelf substitute product{(count == 1 ? "" : "s")} from CMMS." : $"Đã tải {count} sản phẩm giá sách từ CMMS.");
        }
    }

    /// <summary>
    /// The checks run in a fixed order: the first active mode that has a selection only clears it;
    /// with no selection, the mode is exited in bulk scan, search, then pending order.
    /// </summary>
    [RelayCommand]
    private void CancelCatalogWork()
    {
        // Cancel triggered from the unified stop button at the top-left
        // of the scan panel. Tears down whichever flow is currently in
        // motion (scan / search / pending) so the operator returns to
        // the same start state. Two levels of cancel:
        //   • If there are selected barcodes (in BulkScan or Search
        //     mode), the first cancel CLEARS the selection so the
        //     operator can build a fresh list without committing.
        //   • If the selection is already empty, the second cancel
        //     EXITS the mode and hides the surrounding panel.
        if (IsBulkScanActive && _selectedBarcodes.Count > 0)
        {
            StopBulkScan();
            Current.ShowSnackbar(
                _isEnglish ? "Selection cleared" : "Đã xóa danh sách chọn",
                null,
                null,
                1500);
            return;
        }
        // Pending and search both clear through ClearCatalogSearch, which leaves the mode itself
        // active.
        if (IsCatalogPendingRequestsActive && _selectedBarcodes.Count > 0)
        {
            ClearCatalogSearch();
            Current.ShowSnackbar(
                _isEnglish ? "Selection cleared" : "Đã xóa danh sách chọn",
                null,
                null,
                1500);
            return;
        }
        if (IsCatalogSearchActive && _selectedBarcodes.Count > 0)
        {
            ClearCatalogSearch();
            Current.ShowSnackbar(
                _isEnglish ? "Selection cleared" : "Đã xóa danh sách chọn",
                null,
                null,
                1500);
            return;
        }

        // Belt-and-braces: this button's Visibility binding only fires
        // when one of the work flags is true, but a rapid double-tap
        // (or the StackPanel hiding mid-pointer-down) can still land
        // the click on a no-op observer. Snack instead of silent
        // close so the cancel always visibly does something.
        if (!IsBulkScanActive && !IsCatalogSearchActive && !IsCatalogPendingRequestsActive)
        {
            Current.ShowSnackbar(
                _isEnglish ? "No active catalog work" : "Không có thao tác đang chạy",
                null,
                null,
                1200);
            return;
        }

        // The label is chosen with the same priority as the exit calls below, so the snackbar
        // names the mode that is actually left.
        var label = IsBulkScanActive
            ? (_isEnglish ? "Bulk Scan" : "Quét máng")
            : IsCatalogSearchActive
                ? (_isEnglish ? "Search on Cache" : "Tìm kiếm")
                : (_isEnglish ? "Pending Requests" : "Chưa liên kết bán");
        Current.ShowSnackbar(
            _isEnglish ? $"✓ Exited {label}." : $"✓ Đã thoát {label}.",
            null,
            null,
            1500);
        // Only one mode is exited per tap, even if several flags are set.
        if (IsBulkScanActive)                    StopBulkScan();
        else if (IsCatalogSearchActive)          ClearCatalogSearch();
        else if (IsCatalogPendingRequestsActive) HidePendingCatalogRequestsArea();
    }

    [SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Command method")]
    [RelayCommand]
    private async Task SearchCacheAsync()
    {
        // The product name is the fallback query when the active search box is empty or
        // whitespace.
        var fallbackName = EditName;
        var brand = EditBrand?.Trim().Length > 0 ? EditBrand : null;
        // CatalogSearchQuery and PendingSearchQuery are two-way bound to
        // different textboxes on the front / back of the card; using a
        // single shared ViewModel field meant typing on one side just
        // overwrote the other. The toggle decides which one feeds the
        // search below — Off → catalog-search textbox, On → pending
        // textbox — so each side keeps its own in-progress query
        // independent of the other.
        var keyword = (IsCatalogPendingRequestsActive ? PendingSearchQuery : CatalogSearchQuery)?.Trim().Length > 0
            ? (IsCatalogPendingRequestsActive ? PendingSearchQuery : CatalogSearchQuery)
            : fallbackName;

        // Trim + strip barcode unicode and leading zeros — same flow as a live
        // scanner or the `barcode` API query param (see SearchCacheRepository.NormalizeBarcode).
        // `keyword` stays in the TextBox as typed; without this, Google Lens /
        // 2000-cache saves used to fail the TEXT equality check.
        var gotBarcodeFromText = SearchCacheRepository.TryAdoptBarcodeFromGoogleLensSearchText(keyword, beep: true);
        // When the typed text holds a Lens-style barcode, that barcode replaces EditBarcode, and
        // any name found with it replaces both the keyword and EditName.
        if (gotBarcodeFromText is { Barcode: not null } m)
        {
            EditBarcode = m.Barcode;
            if (!string.IsNullOrWhiteSpace(m.Name))
                keyword = EditName = m.Name;
        }

        var normBarcode = string.IsNullOrWhiteSpace(EditBarcode)
            ? null
            : SearchCacheRepository.NormalizeBarcode(EditBarcode);
        // A GTIN alone (no name / brand) is enough to find the product —
        // scanning typically lands the card with EditName still empty
        // while EditBarcode is freshly populated, and the operator's
        // entire reason for tapping Search is "find the product by this
        // barcode". Old guard rejected the call entirely, leaving the
        // card empty.
        if (normBarcode is not null) EditBarcode = normBarcode;

        // A search needs at least one of keyword, brand or a normalizable barcode; otherwise the
        // user is asked to fill one in and nothing is queried.
        if (string.IsNullOrWhiteSpace(keyword)
            && string.IsNullOrWhiteSpace(brand)
            && normBarcode is null)
        {
            // Both branches currently produce the same text, so the hint does not depend on the
            // mode.
            var modeHint = IsCatalogPendingRequestsActive
                ? (_isEnglish ? "Please fill the Search name, Google Lens, or barcode textbox." : "Vui lòng nhập Tên tìm kiếm, Google Lens hoặc Mã vạch.")
                : (_isEnglish ? "Please fill the Search name, Google Lens, or barcode textbox." : "Vui lòng nhập Tên tìm kiếm, Google Lens hoặc Mã vạch.");
            await Current.ShowMessageAsync(
                _isEnglish ? "Missing" : "Thiếu",
                modeHint,
                _isEnglish ? "Ok" : "Đồng ý");
            return;
        }

        // When the barcode contains non-digit characters, find() won't
        // match by GTIN, so funnel the original raw input through the
        // keyword search instead. (normBarcode is still kept around for
        // anything that needs the digits-only version.)
        var lookupBarcode = normBarcode;

        // keyword might be a fully-qualified GTIN (the add-card scanner
        // and the bulk scan list feed barcodes into CatalogSearchQuery);
        // if so, run a pure barcode lookup — passing the same string as
        // both keyword and barcode would throw away the barcode and
        // force every Search tap down the keyword path.
        if (SearchCacheRepository.TryNormalizeBarcode(keyword, out _))
        {
            // A keyword that parses as a barcode overrides any barcode from EditBarcode and is
            // searched as a barcode only, with no keyword.
            lookupBarcode = SearchCacheRepository.NormalizeBarcode(keyword!)!;
            keyword = null;
        }
        // For non-numeric barcodes, fall back to running them through
        // the keyword search rather than dropping them on the floor.
        else if (lookupBarcode is null && normBarcode is null
            && !string.IsNullOrWhiteSpace(EditBarcode))
        {
            keyword = EditBarcode.Trim();
            EditBarcode = null;
        }

        // Apple names go through the capacity map so a typed model name is replaced by its
        // canonical name before searching.
        if (string.Equals(brand, "Apple", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(keyword))
        {
            var matched = dalsaNo.Capacity.AppleCapacityMap.Match(keyword);
            if (matched is not null) keyword = matched.Value.canonicalName;
        }

        // IsCatalogLoading is cleared in finally, so the loading state ends even when the search
        // or a dialog throws.
        IsCatalogLoading = true;
        CatalogStatusMessage = null;
        try
        {
            // Live QR → snapshot: list + picks (must be assigned HERE — the UI-preamble
            // timer handler lives in AddProductCardView.xaml.cs, not in Bulk scan).
            List<CatalogProduct>? liveScanCatalogRows = null;
            {
                var bscan = Current.Services.GetService<IBulkScanService>();
                // The bulk-scan delta is taken only in pending mode, and only when the camera is
                // open or a delta is waiting. Pending barcodes are flushed only when a session or
                // camera is live.
                if (bscan is not null && IsCatalogPendingRequestsActive
                    && (IsCameraBulkOpen || bscan.TryPeekPendingForCatalog() is not null))
                {
                    if (IsCameraBulkOpen || bscan.HasActiveSession) bscan.FlushPending();
                    if (bscan.TakePendingForCatalog() is { Count: > 0 } delta)
                    {
                        var bc = _catalogBulkListBarcodes;
                        foreach (var bcc in delta)
                        {
                            // Codes with any character that is not an ASCII letter or digit are
                            // left out of the running barcode bucket.
                            if (bcc.Any(c => !char.IsAsciiLetterOrDigit(c))) continue;
                            if (SearchCacheRepository.TryNormalizeBarcode(bcc, out var d))
                                bc.Add(d);
                        }
                        // The delta is filtered again here, without the character check, so the
                        // shown rows and the bucket can differ.
                        liveScanCatalogRows = SearchCacheRepository.FindManyByBarcodes(
                            delta
                                .Where(c => SearchCacheRepository.TryNormalizeBarcode(c, out _))
                                .Select(c => SearchCacheRepository.NormalizeBarcode(c)!)
                                .ToList());
                    }
                }
            }

            var result = await SearchCacheRepository.SearchAsync(keyword, brand, barcode: lookupBarcode, checkFullReset: false);
            var rows = result.Rows;

            // Live-scan session: show this round's hits as a delta-only
            // list (the barcodes were appended to the running barcode
            // bucket above so the bulk-save button still sees everything
            // scanned this session).
            if (liveScanCatalogRows is { Count: > 0 })
            {
                // Live-scan hits replace the shown results with only this round's delta, while the
                // bucket keeps the whole session.
                CatalogResults = new ObservableCollection<CatalogProduct>(liveScanCatalogRows);
                ShowCatalogResults = true;
            }

            // Show the toggle/warning panel when the pending toggle is on
            // and nothing matched what was typed.
            if (IsCatalogPendingRequestsActive && rows.Count == 0)
                LoadEmptyShelfToggleEnabledAndPublishIfChanged(true);

            // Only an exact single hit is queued automatically; two or more hits queue nothing and
            // show no dialog.
            if (rows.Count == 1)
            {
                var item = rows[0];
                var cacheId = item.Id;
                var barcode = item.Barcode;
                var requestAll = await SearchCacheRepository.GetAllRequestProductsAsync();
                // A row counts as already queued when either its barcode or its cache id matches
                // an existing request.
                if (requestAll.Any(p => (barcode != null && p.Barcode == barcode) || p.SearchCacheId == cacheId))
                {
                    await Current.ShowMessageAsync(
                        _isEnglish ? "Already Added" : "Đã thêm",
                        _isEnglish ? "This product is already in the pending request list." : "Sản phẩm này đã có trong danh sách chờ xử lý.",
                        _isEnglish ? "Ok" : "Đồng ý");
                }
                else
                {
                    await _products.AddToRequestAsync(item, source: "manual_search");
                    await QueueLookingUpMarkAsync(barcode, cacheId);
                    await Current.ShowMessageAsync(
                        _isEnglish ? "Added" : "Đã thêm",
                        _isEnglish ? "Product added to pending request list for review." : "Sản phẩm đã được thêm vào danh sách chờ xử lý.",
                        _isEnglish ? "Ok" : "Đồng ý");
                }
            }
            else if (rows.Count == 0)
            {
                // This is true only when the searched keyword differs, ignoring case, from the
                // non-blank EditKeyword; it picks the barcode wording for the dialog.
                var missingKeywordBarcode = !string.IsNullOrWhiteSpace(keyword)
                    && !string.IsNullOrWhiteSpace(EditKeyword)
                    && !string.Equals(keyword, EditKeyword, StringComparison.OrdinalIgnoreCase);

                bool willSendForImm = false;
                // Pending-requests flow: skip the popup entirely. No matter what
                // ToggleOn is, the operator just wants the typed parameters
                // saved + queued for CMMS admin to research later — ToggleOn
                // still drives whether that admin-side search is eager
                // (SAP-moat lookup) or left to run from the cache sweep.
                // For the regular catalog search, keep the old behavior —
                // we surface the CMMS "submit request" question on a miss.
                if (!IsCatalogPendingRequestsActive)
                {
                    var ibcMsg = _isEnglish ? "No products found." : "Không tìm thấy sản phẩm.";
                    var ibcYes = _isEnglish ? "Send Request" : "Gửi yêu cầu";
                    var ibcCancel = _isEnglish ? "Cancel" : "Huỷ";

                    if (missingKeywordBarcode)
                    {
                        ibcMsg = _isEnglish
                            ? $"No products found for the barcode: {lookupBarcode}\nSend a request to look them up?"
                            : $"Không tìm thấy sản phẩm cho barcode này: {lookupBarcode}\nGửi yêu cầu tìm kiếm?";
                        ibcYes = _isEnglish ? "Send Request" : "Gửi yêu cầu";
                        ibcCancel = _isEnglish ? "Cancel" : "Huỷ";
                    }
                    else
                    {
                        ibcMsg = _isEnglish
                            ? $"No products found for \"{keyword}\"."
                            : $"Không tìm thấy sản phẩm nào cho \"{keyword}\".";
                        var syncForVerb = await SearchCacheRepository.GetCmmsSyncedAtAsync();
                        var ibcVerb = syncForVerb == null ? "downloaded from the server first" : "fed to the tool";
                        ibcYes = _isEnglish ? $"Make a request data for {ibcVerb}" : $"Tạo yêu cầu dữ liệu để {ibcVerb}";
                        ibcCancel = _isEnglish ? "Cancel" : "Huỷ";
                    }
                    willSendForImm = await Current.ShowConfirmationAsync(
                        _isEnglish ? "No Results" : "Không có kết quả",
                        ibcMsg,
                        ibcYes,
                        ibcCancel) == true;
                }

                if (willSendForImm)
                {
                    await Current.ShowMessageAsync(
                        _isEnglish ? "Submitted" : "Đã gửi",
                        _isEnglish ? "Request submitted for PRILETRO review." : $"Yêu cầu đã được gửi cho PRILETRO xem xét.");

                    // The restore is applied only to barcodes shorter than 12 digits that parse as
                    // neither UPC-E nor EAN-8, so the request keeps the code as the scanner read
                    // it.
                    if (missingKeywordBarcode
                        && !string.IsNullOrWhiteSpace(lookupBarcode)
                        // UPC-E / EAN-8 / fewer-digit codes go OUT unchanged;
                        // QrScannerService.ProcessHeuristicUpcEanPair does no
                        // zero-pad (see QrScannerService.cs close to "6-7 digit
                        // prefix" — just an early-return). Re-running Normalize
                        // here would rewrite the barcode against
                        // BarcodeNormalizer.Normalize's UPC-E / EAN-8 branches,
                        // so the request's One-Search card shows a barcode the
                        // original scanner didn't capture.
                        && lookupBarcode.Length < 12
                        && !dalsaNo.Desktop.Manufacturer.Data.BarcodeNormalizer.TryParseUpcE(lookupBarcode, out _)
                        && !dalsaNo.Desktop.Manufacturer.Data.BarcodeNormalizer.TryParseEan8(lookupBarcode, out _))
                        lookupBarcode = RestoreStrippedUpcZeros(lookupBarcode);

                    var otherParts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(brand)) otherParts.Add($"Brand: {brand}");
                    if (!string.IsNullOrWhiteSpace(EditCapacity)) otherParts.Add($"Capacity: {EditCapacity}");
                    if (!string.IsNullOrWhiteSpace(EditType)) otherParts.Add($"Type: {EditType}");
                    var otherInfo = otherParts.Count > 0 ? " | " + string.Join(", ", otherParts) : string.Empty;

                    CatalogProduct? savedRequestRow = null;
                    try
                    {
                        // Move the item to the pending toggle: saves typed
                        // params onto the request row's Keyword column for
                        // retrieving it, then simultaneously flips the toggle
                        // to ON, hiding the form and showing the pending
                        // requests list. The earlier per-card "→ Pending" was
                        // an extra step the operator didn't need; this one
                        // button is the single inbound entry into the
                        // pending flow.
                        savedRequestRow = await CaptureThisRequestFromForm();
                        await Task.Yield();
                    }
                    catch (Exception ex)
                    {
                        // Surface the error instead of swallowing it —
                        // otherwise a failed Save is invisible and the
                        // operator can't tell why pending → My Requests
                        // didn't show the new row.
                        await Current.ShowMessageAsync(
                            _isEnglish ? "Save failed" : "Lỗi lưu",
                            ex.Message);
                        return;
                    }

                    // Restage the just-saved row into the card form so the
                    // operator's typed parameters carry over in view after
                    // this toggle flip (otherwise PopulateEditorFromCatalog
                    // wipes the form's keyword/SKU/etc. with the blank
                    // pending row's defaults).
                    var captured = savedRequestRow;
                    // The pending area is hidden first so the repopulated form is not overwritten
                    // by the pending row's defaults.
                    if (IsCatalogPendingRequestsActive) HidePendingCatalogRequestsArea();
                    if (captured != null) PopulateEditorFromCatalog(captured);
                    AddProductCard_PushLookupBackToUi();
                }
            }
        }
        catch (Exception ex)
        {
            await Current.ShowMessageAsync(_isEnglish ? "Error" : "Lỗi", ExceptionExtensions.GetFullMessage(ex));
        }
        finally
        {
            IsCatalogLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        if (SelectedProduct == null) return;
        // The stored entity is reread and toggled, then the list reloads; reselecting by id keeps
        // the selection on the reloaded copy.
        var entity = await _products.GetByIdAsync(SelectedProduct.Id);
        if (entity == null) return;
        entity.IsActive = !entity.IsActive;
        entity.UpdatedAt = DateTime.UtcNow;
        await _products.UpdateAsync(entity);
        await LoadAsync();
        SelectedProduct = Products.FirstOrDefault(p => p.Id == entity.Id);
    }

    [RelayCommand]
    private async Task ApplyAdjustmentAsync()
    {
        if (SelectedProduct == null) return;
        var entity = await _products.GetByIdAsync(SelectedProduct.Id);
        if (entity == null) return;
        // The delta may be negative and is not bounded, so stock can go below zero. It is reset to
        // zero only after a successful save.
        entity.Quantity += AdjustmentDelta;
        entity.UpdatedAt = DateTime.UtcNow;
        await _products.UpdateAsync(entity);
        AdjustmentDelta = 0;
        await LoadAsync();
        SelectedProduct = Products.FirstOrDefault(p => p.Id == entity.Id);
    }

    [RelayCommand]
    private async Task QuickReceiveAsync(string? increment)
    {
        if (SelectedProduct == null || string.IsNullOrEmpty(increment)) return;
        // A non-numeric increment is ignored; parsing uses the current culture's number format.
        if (!decimal.TryParse(increment, out var delta)) return;
        var entity = await _products.GetByIdAsync(SelectedProduct.Id);
        if (entity == null) return;
        entity.Quantity += delta;
        entity.UpdatedAt = DateTime.UtcNow;
        await _products.UpdateAsync(entity);
        AdjustmentDelta = 0;
        await LoadAsync();
        SelectedProduct = Products.FirstOrDefault(p => p.Id == entity.Id);
    }

    [SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Command method")]
    [RelayCommand]
    private async Task ScanBarcodeAsync()
    {
        // This guard stops overlapping scans; the flag is always cleared in finally.
        if (IsBarcodeScanning) return;
        IsBarcodeScanning = true;
        try
        {
            var hardwareScanner = Current.Services.GetService<dalsaNo.Desktop.Services.UsbWedge>()
                                  ?? new dalsaNo.Desktop.Services.UsbWedge();

            // In receive-stock mode the operator is actively counting inbound stock;
            // an unknown barcode here is expected (we want to auto-register it) and
            // should NOT trip the "looks like an item-entry scan" beep — the operator
            // already acknowledged it by being in the dialog.
            var scannedBarcode = await hardwareScanner.ScanAsync(500, suppressBeepOnClear: IsReceiveStockMode);
            // A true result means the scanner cleared during its half-second pause, and no barcode
            // is processed.
            if (scannedBarcode) return; // Cleared 0.5s pause

            // Live-QR override: main window's QR scanner drives the form instead of USB.
            // PAUSED overrides: NO auto-receive, NO add-on-miss — every barcode flows
            // through the plain pick/clear pipeline.
            if (Current.IsLiveQrScanActive)
            {
                EditBarcode = AddProductCardUtils.ApplyLiveQrScanResult(Current.ActiveLiveQrPendingBarcode, out var isKeywordMode);
                // In live-QR keyword mode the result is treated as search text, not as a barcode,
                // and processing stops here.
                if (isKeywordMode) return;
            }

            // Capture barcode once
            var barcode = string.IsNullOrEmpty(hardwareScanner.Barcode)
                ? (Current.ActiveLiveQrPendingBarcode?.Trim() ?? string.Empty)
                : hardwareScanner.Barcode.Trim();

            // Shared check: does this barcode match a product already in the store?
            var (productExists, matchedName) = await ScanBarcodeExistenceHelper.CheckWithNameAsync(barcode);

            // The hardwareScanner path can reach the "click Scan to enable it first" case
            // even though the camera session is actually live — PreviewReady/PreviewStart
            // doesn't always fire before the captured-html path completes. Covers both
            // pending-catalog flows: the name-list bulk scan AND the barcode-only
            // camera-mode session.
            // Bulk-pending catalog: gestureless pairs never hit the '''html
            // site (Vision path has its own cache_html_detection). Gesture a
            // HTML scan, CAPTURES or background, rides the bulk barcode bucket.
            var bulkScan = Current.Services.GetService<IBulkScanService>();
            // A live bulk session, QR scanner or local camera sends every scan into the selection
            // list and returns early, skipping the product-card flow below.
            var bulkSessionLive = (bulkScan?.HasActiveSession ?? false)
                || _activeQrScanner is not null || _localScanController is not null;
            if (bulkSessionLive)
            {
                if (bulkScan?.HasActiveSession ?? false)
                {
                    // Gestureless FORM path (3-digit-leading prefix): inline
                    // done already, the shared sheet modal needs this event.
                    // Bulk-pending owns the UI feed itself.
                    if (!IsCatalogPendingRequestsActive)
                        bulkScan.TryPublishGesturelessScan(barcode);
                    // The merged value replaces the barcode for all later steps, including the
                    // selection list and the form.
                    if (TryMergeCollectWithPersistedSiblings(barcode, out var merged))
                        barcode = merged!;
                    var (already, knownName) = await ScanBarcodeExistenceHelper.CheckWithNameAsync(barcode);
                    if (already && knownName is { Length: > 0 })
                        bulkScan!.BumpCountFor(knownName); else bulkScan!.ClearPriorFor(barcode);
                }

                if (IsCatalogPendingRequestsActive)
                {
                    // Pending-catalog: GTIN rides the next Search.
                    if (!_selectedBarcodes.Contains(barcode))
                    {
                        _selectedBarcodes.Add(barcode);
                        _selectedBarcodes.Sort(System.StringComparer.OrdinalIgnoreCase);
                    }
                    EditBarcode = barcode;
                    Current.ResetScannerArmed(holdOpenUntilCodeParsed: false);
                }
                else
                {
                    // Barcode-only bulk scan: stash the GTIN into the selected
                    // list AND mirror into the card Barcode box so Search CACHE
                    // always reads whichever row was last scanned. The
                    // AddProductCardBulkScan branch already handled the form
                    // fields above.
                    if (!_selectedBarcodes.Contains(barcode))
                    {
                        _selectedBarcodes.Add(barcode);
                        _selectedBarcodes.Sort(System.StringComparer.OrdinalIgnoreCase);
                    }
                    // Gestureless FORM path: inline list already populated above;
                    // do NOT re-select → Bulk-scan owns the FORM UI feed.
                    if (!IsCatalogPendingRequestsActive) SelectBulkBarcode(barcode, false);
                    EditBarcode = barcode;
                    Current.ResetScannerArmed(holdOpenUntilCodeParsed: false);
                }
                return;
            }


            // A live-QR scan of an unknown barcode goes straight to a catalog search rather than
            // showing the not-found dialog.
            if (Current.IsLiveQrScanActive && !productExists)
            {
                await SearchCacheCommand.ExecuteAsync(null);
                Current.ResetScannerArmed(holdOpenUntilCodeParsed: false);
                return;
            }

            if (productExists)
            {
                IsQtyFocusToleranceActive = false;
                EditBarcode = barcode;
                EditKeyword = barcode;

                // Bulk-scan: matched a known product that has no row in
                // _selectedBarcodes yet (the persisted enumerate already
                // wrote it on an earlier tick and the live merge has
                // stepped aside for the "scan actively in progress" case).
                // Stash the LITERAL GTIN so the operator's badge list still
                // carries every scanned barcode — otherwise a single-digit
                // scan in a list of cached UPCs would silently disappear
                // the second the product card opened.
                if (!_selectedBarcodes.Contains(barcode))
                {
                    _selectedBarcodes.Add(barcode);
                    _selectedBarcodes.Sort(System.StringComparer.OrdinalIgnoreCase);
                }

                // If the operator opened the dialog specifically to receive stock (via the
                // Kho → Receive Stock dual-button flow), default to opening the qty editor
                // first AND scroll the form to the bottom so the qty input + Receive Stock
                // button are already in view. We deliberately keep the form open and ALSO
                // populate the POS shopping list silently — pressing Esc in the qty editor
                // should exit the receive flow rather than revert to a plain POS picker.
                if (IsReceiveStockMode)
                {
                    // The open POS screen is preferred, with the container's PosView as fallback,
                    // so the receive also lands in the shopping list.
                    var pos = Current.CurrentScreenWidget as PosView
                              ?? Current.Services.GetService(typeof(PosView)) as PosView;
                    pos?.ProcessItemSelection(barcode, isSearchResult: true);

                    var product = await _products.GetByBarcodeAsync(barcode);
                    // A product can be missing here even though the existence check passed,
                    // because the lookup runs again; in that case the method returns without
                    // resetting the scanner.
                    if (product is null) return;

                    // Exit impulse-buy mode before the editor populate so any
                    // "Create a New Product" intent the operator may have toggled
                    // distills away clean (see AddProductCard_ExitImpulseBuyMode
                    // in the UI-preamble partial for the rationale).
                    AddProductCard_ExitImpulseBuyMode();
                    SelectedProduct = product;
                    await StartEditAsync(product);

                    // Open the qty editor first — the field's OnLoaded handler auto-focuses
                    // (FocusOnLoad) and the value lands inlined with the next scan.
                    // Pattern matches ScanAndReceiveHelper's env opener which every other
                    // receive-stock path already uses.
                    EditKeyword = barcode;
                    IsReceiveStockMode = true;
                    _ = Current.ShowProductCardAsync();

                    // Defer the scroll-to-bottom slightly so the form's pending layout pass
                    // (just opened, EditorScroll viewport known but content not measured) lands
                    // before we ask it to scroll. BeginInvoke lets the dispatcher finish the
                    // current frame first.
                    _ = Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() => Current.RequestScrollInventoryFormToBottom?.Invoke()),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                    return;
                }

                // The normal path also adds the item to POS before opening the editor and showing
                // the scan result.
                var posScreen = Current.CurrentScreenWidget as PosView
                                ?? Current.Services.GetService(typeof(PosView)) as PosView;
                posScreen?.ProcessItemSelection(barcode, isSearchResult: true);

                var existingProduct = await _products.GetByBarcodeAsync(barcode);
                if (existingProduct != null)
                {
                    AddProductCard_ExitImpulseBuyMode();
                    SelectedProduct = existingProduct;
                    await StartEditAsync(existingProduct);
                    await ShowScanResultAsync(existingProduct, barcode);
                }
            }
            else
            {
                // The scan is reserved for receive-stock which only works on existing
                // products. Auto-registering a brand-new SKU here is too easy to do by
                // accident — operators expect a scan to either:
                //   • find a match (pick it up as a receive-stock click)
                //   • say "no such product" and let them decide what to do
                // The create flow lives behind its own explicit action (the
                // "Create a New Product" toggle / Add New button), where the
                // operator is deliberately typing the product's name first.
                await Current.ShowMessageAsync(
                    _isEnglish ? "Barcode Not Found" : "Không tìm thấy mã vạch",
                    _isEnglish
                        ? $"No product matches barcode: {barcode}\nScan a known barcode, or add the product manually with the New card."
                        : $"Không có sản phẩm nào khớp mã vạch: {barcode}\nQuét một mã vạch đã có, hoặc thêm sản phẩm thủ công bằng thẻ Thêm mới.");
                // No match → leave the form alone. Clear the scan state so the next
                // scan starts clean, but don't grab any pending USB-HID buffer.
                Current.ResetScannerArmed(holdOpenUntilCodeParsed: false);
                return;
            }

            Current.ResetScannerArmed(holdOpenUntilCodeParsed: false);
        }
        catch (Exception ex)
        {
            await Current.ShowMessageAsync(_isEnglish ? "Scan Error" : "Lỗi quét mã", ExceptionExtensions.GetFullMessage(ex));
        }
        finally
        {
            IsBarcodeScanning = false;
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        _selectedBarcodes.Clear();
        SearchQuery = string.Empty;
        // The search refresh is started without being awaited, so any error it raises is not
        // observed here.
        _ = OnSearchChangedAsync(string.Empty);
    }

    [RelayCommand]
    private void ClearScanCode()
    {
        ScanCode = string.Empty;
        IsQtyKeyboardEntry = false;
    }

    [RelayCommand]
    private void ToggleCamera()
    {
        if (IsCameraOpen)
        {
            StopCamera();
        }
        else
        {
            StartCamera();
        }
        // Push the new IsCameraOpen to any already-open AddProductCard.
        AddProductCard_PushCameraStateUpToOpenCard();
    }

    [RelayCommand]
    private void ToggleFlash()
    {
        // Flash toggling needs an open camera with a local controller; otherwise the tap does
        // nothing.
        if (!IsCameraOpen || _localScanController == null) return;
        try
        {
            _localScanController.IsFlashlightEnabled = !_localScanController.IsFlashlightEnabled;
            // CanToggleFlash is a read-only data-bound property — raising it here makes
            // the WPF container notice when HasFlash flipped mid-session (e.g. a camera
            // whose HasFlash initially read as false but upgraded once the session
            // actually attached). Cheap, no-op when unchanged.
            OnPropertyChanged(nameof(CanToggleFlash));
        }
        catch (Exception ex)
        {
            // Controller errors become a short snackbar instead of failing the command.
            Current.ShowSnackbar("Flash error: " + ex.Message, null, null, 1500);
        }
    }
}
