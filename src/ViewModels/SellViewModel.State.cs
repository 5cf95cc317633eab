using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Storefront;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>
/// The sell screen's services, its ticket state, the fields only the older field bags (.OlderTicket, .OlderPanels)
/// held, and the members the other pieces call.
/// </summary>
public partial class SellViewModel : ViewModelBase
{
    // ── services (from the constructor) ─────────────────────────────────────
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly ISaleRepository _sales;
    private readonly IPromotionRepository _promos;
    private readonly ISalonSettingsRepository _settings;
    private readonly IAuthService _auth;
    private readonly IBarcodeCameraService _camera;
    private readonly ICustomerRepository _customers;
    private readonly IKioskConfirmService _confirm;
    private readonly IReceiptPrintService _receipts;
    private readonly ICustomerDisplayService _display;
    private readonly DeviceIdentityService _devices;
    private readonly IInventoryRepository _adjustments;
    private readonly ISaleReturnService _returns;
    private readonly IAuditService _audit;
    private readonly IGiftCardService _gifts;
    private readonly IManagerOverrideService _manager;
    private readonly IReceiptSmsService _receiptSms;
    private readonly IKioskPadService _pad;
    private readonly IStorefrontSyncService _storefront;
    private readonly INavigationService _navigation;
    private readonly StorefrontPickupAlerts _pickupAlerts;
    private readonly IAppToastService _toast;
    private readonly IProductImageSearchService _imageSearch;
    private readonly SupplyStationHandoffService _supplyHandoff;
    private readonly IQrCodeService _qr;
    private readonly StripeTerminalClient _cards;

    // ── the ticket on screen ────────────────────────────────────────────────
    /// <summary>Saved open (held or paused) order this cart continues; null for a new sale.</summary>
    private int? _heldOrderId;
    private string? _heldOrderNumber;
    /// <summary>What the card tender records: the reader's approval, or "Credit card" without a reader.</summary>
    private string? _cardNote;
    private CancellationTokenSource? _cardCts;
    /// <summary>Set while the cart holds a web pickup order: its number and the ticket note.</summary>
    private string? _webPickupOrderNumber;
    private string? _webPickupNote;
    /// <summary>Credit from an exchanged ticket, taken off what this sale collects.</summary>
    private decimal _exchangeCredit;
    private string? _exchangeTicket;
    private string? _exchangeReason;
    /// <summary>Loyalty points redeemed on this ticket and the money they took off.</summary>
    private decimal _redeemedMoney;
    private decimal _redeemedPoints;
    /// <summary>Promotion applied to the ticket (0 = none); manual means the cashier chose it.</summary>
    private int _appliedPromoId;
    private bool _promoManual;
    private bool _recomputingPromo;
    /// <summary>The cashier's choice of the wholesale price book (applies only to an eligible customer).</summary>
    private bool _chargeWholesale;
    /// <summary>Phone (supply station) order this cart came from.</summary>
    private int? _supplyOrderId;
    /// <summary>The line the customer display puts on top.</summary>
    private CartLine? _customerFocusLine;
    private bool _suppressCustomerLookup;
    private bool _suppressCategory;
    private bool _cartHasLines;
    private Product? _openItem;

    // ── lookup banner, catalogue and camera ─────────────────────────────────
    /// <summary>Kind of banner showing: search, none, many, stock, close or hold; null when none.</summary>
    private string? _lookupKind;
    private DispatcherTimer? _lookupTimer;
    private int _codeLookupDepth;
    private int _catalogLookupEpoch;
    private int _deskDepth;
    private int _taxReload;
    private CancellationTokenSource? _catalogSearchCts;
    private int _pendingImageProductId;
    private int _lastImageProductId;
    private CancellationTokenSource? _imageWatchCts;
    private DateTime _sellRefreshedUtc;
    private bool _reopenPickupAfterLogin;

    // ── fields kept only in the older field bags (.OlderTicket, .OlderPanels) ───────────────────
    [ObservableProperty]
    private decimal _taxRate;

    [ObservableProperty]
    private decimal _tendered;

    [ObservableProperty]
    private int _lastPaidOrderId;

    [ObservableProperty]
    private bool _hasLastTicket;

    [ObservableProperty]
    private bool _isCardBusy;

    /// <summary>Nullable: the view shows no QR when no pay link can be built.</summary>
    [ObservableProperty]
    private BitmapSource? _payQr;

    [ObservableProperty]
    private BitmapSource? _cameraPreview;

    [ObservableProperty]
    private bool _isScanLane;

    [ObservableProperty]
    private bool _hasCamera;

    [ObservableProperty]
    private bool _flashOn;

    [ObservableProperty]
    private bool _isMatchingPhoto;

    [ObservableProperty]
    private bool _isLineEditorOpen;

    [ObservableProperty]
    private ProductCategory? _manualCategory;

    [ObservableProperty]
    private bool _showHeldList;

    [ObservableProperty]
    private SaleOrder? _selectedHeldTicket;

    [ObservableProperty]
    private bool _isCatalogLoading;

    [ObservableProperty]
    private bool _isLookupBannerVisible;

    [ObservableProperty]
    private bool _isLookupSpinning;

    partial void OnTaxRateChanged(decimal value) => Recalc();

    partial void OnIsCardBusyChanged(bool value) => OnPropertyChanged(nameof(CanChargeCard));

    partial void OnPayQrChanged(BitmapSource? value) => OnPropertyChanged(nameof(HasPayQr));

    partial void OnIsMatchingPhotoChanged(bool value) => OnPropertyChanged(nameof(MatchPhotoLabel));

    /// <summary>Catalogue value of the cart before any discount.</summary>
    public decimal Subtotal => Cart.Sum(l => l.Gross);

    /// <summary>The selected web order in one line, for the pickup panel.</summary>
    public string SelectedWebPickupDetail => SelectedWebPickupOrder is { } order
        ? $"{order.Title} · {order.ArrivalText}\n{order.Summary}"
        : "Select an online order.";

    /// <summary>
    /// One tap or scan: one more unit on the product's line, or a new line at the current price
    /// book. Tracked stock is measured live, so units held in other open carts count.
    /// </summary>
    private async Task<bool> TryAddProductAsync(Product product)
    {
        var line = Cart.FirstOrDefault(l => !l.IsManual && !l.IsGift && !l.KeepTicketPrice && l.Product.Id == product.Id);
        if (StockInventory.Tracks(product))
        {
            var (room, elsewhere) = await MeasureShelfAsync(line?.Product ?? product, line?.ReservedQty ?? 0m);
            if ((line?.Quantity ?? 0m) + 1m > room)
            {
                RefuseShelf(product.Name, elsewhere, room);
                return false;
            }
        }

        if (line is null)
        {
            line = new CartLine { Product = product, Quantity = 1m };
            line.Reprice(IsWholesaleSale);
            Cart.Add(line);
        }
        else
        {
            line.Quantity += 1m;
        }

        SelectedLine = line;
        LastAddedName = product.Name;
        _customerFocusLine = line;
        if (!string.IsNullOrWhiteSpace(CartSearchText)) CartSearchText = string.Empty;
        Recalc();
        StatusMessage = $"Added {product.Name} · {line.UnitPrice:C}.";
        return true;
    }

    /// <summary>Reloads settings, catalogue, held sales and offers, and the web pickup inbox.</summary>
    private async Task RefreshSellAsync(bool keepPlace)
    {
        await LoadAsync(keepPlace);
        await LoadWebPickupOrdersAsync();
    }
}
