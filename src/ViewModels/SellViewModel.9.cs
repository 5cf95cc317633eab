using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Barcode;
using dalsaNo.Services.Import;
using dalsaNo.Services.KioskPrint;
using dalsaNo.Services.Barcode.CommonNames;
using dalsaNo.Services.Dataman;
using dalsaNo.Services.Storefront;
using dalsaNo.ViewModels.Base;
using dalsaNo.ViewModels.Scale;
using dalsaNo.Services.Local;
using Microsoft.EntityFrameworkCore;
using AForge.Video;
using AForge.Video.DirectShow;

namespace dalsaNo.ViewModels;

public partial class SellViewModel : ViewModelBase
{
    [ObservableProperty]
    private ObservableCollection<Promotion> _livePromos = [];

    [ObservableProperty]
    private ObservableCollection<CheckoutTender> _tenders = [];

    [ObservableProperty]
    private string _giftCardCode = string.Empty;

    [ObservableProperty]
    private bool _showMorePay;

    [ObservableProperty]
    private bool _showSplitPay;

    [ObservableProperty]
    private bool _isWebPickupPanelOpen;

    [ObservableProperty]
    private ObservableCollection<StorefrontPickupOrder> _webPickupOrders = [];

    [ObservableProperty]
    private ObservableCollection<PickupLaneView> _pickupLanes = [];

    [ObservableProperty]
    private PickupOrderCardView? _selectedPickupCard;

    [ObservableProperty]
    private StorefrontPickupOrder? _selectedWebPickupOrder;

    [ObservableProperty]
    private ObservableCollection<Product> _imageMatches = [];

    partial void OnImageMatchesChanged(ObservableCollection<Product> value) =>
        OnPropertyChanged(nameof(HasMultipleImageMatches));

    [ObservableProperty]
    private ObservableCollection<ProductCategory> _categoriesList = [];

    partial void OnCategoriesListChanged(ObservableCollection<ProductCategory> value) =>
        OnPropertyChanged(nameof(ManualCategories));

    [ObservableProperty]
    private ProductCategory? _selectedCategory;

    partial void OnSelectedCategoryChanged(ProductCategory? value) => _ = LoadCatalogAsync();

    [ObservableProperty]
    private ProductCategory? _selectedDepartment;

    partial void OnSelectedDepartmentChanged(ProductCategory? value)
    {
        // The suppress flag lets code set department and subcategory together without each setter
        // triggering its own subcategory rebuild and catalog reload.
        if (_suppressCategory)
        {
            return;
        }

        // Subcategories must be rebuilt before the reload so the catalog query sees the
        // subcategory list that belongs to the new department.
        RebuildSubcategories();
        _ = LoadCatalogAsync();
    }

    [ObservableProperty]
    private ProductCategory? _selectedSubcategory;

    partial void OnSelectedSubcategoryChanged(ProductCategory? value)
    {
        if (_suppressCategory)
        {
            return;
        }

        _ = LoadCatalogAsync();
    }

    [ObservableProperty]
    private CartLine? _selectedLine;

    partial void OnSelectedLineChanged(CartLine? value)
    {
        if (value is null)
        {
            IsLineEditorOpen = false;
            EditPriceText = string.Empty;
            return;
        }

        EditPriceText = value.UnitPrice.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        OnPropertyChanged(nameof(SelectedLineHint));
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    partial void OnSearchTextChanged(string value)
    {
        // Each keystroke cancels the previous pending search, so only the latest text reaches the
        // catalog load; the token is captured before the fire-and-forget call so a later keystroke
        // cannot swap it out underneath.
        _catalogSearchCts?.Cancel();
        _catalogSearchCts = new CancellationTokenSource();
        var token = _catalogSearchCts.Token;
        _ = DebouncedLoadCatalogAsync(token);
    }

    [ObservableProperty]
    private string _cartSearchText = string.Empty;

    partial void OnCartSearchTextChanged(string value)
    {
        CartView.Refresh();
        OnPropertyChanged(nameof(CartFilterEmpty));

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var match = Cart.FirstOrDefault(l => l.MatchesSearch(value));
        if (match is not null)
        {
            SelectedLine = match;
        }
    }

    [ObservableProperty]
    private string _barcodeText = string.Empty;

    partial void OnBarcodeTextChanged(string value)
    {
        var q = value ?? string.Empty;
        // Only copies when the text differs, so SearchText change handling (cancel plus debounced
        // reload) does not run again for an identical value.
        if (!string.Equals(SearchText, q, StringComparison.Ordinal))
        {
            SearchText = q;
        }
    }

    [ObservableProperty]
    private string? _appliedPromoName;

    partial void OnAppliedPromoNameChanged(string? value)
    {
        OnPropertyChanged(nameof(DiscountLabel));
        OnPropertyChanged(nameof(DiscountDrawerHint));
    }

    [ObservableProperty]
    private decimal _ticketDiscount;

    partial void OnTicketDiscountChanged(decimal value)
    {
        OnPropertyChanged(nameof(DiscountTotal));
        OnPropertyChanged(nameof(DiscountLabel));
        OnPropertyChanged(nameof(DiscountDrawerHint));
    }

    [ObservableProperty]
    private bool _isDiscountPanelOpen;

    partial void OnIsDiscountPanelOpenChanged(bool value)
    {
        if (!value)
        {
            ReadySkuInput(false);
        }
    }

    [ObservableProperty]
    private SellDiscountMode _discountMode = SellDiscountMode.SaleValue;

    partial void OnDiscountModeChanged(SellDiscountMode value)
    {
        OnPropertyChanged(nameof(IsCouponDiscount));
        OnPropertyChanged(nameof(IsSalePercentDiscount));
        OnPropertyChanged(nameof(IsSaleAmountDiscount));
        OnPropertyChanged(nameof(IsItemPercentDiscount));
        OnPropertyChanged(nameof(IsItemAmountDiscount));
        OnPropertyChanged(nameof(IsItemDiscountMode));
        OnPropertyChanged(nameof(IsValueDiscountMode));
        OnPropertyChanged(nameof(DiscountValuePrompt));
        OnPropertyChanged(nameof(DiscountApplyLabel));
    }

    [ObservableProperty]
    private PaymentMethod _payMethod = PaymentMethod.Cash;

    partial void OnPayMethodChanged(PaymentMethod value)
    {
        if (dalsaNo.Helpers.CheckoutPayments.IsPrimary(value))
            ShowMorePay = false;
        else
            ShowMorePay = true;

        NotifyPayLayout();
        OnPropertyChanged(nameof(IsPhonePay));
        OnPropertyChanged(nameof(HasPayRecordHint));
        OnPropertyChanged(nameof(PayRecordHint));
        OnPropertyChanged(nameof(TenderHint));
        OnPropertyChanged(nameof(ShowPayDrawerHint));
        OnPropertyChanged(nameof(ShowCashPayPanel));
        OnPropertyChanged(nameof(ShowCardPayPanel));
        OnPropertyChanged(nameof(ShowPhonePayPanel));
        OnPropertyChanged(nameof(PayPanelTitle));
        if (value != PaymentMethod.Cash)
        {
            // For non-cash methods the tendered amount is pre-filled with what is still owed; when
            // nothing remains (RemainingDue is zero or less) it falls back to the full AmountDue.
            // Cash is left for the cashier to type.
            var target = RemainingDue > 0 ? RemainingDue : AmountDue;
            SetTendered(target);
        }
        // Recalc runs last so change and remaining values reflect the tendered amount just set.
        Recalc();
    }

    [ObservableProperty]
    private string _tenderedText = string.Empty;

    partial void OnTenderedTextChanged(string value)
    {
        // Unparseable text leaves Tendered at its previous value, but Recalc still runs so
        // dependent labels stay in step with the screen.
        if (TryParseDec(value, out var d))
        {
            Tendered = d;
        }

        Recalc();
    }

    [ObservableProperty]
    private bool _isReturnPanelOpen;

    partial void OnIsReturnPanelOpenChanged(bool value)
    {
        if (value)
        {
            return;
        }

        IsScanningReceipt = false;
        ReadySkuInput(bulkMode: true);
    }

    [ObservableProperty]
    private bool _isReprintLookup;

    partial void OnIsReprintLookupChanged(bool value)
    {
        OnPropertyChanged(nameof(ReceiptPanelTitle));
        OnPropertyChanged(nameof(ShowReturnTools));
        OnPropertyChanged(nameof(ShowReturnReasons));
        OnPropertyChanged(nameof(ReceiptEmptyHint));
    }

    [ObservableProperty]
    private bool _isPayPanelOpen;

    partial void OnIsPayPanelOpenChanged(bool value)
    {
        NotifyPayPanels();
        if (!value)
        {
            ReadySkuInput(bulkMode: false);
        }
    }

    [ObservableProperty]
    private bool _isScanningReceipt;

    partial void OnIsScanningReceiptChanged(bool value)
    {
        OnPropertyChanged(nameof(ScanReceiptActionLabel));
        OnPropertyChanged(nameof(ShowBarcodeGuide));
    }

    [ObservableProperty]
    private ObservableCollection<EmployeeTicketRow> _returnTickets = [];

    partial void OnReturnTicketsChanged(ObservableCollection<EmployeeTicketRow> value) =>
        OnPropertyChanged(nameof(HasReturnTickets));

    [ObservableProperty]
    private bool _isCameraOn;

    partial void OnIsCameraOnChanged(bool value)
    {
        OnPropertyChanged(nameof(CameraActionLabel));
        OnPropertyChanged(nameof(ShowBarcodeGuide));
    }

    [ObservableProperty]
    private string? _cashierName;

    partial void OnCashierNameChanged(string? value) =>
        OnPropertyChanged(nameof(ScanLaneTitle));

    [ObservableProperty]
    private bool _isSkuSearch = true;

    partial void OnIsSkuSearchChanged(bool value)
    {
        OnPropertyChanged(nameof(IsImageSearch));
        OnPropertyChanged(nameof(CameraHint));
        OnPropertyChanged(nameof(ShowBarcodeGuide));
        OnPropertyChanged(nameof(ShowSaleShelves));
    }

    [ObservableProperty]
    private bool _isManualPanelOpen;

    partial void OnIsManualPanelOpenChanged(bool value)
    {
        if (!value)
        {
            ReadySkuInput(false);
        }
    }

    [ObservableProperty]
    private bool _isCustomerPanelOpen;

    partial void OnIsCustomerPanelOpenChanged(bool value)
    {
        if (!value)
        {
            ReadySkuInput(false);
        }
    }

    [ObservableProperty]
    private string _customerSearch = string.Empty;

    partial void OnCustomerSearchChanged(string value)
    {
        if (_suppressCustomerLookup)
        {
            return;
        }

        // Searches start only from two non-blank characters; shorter input clears the match list
        // instead of querying.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 2)
        {
            CustomerMatches = [];
            OnPropertyChanged(nameof(HasCustomerMatches));
            return;
        }

        // Called without awaiting; a typed search never replaces the new-customer draft, unlike a
        // completed phone number.
        SearchCustomersCoreAsync(replaceDraftWhenFound: false);
    }

    [ObservableProperty]
    private ObservableCollection<Customer> _customerMatches = [];

    partial void OnCustomerMatchesChanged(ObservableCollection<Customer> value) =>
        OnPropertyChanged(nameof(HasCustomerMatches));

    [ObservableProperty]
    private Customer? _selectedCustomer;

    partial void OnSelectedCustomerChanged(Customer? value)
    {
        OnPropertyChanged(nameof(HasSelectedCustomer));
        OnPropertyChanged(nameof(CustomerLabel));
        OnPropertyChanged(nameof(CustomerDrawerHint));
        OnPropertyChanged(nameof(CustomerOwes));
        OnPropertyChanged(nameof(CustomerOwedHint));
        RefreshPayMethods();
        // Wholesale eligibility is recomputed before pricing is reapplied, so cart prices follow
        // the newly chosen customer (or return to normal when cleared).
        _chargeWholesale = WholesaleCheckout.CanApply(value);
        ApplyCustomerPricing();
    }

    [ObservableProperty]
    private string _newCustomerPhone = string.Empty;

    partial void OnNewCustomerPhoneChanged(string value)
    {
        if (_suppressCustomerLookup)
        {
            return;
        }

        // Lookup waits until the phone number is complete, so partial numbers do not trigger
        // queries.
        if (!PhoneNumbers.IsComplete(value))
        {
            return;
        }

        // A complete phone match may overwrite the draft customer being entered.
        SearchCustomersCoreAsync(replaceDraftWhenFound: true);
    }

    [ObservableProperty]
    private ObservableCollection<SaleOrder> _heldTickets = [];

    partial void OnHeldTicketsChanged(ObservableCollection<SaleOrder> value)
    {
        OnPropertyChanged(nameof(HasHeldTickets));
        OnPropertyChanged(nameof(HeldListLabel));
    }

    partial void OnShowMorePayChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMorePayPanel));
        OnPropertyChanged(nameof(MorePayLabel));
    }

    partial void OnShowSplitPayChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSplitPayPanel));
        OnPropertyChanged(nameof(SplitPayLabel));
    }

    partial void OnSelectedWebPickupOrderChanged(StorefrontPickupOrder? value)
    {
        SyncPickupCardSelection();
        OnPropertyChanged(nameof(SelectedWebPickupDetail));
    }

    [RelayCommand]
    private void OpenWebPickupPanel()
    {
        ShowWebPickupPanel();
        // The panel is shown first on the UI thread; the refresh runs in the background so opening
        // never waits on the network.
        _ = Task.Run(async () => await RefreshWebPickupPanelAsync());
    }

    [RelayCommand]
    private async Task PrintWebPickupAsync()
    {
        if (SelectedWebPickupOrder is not { } ready)
        {
            return;
        }

        var storefront = ComponentResolver.ResolveRequired<IStorefrontPickupService>();
        if (!storefront.IsConfigured)
        {
            ShowToast("Chưa cấu hình storefront", "Vào belraVex Web → Cấu hình in đơn hàng web.");
            return;
        }

        try
        {
            var snapshot = await storefront.GetOrderAsync(ready.Id);
            // Sale-kind web orders are rung up on the POS instead of getting a hold label, so
            // printing stops here for them. A null decrypt result is treated as a non-sale order
            // and printed.
            var printOrder = await storefront.TryDecryptPickupOrderAsync(snapshot);
            if (printOrder is not null && string.Equals(printOrder.Kind, "sale", StringComparison.OrdinalIgnoreCase))
            {
                ShowToast("Không in tem giữ hàng", "Đơn sale web — thu ngân lên hàng trên POS; alert bếp gửi Pusher.");
                return;
            }

            var printReceiptVm = ComponentResolver.Resolve<StorefrontPickupReceiptPrintViewModel>();
            var ok = await printReceiptVm.PrintOrderAsync(snapshot);
            if (ok)
            {
                ShowToast("Đang in tem", ready.Normalized.OrderNumber);
            }
        }
        catch (Exception ex)
        {
            ShowToast("Không thể in", ex.Message);
        }
    }

    [RelayCommand]
    private void CloseWebPickupPanel()
    {
        IsWebPickupPanelOpen = false;
        // When the web panel was opened from the payment flow or a receipt pickup print, closing
        // it returns to the pay panel and reloads its pickup list instead of closing every order
        // panel.
        if (IsPayPanelOpen || ShowReceiptPickupPrint)
        {
            ShowPayPanel();
            _ = LoadPickupOrdersForPanelAsync();
        }
        else
        {
            CloseActiveOrderPanels();
        }
    }

    [RelayCommand]
    private void SelectWebPickupOrder(StorefrontPickupOrder ready) => SelectedWebPickupOrder = ready;

    [RelayCommand]
    private async Task MarkWebPickupReadyAsync()
    {
        if (SelectedWebPickupOrder is not { } ready)
        {
            return;
        }

        var storefront = ComponentResolver.ResolveRequired<IStorefrontPickupService>();
        if (!storefront.IsConfigured)
        {
            ShowToast("Chưa cấu hình storefront", "Vào belraVex Web → Cấu hình in đơn hàng web.");
            return;
        }

        try
        {
            // Marking ready happens before the detail fetch, so the order is already ready on the
            // storefront even if the later steps throw.
            var updated = await storefront.MarkReadyAsync(ready.Id);
            var detail = await storefront.GetOrderAsync(ready.Id);
            if (detail is not null)
            {
                var printOrder = await storefront.TryDecryptPickupOrderAsync(detail);
                var isSaleOrder =
                    printOrder is not null &&
                    string.Equals(printOrder.Kind, "sale", StringComparison.OrdinalIgnoreCase);

                // A sale-kind order is opened into the cart for the cashier and returns early,
                // skipping the lane alert, receipt print and ready toast.
                if (isSaleOrder)
                {
                    LoadOrderFromPickup(detail!);
                    ShowToast("Đã mở đơn giao hàng", $"{detail.OrderNumber} — thu ngân thao tác trước khi thu tiền.");
                    return;
                }

                // The lane alert gets both the updated state from MarkReadyAsync and the full
                // detail; the receipt prints after it.
                await storefront.TryPrintPickupLaneAlertAsync(updated, detail);
                var printReceiptVm = ComponentResolver.Resolve<StorefrontPickupReceiptPrintViewModel>();
                await printReceiptVm.PrintOrderAsync(detail);
            }

            // Reached also when the detail comes back null; then nothing prints but the ready
            // toast still shows.
            AlertMessageService.ShowToast(
                "Đã sẵn sàng giao",
                ready.Normalized.Destination);
        }
        catch (Exception ex)
        {
            ShowToast("Không thể cập nhật", ex.Message);
        }
    }

    [RelayCommand]
    private async Task HoldWebPickupAsync(string? note)
    {
        if (SelectedWebPickupOrder is not { } ready)
        {
            return;
        }

        // A null note is treated as empty and trimmed, so whitespace-only notes are rejected
        // before any storefront call.
        var trimmedNote = (note ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedNote))
        {
            ShowToast("Cần nhập ghi chú", "Ghi chú khi hẹn khách quay lại nhận hàng sau.");
            return;
        }

        var storefront = ComponentResolver.ResolveRequired<IStorefrontPickupService>();
        if (!storefront.IsConfigured)
        {
            ShowToast("Chưa cấu hình storefront", "Vào belraVex Web → Cấu hình in đơn hàng web.");
            return;
        }

        try
        {
            // The panel is refreshed only after a successful hold, so a failed call leaves the
            // list as it was and shows the error instead.
            await storefront.HoldAsync(ready.Id, trimmedNote);
            await RefreshWebPickupPanelAsync();
            ShowToast("Đã giữ & ghi hẹn", $"{ready.Normalized.OrderNumber} · {trimmedNote}");
        }
        catch (Exception ex)
        {
            ShowToast("Không thể giữ", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CancelWebPickupAsync()
    {
        if (SelectedWebPickupOrder is not { } ready)
        {
            return;
        }

        var storefront = ComponentResolver.ResolveRequired<IStorefrontPickupService>();
        if (!storefront.IsConfigured)
        {
            ShowToast("Chưa cấu hình storefront", "Vào belraVex Web → Cấu hình in đơn hàng web.");
            return;
        }

        try
        {
            // As with holding, the list refreshes only after the storefront accepts the cancel.
            await storefront.CancelAsync(ready.Id);
            await RefreshWebPickupPanelAsync();
            ShowToast("Đã hủy nhận lấy", ready.Normalized.OrderNumber);
        }
        catch (Exception ex)
        {
            ShowToast("Không thể hủy", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ChargeWebPickupAsync()
    {
        if (SelectedWebPickupOrder is not { } ready)
        {
            return;
        }

        var storefront = ComponentResolver.ResolveRequired<IStorefrontPickupService>();
        if (!storefront.IsConfigured)
        {
            ShowToast("Chưa cấu hình storefront", "Vào belraVex Web → Cấu hình in đơn hàng web.");
            return;
        }

        try
        {
            var snapshot = await storefront.GetOrderAsync(ready.Id);
            // Both flags are forced so the pickup order is attached to the sale and shown as a
            // pickup preview; a false result means the checkout did not open and no toast is
            // shown.
            var opened = await TryOpenCheckoutFromStorefrontOrderAsync(
                snapshot,
                forceDataAttachOrder: true,
                forcePickupPreview: true);
            if (!opened)
            {
                return;
            }

            ShowToast("Mở thu ngân", $"{ready.Normalized.OrderNumber} — xác nhận giao và chốt thanh toán trên POS.");
        }
        catch (Exception ex)
        {
            ShowToast("Không thể mở thu ngân", ex.Message);
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
        ShowToast(Localize("commonNames.sellRefreshed", "Refreshed"));
    }

    [RelayCommand]
    private async Task LoadCatalogAsync()
    {
        int? department = SelectedDepartment?.Id;
        int? subcategory = SelectedSubcategory?.Id;

        // With no department chosen, non-blank search text takes priority and runs a product
        // search instead of a category listing.
        if (department is null && !string.IsNullOrWhiteSpace(SearchText))
        {
            await SearchProductsAsync(SearchText);
            return;
        }

        // Both ids may be null, meaning the unfiltered catalog.
        await LoadCatalogAsync(department, subcategory);
    }

    [RelayCommand]
    private async Task AddProduct(Product? product)
    {
        if (product is null)
        {
            return;
        }

        // Container products are handled first; either expansion or adding a shop leg consumes the
        // tap, so later return and discount checks never see them.
        if (await TryExpandSaleContainerAsync(product, GetCatalogReceiptLineNo(product)))
        {
            return;
        }

        if (await TryAddSaleContainerShopLegAsync(product))
        {
            return;
        }

        // In return mode a sales receipt must be scanned first, otherwise items cannot be matched
        // against it.
        if (IsReturnOperationMode(_operationMode) && _returnReceipt is null)
        {
            ShowToast(Localize("commonNames.sellReturnScanReceiptFirst", "Scan the sales receipt"));
            return;
        }

        // Warns and stops when the item is not on the scanned receipt.
        if (ReturnCatalogReceiptGuard.TryWarnIfOffReceipt(
                SearchText,
                product,
                s => ShowToast(Localize(s.Key, s.Fallback))))
        {
            return;
        }

        // The promotion suggestion is shown and passed to the suggestion notifier before the
        // external discount check, so it appears even when that check ends the method.
        var suggestion = await ComponentResolver.ResolveRequired<SellCheckoutService>()
            .GetPromotionSuggestionAsync(product);
        SellDrawerFeedback.ShowSuggestion(
            t => ShowToast(t.Key, t.Fallback),
            suggestion,
            CatalogSubject(product),
            SellDrawerFeedback.ToastReasonAddToCart);
        _suggest.Notify(suggestion);

        // When an external discount takes the product, the added toast and input reset are
        // skipped.
        if (TryConsumeExternalDiscount(product))
        {
            return;
        }
        ShowToast(Localize(CatalogAddedToastKey(product), CatalogAddedToastFallback(product)));
        // Focus goes back to the SKU box in bulk mode so the next scan can follow directly.
        ReadySkuInput(bulkMode: true);
    }

    [RelayCommand]
    private void RemoveLine(CartLine? line)
    {
        // Removing a line also removes the lines linked to it as a combo.
        RemoveCartLineWithCombos(line);
        ReadySkuInput(bulkMode: true);
    }
}
