/*
 * Builds the category and brand browsing lists, runs the brand and category commands, prices and
 * duplicates products being edited, and drives the catalog download, import and empty-shelf load.
 * RebuildBrowseCards reads the selected category and brand to rebuild the card and chip
 * collections. The catalog path runs in order: TryDownloadChosenCacheAsync puts the wait bar up
 * through ShowCatalogWaitAsync, downloads or resumes a file, and imports it. After an import with
 * no errors it may pass the file through _freshCatalogPath to OfferEmptyShelfLoadAsync, so the
 * shelf load does not download it again. IsCatalogBusy and the _catalogWork Begin/End pair are
 * shared across these steps, and every exit path inside the try blocks resets them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows;
using System.IO;

namespace dalsaNo.ViewModels;

public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    // The file the last download was imported from, while the quiet shelf offer runs.
    private string? _freshCatalogPath;
    /// <summary>
    /// Store list: pick a shelf parent (aisle), then a child (shelf) below.
    /// </summary>
    private void RebuildBrowseCards()
    {
        // Zero stands for no category filter, which is the Id of the All card, so each IsSelected
        // and IsCardActive test below compares against this one value.
        int selectedId = FilterCategory?.Id ?? 0;

        // One card per aisle (parent). Inside: that aisle's own All + its children as shelves.
        ProductCategory all = CategoriesList.FirstOrDefault(c => c.Id == 0)
            ?? new ProductCategory { Id = 0, Name = "All products" };
        // When the Id 0 category is named plain All, it is shown as All products, so it is not
        // confused with the All chip inside each aisle.
        if (string.Equals(all.Name, "All", StringComparison.OrdinalIgnoreCase))
        {
            all.Name = "All products";
        }

        // Only positive Ids are real categories. The Id 0 All entry and the -1 Other shelves card
        // built below never fall into the aisle or shelf sets.
        List<ProductCategory> real = CategoriesList.Where(c => c.Id > 0).ToList();
        // An aisle is any real category with no parent, or with a parent of zero.
        List<ProductCategory> aisles = real.Where(c => c.ParentId is null || c.ParentId == 0).ToList();
        // Children are grouped by parent Id. A child whose parent is not an aisle, such as a shelf
        // under another shelf, is never looked up from an aisle card. Only the orphan pass below
        // can show it, and only when it is an IsShelf.
        Dictionary<int, List<ProductCategory>> childrenByParent = real
            .Where(c => c.ParentId is > 0)
            .GroupBy(c => c.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        var aisleIds = aisles.Select(a => a.Id).ToHashSet();

        // The All card always comes first and has no shelves. It is active only when no category
        // is selected.
        List<CategoryBrowseCard> cards =
        [
            new()
            {
                Aisle = all,
                IsAll = true,
                KindLabel = string.Empty,
                IsAisleSelected = selectedId == 0,
                IsCardActive = selectedId == 0,
                Shelves = [],
            },
        ];

        foreach (ProductCategory aisle in aisles)
        {
            // An aisle with no children still gets a card, holding just its own All chip.
            List<ProductCategory> shelfChildren = childrenByParent.GetValueOrDefault(aisle.Id) ?? [];
            // The first chip carries the aisle itself as its Category, so tapping All filters to
            // the whole aisle. It is selected when the aisle Id equals selectedId.
            var chips = new List<CategoryChip>
            {
                new()
                {
                    Category = aisle,
                    Name = "All",
                    IsAllInAisle = true,
                    IsSelected = selectedId == aisle.Id,
                },
            };
            // Inactive shelves stay in the list, flagged hidden, so they can still be selected and
            // turned back on.
            chips.AddRange(shelfChildren.Select(s => new CategoryChip
            {
                Category = s,
                Name = s.Name,
                IsHidden = !s.IsActive,
                IsSelected = s.Id == selectedId,
            }));
            // The card is active when the aisle itself or any of its shelves is selected. For
            // example, selecting shelf 12 under aisle 5 lights card 5, while only the shelf chip
            // shows IsSelected.
            cards.Add(new CategoryBrowseCard
            {
                Aisle = aisle,
                KindLabel = "Aisle",
                CanSelectAisle = true,
                IsAisleSelected = selectedId == aisle.Id,
                IsCardActive = selectedId == aisle.Id || shelfChildren.Any(s => s.Id == selectedId),
                Shelves = chips,
            });
        }

        // Any shelf whose parent is missing from the aisle list: one catch-all card.
        List<ProductCategory> orphans = real
            .Where(c => c.IsShelf && (c.ParentId is null || !aisleIds.Contains(c.ParentId.Value)))
            .ToList();
        // Orphan shelves share one card with a made-up aisle of Id -1. CanSelectAisle is false on
        // it, so only its shelf chips filter.
        if (orphans.Count > 0)
        {
            cards.Add(new CategoryBrowseCard
            {
                Aisle = new ProductCategory { Id = -1, Name = "Other shelves" },
                KindLabel = "Shelves",
                CanSelectAisle = false,
                IsAisleSelected = false,
                IsCardActive = orphans.Any(s => s.Id == selectedId),
                Shelves = orphans
                    .Select(s => new CategoryChip
                    {
                        Category = s,
                        Name = s.Name,
                        IsHidden = !s.IsActive,
                        IsSelected = s.Id == selectedId,
                    })
                    .ToList(),
            });
        }

        // A new collection replaces the old one, so the bound view redraws every card at once.
        CategoryCards = new ObservableCollection<CategoryBrowseCard>(cards);

        // Brand chips: refresh selection; special cards use full list; name grid uses filtered list
        string selectedBrandId = FilterBrand?.Id ?? "all";
        // With no brand filter, the row whose Id is "all" gets marked selected.
        foreach (BrandFilterRow b in BrandsList)
        {
            b.IsSelected = b.Id == selectedBrandId;
        }
        // The All and unbranded rows are always listed and ignore the lookup text. Only named
        // brands are narrowed below.
        BrandSpecialRows = new ObservableCollection<BrandFilterRow>(
            BrandsList.Where(b => b.IsAll || b.IsUnbranded));
        IEnumerable<BrandFilterRow> named = BrandsList.Where(b => !b.IsAll && !b.IsUnbranded);
        // The lookup is trimmed, so a box holding only spaces shows every named brand. Otherwise
        // the match is a case-insensitive substring, for example "op" matches "OPI".
        string lookup = BrandLookup.Trim();
        if (lookup.Length > 0)
        {
            named = named.Where(b => b.Name.Contains(lookup, StringComparison.OrdinalIgnoreCase));
        }
        BrandNameRows = new ObservableCollection<BrandFilterRow>(named);
    }

    private string BrandStatusMessage()
    {
        // The count shows both numbers only when the list holds fewer than the store total. For
        // example, 200 loaded of 500 gives "Showing 200 of 500", and 500 of 500 gives "500".
        string shownQty = _storeSummary.Total > Items.Count
            ? $"Showing {Items.Count} of {_storeSummary.Total}"
            : $"{_storeSummary.Total}";
        // Brand figures appear only while browsing by brand with a named or unbranded brand
        // picked. The All brand falls through to the store-wide summary.
        if (IsBrandBrowse)
        {
            if (FilterBrand is { IsAll: false, IsUnbranded: false } b)
            {
                return $"{b.Name} · {b.Count:N0} products in inventory · {b.OnHand:0.##} on hand · "
                     + $"{b.LowCount:N0} to reorder · {shownQty} in this list";
            }
            if (FilterBrand is { IsUnbranded: true } unbranded)
            {
                return $"No brand · {unbranded.Count:N0} products · {unbranded.LowCount:N0} to reorder · {shownQty} in this list";
            }
        }
        return $"{shownQty} store SKUs · {LowStockCount} low · {OutOfStockCount} out · "
             + $"{OnHandValue:C} on-hand cost";
    }

    [RelayCommand]
    private async Task FillMissingBrandsAsync()
    {
        // Every mutating command here stops silently when CanMutateInventory refuses.
        if (!CanMutateInventory())
        {
            return;
        }
        if (!await _confirm.ConfirmAsync(
                "Fill missing brands?",
                "Set empty brand fields from the catalog and the name on the SKU "
                + "(OPI, DND, SNS). Brands already filled stay.",
                "Fill brands",
                "Cancel"))
        {
            return;
        }
        // The repository returns how many SKUs it changed. The list is refreshed before the
        // message so the brand counts match it.
        int updated = await _products.FillMissingBrandsAsync();
        await RefreshAsync();
        StatusMessage = updated == 0
            ? "Every SKU that we could match already has a brand."
            : $"Set brand on {updated:N0} SKUs. Tap a brand to see how many you have, then Reorder this brand.";
    }

    [RelayCommand]
    private async Task ReorderBrandAsync()
    {
        if (!CanMutateInventory())
        {
            return;
        }
        BrandFilterRow? brand = FilterBrand;
        // Reorder needs one real brand. All, unbranded or no pick only sets a hint.
        if (brand is null || brand.IsAll || brand.IsUnbranded)
        {
            StatusMessage = "Tap a brand first.";
            return;
        }
        // A brand with no low products returns before any dialog, and the message quotes its
        // counts instead.
        if (brand.LowCount == 0)
        {
            StatusMessage = $"{brand.Name} has {brand.Count:N0} products and "
                          + $"{brand.OnHand:0.##} on hand. None are low, so there is nothing "
                          + "to reorder.";
            return;
        }
        if (!await _confirm.ConfirmAsync(
                "Reorder " + brand.Name + "?",
                $"{brand.Name} has {brand.Count:N0} products in inventory "
                + $"({brand.OnHand:0.##} on hand). {brand.LowCount:N0} are at or below the "
                + "reorder point. Create a purchase order for those?",
                "Create order",
                "Cancel"))
        {
            return;
        }
        // Drafts are created by brand name. The purchase order list is then reloaded, so the new
        // orders can be found by Id.
        IReadOnlyList<PurchaseOrder> created =
            await _orders.CreateReorderDraftsAsync(brand.Name);
        await ReloadPurchaseOrdersAsync();
        IsPoOpen = true;
        // The panel selects the first reloaded order that was just created. When nothing was
        // created, the earlier selection stays.
        SelectedPo = PoOrders.FirstOrDefault(o => created.Any(c => c.Id == o.Id))
                  ?? SelectedPo;
        StatusMessage = created.Count == 0
            ? $"{brand.Name} has nothing left to reorder."
            : $"Started {created.Count} purchase order{(created.Count == 1 ? "" : "s")} for "
              + $"{brand.Name}. {brand.LowCount:N0} low products.";
        _toast.Show(StatusMessage);
    }

    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        if (!CanMutateInventory())
        {
            return;
        }
        // A blank or all-space name is refused before any repository call.
        if (string.IsNullOrWhiteSpace(NewCategoryName))
        {
            StatusMessage = "Enter a category name.";
            return;
        }
        // The parent follows the current filter. With aisle 5 selected, the new category becomes a
        // shelf under 5. With shelf 12 under aisle 5 selected, it also lands under 5, next to 12.
        // With no filter it is top-level, and with the All card it takes that card's ParentId.
        // SortOrder equals the current list count, which puts it after the existing categories.
        ProductCategory created = await _categories.AddAsync(new ProductCategory
        {
            Name = NewCategoryName.Trim(),
            // Selected aisle → new shelf under it; selected shelf → next to it; else top-level (aisle).
            ParentId = FilterCategory is { Id: > 0, ParentId: null or 0 } ? FilterCategory.Id : FilterCategory?.ParentId,
            SortOrder = CategoriesList.Count,
            IsActive = true,
        });
        // The name box is cleared first. After the refresh, EditCategoryId points at the new
        // category's Id.
        NewCategoryName = string.Empty;
        await LogCatalogAsync("CategoryCreated", "Category “" + created.Name + "”",
                              null, null, null, null);
        await RefreshAsync();
        EditCategoryId = created.Id;
        StatusMessage = "Category “" + created.Name + "” added.";
    }

    [RelayCommand]
    private async Task ToggleCategoryAsync(ProductCategory? category)
    {
        // Ids of zero or below are the All card and the Other shelves card, which are not stored
        // categories, so they cannot be toggled.
        if (category is null or { Id: <= 0 })
        {
            return;
        }
        if (!CanMutateInventory())
        {
            return;
        }
        // The stored copy is reloaded and flipped, rather than the passed item, and a category
        // that has gone missing is ignored. The old value is kept so the log records both old and
        // new.
        ProductCategory? tracked = await _categories.GetByIdAsync(category.Id);
        if (tracked is null)
        {
            return;
        }
        bool wasActive = tracked.IsActive;
        tracked.IsActive = !tracked.IsActive;
        await _categories.UpdateAsync(tracked);
        await LogCatalogAsync("CategoryUpdated", "Category “" + tracked.Name + "”",
                              null, "Active", wasActive ? "yes" : "no",
                              tracked.IsActive ? "yes" : "no");
        await RefreshAsync();
        StatusMessage = tracked.IsActive
            ? "Category “" + tracked.Name + "” is visible."
            : "Category “" + tracked.Name + "” is hidden.";
    }

    /// <summary>Explicit button: compute the sale price from typed MSRP and % off.</summary>
    [RelayCommand]
    private void ApplyDiscount()
    {
        // Without a positive percent nothing is recomputed, so an empty box cannot overwrite the
        // price.
        if (EditDiscountPercent <= 0)
        {
            StatusMessage = "Enter a % off first.";
            return;
        }
        ApplyCatalogPricing();
        StatusMessage = $"Sale price set to {EditPrice:C} ({EditDiscountPercent:0.#}% off).";
    }

    /// <param name="current">The product's price at load, before the cashier edited it.</param>
    private void KeepTypedPrice(Product current)
    {
        // Nothing changes when there is no discount or the price still equals the loaded one. For
        // example, if a product loaded at 10.00 with 20% off is retyped as 9.00, the percent drops
        // to 0 and the typed price is kept.
        if (EditDiscountPercent <= 0 || EditPrice == current.Price)
        {
            return;
        }
        // The price in the box is what the product sells for; forget the discount percent
        // so the next save keeps this price.
        EditDiscountPercent = 0;
    }

    private void ApplyCatalogPricing()
    {
        // The percent is clamped to 0 through 100, so 150 becomes 100 and gives a price of 0.
        EditDiscountPercent = Math.Clamp(EditDiscountPercent, 0, 100);
        if (EditDiscountPercent <= 0)
        {
            return;
        }
        // With no compare-at price set, the current price becomes the MSRP the discount is taken
        // from. A second call then reuses that MSRP instead of discounting the already lowered
        // price.
        if (EditCompareAt <= 0)
        {
            EditCompareAt = EditPrice;
        }
        // The price is the MSRP times (1 − percent/100), rounded to cents and never below zero.
        // For example, 20.00 at 25% gives 15.00, and 19.99 at 15% gives 16.9915, which rounds to
        // 16.99.
        EditPrice = Math.Max(0, Math.Round(
            EditCompareAt * (1 - EditDiscountPercent / 100m), 2));
    }

    /// <summary>Start a new item pre-filled from the selected product (new barcode).</summary>
    [RelayCommand]
    private void DuplicateSelected()
    {
        if (Selected is null)
        {
            StatusMessage = "Pick a product to duplicate.";
            return;
        }
        // The product is read into s before BeginAdd, so every field below comes from the product
        // picked when the command ran.
        Product s = Selected;
        BeginAdd();
        EditName = s.Name + " copy";
        EditSearchAlias = s.SearchAlias ?? string.Empty;
        // A copied SKU gets a -2 suffix, so copying a copy yields X-2-2. An empty SKU stays empty.
        EditSku = string.IsNullOrWhiteSpace(s.Sku) ? string.Empty : s.Sku + "-2";
        EditBarcode = string.Empty;  // must be unique
        EditVendor = s.VendorName ?? string.Empty;
        EditBin = s.BinLocation ?? string.Empty;
        EditType = s.ProductType ?? "Retail";
        EditSize = s.Size ?? string.Empty;
        EditColor = s.Color ?? string.Empty;
        EditBrand = s.Brand ?? string.Empty;
        EditUnit = s.UnitOfMeasure ?? "ea";
        EditDescription = s.Description ?? string.Empty;
        EditPrice = s.Price;
        EditWholesale = s.WholesalePrice;
        EditCompareAt = s.CompareAtPrice;
        EditDiscountPercent = s.DiscountPercent;
        EditCost = s.Cost;
        EditLow = s.LowStockThreshold;
        EditReorder = s.ReorderQty;
        // Units per case of zero or less become 1.
        EditUnitsPerCase = s.UnitsPerCase <= 0 ? 1 : s.UnitsPerCase;
        EditBreakQty1 = s.BreakQty1;
        EditBreakPrice1 = s.BreakPrice1;
        EditBreakQty2 = s.BreakQty2;
        EditBreakPrice2 = s.BreakPrice2;
        EditCategoryId = s.CategoryId;
        EditTaxable = s.Taxable;
        StatusMessage = "Duplicated. Change SKU/barcode, then save.";
    }

    [RelayCommand]
    private async Task GenerateDescriptionAsync()
    {
        // The busy flag is set here and cleared in finally, so a thrown error does not leave the
        // button disabled.
        if (!CanGenerateCopy)
        {
            return;
        }
        IsGeneratingCopy = true;
        try
        {
            // The category name is looked up from the edited Id and is null when no category
            // matches.
            string? category = CategoriesList.FirstOrDefault(c => c.Id == EditCategoryId)?.Name;
            ProductAiCopyResult result = await _aiCopy.GenerateDescriptionAsync(
                EditName,
                EditBrand,
                EditType,
                EditSize,
                EditColor,
                category,
                EditPrice,
                AiPrompt,
                _language.CurrentCode);
            // An empty result keeps the description already typed.
            if (!string.IsNullOrWhiteSpace(result.Text))
            {
                EditDescription = result.Text;
            }
            // The message shows where the text came from: the AI, a local draft because AI is not
            // configured (Error "ai-config"), or an offline draft for any other outcome.
            StatusMessage = result.FromAi
                ? "AI description is ready — edit if needed, then save."
                : result.Error == "ai-config"
                    ? "AI is not configured. A local draft was filled in."
                    : "Offline draft filled in. Connect to generate with AI.";
        }
        finally
        {
            IsGeneratingCopy = false;
        }
    }

    [RelayCommand]
    private async Task DownloadManufacturerCacheAsync()
    {
        // Both checks must pass. EnsureCatalogOwner is given the action name.
        if (!CanMutateInventory() || !EnsureCatalogOwner("Download cache"))
        {
            return;
        }
        // The success flag is not used here. Messages and toasts are set inside the call.
        await TryDownloadChosenCacheAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Downloads the chosen store cache, caches it on this machine, then imports the cached copy.
    /// </summary>
    private async Task<bool> TryDownloadChosenCacheAsync()
    {
        // Yes is the public cache and No is this store's catalog. The download below picks the
        // store file only for No.
        KioskConfirmResult choice = await _confirm.ChooseAsync(
            "Which cache do you want?",
            "Public cache is the shared manufacturer file for every store. "
            + "This store's catalog is the CSV exported for this store name and store ID.",
            "Public cache",
            "This store",
            "Cancel").ConfigureAwait(true);
        // Busy is checked again after the dialog, so a second load does not start while one is
        // running.
        if (choice == KioskConfirmResult.Dismissed || IsCatalogBusy)
        {
            return false;
        }
        // Offer to pick a stopped load up where it was left off.
        bool resume = false;
        // Yes continues the saved file, No downloads again, and closing the dialog cancels.
        if (CatalogResume.Exists)
        {
            KioskConfirmResult resumeChoice = await _confirm.ChooseAsync(
                "Continue catalog load",
                "A catalog load was saved on this register. Continue that file? "
                + "Products already written are kept either way.",
                "Continue",
                "Download again",
                "Cancel").ConfigureAwait(true);
            if (resumeChoice == KioskConfirmResult.Dismissed)
            {
                return false;
            }
            resume = resumeChoice == KioskConfirmResult.Yes;
        }

        try
        {
            string? tempDownload = null;
            string importPath;
            if (resume)
            {
                // A resumed load imports the kept file. tempDownload stays null, so the file is
                // not deleted and remains for another resume.
                importPath = CatalogResume.Path;
            }
            else
            {
                // Step one: only the download and its percent.
                var downloadProgress = new Progress<int>(percent =>
                {
                    CatalogBusyPercent = percent;
                    CatalogBusyCountText = "The file is downloading. The product count starts when it is saved into the cache.";
                });
                // From here the bar is up and _catalogWork has begun. The outer finally ends both
                // on every exit.
                await ShowCatalogWaitAsync("Downloading the catalog. This can take a few minutes.")
                    .ConfigureAwait(true);
                // The text is set before the first progress report, so the bar does not start
                // blank.
                CatalogBusyCountText = "The file is downloading. The product count starts when it is saved into the cache.";
                var settings = await _settings.GetAsync();
                (bool ok, string message, string? cachedPath) =
                    choice == KioskConfirmResult.No
                        ? await _manufacturer.DownloadAsync(
                            settings.CloudSalonId, settings.SalonName, _catalogWork.Token, downloadProgress)
                        : await _manufacturer.DownloadPublicAsync(_catalogWork.Token, downloadProgress);
                // A quit or stop during the download ends without any message.
                if (_catalogWork.QuitConfirmed || _catalogWork.StopRequested)
                {
                    return false;
                }
                // A failed download, or one without a file, reports the downloader's message.
                if (!ok || string.IsNullOrWhiteSpace(cachedPath))
                {
                    StatusMessage = message;
                    _toast.Show(message);
                    return false;
                }
                // Keep the file the rows are drawn from, and remember where it is.
                CatalogResume.Keep(cachedPath);
                tempDownload = cachedPath;
                importPath = CatalogResume.Path;
            }

            // The inner finally deletes the downloaded file whether the import completes, stops or
            // throws.
            try
            {
                // Step two: only the product count, and the write bar now counts up.
                await ShowCatalogWaitAsync(resume
                    ? "Continuing the saved catalog."
                    : "Importing the catalog into this register.").ConfigureAwait(true);
                var importProgress = new Progress<CatalogWorkProgress>(ApplyCatalogProgress);
                CatalogImportResult result = await _catalogIo.ImportFromFileAsync(importPath, importProgress);
                // When a quit was confirmed, return at once. The closing code handles the rest.
                if (_catalogWork.QuitConfirmed)
                {
                    // The close is in charge; nothing more is shown.
                    return false;
                }
                // On a stop, CatalogResume is not cleared, so the next Download cache can offer to
                // continue.
                if (result.Stopped || _catalogWork.StopRequested)
                {
                    // Whatever finished stays. The file is kept, so Download cache picks it up.
                    StatusMessage = result.Summary;
                    _toast.Show(result.Summary);
                    return false;
                }
                // The resume record is cleared only after an import that was not stopped.
                CatalogResume.Clear();
                await LogCatalogAsync("CatalogImported", "Downloaded · " + result.Summary,
                                      null, null, null, null);
                // The search text is cleared before the refresh, so the cache search runs over
                // everything.
                CatalogSearchText = string.Empty;
                await RefreshAsync();
                await SearchCacheAsync();
                StatusMessage = result.Summary;
                _toast.Show(result.Errors.Count == 0
                    ? "Manufacturer cache downloaded."
                    : result.Summary);
                // The shelf offer comes only after an import with no errors. It runs before the
                // inner finally deletes the file, so the offer can load from it. The field is
                // reset whether the offer completes or throws.
                if (result.Errors.Count == 0)
                {
                    // Offered, never started on its own.
                    _freshCatalogPath = tempDownload;
                    try { await OfferEmptyShelfLoadAsync(false).ConfigureAwait(true); }
                    finally { _freshCatalogPath = null; }
                }
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempDownload))
                {
                    try { File.Delete(tempDownload); } catch { /* best effort */ }
                }
            }
            // True means the import finished, even when some rows reported errors.
            return true;
        }
        catch (OperationCanceledException)
        {
            // A confirmed quit stops the load without a message.
            if (!_catalogWork.QuitConfirmed)
            {
                StatusMessage = "Catalog load stopped. Import again later to continue.";
                _toast.Show(StatusMessage);
            }
            return false;
        }
        finally
        {
            // The busy flag and the work scope are reset on every path that got past the dialogs.
            IsCatalogBusy = false;
            _catalogWork.End();
        }
    }

    /// <summary>
    /// Remove every product from the shelf so the cache can be loaded onto it again.
    /// </summary>
    [RelayCommand]
    private async Task ResetShelfAsync()
    {
        if (!CanMutateInventory() || !EnsureCatalogOwner("Reset shelf"))
        {
            return;
        }
        // An already empty shelf returns before the confirmation.
        if (await _products.CountShelfAsync().ConfigureAwait(true) == 0)
        {
            StatusMessage = "The shelf is already empty.";
            return;
        }
        if (!await _confirm.ConfirmAsync(
                "Reset shelf",
                "Remove every product from this shelf? Sales history stays. The shelf will be empty "
                + "so you can load the cache.",
                "Reset shelf",
                "Keep products").ConfigureAwait(true))
        {
            return;
        }
        // The cleared count feeds the log and the message. The shelf is marked loaded at the
        // current UTC time.
        int removed = await _products.ClearShelfAsync().ConfigureAwait(true);
        await _settings.MarkShelfLoadedAsync(DateTime.UtcNow).ConfigureAwait(true);
        // The selection is cleared because the selected product may have just been removed.
        Selected = null;
        await LogCatalogAsync("CatalogImported", $"Reset shelf · removed {removed:N0}",
                              null, null, null, null).ConfigureAwait(true);
        await RefreshAsync();
        StatusMessage = $"Removed {removed:N0} products. The shelf is empty. Load the cache when you are ready.";
        _toast.Show(StatusMessage);
    }

    /// <summary>Manual retry if the automatic offer was skipped or declined.</summary>
    [RelayCommand]
    private async Task LoadEmptyShelfAsync()
    {
        if (!CanMutateInventory() || !EnsureCatalogOwner("Load shelf"))
        {
            return;
        }
        // Passing true makes the command confirm a replace when the shelf is not empty, instead of
        // returning quietly.
        await OfferEmptyShelfLoadAsync(true).ConfigureAwait(true);
    }

    /// <param name="announceIfNotEmpty">The load button says so; the quiet path does not.</param>
    private async Task OfferEmptyShelfLoadAsync(bool announceIfNotEmpty)
    {
        // On the quiet path from an import, a shelf that already has products is left alone with
        // no dialog.
        if (await _catalogIo.ShelfCountAsync().ConfigureAwait(true) > 0)
        {
            if (!announceIfNotEmpty)
            {
                return;
            }
            if (!await _confirm.ConfirmAsync(
                    "Replace shelf",
                    "This shelf already has products. Replace them with the downloaded cache? "
                    + "The products here now are removed, then the cache is loaded. Photos download after that.",
                    "Replace shelf",
                    "Keep products").ConfigureAwait(true))
            {
                StatusMessage = "The shelf was kept. Load was not started.";
                return;
            }

            // Replacing clears the shelf and stamps the load time before the load confirmation
            // below is shown.
            await _products.ClearShelfAsync().ConfigureAwait(true);
            await _settings.MarkShelfLoadedAsync(DateTime.UtcNow).ConfigureAwait(true);
        }

        // Ask first; only then put the cancellable bar up.
        IsCatalogBusy = false;
        _catalogWork.End();
        if (!await _confirm.ConfirmAsync(
                "Load empty shelf",
                "Load the cache onto this empty shelf? Manufacturer names are used. "
                + "A shop name is kept for search only when it belongs to that same item.",
                "Load shelf",
                "Not now").ConfigureAwait(true))
        {
            return;
        }

        try
        {
            await ShowCatalogWaitAsync("Loading the catalog onto this empty shelf.").ConfigureAwait(true);
            var settings = await _settings.GetAsync().ConfigureAwait(true);
            var progress = new Progress<CatalogWorkProgress>(ApplyCatalogProgress);
            // A file passed from the import is loaded as is, with no second download. Otherwise
            // this store's catalog is downloaded, and that download updates only the percent.
            string? fresh = _freshCatalogPath;
            (bool ok, string message, string? cachedPath) = fresh is not null
                ? (true, string.Empty, fresh)
                : await _manufacturer.DownloadAsync(
                        settings.CloudSalonId,
                        settings.SalonName,
                        _catalogWork.Token,
                        new Progress<int>(percent => CatalogBusyPercent = percent))
                    .ConfigureAwait(true);
            // The load reads the file into the empty shelf. A quit confirmed during it ends at
            // once without a message.
            ShelfSeedResult result = await _catalogIo.LoadEmptyShelfFromCacheAsync(
                cachedPath, progress).ConfigureAwait(true);
            if (_catalogWork.QuitConfirmed)
            {
                return;
            }
            // The cached file is deleted after the load, whatever the load's outcome.
            if (!string.IsNullOrWhiteSpace(cachedPath))
            {
                try { File.Delete(cachedPath); } catch { /* best effort */ }
            }
            StatusMessage = result.Message;
            _toast.Show(result.Message);
            // A failed load shows its message but is neither logged nor followed by a refresh or
            // photo download.
            if (!result.Ok)
            {
                return;
            }
            await LogCatalogAsync("CatalogImported", result.Message, null, null, null, null)
                .ConfigureAwait(true);
            // After a successful load the list is refreshed, then the photo download is started.
            await RefreshAsync().ConfigureAwait(true);
            // Photos download after the load.
            StartShelfPhotoDownload();
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns silently, and the finally below still clears the bar.
            return;
        }
        finally
        {
            IsCatalogBusy = false;
            _catalogWork.End();
        }
    }

    /// <summary>
    /// Put the cancellable bar up before the long work begins, and give it a moment to be
    /// drawn.
    /// </summary>
    private async Task ShowCatalogWaitAsync(string message)
    {
        // The bar's message, percent and count text are reset, so values from an earlier run do
        // not show.
        CatalogBusyMessage = message;
        CatalogBusyPercent = 0;
        CatalogBusyCountText = string.Empty;
        IsCatalogBusy = true;
        // Begin is paired with the End calls in the callers' finally blocks.
        _catalogWork.Begin();
        StatusMessage = message;
        _toast.Show(message);
        // When no WPF application is running, the dispatcher is null and the render wait is
        // skipped.
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            // Awaiting an empty call at Render priority gives the dispatcher a moment to draw the
            // bar before the long work starts.
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render).Task.ConfigureAwait(true);
        }
    }
}
