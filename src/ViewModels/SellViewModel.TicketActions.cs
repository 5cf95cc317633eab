/*
 * Runs the checkout side of the sell screen: it paints the customer-facing payment face, charges a
 * card reader or records a card, splits a ticket across several tenders, attaches customers,
 * redeems points, holds, pauses and recalls tickets, voids sales, checks manual discounts against
 * a manager cap, and drives camera product matching. Most paths call Recalc before reading
 * RemainingDue or AmountDue. Most end with NotifyPayPanels or ReadySkuInput so the bound view
 * refreshes. Held and paused tickets share _heldOrderId and _heldOrderNumber; while these are set,
 * a hold updates that stored order instead of adding a new one. Photo matching goes through
 * ApplyImageMatchesAsync, called on demand or by a repeating watch loop that has its own
 * cancellation source.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SellViewModel
{
    /// <summary>
    /// Picks one face in order of precedence: closed panel, cash, card, then phone rails, and any
    /// other method clears the face. Each branch ends with NotifyPayPanels so bindings see the
    /// changed PayQr, PayHandle and CardStatus.
    /// </summary>
    private void PaintPayFace()
    {
        if (!IsPayPanelOpen)
        {
            _display.ClearPayFace();
            NotifyPayPanels();
            return;
        }

        if (IsCashPay)
        {
            PayQr = null;
            PayHandle = string.Empty;
            _display.PublishPayFace("Change", ChangeSpotlight, null);
            NotifyPayPanels();
            return;
        }

        if (IsCardPay)
        {
            PayQr = null;
            PayHandle = string.Empty;
            // With no reader the card is only recorded, so the status explains when the receipt
            // prints. While a charge runs, the reader's own progress text is left in place.
            if (!_rails.HasCardReader && !IsCardBusy)
                CardStatus = "Recorded as a credit card. " +
                             "The receipt prints when you tap Pay card.";
            // The face shows live reader status during a charge and the formatted amount
            // otherwise. For example, 12.5 shows as $12.50 under a US culture.
            _display.PublishPayFace("Card",
                IsCardBusy ? CardStatus : PayPanelAmount.ToString("C"), null);
            NotifyPayPanels();
            return;
        }

        if (!IsPhonePay)
        {
            PayQr = null;
            PayHandle = string.Empty;
            _display.ClearPayFace();
            NotifyPayPanels();
            return;
        }

        // On the phone-rail path an empty handle is replaced with a prompt to set one up, so
        // PayHandle is never blank here.
        var handle = _rails.Handle(PayMethod);
        PayHandle = string.IsNullOrWhiteSpace(handle)
            ? "Add a " + CheckoutPayments.Name(PayMethod) + " handle in Settings → Payments."
            : handle;

        var link = _rails.PayLink(PayMethod, PayPanelAmount, _storePayName);
        // A QR image is made only when the rail returns a pay link; with no link the face is
        // published without an image.
        PayQr = string.IsNullOrWhiteSpace(link) ? null : _qr.GenerateQrImage(link, 360);

        _display.PublishPayFace(CheckoutPayments.Name(PayMethod),
            PayPanelAmount.ToString("C"), PayQr);
        NotifyPayPanels();
    }

    [RelayCommand]
    private async Task ChargeCardAsync()
    {
        // Recalc runs first so RemainingDue reflects the current cart and tenders.
        Recalc();
        // Charges what remains after any split tenders. If there are no split tenders and nothing
        // remains, the full amount due is used.
        var amount = RemainingDue > 0.001m || Tenders.Count > 0 ? RemainingDue : AmountDue;
        // Anything under a tenth of a cent counts as zero. For example, one 20.00 split tender on
        // a 20.00 ticket gives a remainder of 0 with tenders present, so the charge stops here.
        if (amount <= 0.001m)
        {
            StatusMessage = "This ticket is already covered. Tap Pay.";
            return;
        }

        await ChargeReaderAsync(amount, true);
    }

    /// <summary>
    /// Returns true when the card is settled, meaning charged or recorded, and, when finishSale is
    /// set, the ticket was paid. Every stop returns false. With finishSale false it only leaves
    /// _cardNote set for the caller; SplitCurrentAsync calls BuildTenderAsync and then clears the
    /// note.
    /// </summary>
    private async Task<bool> ChargeReaderAsync(decimal amount, bool finishSale)
    {
        if (Cart.Count == 0)
        {
            StatusMessage = "Add items first.";
            return false;
        }

        await RefreshPayFaceAsync();

        // A pending web pickup order switches the charge to the storefront path. That path needs
        // both a reader id and a connected account id, and without either nothing is charged.
        var webOrder = !string.IsNullOrWhiteSpace(_webPickupOrderNumber);
        if (webOrder &&
            (string.IsNullOrWhiteSpace(_rails.StripeReaderId) ||
             string.IsNullOrWhiteSpace(_rails.StripeConnectAccountId)))
        {
            CardStatus = "Add the Stripe reader and payout account (acct_…) in Settings → " +
                         "Payments. The reader keeps 2.85% + 15¢.";
            StatusMessage = CardStatus;
            return false;
        }

        // With no reader and no web order, the card is only noted for the receipt. With finishSale
        // the sale then completes at once through CollectPaymentsAsync and PayTicketAsync.
        if (!webOrder && !_rails.HasCardReader)
        {
            _cardNote = "Credit card";
            CardStatus = "Recorded as a credit card.";
            StatusMessage = CardStatus;
            if (!finishSale) return true;
            var direct = await CollectPaymentsAsync();
            if (direct is null) return false;
            await PayTicketAsync(direct);
            return true;
        }

        // Any earlier charge's token is cancelled before the new source replaces it, so only the
        // latest charge watches the current token.
        _cardCts?.Cancel();
        _cardCts = new CancellationTokenSource();
        var token = _cardCts.Token;
        // IsCardBusy is cleared in the finally block on every exit from the try, including
        // failures and early returns.
        IsCardBusy = true;
        NotifyPayPanels();

        // Progress<string> posts reader messages back to the context it was created on, updating
        // both CardStatus and the customer face.
        var progress = new Progress<string>(text =>
        {
            CardStatus = text;
            _display.PublishPayFace("Card", text, null);
        });

        try
        {
            Services.CardCaptureResult result;
            if (!string.IsNullOrWhiteSpace(_webPickupOrderNumber))
            {
                var (ok, message) = await _storefront.CollectOnlineCardAsync(
                    _webPickupOrderNumber!, amount, _rails.StripeReaderId,
                    _rails.StripeConnectAccountId, progress, token);
                // The storefront call returns only ok and a message, so on success the message
                // also serves as the receipt note.
                result = new Services.CardCaptureResult(ok, message, ok ? message : null);
            }
            else
            {
                result = await _cards.CollectAsync(
                    _rails.StripeSecretKey, _rails.StripeReaderId,
                    amount, _storePayName, progress, token);
            }
            CardStatus = result.Message;
            StatusMessage = result.Message;
            // A success without a receipt note is treated as a failure, so _cardNote is never set
            // to a blank value here.
            if (!result.Ok || string.IsNullOrWhiteSpace(result.ReceiptNote))
                return false;

            _cardNote = result.ReceiptNote;
            if (!finishSale) return true;

            var tenders = await CollectPaymentsAsync();
            if (tenders is null) return false;
            await PayTicketAsync(tenders);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception the charge throws is logged and reported as an unfinished read with no
            // receipt, and the method returns false.
            CrashLogService.Write(ex, "Card reader");
            CardStatus = "The reader did not finish. The receipt was not printed.";
            StatusMessage = CardStatus;
            return false;
        }
        finally
        {
            IsCardBusy = false;
            NotifyPayPanels();
        }
    }

    [RelayCommand]
    private void ToggleMorePay()
    {
        // The toggle does nothing when there are no extra methods to show.
        if (!HasMorePayMethods) return;
        ShowMorePay = !ShowMorePay;
    }

    /// <summary>
    /// Adds one partial tender for the current method and leaves the rest due. An amount that would
    /// cover the whole remainder is refused, so the final payment goes through Pay.
    /// </summary>
    [RelayCommand]
    private async Task SplitCurrentAsync()
    {
        Recalc();
        var remaining = RemainingDue;
        if (remaining <= 0.001m)
        {
            StatusMessage = "This ticket is already covered. Tap Pay.";
            return;
        }

        decimal requested;
        // Cash takes its part from the typed Tendered. For example, with 30.00 remaining, 10.00
        // tendered splits off 10.00, while 30.00 tendered is sent to Pay instead.
        if (PayMethod == PaymentMethod.Cash)
        {
            if (Tendered <= 0m)
            {
                StatusMessage = "Type the cash for this part, then tap Split.";
                return;
            }
            if (Tendered + 0.001m >= remaining)
            {
                StatusMessage = "This cash covers the ticket. Tap Pay.";
                return;
            }
            requested = Math.Min(Tendered, remaining);
        }
        else
        {
            // Other methods ask for the amount, with the remainder as the prompt's default.
            // Cancelling or entering a non-positive amount ends the split without a message.
            var asked = await _pad.PromptAmountAsync(
                "Split " + CheckoutPayments.Name(PayMethod),
                "Enter how much this payment covers. The rest stays due.",
                remaining);
            if (asked is null or <= 0m) return;
            // Gift cards skip this check. Their built tender's Amount is compared with the
            // remainder again after BuildTenderAsync.
            if (asked.Value + 0.001m >= remaining &&
                PayMethod != PaymentMethod.GiftCard)
            {
                StatusMessage = "That covers the ticket. Tap Pay.";
                return;
            }
            requested = Math.Min(asked.Value, remaining);
        }

        // A card part charges the reader first without finishing the sale. A failed charge stops
        // before any tender is built.
        if (PayMethod == PaymentMethod.Card && !await ChargeReaderAsync(requested, false))
            return;
        var tender = await BuildTenderAsync(requested);
        // The card note is cleared right after the tender is built, so it does not carry into a
        // later card part or the final payment.
        if (PayMethod == PaymentMethod.Card) _cardNote = null;
        if (tender is null) return;

        // This second check covers tenders whose built amount reaches the remainder, such as the
        // gift card case let through above.
        if (tender.Amount + 0.001m >= remaining)
        {
            StatusMessage = "This covers the ticket. Tap Pay.";
            return;
        }

        Tenders.Add(tender);
        GiftCardCode = string.Empty;
        SetTendered(RemainingDue);
        Recalc();
        // Repaints the open pay face so its amount follows the smaller remainder.
        if (IsPayPanelOpen) PaintPayFace();

        var note = $"{tender.Label}. Left {RemainingDue:C}. Pick the next payment.";
        StatusMessage = note;
        _toast.Show(note);
    }

    /// <summary>
    /// Creates a customer from the search text and an optional phone. If an existing customer's
    /// phone matches exactly, ignoring case, that customer is picked instead and the typed name is
    /// not saved.
    /// </summary>
    [RelayCommand]
    private async Task SaveCustomerAsync()
    {
        var name = (CustomerSearch ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Enter a customer name.";
            return;
        }
        var phone = string.IsNullOrWhiteSpace(NewCustomerPhone) ? null : NewCustomerPhone.Trim();
        if (!string.IsNullOrWhiteSpace(phone))
        {
            // The search results are filtered to exact phone equality, so a record that only
            // contains the number is not picked.
            var existing = (await _customers.SearchAsync(phone))
                .FirstOrDefault(c => string.Equals(c.Phone, phone, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                PickCustomer(existing);
                return;
            }
        }
        var created = await _customers.AddAsync(new Customer
        {
            FullName = name,
            Phone = phone,
            CreatedAt = DateTime.UtcNow
        });
        PickCustomer(created);
        StatusMessage = "Saved " + created.FullName + ".";
    }

    /// <summary>
    /// Matches a store-pass phone against customers by its last ten digits, so punctuation and any
    /// leading digits are ignored. For example, +1 (555) 010-1234 and 5550101234 both compare as
    /// 5550101234.
    /// </summary>
    private async Task AttachCustomerPassAsync(string phone, string name)
    {
        var needle = PhoneNumbers.Digits(phone);
        if (needle.Length > 10) needle = needle[^10..];

        // The search runs on the trimmed digits, and each result's phone is normalized the same
        // way before it is compared.
        var existing = (await _customers.SearchAsync(needle))
            .FirstOrDefault(c =>
            {
                var d = PhoneNumbers.Digits(c.Phone);
                if (d.Length > 10) d = d[^10..];
                return d == needle;
            });

        if (existing is not null)
        {
            PickCustomer(existing);
            BarcodeText = string.Empty;
            StatusMessage = existing.FullName + " is on this sale.";
            return;
        }

        // With no match, a customer is created from the pass, storing the phone as given rather
        // than as digits.
        var created = await _customers.AddAsync(new Customer
        {
            FullName = name,
            Phone = phone,
            CreatedAt = DateTime.UtcNow
        });
        PickCustomer(created);
        BarcodeText = string.Empty;
        StatusMessage = "Saved " + created.FullName + " from their store pass.";
    }

    /// <summary>
    /// Turns unused points into money and applies as much as the ticket can still take after other
    /// discounts. Repeated taps add up in _redeemedMoney and _redeemedPoints.
    /// </summary>
    [RelayCommand]
    private void RedeemCustomerPoints()
    {
        if (SelectedCustomer is null)
        {
            StatusMessage = "Attach a customer first.";
            return;
        }

        // Points already redeemed on this ticket are subtracted so the same points are not spent
        // twice.
        var available = Math.Max(0m, SelectedCustomer.LoyaltyPoints - _redeemedPoints);
        var fromPoints = LoyaltyRules.ToMoney(available);
        var ceiling = Math.Max(0m, Subtotal - DiscountTotal);
        // For example, if the points are worth 8.00 and 5.00 of the subtotal is left after
        // discounts, only 5.00 is taken, and only its point equivalent is counted as redeemed.
        var take = Math.Min(fromPoints, ceiling);
        if (take <= 0m)
        {
            // The message separates running out of points from having nothing left to discount.
            StatusMessage = available <= 0m
                ? "Not enough points. 100 pts = $1 off."
                : "Nothing left to discount on this ticket.";
            return;
        }

        _redeemedMoney += take;
        _redeemedPoints += LoyaltyRules.ToPoints(take);
        Recalc();

        var pts = LoyaltyRules.ToPoints(take);
        StatusMessage = $"Redeemed {pts:0} pts · {take:C} off.";
    }

    [RelayCommand]
    private void ToggleHeldList()
    {
        ShowHeldList = !ShowHeldList;
        // Opening the list reloads held tickets in the background without awaiting.
        if (ShowHeldList) _ = LoadHeldAsync();
    }

    /// <summary>
    /// Saves the cart as an open order and clears the basket. A ticket that is already held is
    /// updated in place under its existing number.
    /// </summary>
    [RelayCommand]
    private async Task HoldSaleAsync()
    {
        if (Cart.Count == 0)
        {
            StatusMessage = "Add items before holding.";
            return;
        }
        // The subscription gate can refuse the write before anything is saved.
        if (!Services.Subscription.SubscriptionUiGate.EnsureMutation("Hold")) return;

        Recalc();
        var order = BuildOrder(OrderStatus.Open);
        if (_heldOrderId is > 0)
        {
            order.Id = _heldOrderId.Value;
            order.OrderNumber = _heldOrderNumber ?? order.OrderNumber;
            await _sales.UpdateAsync(order);
        }
        else
        {
            // After AddAsync the order's Id and number become the held ticket's, so a later hold
            // updates that order instead of adding another.
            await _sales.AddAsync(order);
            _heldOrderId = order.Id;
            _heldOrderNumber = order.OrderNumber;
        }
        NotifyHeld();
        StatusMessage = "Held " + order.OrderNumber + ". Stock stays on the shelf until pay.";
        ResetBasket(false);
        await LoadHeldAsync();
    }

    /// <summary>
    /// Parks the current ticket so another customer can be rung up, and remembers it in
    /// _quickSaleIds. The finally block readies the scan input only on paths that set ready.
    /// </summary>
    [RelayCommand]
    private async Task QuickSaleAsync()
    {
        var ready = false;
        try
        {
            // A running card charge blocks pausing, and this path leaves the scan input alone.
            if (IsCardBusy)
            {
                StatusMessage = "Finish or cancel the card on the reader before quick sale.";
                return;
            }
            if (Cart.Count == 0)
            {
                StatusMessage = "Add items before pausing for a quick sale.";
                ready = true;
                return;
            }

            var parked = await ParkOpenTicketAsync();
            // A null result means the cart was empty or the gate refused the hold; nothing is
            // readied then.
            if (parked is null) return;

            _quickSaleIds.Add(parked.Id);
            StatusMessage = "Paused " + parked.OrderNumber + ". Ring the next customer. " +
                            "Resume brings this ticket back.";
            ready = true;
        }
        finally
        {
            if (ready) ReadySkuInput(true);
        }
    }

    /// <summary>
    /// Switches to a paused ticket, parking any current cart first so it can be resumed later.
    /// Picking the ticket that is already loaded does nothing.
    /// </summary>
    [RelayCommand]
    private async Task ResumePausedAsync(SaleOrder? ticket)
    {
        if (ticket is null) return;
        if (IsCardBusy)
        {
            StatusMessage = "Finish or cancel the card on the reader before switching sales.";
            return;
        }
        if (ticket.Id == _heldOrderId) return;

        if (Cart.Count > 0)
        {
            var parked = await ParkOpenTicketAsync();
            if (parked is null) return;
            _quickSaleIds.Add(parked.Id);
        }

        await ApplyHeldTicketAsync(ticket);
        StatusMessage = $"Resumed {ticket.OrderNumber}.";
        ReadySkuInput(true);
    }

    /// <summary>
    /// Unlike resume, recall does not park a non-empty cart; it replaces the cart once the user
    /// confirms.
    /// </summary>
    [RelayCommand]
    private async Task RecallHeldAsync(SaleOrder ticket)
    {
        if (ticket is null) return;

        if (Cart.Count > 0 &&
            !await _confirm.ConfirmAsync(
                "Replace cart?",
                "The current cart will be replaced with this held ticket.",
                "Recall",
                "Keep cart"))
            return;

        await ApplyHeldTicketAsync(ticket);
        StatusMessage = $"Recalled {ticket.OrderNumber}.";
    }

    /// <summary>
    /// Saves like HoldSaleAsync but also stores the typed Tendered, and it does not record the new
    /// order as _heldOrderId. It returns the matching ticket from the reloaded held list, or a
    /// minimal SaleOrder with id, number and total if the list lacks it.
    /// </summary>
    private async Task<SaleOrder?> ParkOpenTicketAsync()
    {
        if (Cart.Count == 0) return null;
        if (!Services.Subscription.SubscriptionUiGate.EnsureMutation("Hold")) return null;

        Recalc();
        var order = BuildOrder(OrderStatus.Open);
        order.Tendered = Tendered;
        if (_heldOrderId is > 0)
        {
            order.Id = _heldOrderId.Value;
            order.OrderNumber = _heldOrderNumber ?? order.OrderNumber;
            await _sales.UpdateAsync(order);
        }
        else
        {
            await _sales.AddAsync(order);
        }

        var parkedId = order.Id;
        var parkedNumber = order.OrderNumber;
        ResetBasket(false);
        await LoadHeldAsync();
        return HeldTickets.FirstOrDefault(t => t.Id == parkedId)
               ?? new SaleOrder
               {
                   Id = parkedId,
                   OrderNumber = parkedNumber,
                   Total = order.Total
               };
    }

    /// <summary>
    /// Loads the full stored order, falling back to the passed summary, into the cart. It restores
    /// customer, discounts, promotion, payment method and tendered amount, and marks the order as
    /// held so later holds update it.
    /// </summary>
    private async Task ApplyHeldTicketAsync(SaleOrder ticket)
    {
        var full = await _sales.GetByIdAsync(ticket.Id) ?? ticket;
        await LoadCartFromOrderAsync(full);
        _heldOrderId = full.Id;
        _heldOrderNumber = full.OrderNumber;

        if (full.Customer is not null)
        {
            // _suppressCustomerLookup is raised only around setting the customer fields and is
            // lowered before pricing is touched.
            _suppressCustomerLookup = true;
            SelectedCustomer = full.Customer;
            CustomerSearch = full.Customer.FullName;
            NewCustomerPhone = full.Customer.Phone ?? string.Empty;
            _suppressCustomerLookup = false;
            // A retail order recalled while wholesale charging is on turns wholesale off and
            // reprices the cart.
            if (!full.IsWholesale && _chargeWholesale)
            {
                _chargeWholesale = false;
                ApplyCustomerPricing();
            }
        }
        else
        {
            _suppressCustomerLookup = true;
            SelectedCustomer = null;
            CustomerSearch = string.Empty;
            NewCustomerPhone = string.Empty;
            _suppressCustomerLookup = false;
        }

        PromoCode = full.PromotionCode ?? string.Empty;
        // The ticket-level discount is rebuilt as the stored DiscountTotal minus the loaded lines'
        // discounts, never below zero. For example, 12.00 stored with 5.00 on lines restores 7.00.
        var lineDiscounts = Cart.Sum(l => l.LineDiscount);
        TicketDiscount = Math.Max(0m, full.DiscountTotal - lineDiscounts);
        AppliedPromoName = string.IsNullOrWhiteSpace(full.PromotionCode)
            ? string.Empty
            : full.PromotionCode;
        // The promotion is first marked manual with no id. The id and display name are restored
        // only if the code still resolves to a promotion.
        _promoManual = true;
        _appliedPromoId = 0;
        if (!string.IsNullOrWhiteSpace(PromoCode))
        {
            var promo = await _promos.GetByCodeAsync(PromoCode);
            if (promo is not null)
            {
                _appliedPromoId = promo.Id;
                AppliedPromoName = string.IsNullOrWhiteSpace(promo.Name)
                    ? promo.Code ?? PromoCode
                    : promo.Name;
            }
        }

        ShowHeldList = false;
        PayMethod = full.PaymentMethod;
        // Tendered is restored only when it is positive, so an order stored with nothing tendered
        // leaves the current value as it is.
        if (full.Tendered > 0m) SetTendered(full.Tendered);
        NotifyHeld();
        Recalc();
        await LoadHeldAsync();
        StatusMessage = $"Recalled {full.OrderNumber}.";
    }

    /// <summary>
    /// Decides whether a manual discount edit can go through without a manager. It takes the larger
    /// of the edit's own percent and the percent the whole ticket would carry after the edit, and
    /// asks for a PIN when DiscountCap says that exceeds the cashier cap.
    /// </summary>
    private async Task<bool> AllowManualDiscountAsync(decimal value)
    {
        // Measure what this edit adds on top of the promo and the other lines.
        var requestedPercent = IsSalePercentDiscount || IsItemPercentDiscount
            ? value
            : IsItemAmountDiscount
                ? DiscountCap.PercentOf(Math.Min(value, SelectedLine?.Gross ?? value),
                                        SelectedLine?.Gross ?? 0m)
                : DiscountCap.PercentOf(value, Math.Max(0m, Subtotal - LineDiscountTotal));

        // Projects the totals as if the edit were applied: an item edit replaces the selected
        // line's discount, and any other edit replaces the ticket discount.
        var lines = LineDiscountTotal;
        var ticket = TicketDiscount;
        if (IsItemDiscountMode && SelectedLine is not null)
        {
            // For example, a 10% edit on a 25.00 line gives 2.50, and a 30.00 amount on the same
            // line is clamped to 25.00.
            var newLine = IsItemPercentDiscount
                ? Math.Round(SelectedLine.Gross * (value / 100m), 2)
                : Math.Min(SelectedLine.Gross, Math.Round(value, 2));
            lines = LineDiscountTotal - SelectedLine.LineDiscount + newLine;
        }
        else
        {
            // A sale discount applies to what is left after line discounts. For example, a 100.00
            // subtotal with 10.00 on lines and 10% gives 9.00.
            var before = Math.Max(0m, Subtotal - LineDiscountTotal);
            ticket = IsSalePercentDiscount
                ? Math.Round(before * (value / 100m), 2)
                : Math.Min(before, Math.Round(value, 2));
        }

        // Redeemed points count toward the total, which is clamped between zero and the subtotal
        // before it becomes a percent.
        var eventual = Math.Min(Subtotal, Math.Max(0m, ticket + lines + _redeemedMoney));
        var percent = Math.Max(requestedPercent,
            DiscountCap.PercentOf(eventual, Subtotal));

        var settings = await _settings.GetAsync();
        var cap = settings.CashierDiscountCapPercent;
        if (!DiscountCap.NeedsManager(cap, percent)) return true;

        // A cap of zero or less uses the plain manager prompt. A positive cap uses the forced
        // prompt, with the percent and the cap shown.
        var prompt = cap <= 0
            ? "Manager PIN to apply a discount."
            : $"This discount is {percent:0.##}%. The cap is {cap:0.##}%. Manager PIN to apply it.";
        return cap <= 0
            ? await _manager.TryAsync(prompt)
            : await _manager.TryForcedAsync(prompt);
    }

    /// <summary>
    /// Voids after a manager PIN and a confirmation. A held ticket's stored order is marked voided,
    /// keeping any existing notes, and the basket is cleared either way. ReadySkuInput runs on
    /// every exit but clears the barcode only after a completed void.
    /// </summary>
    [RelayCommand]
    private async Task VoidSaleAsync()
    {
        var voided = false;
        try
        {
            // A held ticket with an empty cart can still be voided.
            if (Cart.Count == 0 && _heldOrderId is null)
            {
                StatusMessage = "Nothing to void.";
                return;
            }

            if (!await _manager.TryAsync("Manager PIN to void this sale."))
                return;

            if (!await _confirm.ConfirmAsync(
                    "Void this sale?",
                    HasHeldTicket
                        ? $"Ticket {_heldOrderNumber} will be voided. Stock was never taken."
                        : "The current cart will be cleared.",
                    "Void", "Keep"))
                return;

            if (_heldOrderId is > 0)
            {
                var order = await _sales.GetByIdAsync(_heldOrderId.Value);
                // If the held order is no longer found, the basket below is still cleared.
                if (order is not null)
                {
                    order.Status = OrderStatus.Voided;
                    order.Notes = string.IsNullOrWhiteSpace(order.Notes)
                        ? "Voided from sell screen"
                        : order.Notes;
                    await _sales.UpdateAsync(order);
                }
            }

            ResetBasket(false);
            StatusMessage = "Sale voided.";
            await LoadHeldAsync();
            voided = true;
        }
        finally
        {
            ReadySkuInput(voided);
        }
    }

    [RelayCommand]
    private async Task ScanBarcodeAsync()
    {
        // Blank barcode text is ignored.
        if (string.IsNullOrWhiteSpace(BarcodeText)) return;
        await HandleScannedCodeAsync(BarcodeText);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    [RelayCommand]
    private void ClearBarcode()
    {
        BarcodeText = string.Empty;
    }

    /// <summary>
    /// Switches to scan-lane mode. The cashier name comes from the given employee, then the
    /// signed-in one, then a default. A non-empty cart is kept and summarized instead of showing
    /// the passed message.
    /// </summary>
    public void EnterScanLane(Employee? employee, string? message)
    {
        IsScanLane = true;
        CashierName = employee?.FullName ?? _auth.CurrentEmployee?.FullName ?? "Cashier";

        if (Cart.Count > 0)
            StatusMessage = $"Cart kept · {CartLineCount} lines · {CartCount:0.##} qty.";
        else
            StatusMessage = string.IsNullOrWhiteSpace(message)
                ? "Scan items for " + CashierName + "."
                : message!;

        // Entering the lane turns a running camera off; otherwise only the camera status text is
        // set.
        if (IsCameraOn) StopCamera();
        else CameraStatus = "USB scanner is ready. Tap Camera when you need the webcam.";

        ReadySkuInput(true);
    }

    /// <summary>
    /// Ticks whenever the register should be ready to scan again.
    /// </summary>
    public int SkuReadyTick { get; private set; }

    /// <summary>
    /// Bumps SkuReadyTick so the view can ready SKU input again. It does nothing in image search or
    /// while any side panel is open; with clear set, it first empties the barcode text.
    /// </summary>
    public void ReadySkuInput(bool clear = false)
    {
        if (!IsSkuSearch) return;

        // A dialog has the screen. It owns the reader.
        if (IsPayPanelOpen || IsManualPanelOpen || IsCustomerPanelOpen ||
            IsDiscountPanelOpen || IsReturnPanelOpen) return;

        if (clear && BarcodeText.Length > 0) BarcodeText = string.Empty;

        // The change is raised explicitly because the counter's private setter sends no
        // notification of its own.
        SkuReadyTick++;
        OnPropertyChanged(nameof(SkuReadyTick));
    }

    public void Leave()
    {
        StopCamera();
    }

    /// <summary>
    /// Going back to SKU search drops any pending photo match and its results, stops the camera if
    /// it is on, and reloads the catalog without awaiting.
    /// </summary>
    [RelayCommand]
    private void UseSkuSearch()
    {
        if (IsSkuSearch) return;

        IsSkuSearch = true;
        _pendingImageProductId = 0;
        ImageMatches = new();
        ClearLookup();

        if (IsCameraOn) StopCamera();
        else CameraStatus = "USB scanner is ready. Tap Camera when you need the webcam.";
        LoadCatalogAsync();
    }

    /// <summary>
    /// Image search empties the catalog and starts matching, turning the camera on if needed and
    /// otherwise starting the watch loop directly.
    /// </summary>
    [RelayCommand]
    private void UseImageSearch()
    {
        if (!IsSkuSearch) return;

        IsSkuSearch = false;
        Catalog = new();

        if (!IsCameraOn) StartCamera();
        else StartImageWatch();
        ShowLookup("search", "Searching products…", spinning: true);
        CameraStatus = LookupBanner;
    }

    [RelayCommand]
    private async Task MatchSalePhotoAsync()
    {
        await ApplyImageMatchesAsync(manual: true);
    }

    /// <summary>
    /// Runs one photo search and acts on it on the UI thread. A confident best match is added, but
    /// in automatic mode only after two confident frames in a row agree on it. Weaker results list
    /// up to six close matches to tap. A product added in the last four seconds is not added again.
    /// </summary>
    private async Task ApplyImageMatchesAsync(bool manual)
    {
        // Re-entry is refused while a match, a receipt scan or the return panel is active, which
        // keeps the watch loop and manual taps from overlapping.
        if (IsSkuSearch || IsMatchingPhoto || IsScanningReceipt || IsReturnPanelOpen) return;

        IsMatchingPhoto = true;
        // Automatic runs keep showing a none, close or hold result instead of putting the spinner
        // back every cycle.
        if (manual || _lookupKind is not ("none" or "close" or "hold"))
            ShowLookup("search", "Searching products…", spinning: true);
        // HoldDesk is paired with ReleaseDesk in the finally block.
        HoldDesk();

        try
        {
            if (!IsCameraOn) StartCamera();

            var result = await _imageSearch.SearchAsync(null, 8);
            var matches = result.ToList();
            // The callback checks IsSkuSearch again, since the user can switch back to SKU search
            // while the search is awaited.
            RunOnUi(() =>
            {
                if (IsSkuSearch) return;
                var close = matches
                    .Where(m => m.Confidence >= 0.74)
                    .Take(6)
                    .ToList();

                var best = matches.Count > 0 ? matches[0] : null;
                var second = matches.Count > 1 ? matches[1].Confidence : 0d;
                // Confidence needs both a high score and a clear lead. For example, 0.90 against
                // 0.85 is a lead of only 0.05, short of 0.08, so the result falls to the
                // close-match list.
                var confident = best is not null
                    && best.Confidence >= 0.84
                    && best.Confidence - second >= 0.08;

                if (best is null || !confident)
                {
                    _pendingImageProductId = 0;
                    if (close.Count > 0)
                    {
                        ImageMatches = new ObservableCollection<Product>(
                            close.Select(m => m.Product));

                        var hint = close.Count == 1
                            ? "Close match. Tap the photo to add it."
                            : $"Close match. {close.Count} similar. Tap a photo to add.";

                        ShowLookup("close", hint, false, true);
                        return;
                    }

                    ImageMatches = new ObservableCollection<Product>();
                    ShowLookup(
                        "none",
                        manual
                            ? "No product found. Center the item and tap Match."
                            : "No product found.",
                        false,
                        true);
                    return;
                }

                // In automatic mode, the first confident sighting only sets _pendingImageProductId
                // and asks the user to hold steady. The next frame with the same product adds it.
                if (!manual && _pendingImageProductId != best.Product.Id)
                {
                    _pendingImageProductId = best.Product.Id;
                    ImageMatches = new ObservableCollection<Product> { best.Product };
                    ShowLookup("hold", "Close match. Hold steady · " + best.Product.Name,
                        true, true);
                    return;
                }

                // Within four seconds of adding the same product, it is not added again, and a
                // pending search banner is replaced with the added message.
                if (_lastImageProductId == best.Product.Id &&
                    DateTime.UtcNow - _lastImageUtc < TimeSpan.FromSeconds(4))
                {
                    if (_lookupKind == "search")
                    {
                        ClearLookup();
                        CameraStatus = "Added " + best.Product.Name + ".";
                        StatusMessage = CameraStatus;
                    }
                    return;
                }

                _pendingImageProductId = 0;
                _lastImageProductId = best.Product.Id;
                _lastImageUtc = DateTime.UtcNow;
                ImageMatches = new ObservableCollection<Product>();
                // The add runs inside the UI callback without being awaited.
                _ = FinishImageAddAsync(best.Product);
            });
        }
        finally
        {
            ReleaseDesk();
            IsMatchingPhoto = false;
        }
    }

    /// <summary>
    /// Any previous watch is cancelled and disposed before the new source is stored, so the earlier
    /// loop sees cancellation and exits.
    /// </summary>
    private void StartImageWatch()
    {
        StopImageWatch();
        var cts = new CancellationTokenSource();
        _imageWatchCts = cts;
        _ = WatchImageMatchesAsync(cts.Token);
    }

    private void StopImageWatch()
    {
        if (_imageWatchCts is null) return;
        _imageWatchCts.Cancel();
        _imageWatchCts.Dispose();
        _imageWatchCts = null;
    }

    /// <summary>
    /// Polls every 1.2 seconds and skips cycles in which matching would be refused anyway.
    /// Cancellation during the delay or during a search ends the loop.
    /// </summary>
    private async Task WatchImageMatchesAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(1200, token); }
            catch (OperationCanceledException) { break; }

            if (token.IsCancellationRequested || IsSkuSearch || !IsCameraOn ||
                IsMatchingPhoto || IsScanningReceipt || IsReturnPanelOpen) continue;

            try { await ApplyImageMatchesAsync(false); }
            catch (OperationCanceledException) { break; }
            catch { /* one bad frame never kills the watch */ }
        }
    }

    [RelayCommand]
    private void ToggleCamera()
    {
        if (IsCameraOn) StopCamera();
        else StartCamera();
    }

    [RelayCommand]
    private void ToggleFlash()
    {
        // FlashOn takes the state the camera reports after toggling instead of flipping its own
        // value.
        FlashOn = _camera.ToggleFlash();
    }
}
