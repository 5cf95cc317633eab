/*
 * Runs the checkout half of the sale screen. It turns discount input into line or ticket
 * discounts, and collects one or more tenders (cash, card, store credit, VIP house debit, gift
 * card or phone pay) in Tenders. On Pay it saves the order, moves stock, updates the customer's
 * wallets and gift cards, prints, texts and resets the basket. The steps share Cart, Tenders,
 * Tendered, PayMethod, SelectedCustomer and private promo, card and reader fields, and most of
 * them call Recalc so that AmountDue and RemainingDue are current before they are read. A payment
 * runs CheckoutAsync, then CollectPaymentsAsync, then BuildTenderAsync for the rest, then
 * PayTicketAsync.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Helpers;

namespace dalsaNo.ViewModels;

/// <summary>
/// Discounts, payment methods, tender math, the Pay step, and reprints. Same class as <see cref="SellViewModel"/>.
/// </summary>
public partial class SellViewModel
{
    /// <summary>
    /// Coupon mode is handed to ApplyPromoAsync. Every other mode parses DiscountValueText, limits
    /// percents to 100 and needs a selected line in item mode, then passes the
    /// AllowManualDiscountAsync gate before anything on the ticket changes.
    /// </summary>
    [RelayCommand]
    private async Task ApplyDiscountAsync()
    {
        if (IsCouponDiscount)
        {
            // The panel closes only when the code was found. A failed lookup leaves it open with
            // the message ApplyPromoAsync set.
            if (await ApplyPromoAsync())
                FinishDiscountApply();
            return;
        }

        // Text that does not parse, zero and negative values are all rejected here. The message
        // wording follows the current percent or amount mode.
        if (!TryParseDec(DiscountValueText, out var value) || value <= 0)
        {
            StatusMessage = IsSalePercentDiscount || IsItemPercentDiscount
                ? "Enter a percent greater than 0."
                : "Enter an amount greater than 0.";
            return;
        }

        if (IsSalePercentDiscount || IsItemPercentDiscount)
        {
            if (value > 100)
            {
                StatusMessage = "Percent cannot be more than 100.";
                return;
            }
        }

        if (IsItemDiscountMode && SelectedLine is null)
        {
            StatusMessage = "Tap a cart line, then apply the item discount.";
            return;
        }

        // When the gate returns false, the method stops with the cart and discounts untouched.
        if (!await AllowManualDiscountAsync(value))
            return;

        if (IsItemDiscountMode)
        {
            // The lock marks the line as manually discounted. ClearDiscount later unlocks it and
            // puts back the catalog discount.
            SelectedLine!.CatalogDiscountLocked = true;
            // A percent is taken of Gross and rounded to cents. An amount is capped at Gross, so a
            // line never goes below zero: 10% of 45.00 gives 4.50, and an amount of 60 on 45.00
            // gives 45.00.
            SelectedLine.LineDiscount = IsItemPercentDiscount
                ? Math.Round(SelectedLine.Gross * (value / 100m), 2)
                : Math.Min(SelectedLine.Gross, Math.Round(value, 2));
            // Recalc runs before the message so the totals shown already include the new line
            // discount.
            Recalc();
            StatusMessage = IsItemPercentDiscount
                ? $"{value:0.##}% off {SelectedLine.DisplayName}."
                : $"{SelectedLine.LineDiscount:C} off {SelectedLine.DisplayName}.";
            FinishDiscountApply();
            return;
        }

        // A sale-level manual discount replaces any coupon. Clearing the promo id keeps
        // PayTicketAsync from counting a coupon use for this sale.
        AppliedPromoName = string.Empty;
        PromoCode = string.Empty;
        _appliedPromoId = 0;
        _promoManual = true;
        // The base is the subtotal after line discounts, floored at zero. With Subtotal 100 and
        // line discounts 20, afterLines is 80, so 15% gives 12.00 and an amount of 90 is capped to
        // 80.
        var afterLines = Math.Max(0, Subtotal - LineDiscountTotal);
        TicketDiscount = IsSalePercentDiscount
            ? Math.Round(afterLines * (value / 100m), 2)
            : Math.Min(afterLines, Math.Round(value, 2));
        Recalc();
        StatusMessage = IsSalePercentDiscount
            ? $"{value:0.##}% off the sale."
            : $"{TicketDiscount:C} off the sale.";
        FinishDiscountApply();
    }

    /// <summary>Looks up the typed coupon code and applies it to the ticket.</summary>
    [RelayCommand]
    private async Task<bool> ApplyPromoAsync()
    {
        // The bool result tells ApplyDiscountAsync whether to close the panel. A blank code fails
        // without any lookup.
        if (string.IsNullOrWhiteSpace(PromoCode))
        {
            StatusMessage = "Enter a coupon code, or tap a live offer.";
            return false;
        }

        var promo = await _promos.GetByCodeAsync(PromoCode);
        if (promo is null)
        {
            StatusMessage = "Promotion code is not valid or is used up.";
            return false;
        }

        // A found promotion goes through the same ApplyOfferAsync path as a tapped live offer,
        // marked as manual.
        await ApplyOfferAsync(promo, manual: true);
        return true;
    }

    /// <summary>
    /// Closes the panel after a successful discount and shows the result as a toast.
    /// </summary>
    private void FinishDiscountApply()
    {
        // The message is read before the panel closes, so the toast repeats the result of the
        // apply step.
        var applied = StatusMessage;
        CloseDiscountPanel();
        if (!string.IsNullOrWhiteSpace(applied))
            _toast.Show(applied);
    }

    /// <summary>Coupon pill clicked — same as applying a typed code.</summary>
    [RelayCommand]
    private async Task ApplyLivePromoAsync(Promotion? promo)
    {
        // A null pill is ignored. Unlike the typed path, there is no success check here, so the
        // panel closes after every offer that is applied.
        if (promo is null)
            return;
        await ApplyOfferAsync(promo, manual: true);
        FinishDiscountApply();
    }

    [RelayCommand]
    private void ClearDiscount()
    {
        // Resets the ticket discount, the coupon and the redeemed loyalty points and money. Each
        // line is then unlocked: it goes back to its catalog discount when it has one
        // (CatalogOffEach > 0) and to no discount otherwise, so only manual item discounts are
        // lost.
        TicketDiscount = 0;
        PromoCode = string.Empty;
        AppliedPromoName = string.Empty;
        DiscountValueText = string.Empty;
        _appliedPromoId = 0;
        _promoManual = true;
        _redeemedPoints = 0;
        _redeemedMoney = 0;
        foreach (var line in Cart)
        {
            line.CatalogDiscountLocked = false;
            if (line.CatalogOffEach > 0)
                line.ApplyCatalogDiscount();
            else
                line.LineDiscount = 0;
        }
        Recalc();
        StatusMessage = "Discounts cleared.";
    }

    [RelayCommand]
    private void TenderExact()
    {
        // Current split due, not ticket total — earlier tenders already cover part of it.
        SetTendered(RemainingDue > 0 ? RemainingDue : AmountDue);
        Recalc();
    }

    [RelayCommand]
    private async Task AddTenderAsync()
    {
        // Recalc runs first so RemainingDue reflects the current cart and earlier tenders.
        // Anything at or below 0.001 counts as covered.
        Recalc();
        var need = RemainingDue;
        if (need <= 0.001m)
        {
            StatusMessage = "This ticket is already covered. Tap Pay.";
            return;
        }

        // Cash with a typed amount takes the smaller of that amount and what is due: with 50 due,
        // typing 20 adds 20 and typing 80 adds 50. Other methods ask for the whole remainder,
        // which BuildTenderAsync may lower for a gift card.
        var chunk = PayMethod == PaymentMethod.Cash && Tendered > 0
            ? Math.Min(Tendered, need)
            : need;
        var tender = await BuildTenderAsync(chunk);
        if (tender is null) return;

        // Adding a tender turns on the split view and clears the gift code, then presets Tendered
        // to the new remainder so the next tender defaults to the rest.
        Tenders.Add(tender);
        ShowSplitPay = true;
        GiftCardCode = string.Empty;
        SetTendered(RemainingDue);
        Recalc();
        StatusMessage = $"{tender.Label}. Left {RemainingDue:C}.";
    }

    [RelayCommand]
    private void RemoveTender(CheckoutTender? tender)
    {
        // After removal, Tendered is reset to the larger remainder so the pay box matches what is
        // still owed.
        if (tender is null) return;
        Tenders.Remove(tender);
        SetTendered(RemainingDue);
        Recalc();
    }

    [RelayCommand]
    private async Task SellGiftCardAsync()
    {
        if (!dalsaNo.Services.Subscription.SubscriptionUiGate.EnsureMutation("Sell")) return;

        var amount = await _pad.PromptAmountAsync(
            "Sell gift card",
            "Enter the gift card amount.");
        // A cancelled prompt (null) and zero or negative amounts add nothing.
        if (amount is null or <= 0) return;

        // The line rides on the open-item product, so its Id comes from there. The copy sold here
        // is non-taxable, priced at the entered amount, with a large stock number.
        var open = await EnsureOpenItemAsync();
        if (open is null) { StatusMessage = "Could not create a gift card line."; return; }

        var line = new CartLine
        {
            Product = new Product
            {
                Id = open.Id,
                Name = "Gift card",
                Sku = "GIFT",
                CloudId = "__OPEN_ITEM__",
                Price = amount.Value,
                Quantity = 999999,
                Taxable = false,
            },
            Quantity = 1m,
            UnitPrice = amount.Value,
        };
        // The new line becomes the selected line and the customer display focus, so a following
        // item discount or display update targets it.
        Cart.Add(line);
        SelectedLine = line;
        LastAddedName = $"Gift card {amount.Value:C}";
        _customerFocusLine = line;
        Recalc();
        StatusMessage = $"Gift card {amount.Value:C} on the ticket. Pay issues the code.";
    }

    /// <summary>
    /// Reprices every normal line for the current wholesale or retail setting.
    /// Manual, gift and kept-price lines are left alone.
    /// </summary>
    private void ApplyCustomerPricing()
    {
        // Manual, gift and kept-price lines are skipped. Every other line loses its price override
        // and is repriced, then NotifyLine refreshes its row.
        var toWholesale = IsWholesaleSale;
        foreach (var line in Cart.Where(l => !l.IsManual && !l.IsGift && !l.KeepTicketPrice))
        {
            line.PriceOverridden = false;
            line.Reprice(toWholesale);
            line.NotifyLine();
        }

        // Retail promo codes and manual retail discounts do not follow a wholesale ticket.
        if (toWholesale)
        {
            // Here _promoManual becomes false, unlike the manual reset paths, which set it to
            // true.
            TicketDiscount = 0;
            PromoCode = string.Empty;
            AppliedPromoName = string.Empty;
            _appliedPromoId = 0;
            _promoManual = false;
        }

        // Splits taken at the old prices are dropped.
        if (Tenders.Count > 0)
            Tenders = new ObservableCollection<CheckoutTender>();
        SetTendered(0);
        Recalc();

        // The owe suffix appears only when the customer's house balance is above 0.001.
        var owe = SelectedCustomer is { HouseBalance: > 0.001m }
            ? $" They owe {SelectedCustomer!.HouseBalance:C}."
            : string.Empty;

        if (toWholesale)
        {
            // Counts non-manual, non-gift lines with no wholesale price, kept-price lines
            // included. With three such lines, the note reads "3 items stayed at retail".
            var noWholesalePriceCount = Cart.Count(l => !l.IsManual && !l.IsGift
                                                 && l.Product.WholesalePrice <= 0);
            var retailNote = noWholesalePriceCount <= 0
                ? string.Empty
                : $" {noWholesalePriceCount} item{(noWholesalePriceCount == 1 ? "" : "s")} stayed at retail (no wholesale price).";
            StatusMessage = $"Ticket switched to wholesale · tax off · due {AmountDue:C}.{retailNote}{owe}";
            return;
        }

        // A wholesale-tier customer on a retail ticket gets the block reason from
        // WholesaleCheckout when there is one. Otherwise the customer gets the plain retail
        // message.
        if (SelectedCustomer?.Tier == CustomerTier.Wholesale)
        {
            var block = WholesaleCheckout.BlockReason(SelectedCustomer);
            StatusMessage = string.IsNullOrWhiteSpace(block)
                ? $"Retail prices on this ticket · due {AmountDue:C}.{owe}"
                : $"{block} Retail prices kept · due {AmountDue:C}.{owe}";
            return;
        }

        StatusMessage = SelectedCustomer is null
            ? $"Walk-in · retail prices · due {AmountDue:C}."
            : $"{SelectedCustomer.FullName} · retail prices · due {AmountDue:C}.{owe}";
    }

    /// <summary>Splits plus the rest the cashier still typed in — same math as the Pay button.</summary>
    private async Task<IReadOnlyList<CheckoutTender>?> CollectPaymentsAsync()
    {
        // Adds one last tender for whatever the splits leave unpaid. With AmountDue 100 and splits
        // of 60, due is 40: cash typed as 30 is refused, while cash typed as 50 adds a 40 tender
        // and the change is worked out later from Tendered.
        var payments = Tenders.ToList();
        var paid = payments.Sum(t => t.Amount);
        var due = Math.Round(AmountDue - paid, 2);
        if (due > 0.001m)
        {
            if (PayMethod == PaymentMethod.Cash && Tendered + 0.001m < due)
            {
                StatusMessage = "Cash is less than the amount still due. Type the rest, or tap Split for a smaller part.";
                return null;
            }

            var final = await BuildTenderAsync(due);
            if (final is null) return null;
            payments.Add(final);
        }

        var total = payments.Sum(t => t.Amount);
        // This catches a gift card that covers only part of the rest, because BuildTenderAsync may
        // return a smaller amount than was asked for.
        if (total + 0.001m < AmountDue)
        {
            StatusMessage = $"Paid {total:C}. Still due {AmountDue - total:C}. Tap Split on the next payment.";
            return null;
        }

        return payments;
    }

    private async Task<CheckoutTender?> BuildTenderAsync(decimal amount)
    {
        // Negative input is clamped to zero before rounding to cents, so it ends up rejected as an
        // empty amount.
        amount = Math.Round(Math.Max(0m, amount), 2);
        if (amount <= 0)
        {
            StatusMessage = "Enter an amount to add.";
            return null;
        }

        string? giftCode = null;
        string? note = null;

        if (PayMethod == PaymentMethod.StoreCredit)
        {
            if (SelectedCustomer is null)
            {
                StatusMessage = "Attach a customer to pay with store credit.";
                return null;
            }

            // Credit already used in earlier splits counts against the balance. With 25.00 of
            // credit and 20.00 already tendered, a new 10.00 tender is refused.
            var alreadyCredit = Tenders.Where(t => t.Method == PaymentMethod.StoreCredit).Sum(t => t.Amount);
            if (SelectedCustomer.StoreCredit + 0.001m < alreadyCredit + amount)
            {
                StatusMessage = $"Store credit is {SelectedCustomer.StoreCredit:C}.";
                return null;
            }
        }

        if (PayMethod == PaymentMethod.HouseAccount)
        {
            var vip = SelectedCustomer;
            // The message depends on which check failed: a missing customer first, then the tier,
            // and otherwise the phone requirement.
            if (!CheckoutPayments.CanChargeHouse(vip) || vip is null)
            {
                StatusMessage = vip is null
                    ? "Attach a VIP customer with a phone number to charge debit."
                    : vip.Tier != CustomerTier.Vip
                        ? "Only VIP customers can charge debit and owe us."
                        : "Add a phone number on this VIP before charging debit.";
                return null;
            }

            var alreadyDebit = Tenders.Where(t => t.Method == PaymentMethod.HouseAccount).Sum(t => t.Amount);
            // The limit is checked on the total debit this ticket would add, earlier house splits
            // included.
            if (HouseStatement.ExceedsLimit(vip, alreadyDebit + amount))
            {
                StatusMessage = HouseStatement.LimitMessage(vip, alreadyDebit + amount);
                return null;
            }

            // Charging the house is real debt to the store. Always confirm before the ticket changes.
            var ok = await _confirm.ConfirmAsync(
                "Charge VIP debit?",
                $"{vip.FullName} will owe {amount:C} on this tender. Balance after this tender: {vip.HouseBalance + alreadyDebit + amount:C}.",
                "Charge debit",
                "Cancel");
            if (!ok)
                return null;
        }

        // Without a stored card note, a paired reader blocks the tender until the reader approves.
        // With no reader, the note falls back to a plain card label, which is then kept for later
        // tenders.
        if (PayMethod == PaymentMethod.Card)
        {
            if (string.IsNullOrWhiteSpace(_cardNote))
            {
                if (_rails.HasCardReader)
                {
                    StatusMessage = "Charge the card on the reader. The receipt prints after it approves.";
                    return null;
                }

                _cardNote = "Credit card";
            }

            note = _cardNote;
        }

        if (PayMethod == PaymentMethod.GiftCard)
        {
            // The code is trimmed. Only an active card that is found can pay.
            var code = GiftCardCode.Trim();
            if (code.Length == 0)
            {
                StatusMessage = "Scan or type the gift card code.";
                return null;
            }

            var card = await _gifts.GetByCodeAsync(code);
            if (card is null || !card.IsActive)
            {
                StatusMessage = "Gift card not found.";
                return null;
            }

            // The match on the card code ignores case, so earlier splits on the same card count
            // even when the code was typed differently.
            var alreadyOnGift = Tenders
                .Where(t => t.Method == PaymentMethod.GiftCard
                            && string.Equals(t.GiftCardCode, card.Code, StringComparison.OrdinalIgnoreCase))
                .Sum(t => t.Amount);
            // Earlier splits on the same card already used part of its balance.
            var left = card.Balance - alreadyOnGift;
            // With a balance of 30 and 10 already used, 20 is left: a tender of 25 becomes 20, and
            // the rest stays due. With nothing left, the tender is refused.
            if (left + 0.001m < amount)
            {
                if (left <= 0)
                {
                    StatusMessage = $"Gift {card.Code} has {card.Balance:C} left.";
                    return null;
                }

                amount = left; // partial balance, rest due
            }

            giftCode = card.Code;
        }

        return new CheckoutTender
        {
            Method = PayMethod,
            Amount = amount,
            GiftCardCode = giftCode,
            Note = note,
        };
    }

    /// <summary>One-tap cash preset.</summary>
    [RelayCommand]
    private void TenderQuick(string? amount)
    {
        // The amount is parsed with the invariant culture, so a preset such as "20.00" reads the
        // same on any locale. Text that does not parse is ignored.
        if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            return;
        SetTendered(value);
        Recalc();
    }

    [RelayCommand]
    private async Task CheckoutAsync()
    {
        // Pay can take more than one tap. Card with a reader, cash, and phone pay each open the
        // pay panel and return on the first tap, and a later tap goes on to collect the payments.
        if (Cart.Count == 0)
        {
            StatusMessage = "Add items first.";
            return;
        }
        if (!dalsaNo.Services.Subscription.SubscriptionUiGate.EnsureMutation("Checkout"))
            return;
        // The saved reader settings decide, also for a recalled ticket whose pay panel never opened.
        _rails = PaymentRailsConfig.Parse((await _settings.GetAsync()).PaymentRailsJson);

        // With a card reader paired, the first tap opens the pay panel and waits for the reader.
        if (IsCardPay && string.IsNullOrWhiteSpace(_cardNote))
        {
            if (_rails.HasCardReader)
            {
                OpenPayPanel();
                StatusMessage = "Charge the card on the reader. The receipt prints after it approves.";
                return;
            }
            // No reader paired yet. Keep simple for the cashier.
            _cardNote = "Credit card";
        }

        // Cash opens the pay panel on the first tap so the cashier sees the change.
        if (IsCashPay && !IsPayPanelOpen)
        {
            OpenPayPanel();
            return;
        }

        // The customer scans from this same open panel, so avoid a second trip through the menu.
        if (IsPhonePay)
        {
            if (!IsPayPanelOpen) { OpenPayPanel(); return; }
            // Phone pay stops when no handle is saved for the chosen method.
            if (string.IsNullOrWhiteSpace(_rails.Handle(PayMethod)))
            {
                StatusMessage = $"Add a {CheckoutPayments.Name(PayMethod)} handle in Settings → Payments.";
                return;
            }
        }

        Recalc();

        // A null result means a message was already set. Nothing is saved in that case.
        var payments = await CollectPaymentsAsync();
        if (payments is null) return;

        // Failures inside PayTicketAsync are logged, and the till stays open. The sale may already
        // have been written before the failure.
        try
        {
            await PayTicketAsync(payments);
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Pay");
            StatusMessage = "Sale may already be saved. Use Reprint if paper did not come out. POS stayed open.";
        }
    }

    /// <summary>
    /// The order is built, stock is moved and the order is saved. After that come coupon use,
    /// supply hand-off, customer wallets and gift cards. Printing, the text message, the storefront
    /// update and the catalog refresh run last, each with its own error handling.
    /// </summary>
    private async Task PayTicketAsync(IReadOnlyList<CheckoutTender> payments)
    {
        var order = BuildOrder(OrderStatus.Paid, payments);

        // Change comes from the last cash tender. A split with no cash has none.
        var cash = payments.Where(p => p.Method == PaymentMethod.Cash).ToList();
        var cashTotal = cash.Sum(p => p.Amount);
        var lastCash = cash.Count > 0 ? cash[^1].Amount : 0m;
        var cashGiven = PayMethod == PaymentMethod.Cash && Tendered > lastCash
            ? cashTotal - lastCash + Tendered
            : cashTotal;
        order.Tendered = cashGiven > 0 ? cashGiven : AmountDue;
        // Exchange leftover is handed back together with the change.
        order.ChangeDue = Math.Max(0, cashGiven - cashTotal) + ExchangeLeftover;
        order.PaidAt = DateTime.Now;
        // A split ticket records the method of its first tender as the order's method.
        order.PaymentMethod = payments.Count > 0 ? payments[0].Method : PayMethod;
        // If the shelf check fails, nothing is saved and no stock moves.
        if (!await EnsureShelfForPayAsync())
            return;

        // Stock moves only for non-manual tracked products. Reserved quantity is passed into the
        // delta, so a zero delta is skipped. The product is read again after the adjustment to get
        // the true quantity, falling back to the old quantity plus the delta.
        foreach (var line in Cart.Where(l => !l.IsManual && StockInventory.Tracks(l.Product)))
        {
            var delta = WebPickupCart.SaleStockDelta(line.Quantity, line.ReservedQty);
            if (delta == 0) continue;
            var live = await _products.GetByIdAsync(line.Product.Id);
            if (live is null || !StockInventory.Tracks(live)) continue;
            await _products.AdjustQuantityAsync(live.Id, delta);
            var after = await _products.GetByIdAsync(live.Id);
            var qtyAfter = after?.Quantity ?? live.Quantity + delta;
            var qtyBefore = qtyAfter - delta;
            var exchangeFrom = _exchangeTicket;
            // The adjustment note names the new order number, and also names the old receipt for
            // an exchange sale.
            await _adjustments.AddAsync(new InventoryAdjustment
            {
                ProductId = live.Id,
                ProductSyncId = live.SyncId,
                EmployeeId = _auth.CurrentEmployee?.Id,
                Reason = InventoryReason.Sale,
                QuantityDelta = delta,
                QuantityAfter = qtyAfter,
                Note = string.IsNullOrWhiteSpace(exchangeFrom) ? order.OrderNumber : $"Exchange sale {order.OrderNumber} from {exchangeFrom}",
            });

            if (!string.IsNullOrWhiteSpace(exchangeFrom))
                await LogExchangeSaleAuditAsync(live, order.OrderNumber, exchangeFrom, qtyBefore, qtyAfter);
        }

        // Held tickets use the same draft row. Pay updates it, normal sales add a new one.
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

        // Count coupon use once the sale is actually in the books.
        if (_appliedPromoId > 0)
            await _promos.RecordUseAsync(_appliedPromoId);

        // A failed supply hand-off is logged and its message replaces the status. Payment still
        // carries on.
        if (_supplyOrderId is { } supplyOrderId)
        {
            try
            {
                var cloudId = (await _settings.GetAsync()).CloudSalonId ?? string.Empty;
                var pay = payments.Count == 1 ? payments[0].Method.ToString() : "Split";
                await _supplyHandoff.CompleteAsync(cloudId, supplyOrderId, order.Total, pay, _supplyLines);
            }
            catch (Exception ex)
            {
                CrashLogService.Write(ex, "Supply order hand-off");
                StatusMessage = ex.Message;
            }
        }

        // Update the customer's running totals so tier and last visit stay true.
        if (SelectedCustomer is not null)
        {
            // The lookup may be a detached copy, so always work from the tracked row.
            var tracked = await _customers.GetByIdAsync(SelectedCustomer.Id) ?? SelectedCustomer;
            // The visit count, last visit and lifetime spend are updated on the tracked row before
            // points are worked out from the total and tier.
            tracked.LastVisitUtc = DateTime.UtcNow;
            tracked.VisitCount += 1;
            tracked.LifetimeSpend += order.Total;
            await _customers.UpdateAsync(tracked);

            // Loyalty points earned and redeemed on this sale.
            var earned = LoyaltyRules.Earn(order.Total, tracked.Tier);
            if (earned > 0)
                await _customers.AdjustWalletAsync(tracked.Id, CustomerLedgerKind.Points,
                    earned, $"Earned on {order.OrderNumber}", _auth.CurrentEmployee?.Id, order.Id);
            // Redeemed points are taken off as a negative points entry tied to this order.
            if (_redeemedPoints > 0)
                await _customers.AdjustWalletAsync(tracked.Id, CustomerLedgerKind.Points,
                    -_redeemedPoints, $"Redeemed on {order.OrderNumber}", _auth.CurrentEmployee?.Id, order.Id);

            // Store credit tenders take credit off this card.
            foreach (var p in payments.Where(p => p.Method == PaymentMethod.StoreCredit))
                await _customers.AdjustWalletAsync(tracked.Id, CustomerLedgerKind.Credit,
                    -p.Amount, $"Paid {order.OrderNumber}", _auth.CurrentEmployee?.Id, order.Id);
            // House tender is a debit: it adds to what this card owes.
            foreach (var p in payments.Where(p => p.Method == PaymentMethod.HouseAccount))
                await _customers.AdjustWalletAsync(tracked.Id, CustomerLedgerKind.Debit,
                    p.Amount, $"House charge {order.OrderNumber}", _auth.CurrentEmployee?.Id, order.Id);

            // The customer is read again so the message below shows the house balance after the
            // debit entries.
            SelectedCustomer = await _customers.GetByIdAsync(tracked.Id) ?? tracked;
        }

        // Gift cards: a gift line creates one, a gift tender reduces the balance on one.
        var giftNotes = new List<string>();
        // Each gift line issues a new card for its line total, linked to the customer if there is
        // one and to the order.
        foreach (var line in Cart.Where(l => l.IsGift))
        {
            var card = await _gifts.IssueAsync(line.LineTotal,
                SelectedCustomer?.Id, order.Id);
            giftNotes.Add($"{card.Code} {card.IssuedAmount:C}");
        }
        // Each gift tender is redeemed against its card. A failed redeem adds its message to the
        // gift notes rather than stopping the sale.
        foreach (var p in payments.Where(p => p.Method == PaymentMethod.GiftCard && !string.IsNullOrWhiteSpace(p.GiftCardCode)))
        {
            var redeemed = await _gifts.RedeemAsync(p.GiftCardCode!, p.Amount, order.Id);
            if (!redeemed.Ok)
                giftNotes.Add(redeemed.Message); // shouldn't happen after the pre-check, but never hide it
        }

        RememberPaid(order);

        // The storefront number is read here, before the basket is reset at the end.
        var onlineNumber = _webPickupOrderNumber;
        var paidOnHouse = payments.Where(p => p.Method == PaymentMethod.HouseAccount).Sum(p => p.Amount);
        StatusMessage = paidOnHouse > 0 && SelectedCustomer is not null
            ? $"Charged {paidOnHouse:C} to {SelectedCustomer.FullName}'s debit. They now owe {SelectedCustomer.HouseBalance:C}."
            : $"Paid {order.Total:C}. Change {order.ChangeDue:C}.";
        if (giftNotes.Count > 0)
            StatusMessage += " Gift: " + string.Join(" · ", giftNotes) + ".";

        _display.PublishThankYou(order.Total, order.ChangeDue, order.OrderNumber);
        // The employee and customer are attached to the saved order so the receipt and text
        // message can show them.
        order.Employee = _auth.CurrentEmployee;
        order.Customer = SelectedCustomer;

        // Receipt goes out before the list changes. The sale already saved above.
        try
        {
            var printNote = await _receipts.PrintAfterCheckoutAsync(order);
            if (!string.IsNullOrWhiteSpace(printNote))
                StatusMessage = StatusMessage + " " + printNote;
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Print after Pay");
            StatusMessage += " Receipt did not print. Tap Reprint.";
        }

        // A short phone text for the customer. Failure never holds the till -
        // the sale is already saved and the paper already went.
        try
        {
            var sms = await _receiptSms.TrySendAsync(order, SelectedCustomer);
            if (!string.IsNullOrWhiteSpace(sms.Note))
                StatusMessage = StatusMessage + " " + sms.Note;
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "SMS receipt");
        }

        // A storefront order is marked paid after the sale. A failure never blocks the cashier.
        if (!string.IsNullOrWhiteSpace(onlineNumber))
        {
            try
            {
                var paid = await _storefront.MarkOnlinePaidAsync(onlineNumber);
                if (!paid.Ok)
                    StatusMessage = StatusMessage + " Online order still waiting: " + paid.Message;
            }
            catch (Exception ex)
            {
                CrashLogService.Write(ex, "Online order paid");
                StatusMessage += " Online order still waiting.";
            }
        }

        // The basket is reset after all printing and messaging. The catalog and held-ticket
        // refresh that follows can fail without undoing the sale.
        ResetBasket(false);
        try
        {
            _storefront.NotifyInventoryChanged();
            await LoadCatalogAsync();
            await LoadHeldAsync();
            await TryResumeLoneQuickSaleAsync();
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Catalog after Pay");
            StatusMessage += " Catalog refresh skipped.";
        }
    }

    /// <summary>Audit line: stock moved from an old receipt number onto this sale.</summary>
    private async Task LogExchangeSaleAuditAsync(
        Product product,
        string newReceipt,
        string oldReceipt,
        decimal qtyBefore,
        decimal qtyAfter)
    {
        // Audit errors are logged and swallowed, so a failed audit line never stops the stock loop
        // in PayTicketAsync.
        try
        {
            // The audit row falls back to the product name when there is no SKU.
            var sku = string.IsNullOrWhiteSpace(product.Sku) ? product.Name : product.Sku;
            await _audit.LogAsync(
                "StockExchanged",
                $"{product.Name} · Exchange sale {newReceipt} from {oldReceipt}{(string.IsNullOrWhiteSpace(_exchangeReason) ? string.Empty : " · " + _exchangeReason)} · qty {qtyBefore:0.##} → {qtyAfter:0.##}",
                _auth.CurrentEmployee?.Id,
                product.Id,
                sku,
                "Qty",
                qtyBefore.ToString("0.##"),
                qtyAfter.ToString("0.##"));
        }
        catch (Exception ex)
        {
            CrashLogService.Write(ex, "Exchange sale audit");
        }
    }

    /// <summary>
    /// Opens the returns panel on the reprint lookup.
    /// </summary>
    [RelayCommand]
    private async Task ReprintLastAsync()
    {
        // Other panels are closed so that only the Returns panel, in reprint mode, is open.
        IsManualPanelOpen = false;
        IsCustomerPanelOpen = false;
        IsDiscountPanelOpen = false;

        // Same Returns panel, opened for reprint.
        IsReprintLookup = true;
        IsReturnPanelOpen = true;
        // An empty search box is pre-filled with the attached customer's phone.
        if (string.IsNullOrWhiteSpace(ReturnLookupText))
            ReturnLookupText = SelectedCustomer?.Phone ?? string.Empty;
        ApplyReturnReasons(await _settings.GetAsync());
        await SearchReturnTicketsAsync();
        StatusMessage = "Pick a receipt to reprint. Search by phone, by dates, or both.";
    }

    /// <summary>
    /// Prints the newest paid receipt again right now.
    /// </summary>
    [RelayCommand]
    private async Task ReprintNewestAsync()
    {
        // When there is no paid order, it stops with a message. Otherwise the order is wrapped as
        // a ticket row and goes through the same reprint path as a picked receipt.
        var order = await ResolveLastPaidAsync();
        if (order is null)
        {
            StatusMessage = "No paid receipt to reprint yet.";
            return;
        }

        await ReprintTicketAsync(EmployeeTicketRow.From(order));
    }

    /// <summary>Day, week, or month shortcut for reprint.</summary>
    [RelayCommand]
    private async Task SetReceiptSpanAsync(string? days)
    {
        // Negative spans count as zero and text that does not parse gives 29. With "7", the search
        // runs from seven days before today up to today.
        var n = int.TryParse(days, out var d) ? Math.Max(0, d) : 29;
        ReceiptTo = DateTime.Today;
        ReceiptFrom = DateTime.Today.AddDays(-n);
        await SearchReturnTicketsAsync();
    }

    /// <summary>Opens the same Returns lookup.</summary>
    [RelayCommand]
    private async Task ReturnLastAsync()
    {
        // Return and reprint share one lookup. This opens it for a return.
        await OpenReturnLookupAsync();
    }
}
