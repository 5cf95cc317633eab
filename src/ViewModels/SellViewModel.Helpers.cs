/*
 * Private helpers for the sell screen's basket. They recompute the ticket-level promotion, send a
 * scanned or typed code to the right action, load a phone supply handoff or a held order back into
 * the cart, and turn the cart and its tenders into a SaleOrder. Scanner and camera callbacks go
 * through RunOnUi so that they reach the UI dispatcher before touching bound properties. A product
 * lookup shows a lookup banner while a shared desk-hold counter is raised, and a finally block
 * releases that counter. After cart or discount changes, NotifyTotals refreshes the bound totals
 * and the customer display.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SellViewModel
{
    /// <summary>
    /// Re-picks the ticket discount. If a promotion is already applied by id, it is fetched again
    /// and recomputed. Otherwise, unless the promo was set manually, the auto-apply promotion with
    /// the largest computed discount is chosen. While one call is awaiting, the _recomputingPromo
    /// flag makes any other call return at once, so overlapping recomputes are dropped rather than
    /// queued.
    /// </summary>
    private async Task RecomputePromoAsync()
    {
        if (_recomputingPromo)
        {
            return;
        }

        _recomputingPromo = true;
        try
        {
            // An empty cart or a wholesale sale gets no automatic promo. Only an automatically
            // chosen promo is cleared here; a manual one (_promoManual) keeps its discount and
            // name.
            if (Cart.Count == 0 || IsWholesaleSale)
            {
                if (_appliedPromoId != 0 && !_promoManual)
                {
                    _appliedPromoId = 0;
                    TicketDiscount = 0m;
                    AppliedPromoName = string.Empty;
                    PromoCode = string.Empty;
                }

                NotifyTotals();
                return;
            }

            Promotion? promo = null;
            // An id of 0 means no promo is applied. A positive id is fetched and priced against
            // the current cart instead of searching all auto-apply promos again.
            if (_appliedPromoId > 0)
            {
                promo = await _promos.GetByIdAsync(_appliedPromoId);
            }
            else if (!_promoManual)
            {
                IReadOnlyList<Promotion> auto = await _promos.GetAutoApplyAsync();
                decimal best = 0m;
                foreach (Promotion candidate in auto)
                {
                    // The discount base is the subtotal minus line discounts, floored at zero.
                    // Only a strictly larger discount replaces the current pick, so ties keep the
                    // earlier candidate; offers of 5, 5 and 3 keep the first 5.
                    decimal off = PromotionOffer.Compute(candidate, Math.Max(0m, Subtotal - LineDiscountTotal), CartOfferLines());
                    if (off > best)
                    {
                        best = off;
                        promo = candidate;
                    }
                    else if (promo is null && candidate.Kind == PromotionKind.FreeShipping)
                    {
                        // A free-shipping promo with no larger discount is kept only while nothing
                        // is chosen yet. A later candidate with a positive discount still replaces
                        // it, because best is still 0.
                        promo = candidate;
                    }
                }
            }

            // When no promo is found, the current TicketDiscount and AppliedPromoName are left as
            // they are and only the totals are refreshed.
            if (promo is null)
            {
                NotifyTotals();
                return;
            }

            // The chosen promo is computed again here, so a promo kept by id is priced against the
            // cart as it is now.
            decimal discount = PromotionOffer.Compute(promo, Math.Max(0m, Subtotal - LineDiscountTotal), CartOfferLines());
            _appliedPromoId = promo.Id;
            TicketDiscount = discount;
            // The display name falls back from Name to Code to the literal Offer.
            AppliedPromoName = !string.IsNullOrWhiteSpace(promo.Name) ? promo.Name : (promo.Code ?? "Offer");
            // The promo's code goes into PromoCode only when that box is blank, so a code the
            // cashier typed is never overwritten.
            if (!string.IsNullOrWhiteSpace(promo.Code) && string.IsNullOrWhiteSpace(PromoCode))
            {
                PromoCode = promo.Code!;
            }

            NotifyTotals();
        }
        finally
        {
            // The flag is reset in finally, so a lookup that throws cannot block every later
            // recompute.
            _recomputingPromo = false;
        }
    }

    /// <summary>
    /// Turns each cart line into a PromoLine holding its quantity, its effective unit price (line
    /// total divided by quantity, rounded to 4 places), its brand and its category. For example, 3
    /// units totalling 27.00 give 9.0000. A zero quantity falls back to UnitPrice, and manual lines
    /// pass null for brand and category.
    /// </summary>
    private IReadOnlyList<PromoLine> CartOfferLines() =>
        Cart.Select(l => new PromoLine(
                l.Quantity,
                l.Quantity > 0m ? Math.Round(l.LineTotal / l.Quantity, 4) : l.UnitPrice,
                l.IsManual ? null : l.Product.Brand,
                l.IsManual ? null : l.Product.CategoryId))
            .ToList();

    /// <summary>
    /// Raises PropertyChanged for the totals, payment panel, exchange and discount properties, then
    /// publishes to the customer display. Call it after any change to cart lines, tax or discounts,
    /// or those bindings show stale values.
    /// </summary>
    private void NotifyTotals()
    {
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(Taxable));
        OnPropertyChanged(nameof(TaxTotal));
        OnPropertyChanged(nameof(TaxLabel));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(AmountDue));
        OnPropertyChanged(nameof(ChangeDue));
        OnPropertyChanged(nameof(ChangeSpotlight));
        OnPropertyChanged(nameof(PayPanelAmount));
        OnPropertyChanged(nameof(PayPanelAmountLabel));
        OnPropertyChanged(nameof(HasExchangeCredit));
        OnPropertyChanged(nameof(ExchangeBanner));
        OnPropertyChanged(nameof(DiscountTotal));
        OnPropertyChanged(nameof(DiscountLabel));
        OnPropertyChanged(nameof(DiscountDrawerHint));
        PublishCustomerDisplay();
    }

    /// <summary>
    /// Builds the secondary text under a cart line. A manual line shows its SKU label, or Open item
    /// when that is blank. Other lines join brand, size and SKU label, trimmed, skipping blanks and
    /// case-insensitive duplicates: Bold, 8 oz and bold give Bold  ·  8 oz. When every part is
    /// blank it returns a single space, not an empty string.
    /// </summary>
    private static string CartLineDetail(CartLine line)
    {
        if (line.IsManual)
        {
            return string.IsNullOrWhiteSpace(line.SkuLabel) ? "Open item" : line.SkuLabel;
        }

        IEnumerable<string> bits = new[] { line.Product.Brand, line.Product.SizeLabel, line.SkuLabel }
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);

        string joined = string.Join("  ·  ", bits);
        return string.IsNullOrWhiteSpace(joined) ? " " : joined;
    }

    /// <summary>
    /// Loads a phone supply ticket into the till, replacing the current basket. The store id must
    /// equal this salon's trimmed cloud id, ignoring case. Any exception from settings, the ticket
    /// load or product lookups becomes the status message instead of propagating.
    /// </summary>
    private async Task LoadSupplyHandoffAsync(string storeId, int orderId)
    {
        try
        {
            SalonSettings settings = await _settings.GetAsync();
            string here = (settings.CloudSalonId ?? string.Empty).Trim();
            if (!string.Equals(here, storeId, StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = "This phone handoff is for a different store.";
                return;
            }

            SupplyHandoffTicket ticket = await _supplyHandoff.LoadAsync(here, orderId);

            // The basket is cleared only after the store check and the ticket load have succeeded,
            // so a mismatch or a failed load leaves the current sale intact.
            ResetBasket(keepHeld: false);
            // The open-item product is fetched or created once, before the loop, so every
            // unmatched line reuses its Id.
            Product open = await EnsureOpenItemAsync();
            foreach (SupplyHandoffLine item in ticket.Lines)
            {
                string code = item.Sku ?? string.Empty;
                Product? product = string.IsNullOrWhiteSpace(code)
                    ? null
                    : await _products.GetByBarcodeAsync(code, false);
                // An item with no SKU, or a SKU with no barcode match, becomes an inactive open
                // item with a large stock figure, saved under the shared open-item product.
                bool manual = product is null;
                product ??= new Product
                {
                    Id = open.Id,
                    CloudId = "__OPEN_ITEM__",
                    Name = string.IsNullOrWhiteSpace(item.Name) ? "Phone item" : item.Name,
                    Sku = string.IsNullOrWhiteSpace(item.Sku) ? "OPEN" : item.Sku,
                    Price = item.UnitPrice,
                    Quantity = 999_999m,
                    IsActive = false,
                };

                var line = new CartLine
                {
                    Product = product,
                    IsManual = manual,
                    UnitPrice = item.UnitPrice,
                    PriceOverridden = true,
                    KeepTicketPrice = true,
                    CatalogDiscountLocked = true,
                    // Set last: with the price fixed above, the quantity no longer reprices the line.
                    Quantity = item.Quantity,
                };
                Cart.Add(line);
            }

            _supplyOrderId = ticket.OrderId;
            _supplyLines = ticket.Lines;
            // With _promoManual set and no promo id applied, RecomputePromoAsync neither picks an
            // auto-apply promo over this phone discount nor clears it.
            if (ticket.Discount > 0m)
            {
                _promoManual = true;
                TicketDiscount = ticket.Discount;
                AppliedPromoName = "Phone discount";
            }

            Recalc();
            BarcodeText = string.Empty;

            // The customer name is shown when present, otherwise the order number.
            string who = string.IsNullOrWhiteSpace(ticket.CustomerName)
                ? ticket.OrderNumber
                : ticket.CustomerName;
            StatusMessage = "Phone handoff loaded · " + who + ". Take payment to finish.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Handles one scanned code by trying these in order: a return search when the return panel is
    /// open, a phone handoff, a customer pass, a gift card, a closed receipt number for exchange,
    /// and finally a product lookup. Each branch that accepts the code returns, so only the first
    /// match acts. The product lookup receives the raw code, not the extracted payload.
    /// </summary>
    private async Task HandleScannedCodeAsync(string code)
    {
        string payload = ReceiptTicketCodes.LookupValue(code);
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        if (IsReturnPanelOpen)
        {
            ReturnLookupText = payload;
            await SearchReturnTicketsAsync();
            return;
        }

        // Supply station: one receipt code loads the whole phone ticket into this till
        if (SupplyStationHandoffService.TryParse(
                payload,
                out string saleStoreId,
                out int saleOrderId,
                out _))
        {
            await LoadSupplyHandoffAsync(saleStoreId, saleOrderId);
            return;
        }

        // Customer pass QR attaches the customer
        if (CustomerPass.TryParse(payload, out string phone, out string name))
        {
            await AttachCustomerPassAsync(phone, name);
            return;
        }

        // Gift card scanned at the gift tender (or a GC--- code typed with it)
        string cleanGift = payload;
        // A GIFTCARD: prefix is stripped before the lookup, so GIFTCARD:GC123 is searched as
        // GC123.
        if (cleanGift.StartsWith("GIFTCARD:", StringComparison.OrdinalIgnoreCase))
        {
            cleanGift = cleanGift["GIFTCARD:".Length..];
        }

        // A gift lookup runs only at the gift tender or for GC-prefixed codes. An unknown gift
        // code falls through to the receipt and product checks.
        if (IsGiftPay || cleanGift.StartsWith("GC", StringComparison.OrdinalIgnoreCase))
        {
            GiftCard? gift = await _gifts.GetByCodeAsync(cleanGift);
            if (gift is not null)
            {
                GiftCardCode = gift.Code;
                StatusMessage = $"Gift {gift.Code} · {gift.Balance:C} left.";
                return;
            }
        }

        // Receipt / drawer label scanned → exchange lookup.
        SaleOrder? ticket = await _sales.GetByNumberAsync(payload);
        // Only a ticket whose status is not Open starts the exchange lookup. The number of an open
        // ticket falls through to the product lookup.
        if (ticket is not null && ticket.Status != OrderStatus.Open)
        {
            ReturnLookupText = payload;
            await OpenReturnLookupAsync();
            return;
        }

        await AddByCodeAsync(code);
    }

    /// <summary>
    /// Looks a code up as an exact barcode first, then by search, and adds a product only when
    /// exactly one is found. With several hits, the code stays in SearchText so the cashier can tap
    /// one. With none, it reports out of stock if every match from a second search has no quantity;
    /// otherwise it offers a manual add and keeps the code in BarcodeText.
    /// </summary>
    private async Task AddByCodeAsync(string code)
    {
        string trimmed = code.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return;
        }

        // Same-barcode hammer — ignore a repeat of the same code within 1.2 s
        if (string.Equals(_lastScan, trimmed, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _lastScanUtc < TimeSpan.FromSeconds(1.2))
        {
            return;
        }

        // The scan time is recorded before the lookup, and an ignored repeat does not update it.
        // So scans at 0.0 s and 1.0 s add the code once, and a third scan at 2.5 s gets through.
        _lastScan = trimmed;
        _lastScanUtc = DateTime.UtcNow;
        // Counts lookups in flight; the finally block decrements it.
        _codeLookupDepth++;

        ShowLookup("search", $"Searching products…", spinning: true, announce: false);
        // HoldDesk and ReleaseDesk bracket the whole lookup. The finally block makes the release
        // happen on every return path and on exceptions.
        HoldDesk();

        try
        {
            Product? exact = await _products.GetByBarcodeAsync(trimmed, true);
            if (exact is null)
            {
                IReadOnlyList<Product> hits = await _products.SearchAsync(
                    trimmed,
                    null,
                    true,
                    false,
                    48,
                    ProductBrowseSort.Name,
                    null,
                    false,
                    true,
                    true);

                // A single search hit is added directly. If adding fails and leaves a status
                // message, that message moves into the stock banner.
                if (hits.Count == 1)
                {
                    bool addedOne = await TryAddProductAsync(hits[0]);
                    if (addedOne)
                    {
                        ClearLookup();
                    }
                    else if (!string.IsNullOrWhiteSpace(StatusMessage))
                    {
                        ShowLookup("stock", StatusMessage, spinning: false, announce: false);
                    }

                    BarcodeText = string.Empty;
                    SearchText = string.Empty;
                    return;
                }

                if (hits.Count > 1)
                {
                    SearchText = trimmed;
                    ShowLookup(
                        "many",
                        $"{hits.Count} products match. Tap one below.",
                        spinning: false,
                        announce: true);
                    return;
                }

                // This second, smaller search (5 results, one flag changed) runs only when the
                // first found nothing. If it returns matches and every one has zero or negative
                // quantity, the code is reported as out of stock rather than not found.
                IReadOnlyList<Product> allMatch = await _products.SearchAsync(
                    trimmed,
                    null,
                    true,
                    false,
                    5,
                    ProductBrowseSort.Name,
                    null,
                    false,
                    false,
                    true);

                if (allMatch.Count > 0 && allMatch.All(p => p.Quantity <= 0m))
                {
                    ShowLookup(
                        "stock",
                        $"{allMatch[0].Name} is out of stock.",
                        spinning: false,
                        announce: true);
                    return;
                }

                // The unmatched code stays in BarcodeText so that SeedManualFromScannedCode can
                // copy it into the manual-item form.
                BarcodeText = trimmed;
                ShowLookup(
                    "none",
                    $"No product found for {trimmed}. Tap Add manual to sell it as an open item.",
                    spinning: false,
                    announce: true);
                return;
            }

            // Stock is enforced only for products that StockInventory.Tracks accepts. Such an
            // exact match at zero or below is refused before any add is attempted.
            if (StockInventory.Tracks(exact) && exact.Quantity <= 0m)
            {
                ShowLookup(
                    "stock",
                    $"{exact.Name} is out of stock.",
                    spinning: false,
                    announce: true);
                return;
            }

            bool added = await TryAddProductAsync(exact);
            if (added)
            {
                ClearLookup();
            }
            else if (!string.IsNullOrWhiteSpace(StatusMessage))
            {
                ShowLookup("stock", StatusMessage, spinning: false, announce: false);
            }

            BarcodeText = string.Empty;
            SearchText = string.Empty;
            if (!IsSkuSearch)
            {
                ImageMatches = new ObservableCollection<Product>();
            }
        }
        finally
        {
            ReleaseDesk();
            _codeLookupDepth--;
        }
    }

    /// <summary>
    /// HoldDesk and ReleaseDesk keep a reference count, so overlapping lookups hold DeskPace once:
    /// Hold runs on the step from 0 to 1 and Release on the step from 1 to 0. A release that drives
    /// the count negative resets it to 0 without calling Release. For example, hold, release,
    /// release ends at 0 with Release called once.
    /// </summary>
    private void HoldDesk()
    {
        if (Interlocked.Increment(ref _deskDepth) == 1)
        {
            DeskPace.Hold();
        }
    }

    private void ReleaseDesk()
    {
        int depth = Interlocked.Decrement(ref _deskDepth);
        if (depth == 0)
        {
            DeskPace.Release();
        }
        else if (depth < 0)
        {
            Interlocked.Exchange(ref _deskDepth, 0);
        }
    }

    /// <summary>Show the big on-screen lookup banner (Add manual / not found).</summary>
    private void ShowLookup(string kind, string message, bool spinning, bool announce = false)
    {
        // Runs on the UI thread. The toast appears only when announce is set and the kind or the
        // message changed, so showing the same banner again does not repeat the toast.
        RunOnUi(() =>
        {
            bool changed = !string.Equals(_lookupKind, kind, StringComparison.Ordinal)
                           || !string.Equals(LookupBanner, message, StringComparison.Ordinal);

            _lookupKind = kind;
            LookupBanner = message;
            IsLookupSpinning = spinning;
            IsLookupBannerVisible = true;
            StatusMessage = message;
            if (!IsSkuSearch)
            {
                CameraStatus = message;
            }

            // Any pending auto-clear timer is stopped. In SKU search mode, a finished
            // (non-spinning) banner then gets a fresh 5-second timer.
            _lookupTimer?.Stop();

            if (announce && changed)
            {
                _toast.Show(message);
            }

            if (!spinning && IsSkuSearch)
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5),
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // The timer clears the banner only if its kind is still the one the timer was
                    // started for, so a different banner shown meanwhile stays up.
                    if (string.Equals(_lookupKind, kind, StringComparison.Ordinal))
                    {
                        ClearLookup();
                    }
                };
                _lookupTimer = timer;
                timer.Start();
            }
        });
    }

    /// <summary>
    /// Hides the banner at once when already on the UI thread or when there is no application.
    /// Otherwise it queues the change on the dispatcher without waiting.
    /// </summary>
    private void ClearLookup()
    {
        void Apply()
        {
            _lookupTimer?.Stop();
            _lookupKind = null;
            IsLookupBannerVisible = false;
            IsLookupSpinning = false;
            LookupBanner = string.Empty;
        }

        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }

        _ = dispatcher.BeginInvoke(Apply);
    }

    /// <summary>
    /// Camera frames update the preview on the UI thread. The reference check skips the assignment
    /// when the same bitmap arrives again.
    /// </summary>
    private void OnPreview(object? sender, BitmapSource frame)
    {
        RunOnUi(() =>
        {
            if (!ReferenceEquals(CameraPreview, frame))
            {
                CameraPreview = frame;
            }

            IsCameraOn = true;
        });
    }

    private void OnCodeDetected(object? sender, string code)
    {
        // While the receipt scanner is active and the return panel is closed, camera codes are
        // ignored.
        if (IsScanningReceipt && !IsReturnPanelOpen)
        {
            return;
        }

        // The async handler is started on the UI thread and not awaited.
        RunOnUi(() => _ = HandleScannedCodeAsync(code));
    }

    private void OnCameraStatus(object? sender, string status)
    {
        RunOnUi(() => CameraStatus = status);
    }

    /// <summary>
    /// With no WPF application (no dispatcher), or when already on the dispatcher's thread, the
    /// action runs synchronously. Otherwise it is queued, and this method returns before the action
    /// runs.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Loads up to 40 held orders. The paused-sale chips leave out the order currently loaded as
    /// _heldOrderId.
    /// </summary>
    private async Task LoadHeldAsync()
    {
        IReadOnlyList<SaleOrder> held = await _sales.GetHeldAsync(40);
        HeldTickets = new ObservableCollection<SaleOrder>(held);
        PausedSales = new ObservableCollection<PausedSaleChip>(
            held.Where(t => t.Id != _heldOrderId).Select(t => new PausedSaleChip(t)));
        OnPropertyChanged(nameof(HasHeldTickets));
        OnPropertyChanged(nameof(HeldListLabel));
        OnPropertyChanged(nameof(HasPausedSales));
    }

    /// <summary>
    /// Resumes a held quick sale, but only on an empty till with no card payment in progress and
    /// only when exactly one such sale remains. It reads HeldTickets as LoadHeldAsync last loaded
    /// them, and first prunes quick-sale ids that are no longer held. A status message already
    /// shown, such as a payment note, is kept ahead of the Back to text.
    /// </summary>
    private async Task TryResumeLoneQuickSaleAsync()
    {
        if (Cart.Count > 0 || IsCardBusy)
        {
            return;
        }

        _quickSaleIds.RemoveWhere(id => HeldTickets.All(t => t.Id != id));
        List<SaleOrder> quickSales = HeldTickets.Where(t => _quickSaleIds.Contains(t.Id)).ToList();
        if (quickSales.Count != 1)
        {
            return;
        }

        SaleOrder ticket = quickSales[0];
        string? paidNote = StatusMessage;
        await ApplyHeldTicketAsync(ticket);
        StatusMessage = string.IsNullOrWhiteSpace(paidNote)
            ? $"Back to {ticket.OrderNumber}."
            : $"{paidNote} Back to {ticket.OrderNumber}.";
        ReadySkuInput(true);
    }

    /// <summary>
    /// Returns the shared open-item product, cached after first use. It is found by its CloudId
    /// marker, or else created inactive with price 0, taxable, and a stock figure of 999,999. The
    /// cache is used only when its Id is positive, meaning it has been saved.
    /// </summary>
    private async Task<Product> EnsureOpenItemAsync()
    {
        if (_openItem is not null && _openItem.Id > 0)
        {
            return _openItem;
        }

        Product? existing = (await _products.FindAsync(p => p.CloudId == "__OPEN_ITEM__")).FirstOrDefault();
        if (existing is not null)
        {
            _openItem = existing;
            return existing;
        }

        _openItem = await _products.AddAsync(new Product
        {
            Name = "Open item",
            Sku = "OPEN",
            CloudId = "__OPEN_ITEM__",
            Price = 0m,
            Quantity = 999_999m,
            LowStockThreshold = 0,
            IsActive = false,
            Taxable = true,
        });
        return _openItem;
    }

    /// <summary>
    /// Joins the exchange note and the web pickup note with a middle dot, and returns null, not an
    /// empty string, when neither is present. The exchange credit is formatted as currency in the
    /// current culture.
    /// </summary>
    private string? BuildTicketNotes()
    {
        List<string> bits = new();
        if (!string.IsNullOrWhiteSpace(_exchangeTicket))
        {
            bits.Add(string.IsNullOrWhiteSpace(_exchangeReason)
                ? $"Exchange from {_exchangeTicket} ({_exchangeCredit:C})"
                : $"Exchange from {_exchangeTicket} ({_exchangeCredit:C}) · {_exchangeReason}");
        }

        if (!string.IsNullOrWhiteSpace(_webPickupNote))
        {
            bits.Add(_webPickupNote!);
        }

        return bits.Count > 0 ? string.Join(" · ", bits) : null;
    }

    /// <summary>
    /// Snapshots the cart into a new SaleOrder. A held order keeps its number; otherwise a number
    /// is built from the station code and the local time down to milliseconds. Tendered and
    /// ChangeDue start at 0. The first tender's method becomes the order's method, or PayMethod
    /// when there are no tenders. A wholesale sale is always tax exempt and carries the customer's
    /// exemption number. PromotionCode prefers the typed code, then the applied promo name, then
    /// null.
    /// </summary>
    private SaleOrder BuildOrder(OrderStatus status, IReadOnlyList<CheckoutTender>? payments = null)
    {
        bool wholesale = IsWholesaleSale;
        var order = new SaleOrder
        {
            OrderNumber = _heldOrderNumber ?? $"POS-{_stationCode}-{DateTime.Now:yyMMddHHmmssfff}",
            CustomerId = SelectedCustomer?.Id,
            EmployeeId = _auth.CurrentEmployee?.Id,
            Status = status,
            Subtotal = Subtotal,
            DiscountTotal = DiscountTotal,
            TaxTotal = TaxTotal,
            Total = Total,
            Tendered = 0m,
            ChangeDue = 0m,
            PaymentMethod = payments is { Count: > 0 } ? payments[0].Method : PayMethod,
            IsWholesale = wholesale,
            TaxExempt = wholesale || !ChargeTax,
            TaxExemptNumber = wholesale ? SelectedCustomer?.TaxExemptNumber : null,
            PromotionCode = string.IsNullOrWhiteSpace(PromoCode)
                ? (string.IsNullOrWhiteSpace(AppliedPromoName) ? null : AppliedPromoName)
                : PromoCode.Trim(),
            Notes = BuildTicketNotes(),
            CreatedAt = DateTime.Now,
            OriginStationId = string.IsNullOrWhiteSpace(_stationId) ? null : _stationId,
        };

        foreach (CartLine line in Cart)
        {
            // Manual and gift lines drop brand and product type, and manual lines are saved with
            // SKU OPEN whatever their label.
            order.Lines.Add(new SaleLine
            {
                ProductId = line.Product.Id,
                ProductSyncId = line.Product.SyncId,
                ProductName = string.IsNullOrWhiteSpace(line.Product.Name) ? "Open item" : line.Product.Name.Trim(),
                Sku = line.IsManual ? "OPEN" : line.Product.Sku,
                Brand = line.IsManual || line.IsGift ? null : line.Product.Brand,
                ProductType = line.IsManual || line.IsGift ? null : line.Product.ProductType,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                // Manual lines have no real cost — keep profit reports clean.
                UnitCost = line.IsManual ? 0m : Math.Max(0m, line.Product.Cost),
                LineDiscount = line.LineDiscount,
                LineTotal = line.LineTotal,
            });
        }

        // Each tender becomes its own SalePayment; with no tenders the order has no payments.
        if (payments is { Count: > 0 })
        {
            foreach (CheckoutTender tender in payments)
            {
                order.Payments.Add(new SalePayment
                {
                    Method = tender.Method,
                    Amount = tender.Amount,
                    GiftCardCode = tender.GiftCardCode,
                    Note = tender.Note,
                });
            }
        }

        return order;
    }

    /// <summary>
    /// Rebuilds the cart from a saved order's lines. Each line gets a newly built Product, pieced
    /// together from the saved line and, when it still exists, the catalog record.
    /// </summary>
    private async Task LoadCartFromOrderAsync(SaleOrder order)
    {
        // Preserve the original prices/quantities by rebuilding cart lines
        // from the order lines directly (don't re-resolve live product price).
        Cart.Clear();
        foreach (SaleLine line in order.Lines)
        {
            Product? product = await _products.GetByIdAsync(line.ProductId);
            // A gift card line (Sku GIFT on the open-item product) comes back as a gift line.
            bool gift = string.Equals(line.Sku, "GIFT", StringComparison.OrdinalIgnoreCase);
            // A line counts as an open item when it is not a gift and its product is missing, is
            // the open-item product, or was saved with SKU OPEN.
            bool openItem = !gift && (product is null
                || string.Equals(product.CloudId, "__OPEN_ITEM__", StringComparison.OrdinalIgnoreCase)
                || string.Equals(line.Sku, "OPEN", StringComparison.OrdinalIgnoreCase));

            // Gift lines get a new non-taxable product on the saved product id. A product that
            // still exists is copied with the line's price, and open items take the line's name
            // and SKU OPEN. A missing product is rebuilt from the line with zero stock, unless it
            // was an open item.
            Product display = gift
                ? new Product { Id = line.ProductId, Name = line.ProductName, Sku = "GIFT", CloudId = "__OPEN_ITEM__", Price = line.UnitPrice, Quantity = 999_999m, Taxable = false }
                : product is not null
                ? new Product
                {
                    Id = product.Id,
                    Name = openItem ? line.ProductName : product.Name,
                    Sku = openItem ? "OPEN" : product.Sku,
                    Barcode = product.Barcode,
                    CloudId = product.CloudId,
                    Price = line.UnitPrice,
                    Quantity = openItem ? 999_999m : product.Quantity,
                    Cost = product.Cost, SyncId = product.SyncId, Brand = product.Brand, ProductType = product.ProductType, CategoryId = product.CategoryId,
                    Taxable = product.Taxable,
                    IsActive = product.IsActive,
                }
                : new Product
                {
                    Id = line.ProductId,
                    Name = line.ProductName,
                    Sku = line.Sku,
                    CloudId = openItem ? "__OPEN_ITEM__" : null,
                    Price = line.UnitPrice,
                    Quantity = openItem ? 999_999m : 0m,
                };

            // CatalogOffEach spreads the line discount per unit, rounded to 4 places, so a 3.00
            // discount over 4 units gives 0.7500. A zero quantity gives 0.
            Cart.Add(new CartLine
            {
                Product = display,
                IsManual = openItem,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                LineDiscount = line.LineDiscount,
                CatalogOffEach = line.Quantity > 0m
                    ? Math.Round(line.LineDiscount / line.Quantity, 4)
                    : 0m,
            });
        }

        // Selects the last line, or null when the order had no lines.
        SelectedLine = Cart.LastOrDefault();
    }

    /// <summary>
    /// The amount is formatted with two decimals in the current culture, and the text is assigned
    /// only when it differs from what is already there.
    /// </summary>
    private void SetTendered(decimal amount)
    {
        Tendered = amount;
        string text = amount.ToString("0.00", CultureInfo.CurrentCulture);
        if (!string.Equals(TenderedText, text, StringComparison.Ordinal))
        {
            TenderedText = text;
        }
    }

    /// <summary>
    /// Copies a leftover scanned code into the manual form's barcode field. It also fills the SKU
    /// field when that is blank or still OPEN.
    /// </summary>
    private void SeedManualFromScannedCode()
    {
        string code = (BarcodeText ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        ManualBarcode = code;
        if (string.IsNullOrWhiteSpace(ManualSku) || string.Equals(ManualSku, "OPEN", StringComparison.OrdinalIgnoreCase))
        {
            ManualSku = code;
        }
    }

    /// <summary>
    /// Filter predicate for the cart view: items that are not CartLine objects are hidden.
    /// </summary>
    private bool FilterCartLine(object obj)
    {
        return obj is CartLine line && line.MatchesSearch(CartSearchText);
    }

    private void ClearManualFields()
    {
        ManualName = string.Empty;
        ManualSku = string.Empty;
        ManualBarcode = string.Empty;
        ManualNote = string.Empty;
        ManualPriceText = "0.00";
        ManualQtyText = "1";
        ManualTaxable = true;
        ManualCategory = null;
    }

    private void NotifyHeld()
    {
        OnPropertyChanged(nameof(HasHeldTicket));
        OnPropertyChanged(nameof(HeldBanner));
    }

    /// <summary>
    /// First tries the current culture with thousands separators disallowed, then the invariant
    /// culture with them allowed. In de-DE, 1,5 parses as 1.5 on the first try, and 1.5 fails there
    /// but succeeds invariantly. In en-US, 1,5 fails the first try, and the invariant try reads the
    /// comma as a group separator, giving 15.
    /// </summary>
    private static bool TryParseDec(string text, out decimal value) => decimal.TryParse(text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
        || decimal.TryParse(text, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
