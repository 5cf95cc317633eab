/*
 * Runs the sell screen's product shelf, cart lines, side drawers, customer lookup, price-book
 * switch and choice of payment method. Shelf loads run from a search or a chosen category, and an
 * epoch counter makes sure only the newest load writes the catalog and the lookup banner. Before a
 * quantity change on a stock-tracked line, MeasureShelfAsync re-reads stock and what other open
 * carts hold, and any refusal goes through RefuseShelf. EnsureShelfForPayAsync checks the same
 * stock again at payment. Most cart changes end with Recalc, and opening one drawer closes the
 * other drawers.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SellViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task LoadCatalogAsync()
    {
        var query = ShelfQuery.ForShelf(SearchText);
        var categoryId = CatalogCategoryId();
        // Never list the whole store. Only a real query or a chosen category lists products.
        var loadEpoch = ++_catalogLookupEpoch;
        // With an empty query and no category, the catalog is emptied and no search runs.
        if (query.Length == 0 && !categoryId.HasValue)
        {
            Catalog = new ObservableCollection<Product>();
            IsCatalogLoading = false;
            OnPropertyChanged(nameof(CatalogEmptyText));
            // Only a "search" banner is cleared here; result banners such as "none", "many",
            // "stock" or "close" stay on screen.
            if (IsSkuSearch && _lookupKind == "search")
                ClearLookup();
            return;
        }
        IsCatalogLoading = true;
        OnPropertyChanged(nameof(CatalogEmptyText));
        // The searching banner shows only for a SKU search with text, when no code lookup is
        // running (depth 0) and no result-type banner is already up, so a result message is not
        // overwritten.
        if (IsSkuSearch && query.Length > 0 && _codeLookupDepth == 0 && _lookupKind is not ("none" or "many" or "stock" or "close"))
            ShowLookup("search", "Searching products…", true, false);
        // HoldDesk is paired with ReleaseDesk in the finally block, so the desk is released even
        // if the search throws.
        HoldDesk();
        try
        {
            // Results are capped at 24. Sorting is by popularity when browsing a category with no
            // text, and by name when there is a query.
            var list = await _products.SearchAsync(query, categoryId,
                true, false, 24,
                query.Length == 0 ? ProductBrowseSort.Popular : ProductBrowseSort.Name,
                null,
                false,
                true,
                true);
            // A newer load started during the await, so these results are dropped; the finally
            // block still runs.
            if (loadEpoch != _catalogLookupEpoch)
                return;
            Catalog = new ObservableCollection<Product>(list);
            // Cart lines pick up stock counts from the new catalog, or from a fetch by id.
            await SyncCartStockAsync();
        }
        finally
        {
            ReleaseDesk();
            IsCatalogLoading = false;
            OnPropertyChanged(nameof(CatalogEmptyText));
            // Only the newest load touches the banner: it shows "none" for zero results and
            // otherwise clears its own "search" banner.
            if (loadEpoch == _catalogLookupEpoch && IsSkuSearch && query.Length > 0
                && _codeLookupDepth == 0
                && _lookupKind is not ("none" or "many" or "stock" or "close"))
            {
                if (Catalog.Count == 0)
                    ShowLookup("none", "No product found.", false, true);
                else if (_lookupKind == "search")
                    ClearLookup();
            }
        }
    }

    public string CatalogEmptyText
    {
        get
        {
            // Uses the same test as LoadCatalogAsync, so the empty text matches whether a search
            // actually ran.
            var query = ShelfQuery.ForShelf(SearchText);
            if (query.Length > 0 || CatalogCategoryId().HasValue)
                return "No matching store products. Scan a barcode, type a name, or add the item in Inventory first.";

            return
                "Scan a barcode or type a SKU. Matches show under this box. The full shelf stays off this list so the scanner stays ready.";
        }
    }

    /// <summary>Reloads the shelf and refreshes name, stock count and image on the cart's catalog lines.</summary>
    public async Task ApplyRemoteShelfAsync()
    {
        // Reloading first fills Catalog with fresh products before the cart lines are compared.
        await LoadCatalogAsync();
        var changed = false;
        foreach (var line in Cart)
        {
            // Manual and gift lines have no shelf product to refresh.
            if (line.IsManual || line.IsGift)
                continue;
            // The current shelf result is used first; lines outside it (it holds at most 24) are
            // fetched one by one by id.
            var shelf = Catalog.FirstOrDefault(p => p.Id == line.Product.Id)
                        ?? await _products.GetByIdAsync(line.Product.Id);
            if (shelf == null)
                continue;
            // Ordinal comparisons; the line is updated only when name, image or quantity differ,
            // so NotifyShelf runs only for changed lines.
            if (!string.Equals(line.Product.ImagePath, shelf.ImagePath, StringComparison.Ordinal)
                || !string.Equals(line.Product.Name, shelf.Name, StringComparison.Ordinal)
                || line.Product.Quantity != shelf.Quantity)
            {
                line.Product.Name = shelf.Name;
                line.Product.Quantity = shelf.Quantity;
                line.Product.ImagePath = shelf.ImagePath;
                line.NotifyShelf();
                changed = true;
            }
        }
        // The customer display is republished once after the loop, not once per line.
        if (changed)
            PublishCustomerDisplay();
    }

    private int? CatalogCategoryId()
    {
        // The subcategory wins, but its "All" entry (id 0) falls through to the department; for
        // example, department 5 with "All" selected gives 5.
        if (SelectedSubcategory is { Id: > 0 } sub) return sub.Id;
        if (SelectedDepartment is { Id: > 0 } dep) return dep.Id;
        return null;
    }

    /// <summary>Child classes of the picked department. "All" is always the sentinel id 0.</summary>
    private void RebuildSubcategories()
    {
        // The flag stays true while the list and selection are replaced, and it is cleared on both
        // exit paths.
        _suppressCategory = true;
        var parent = SelectedDepartment;
        // With no real department, there are no subcategories and the selection is null.
        if (parent is not { Id: > 0 })
        {
            SubcategoryList = new ObservableCollection<ProductCategory>();
            SelectedSubcategory = null;
            _suppressCategory = false;
            OnPropertyChanged(nameof(HasSubcategories));
            OnPropertyChanged(nameof(ShowSaleShelves));
            return;
        }

        // Only direct children of the department are taken, by ParentId.
        var kids = CategoriesList.Where(c => c.ParentId == parent.Id).ToList();
        // "All" is put first and selected, so a fresh department browse resolves to the department
        // id through CatalogCategoryId.
        SubcategoryList = new ObservableCollection<ProductCategory>(
            new[] { new ProductCategory { Id = 0, Name = "All", DisplayName = "All" } }.Concat(kids));
        SelectedSubcategory = SubcategoryList.FirstOrDefault();
        _suppressCategory = false;
        OnPropertyChanged(nameof(HasSubcategories));
        OnPropertyChanged(nameof(ShowSaleShelves));
    }

    private async Task SyncCartStockAsync()
    {
        // Gift lines are included here, unlike in ApplyRemoteShelfAsync; only manual and untracked
        // lines are skipped.
        foreach (var line in Cart.Where(l => !l.IsManual && StockInventory.Tracks(l.Product)))
        {
            var fresh = Catalog.FirstOrDefault(p => p.Id == line.Product.Id)
                        ?? await _products.GetByIdAsync(line.Product.Id);
            // The count is copied only while the fresh product is still stock-tracked.
            if (fresh is not null && StockInventory.Tracks(fresh))
                line.Product.Quantity = fresh.Quantity;
        }
    }

    private async Task DebouncedLoadCatalogAsync(CancellationToken token)
    {
        try
        {
            // Each keystroke can cancel the 180 ms wait, which ends quietly. The token is not
            // passed into the load itself, so overlapping loads are settled by the epoch check.
            await Task.Delay(180, token);
            await LoadCatalogAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private async Task AddProduct(Product product) => await TryAddProductAsync(product);

    /// <summary>Refreshes the product's stock; returns the room left for this line and the quantity held in other open carts.</summary>
    private async Task<(decimal room, decimal elsewhere)> MeasureShelfAsync(Product product, decimal reservedOnLine)
    {
        // The caller's product object gets the fresh quantity in place, so the cart line's product
        // shows current stock.
        var fresh = await _products.GetByIdAsync(product.Id);
        if (fresh is not null)
            product.Quantity = fresh.Quantity;
        // Quantity of this product in other open sales, queried with the held order id.
        var elsewhere = await _sales.SumOpenQuantityAsync(product.Id, _heldOrderId);
        return (OpenCartStock.Room(product.Quantity, reservedOnLine, elsewhere), elsewhere);
    }

    private void RefuseShelf(string name, decimal elsewhere, decimal room)
    {
        StatusMessage = OpenCartStock.BlockMessage(name, elsewhere, room);
        _toast.Show(StatusMessage);
    }

    private async Task FinishImageAddAsync(Product product)
    {
        var added = await TryAddProductAsync(product);
        RunOnUi(() =>
        {
            if (added)
                ClearLookup();
            else if (!string.IsNullOrWhiteSpace(StatusMessage))
                ShowLookup("stock", StatusMessage, false, false);
            // The camera status and the status message end up holding the same text.
            CameraStatus = added ? $"Added {product.Name}." : StatusMessage ?? string.Empty;
            StatusMessage = CameraStatus;
        });
    }

    /// <summary>Checks every tracked line against live stock before payment, with a small rounding tolerance.</summary>
    private async Task<bool> EnsureShelfForPayAsync()
    {
        foreach (var line in Cart.Where(l => !l.IsManual && StockInventory.Tracks(l.Product)))
        {
            // A line needs only the units beyond its reservation, and a negative reservation
            // counts as 0; for example, quantity 5 with 3 reserved needs 2.
            var need = line.Quantity - Math.Max(0m, line.ReservedQty);
            if (need <= 0m)
                continue;
            var live = await _products.GetByIdAsync(line.Product.Id);
            if (live is null || !StockInventory.Tracks(live))
                continue;
            // The 0.0001 tolerance lets rounding residue pass: live 1.99995 against need 2 is
            // accepted.
            if (live.Quantity + 0.0001m >= need)
                continue;
            // The message names other open carts only when they hold some of this product.
            var elsewhere = await _sales.SumOpenQuantityAsync(line.Product.Id, _heldOrderId);
            StatusMessage = elsewhere > 0m
                ? OpenCartStock.BlockMessage(line.Product.Name, elsewhere, Math.Max(0m, live.Quantity))
                : $"{line.Product.Name} has reached the stock level. This sale was not completed.";
            _toast.Show(StatusMessage);
            // The check stops at the first short line and the payment is not taken.
            return false;
        }
        return true;
    }

    [RelayCommand]
    private void RemoveLine(CartLine? line)
    {
        if (line is null) return;
        var name = line.Product.Name;
        // The selection is cleared before removal so it never points at a line that left the cart.
        if (SelectedLine == line) SelectedLine = null;
        Cart.Remove(line);
        Recalc();
        StatusMessage = $"Removed {name}.";
    }

    [RelayCommand]
    private async Task BumpQty(CartLine? line)
    {
        if (line is null) return;
        SelectedLine = line;
        // Manual and untracked lines increase with no stock check.
        if (!line.IsManual && StockInventory.Tracks(line.Product))
        {
            var (room, elsewhere) = await MeasureShelfAsync(line.Product, line.ReservedQty);
            // For example, room 3 with quantity 3: 4 is over 3, so the bump is refused and the
            // quantity stays.
            if (line.Quantity + 1m > room)
            {
                RefuseShelf(line.Product.Name, elsewhere, room);
                return;
            }
        }
        line.Quantity += 1m;
        _customerFocusLine = line;
        Recalc();
    }

    [RelayCommand]
    private void DropQty(CartLine? line)
    {
        if (line is null) return;
        SelectedLine = line;
        // Quantity never drops below 1 here; removing the line goes through RemoveLine.
        if (line.Quantity <= 1m)
        {
            StatusMessage = "Quantity is 1. Tap delete to remove the line.";
            return;
        }
        line.Quantity -= 1m;
        Recalc();
    }

    [RelayCommand]
    private async Task CommitLineQty(CartLine? line)
    {
        if (line is null) return;
        SelectedLine = line;
        // Current culture is tried first without group separators, then the invariant culture with
        // them. Under de-DE, "1.5" fails the first parse and the second reads 1.5; under en-US,
        // "1,000" fails the first and the second reads 1000.
        if (!decimal.TryParse(line.QuantityInput, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var qty) &&
            !decimal.TryParse(line.QuantityInput, NumberStyles.Number, CultureInfo.InvariantCulture, out qty))
        {
            // A rejected entry puts the shown text back to the line's current quantity.
            line.QuantityInput = CartLine.FormatQty(line.Quantity);
            StatusMessage = "Enter a number for quantity.";
            return;
        }
        if (qty <= 0m)
        {
            line.QuantityInput = CartLine.FormatQty(line.Quantity);
            StatusMessage = "Quantity must be greater than 0.";
            return;
        }
        if (!line.IsManual && StockInventory.Tracks(line.Product))
        {
            var (room, elsewhere) = await MeasureShelfAsync(line.Product, line.ReservedQty);
            // When room is 0 or less the entry is refused outright. Otherwise the quantity is
            // clamped to the room and the refusal still shows; for example, room 4 with 10 typed
            // sets 4.
            if (qty > room)
            {
                if (room <= 0m)
                {
                    line.QuantityInput = CartLine.FormatQty(line.Quantity);
                    RefuseShelf(line.Product.Name, elsewhere, room);
                    return;
                }
                qty = room;
                RefuseShelf(line.Product.Name, elsewhere, room);
            }
        }
        line.Quantity = qty;
        Recalc();
    }

    [RelayCommand]
    private void BeginEditLine(CartLine? line)
    {
        if (line is null) return;
        SelectedLine = line;
        // The editor opens with the current unit price shown in the current culture with two
        // decimals.
        EditPriceText = line.UnitPrice.ToString("0.00", CultureInfo.CurrentCulture);
        IsLineEditorOpen = true;
    }

    [RelayCommand]
    private async Task SaveLineEdit()
    {
        if (SelectedLine is null) return;
        // The manager PIN is asked before the typed price is even parsed; a failed or cancelled
        // PIN returns with no message.
        if (!await _manager.TryAsync("Manager PIN to change the line price.")) return;
        if (!decimal.TryParse(EditPriceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var price) &&
            !decimal.TryParse(EditPriceText, NumberStyles.Number, CultureInfo.InvariantCulture, out price))
        {
            StatusMessage = "Enter a valid price.";
            return;
        }
        if (price < 0m)
        {
            StatusMessage = "Price cannot be negative.";
            return;
        }
        // A manual price locks out catalog discounts and clears the line discount. The price is
        // rounded to two places with Math.Round's default to-even rule, so 2.345 becomes 2.34.
        SelectedLine.PriceOverridden = true;
        SelectedLine.CatalogDiscountLocked = true;
        SelectedLine.UnitPrice = Math.Round(price, 2);
        SelectedLine.LineDiscount = 0m;
        IsLineEditorOpen = false;
        Recalc();
        StatusMessage = $"Updated {SelectedLine.DisplayName} to {SelectedLine.UnitPrice:C}.";
    }

    [RelayCommand]
    private void CancelLineEdit() => IsLineEditorOpen = false;

    [RelayCommand]
    private void ToggleManualPanel()
    {
        // Same toggle shape as the customer and discount drawers: close if open, else open through
        // the public opener.
        if (IsManualPanelOpen)
        {
            CloseManualPanel();
            return;
        }
        OpenManualDrawer();
    }

    [RelayCommand]
    private void CloseManualPanel() => IsManualPanelOpen = false;

    public void OpenManualDrawer()
    {
        // Seeding runs first, and the defaults fill only fields still blank after it.
        SeedManualFromScannedCode();
        if (string.IsNullOrWhiteSpace(ManualQtyText))
            ManualQtyText = "1";
        if (string.IsNullOrWhiteSpace(ManualPriceText))
            ManualPriceText = "0.00";
        // Opening this drawer closes the customer, discount and return drawers.
        IsCustomerPanelOpen = false;
        IsDiscountPanelOpen = false;
        IsReturnPanelOpen = false;
        IsManualPanelOpen = true;
        StatusMessage = string.IsNullOrWhiteSpace(ManualBarcode)
            ? "Enter the product details, then add to cart."
            : $"Barcode {ManualBarcode} is ready. Enter a name and price.";
    }

    [RelayCommand]
    private void ToggleCustomerPanel()
    {
        if (IsCustomerPanelOpen)
        {
            CloseCustomerPanel();
            return;
        }
        OpenCustomerDrawer();
    }

    [RelayCommand]
    private void CloseCustomerPanel() => IsCustomerPanelOpen = false;

    public void OpenCustomerDrawer()
    {
        IsManualPanelOpen = false;
        IsDiscountPanelOpen = false;
        IsReturnPanelOpen = false;
        IsCustomerPanelOpen = true;
        StatusMessage = "Find or add a customer for this sale.";
    }

    [RelayCommand]
    private void ToggleDiscountPanel()
    {
        if (IsDiscountPanelOpen)
        {
            CloseDiscountPanel();
            return;
        }
        OpenDiscountDrawer();
    }

    [RelayCommand]
    private void CloseDiscountPanel() => IsDiscountPanelOpen = false;

    public void OpenDiscountDrawer()
    {
        IsManualPanelOpen = false;
        IsCustomerPanelOpen = false;
        IsReturnPanelOpen = false;
        IsDiscountPanelOpen = true;
        StatusMessage = "Tap a live offer, type a code, or override the discount.";
        // Promos load without being awaited, so the drawer opens at once.
        _ = LoadLivePromosAsync();
    }

    [RelayCommand]
    private void SetDiscountMode(string mode)
    {
        // Any unrecognised mode string falls back to Coupon, and the typed value is cleared on
        // every mode change.
        DiscountMode = mode switch
        {
            "SalePercent" => SellDiscountMode.SalePercent,
            "SaleAmount"  => SellDiscountMode.SaleAmount,
            "ItemPercent" => SellDiscountMode.ItemPercent,
            "ItemAmount"  => SellDiscountMode.ItemAmount,
            _             => SellDiscountMode.Coupon,
        };
        DiscountValueText = string.Empty;
    }

    [RelayCommand]
    private async Task AddManualItemAsync()
    {
        // Returns without a message when the subscription gate refuses the change.
        if (!SubscriptionUiGate.EnsureMutation("Sell")) return;
        var name = (ManualName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Enter a product name for the open item.";
            return;
        }
        if (!TryParseDec(ManualPriceText, out var price) || price < 0m)
        {
            StatusMessage = "Enter a valid price.";
            return;
        }
        if (!TryParseDec(ManualQtyText, out var qty) || qty <= 0m)
        {
            StatusMessage = "Enter a quantity greater than 0.";
            return;
        }
        // The open-item product supplies the id used by the in-memory product built below.
        var open = await EnsureOpenItemAsync();
        if (open is null)
        {
            StatusMessage = "Could not create an open-item product.";
            return;
        }

        // Same SKU as a real product? Add the catalog line instead of an open item.
        var sku = string.IsNullOrWhiteSpace(ManualSku) ? "OPEN" : ManualSku!.Trim();
        // A blank SKU becomes "OPEN", which never matches a catalog product.
        var skuKey = sku.ToLowerInvariant();
        // A match must be active, must not be an open-item record, and must have a SKU equal to
        // the typed one ignoring case, other than "open".
        var catalogMatch = sku.Equals("OPEN", StringComparison.OrdinalIgnoreCase)
            ? null
            : (await _products.FindAsync(p =>
                p.IsActive && p.CloudId != "__OPEN_ITEM__"
                && p.Sku != null && p.Sku.ToLower() == skuKey
                && p.Sku.ToLower() != "open")).FirstOrDefault();

        if (catalogMatch is not null)
        {
            decimal added = 0m;
            // Units are added one at a time through TryAddProductAsync so each passes the stock
            // check. The loop stops on a refusal or when the line's quantity does not rise, and
            // added keeps the line's latest quantity.
            for (var i = 0; i < qty; i++)
            {
                var before = Cart.FirstOrDefault(l => !l.IsManual && l.Product.Id == catalogMatch.Id)
                    ?.Quantity ?? 0m;
                if (!await TryAddProductAsync(catalogMatch))
                    break;
                var after = Cart.FirstOrDefault(l => !l.IsManual && l.Product.Id == catalogMatch.Id)
                    ?.Quantity ?? 0m;
                if (after <= before)
                    break;
                added = after;
            }

            // The manual fields are cleared whatever was added; the success message appears only
            // if at least one unit went in.
            ClearManualFields();
            BarcodeText = string.Empty;
            Recalc();
            if (added > 0m)
                StatusMessage = $"Added {catalogMatch.Name} to the cart.";
            return;
        }

        // An in-memory product that reuses the open-item id, is marked by the open-item CloudId
        // and is inactive. The category is kept only when its id is above 0.
        var product = new Product
        {
            Id = open.Id,
            Name = name,
            Sku = sku,
            Barcode = string.IsNullOrWhiteSpace(ManualBarcode) ? null : ManualBarcode.Trim(),
            Description = string.IsNullOrWhiteSpace(ManualNote) ? null : ManualNote.Trim(),
            CloudId = "__OPEN_ITEM__",
            CategoryId = ManualCategory?.Id > 0 ? ManualCategory.Id : null,
            Price = Math.Round(price, 2),
            Quantity = 999999m,
            Taxable = ManualTaxable,
            IsActive = false
        };
        // IsManual makes the stock checks in BumpQty, CommitLineQty and payment skip this line.
        var line = new CartLine
        {
            Product = product,
            IsManual = true,
            Quantity = qty,
            UnitPrice = Math.Round(price, 2),
        };
        Cart.Add(line);
        SelectedLine = line;
        LastAddedName = name;
        _customerFocusLine = line;
        ClearManualFields();
        BarcodeText = string.Empty;
        if (!string.IsNullOrWhiteSpace(CartSearchText)) CartSearchText = string.Empty;
        Recalc();
        StatusMessage = $"Added {name} to the cart.";
    }

    [RelayCommand]
    private Task SearchCustomersAsync() => SearchCustomersCoreAsync(false);

    private async Task SearchCustomersCoreAsync(bool autoPick)
    {
        // The query is taken from the phone or name box by CustomerLookupQuery.
        var query = CustomerLookupQuery();
        if (string.IsNullOrWhiteSpace(query))
        {
            CustomerMatches = new ObservableCollection<Customer>();
            OnPropertyChanged(nameof(HasCustomerMatches));
            StatusMessage = "Type a name or phone to find a customer.";
            return;
        }

        var list = await _customers.SearchAsync(query);
        // Only active customers are kept, at most 12.
        CustomerMatches = new ObservableCollection<Customer>(list.Where(c => c.IsActive).Take(12));
        OnPropertyChanged(nameof(HasCustomerMatches));

        if (CustomerMatches.Count == 0)
        {
            StatusMessage = "No customer match. Add them below.";
            return;
        }

        // Customers carrying a house balance change the status text; with a single match, the
        // amount owed is shown.
        var owing = CustomerMatches.Count(c => c.HasHouseBalance);
        StatusMessage = owing > 0
            ? CustomerMatches.Count == 1
                ? $"{CustomerMatches[0].FullName} owes {CustomerMatches[0].HouseBalance:C}."
                : $"{CustomerMatches.Count} matches · {owing} owe the store."
            : CustomerMatches.Count == 1
                ? $"1 match for {query.Trim()}."
                : $"{CustomerMatches.Count} matches.";
        // Auto-attach only on an unambiguous hit.
        if (autoPick && CustomerMatches.Count == 1)
            PickCustomer(CustomerMatches[0]);
    }

    private string CustomerLookupQuery()
    {
        var phone = (NewCustomerPhone ?? string.Empty).Trim();
        var name = (CustomerSearch ?? string.Empty).Trim();
        // A phone wins when it is a complete entry or has 7 or more digits, even if a name is
        // typed. Next comes a name that itself looks like a complete phone, then any name, and
        // last whatever phone text there is.
        if (PhoneNumbers.IsCompleteEntry(phone) || PhoneNumbers.Digits(phone).Length >= 7)
            return phone;
        if (PhoneNumbers.IsCompleteEntry(name))
            return name;
        if (!string.IsNullOrWhiteSpace(name))
            return name;
        return phone;
    }

    [RelayCommand]
    private void PickCustomer(Customer? customer)
    {
        if (customer is null) return;
        // The flag is held true while the customer fields are rewritten and cleared before the
        // panel closes.
        _suppressCustomerLookup = true;
        SelectedCustomer = customer;
        CustomerSearch = customer.FullName;
        NewCustomerPhone = customer.Phone ?? string.Empty;
        CustomerMatches = new ObservableCollection<Customer>();
        _suppressCustomerLookup = false;
        OnPropertyChanged(nameof(HasCustomerMatches));
        CloseCustomerPanel();
    }

    [RelayCommand]
    private void ClearCustomer()
    {
        _suppressCustomerLookup = true;
        SelectedCustomer = null;
        CustomerSearch = string.Empty;
        NewCustomerPhone = string.Empty;
        CustomerMatches = new ObservableCollection<Customer>();
        _suppressCustomerLookup = false;
        OnPropertyChanged(nameof(HasCustomerMatches));
        CloseCustomerPanel();
    }

    [RelayCommand]
    private void ChargeRetail()
    {
        // Does nothing when retail is already in force and wholesale was not chosen.
        if (!_chargeWholesale && IsRetailPriceBook) return;
        _chargeWholesale = false;
        ApplyCustomerPricing();
    }

    [RelayCommand]
    private void ChargeWholesale()
    {
        // A blank block reason falls back to a fixed hint about attaching a certified wholesale
        // customer.
        if (!CanTogglePriceBook)
        {
            StatusMessage = WholesaleCheckout.BlockReason(SelectedCustomer);
            if (string.IsNullOrWhiteSpace(StatusMessage))
                StatusMessage = "Attach a wholesale customer with a tax certificate first.";
            return;
        }
        _chargeWholesale = true;
        ApplyCustomerPricing();
    }

    /// <summary>Accepts a payment method, its number or its name; unknown values are ignored.</summary>
    [RelayCommand]
    private void SelectPayMethod(object? parameter)
    {
        PaymentMethod method;
        switch (parameter)
        {
            case PaymentMethod pm:
                method = pm;
                break;
            // An int is accepted only when it is a defined PaymentMethod value.
            case int i when Enum.IsDefined(typeof(PaymentMethod), i):
                method = (PaymentMethod)i;
                break;
            case string s when CheckoutPayments.TryParse(s, out method):
                break;
            default:
                return;
        }
        // Methods outside PayMethods are ignored silently.
        if (!PayMethods.Contains(method))
            return;
        if (!HasCart)
        {
            StatusMessage = "Add a product before taking payment.";
            return;
        }
        PayMethod = method;
        // Card, cash and phone-pay methods open the pay panel; any other method closes it if it is
        // open.
        if (method is PaymentMethod.Card or PaymentMethod.Cash || CheckoutPayments.IsPhonePay(method))
            OpenPayPanel();
        else if (IsPayPanelOpen)
            ClosePayPanel();
    }

    [RelayCommand]
    private void OpenPayPanel()
    {
        if (!HasCart)
            return;
        // The card note is reset on each open, and the pay face refreshes without being awaited.
        _cardNote = null;
        IsPayPanelOpen = true;
        _ = RefreshPayFaceAsync();
    }

    [RelayCommand]
    private void ClosePayPanel()
    {
        // Any card operation in flight is cancelled before the panel and the customer pay face are
        // cleared.
        _cardCts?.Cancel();
        IsCardBusy = false;
        IsPayPanelOpen = false;
        _display.ClearPayFace();
    }

    private void NotifyPayPanels()
    {
        OnPropertyChanged(nameof(ShowPayDrawerHint));
        OnPropertyChanged(nameof(ShowCashPayPanel));
        OnPropertyChanged(nameof(ShowCardPayPanel));
        OnPropertyChanged(nameof(ShowPhonePayPanel));
        OnPropertyChanged(nameof(PayPanelTitle));
        OnPropertyChanged(nameof(PayPanelAmount));
        OnPropertyChanged(nameof(PayPanelAmountLabel));
        OnPropertyChanged(nameof(ChangeSpotlight));
        OnPropertyChanged(nameof(CanChargeCard));
        OnPropertyChanged(nameof(CardSetupHint));
        OnPropertyChanged(nameof(HasPayQr));
    }

    private async Task RefreshPayFaceAsync()
    {
        var s = await _settings.GetAsync();
        // Settings are re-read on each refresh, and a blank salon name becomes "Store".
        _rails = PaymentRailsConfig.Parse(s.PaymentRailsJson);
        _storePayName = string.IsNullOrWhiteSpace(s.SalonName) ? "Store" : s.SalonName.Trim();
        PaintPayFace();
    }
}
