/*
 * Partial change hooks for the sell screen's observable properties. Most hooks only raise change
 * notifications for computed properties that depend on the changed value. Others do real work:
 * they reload the catalog when a category or the search text changes, copy barcode text into the
 * search, reprice the cart when the customer changes, and set the tendered amount when the payment
 * method changes. Closing the discount, manual, customer, pay or return panel calls ReadySkuInput.
 * The _suppressCategory and _suppressCustomerLookup flags let other code change values without
 * starting loads or lookups.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Storefront;
using dalsaNo.ViewModels.Base;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.ViewModels;

public partial class SellViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _showMorePay;

    [ObservableProperty]
    private bool _showSplitPay;

    [ObservableProperty]
    private bool _isWebPickupPanelOpen;

    [ObservableProperty]
    private PickupOrderCardView? _selectedPickupCard;

    [ObservableProperty]
    private StorefrontPickupOrder? _selectedWebPickupOrder;

    /// <summary>
    /// This runs only when the whole collection is replaced through the generated setter. Adding or
    /// removing items does not raise HasMultipleImageMatches here.
    /// </summary>
    partial void OnImageMatchesChanged(ObservableCollection<Product> value) =>
        OnPropertyChanged(nameof(HasMultipleImageMatches));

    partial void OnCategoriesListChanged(ObservableCollection<ProductCategory> value) =>
        OnPropertyChanged(nameof(ManualCategories));

    [ObservableProperty]
    private ProductCategory? _selectedCategory;

    /// <summary>
    /// The load is started and not awaited. Unlike the department and subcategory hooks, this one
    /// ignores _suppressCategory.
    /// </summary>
    partial void OnSelectedCategoryChanged(ProductCategory? value) => _ = LoadCatalogAsync();

    [ObservableProperty]
    private ProductCategory? _selectedDepartment;

    partial void OnSelectedDepartmentChanged(ProductCategory? value)
    {
        // While _suppressCategory is set, a department change neither rebuilds subcategories nor
        // reloads. This lets department and subcategory be set together with no load in between.
        if (_suppressCategory)
        {
            return;
        }

        // Subcategories are rebuilt before the catalog load starts.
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

    /// <summary>
    /// A null selection closes the line editor and clears the price box. Otherwise the box is
    /// filled with the unit price in two-decimal current-culture form, so 3.5 shows as "3.50", or
    /// "3,50" in a comma-decimal culture.
    /// </summary>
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

    partial void OnSearchTextChanged(string value)
    {
        // Each keystroke cancels the previous token and passes a fresh one, so an earlier pending
        // debounced load is signalled to stop and only the latest search keeps its token live.
        _catalogSearchCts?.Cancel();
        _catalogSearchCts = new CancellationTokenSource();
        var token = _catalogSearchCts.Token;
        _ = DebouncedLoadCatalogAsync(token);
    }

    partial void OnCartSearchTextChanged(string value)
    {
        // The view is refreshed first so CartFilterEmpty reflects the new filter. A non-blank
        // search then selects the first cart line in Cart order that MatchesSearch accepts, and
        // the selection stays unchanged when nothing matches.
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

    partial void OnBarcodeTextChanged(string value)
    {
        // Null barcode text becomes empty. Writing SearchText starts the debounced catalog load,
        // so the guard skips the write when the text is already the same.
        var q = value ?? string.Empty;
        if (!string.Equals(SearchText, q, StringComparison.Ordinal))
        {
            SearchText = q;
        }
    }

    partial void OnAppliedPromoNameChanged(string value)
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
    private SellDiscountMode _discountMode = SellDiscountMode.Coupon;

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
        // Primary methods hide the extra-methods panel and any other method opens it.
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
        // For non-cash methods the tendered amount is set to what is still owed. For example, with
        // 50 due and 20 remaining it becomes 20; with nothing remaining it falls back to the full
        // 50. Cash keeps whatever was typed.
        if (value != PaymentMethod.Cash)
        {
            var target = RemainingDue > 0 ? RemainingDue : AmountDue;
            SetTendered(target);
        }
        Recalc();
    }

    partial void OnTenderedTextChanged(string value)
    {
        // Text that does not parse leaves Tendered at its previous value, but totals are still
        // recalculated.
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
        // Opening the panel does nothing. Closing it stops receipt scanning and, unlike the other
        // panels, calls ReadySkuInput with clear set to true.
        if (value)
        {
            return;
        }

        IsScanningReceipt = false;
        ReadySkuInput(clear: true);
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
        // Pay panels are re-notified on both open and close, and ReadySkuInput runs only on close.
        NotifyPayPanels();
        if (!value)
        {
            ReadySkuInput(clear: false);
        }
    }

    [ObservableProperty]
    private bool _isScanningReceipt;

    partial void OnIsScanningReceiptChanged(bool value)
    {
        OnPropertyChanged(nameof(ScanReceiptActionLabel));
        OnPropertyChanged(nameof(ShowBarcodeGuide));
    }

    partial void OnReturnTicketsChanged(ObservableCollection<EmployeeTicketRow> value) =>
        OnPropertyChanged(nameof(HasReturnTickets));

    [ObservableProperty]
    private bool _isCameraOn;

    partial void OnIsCameraOnChanged(bool value)
    {
        OnPropertyChanged(nameof(CameraActionLabel));
        OnPropertyChanged(nameof(ShowBarcodeGuide));
    }

    partial void OnCashierNameChanged(string value) =>
        OnPropertyChanged(nameof(ScanLaneTitle));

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

    partial void OnCustomerSearchChanged(string value)
    {
        if (_suppressCustomerLookup)
        {
            return;
        }

        // Lookups need at least two characters after trimming. For example, " a " trims to one
        // character and clears the matches instead of searching.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 2)
        {
            CustomerMatches = [];
            OnPropertyChanged(nameof(HasCustomerMatches));
            return;
        }

        // Typed search terms only list matches. The phone hook below passes autoPick true once the
        // number is complete.
        _ = SearchCustomersCoreAsync(autoPick: false);
    }

    partial void OnCustomerMatchesChanged(ObservableCollection<Customer> value) =>
        OnPropertyChanged(nameof(HasCustomerMatches));

    [ObservableProperty]
    private Customer? _selectedCustomer;

    /// <summary>
    /// The wholesale flag is recomputed from the new customer before ApplyCustomerPricing runs, so
    /// prices use the current customer's eligibility. Pay methods are refreshed first, since they
    /// can depend on the customer.
    /// </summary>
    partial void OnSelectedCustomerChanged(Customer? value)
    {
        OnPropertyChanged(nameof(HasSelectedCustomer));
        OnPropertyChanged(nameof(CustomerLabel));
        OnPropertyChanged(nameof(CustomerDrawerHint));
        OnPropertyChanged(nameof(CustomerOwes));
        OnPropertyChanged(nameof(CustomerOwedHint));
        RefreshPayMethods();
        _chargeWholesale = WholesaleCheckout.CanApply(value);
        ApplyCustomerPricing();
    }

    partial void OnNewCustomerPhoneChanged(string value)
    {
        if (_suppressCustomerLookup)
        {
            return;
        }

        // Partial phone numbers start no lookup and leave existing matches as they are.
        if (!PhoneNumbers.IsComplete(value))
        {
            return;
        }

        _ = SearchCustomersCoreAsync(autoPick: true);
    }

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

    /// <summary>
    /// Keeps the selected pickup card in step with the chosen web order before its detail text is
    /// re-raised.
    /// </summary>
    partial void OnSelectedWebPickupOrderChanged(StorefrontPickupOrder? value)
    {
        SyncPickupCardSelection();
        OnPropertyChanged(nameof(SelectedWebPickupDetail));
    }
}
