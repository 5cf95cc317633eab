/*
 * Turns the sell page's cart, payment, customer, discount and exchange state (held in fields and
 * collections elsewhere in this partial class) into values and labels the page binds to. Nearly
 * every member is a computed getter with no cache, so each read uses current state, and the page
 * refreshes only when change notifications are raised for these names. Money flows in a chain:
 * subtotal less discounts gives taxable, tax is added for total, exchange credit lowers amount
 * due, recorded tenders lower remaining due, and change due adds cash over the remainder to any
 * exchange leftover. ChargeTax is the only setter here; it notifies and then calls Recalc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.ViewModels;

/// <summary>Everything the sell page binds to.</summary>
public partial class SellViewModel : dalsaNo.ViewModels.Base.ViewModelBase
{
    /// <summary>The open sale page, directly or inside the owner or cashier home.</summary>
    public static SellViewModel? FindOpenSale(object? view) => view switch
    {
        SellViewModel s => s,
        OwnerHomeViewModel o when o.Workspace is SellViewModel s => s,
        CashierHomeViewModel c when c.Workspace is SellViewModel s => s,
        _ => null
    };

    /// <summary>
    /// Returns true at once for an empty cart; otherwise the confirm dialog's answer is passed
    /// through, and the cart is left as is either way.
    /// </summary>
    public async Task<bool> ConfirmSwitchAwayAsync()
    {
        if (Cart.Count == 0) return true;
        // The count is of lines, not units, and n == 1 drops the plural "s".
        var n = CartLineCount;
        return await _confirm.ConfirmAsync("Products are in the cart",
            $"{n} line{(n == 1 ? "" : "s")} are still on this sale. Switch away? The cart stays until you clear it or finish checkout.",
            "Switch", "Stay");
    }

    public bool IsCartEmpty => Cart.Count == 0;
    /// <summary>
    /// True only when the cart has lines, the search text is not blank and no line matches it, so
    /// an empty cart never reads as a filter with no hits.
    /// </summary>
    public bool CartFilterEmpty => HasCart && !string.IsNullOrWhiteSpace(CartSearchText) &&
                                     !Cart.Any(l => l.MatchesSearch(CartSearchText!));

    public System.ComponentModel.ICollectionView CartView { get; }

    public bool IsCashPay => PayMethod is PaymentMethod.Cash;
    public bool IsCardPay => PayMethod is PaymentMethod.Card;
    /// <summary>Whole-ticket methods on the pad: Cash · Card · More.</summary>
    public bool CanPayCash => PayMethods.Contains(PaymentMethod.Cash);
    public bool CanPayCard => PayMethods.Contains(PaymentMethod.Card);
    public bool HasMorePayMethods => MorePayMethods.Count > 0;
    /// <summary>
    /// True when the chosen method is one of the extra methods rather than cash or card.
    /// </summary>
    public bool IsMorePaySelected => MorePayMethods.Contains(PayMethod);
    public bool ShowMorePayPanel => ShowMorePay && HasMorePayMethods;
    /// <summary>
    /// Once any tender is recorded the split panel stays visible even if ShowSplitPay is off.
    /// </summary>
    public bool ShowSplitPayPanel => ShowSplitPay || HasTenders;

    /// <summary>
    /// Checked in order: no extra methods gives "More", an open panel gives "Less", otherwise the
    /// chosen extra method is named, e.g. "More · " plus its name when one is selected.
    /// </summary>
    public string MorePayLabel => HasMorePayMethods ? (ShowMorePay ? "Less" : !IsMorePaySelected ? "More" : "More · " + CheckoutPayments.Name(PayMethod)) : "More";
    public string SplitPayLabel => HasTenders ? "Split · hide" : !ShowSplitPay ? "Split pay" : "Hide split";
    public bool IsGiftPay => PayMethod is PaymentMethod.GiftCard;
    public bool IsPhonePay => CheckoutPayments.IsPhonePay(PayMethod);
    /// <summary>
    /// The hint appears only while the pay panel is closed and the method is cash, card or a phone
    /// method.
    /// </summary>
    public bool ShowPayDrawerHint => !IsPayPanelOpen && (IsCashPay || IsCardPay || IsPhonePay);
    public bool ShowCashPayPanel => IsCashPay;
    public bool ShowCardPayPanel => IsCardPay;
    public bool ShowPhonePayPanel => IsPhonePay;
    public string PayPanelTitle => CheckoutPayments.Name(PayMethod);
    public string ChangeSpotlight => ChangeDue.ToString("C");
    public bool HasPayQr => PayQr is not null;
    public bool CanChargeCard => !IsCardBusy;
    /// <summary>
    /// Both the button text and the setup hint depend on whether the payment rails report a card
    /// reader.
    /// </summary>
    public string CardChargeLabel => _rails.HasCardReader ? "Charge card" : "Pay card";
    public string CardSetupHint => _rails.HasCardReader
        ? "The receipt prints after the reader approves the card."
        : "Stripe is not set up yet. Pay card prints the receipt and records this sale as a credit card.";
    public bool HasPayRecordHint => CheckoutPayments.IsRecordedPay(PayMethod) || PayMethod == PaymentMethod.HouseAccount || PayMethod == PaymentMethod.GiftCard;
    /// <summary>
    /// The house-account text embeds AmountDue and the customer name, so it changes as totals or
    /// the attached customer change; methods not listed give an empty string.
    /// </summary>
    public string PayRecordHint => PayMethod switch
    {
        PaymentMethod.Card => _rails.HasCardReader ? "Card opens the reader panel. The receipt prints after Stripe approves." : "Stripe is not set up yet. The receipt prints and the sale is recorded as a credit card.",
        PaymentMethod.Zelle => "Zelle shows a QR from Settings. Tap Payment received after you see the money.",
        PaymentMethod.CashApp => "Cash App shows a QR from Settings. Tap Payment received after you see the money.",
        PaymentMethod.Venmo => "Venmo shows a QR from Settings. Tap Payment received after you see the money.",
        PaymentMethod.HouseAccount => SelectedCustomer is not null
            ? $"{SelectedCustomer.FullName} will owe {AmountDue:C} instead of paying now. Collect later on Customers."
            : "Attach a VIP customer with a phone number to charge this ticket to their debit.",
        PaymentMethod.GiftCard => "Scan or type the gift card code, then tap Add pay or Pay.",
        _ => string.Empty
    };
    public bool HasMultipleImageMatches => ImageMatches.Count > 0;
    public string ScanLaneTitle => string.IsNullOrWhiteSpace(CashierName) ? "Scan to sale" : CashierName;
    public string CameraActionLabel => IsCameraOn ? "Stop cam" : "Camera";
    public bool IsImageSearch => !IsSkuSearch;
    /// <summary>
    /// The guide shows only in image-search mode with the camera on and no receipt scan running.
    /// </summary>
    public bool ShowBarcodeGuide => IsImageSearch && IsCameraOn && !IsScanningReceipt;
    public string CameraHint => "Aim a barcode, QR, or the product.";
    public string MatchPhotoLabel => IsMatchingPhoto ? "Matching…" : "Match";
    public string ScanReceiptActionLabel => IsScanningReceipt ? "Stop scan" : "Scan receipt";
    public bool HasSelectedCustomer => SelectedCustomer is not null;
    /// <summary>
    /// Balances of 0.001 or less count as nothing owed, so rounding dust does not flag a customer.
    /// </summary>
    public bool CustomerOwes => SelectedCustomer is { HouseBalance: > 0.001m };
    public string CustomerOwedHint => CustomerOwes ? $"Owes {SelectedCustomer!.HouseBalance:C}" : string.Empty;
    /// <summary>
    /// A null, zero or negative held id means no held ticket.
    /// </summary>
    public bool HasHeldTicket => _heldOrderId is > 0;
    /// <summary>
    /// Uses the held order number when present, otherwise falls back to "#" plus the id.
    /// </summary>
    public string HeldBanner => HasHeldTicket ? "Held · " + (_heldOrderNumber ?? $"#{_heldOrderId}") : "New sale";
    public string CustomerLabel => SelectedCustomer is null
        ? "Walk-in"
        : string.IsNullOrWhiteSpace(SelectedCustomer.Phone)
            ? SelectedCustomer.FullName
            : SelectedCustomer.FullName + " · " + SelectedCustomer.Phone;
    public string CustomerDrawerHint
    {
        get
        {
            if (SelectedCustomer is null) return "No customer on this sale. Search or save one.";
            // Wholesale customers get their own text: tax-exempt details when WholesaleCheckout
            // finds no block reason, otherwise the tier and that reason.
            if (SelectedCustomer.Tier == CustomerTier.Wholesale)
            {
                var block = WholesaleCheckout.BlockReason(SelectedCustomer);
                return string.IsNullOrWhiteSpace(block)
                    ? $"{SelectedCustomer.TierLabel}  ·  tax exempt  ·  {SelectedCustomer.TaxCertLabel}  ·  {SelectedCustomer.WalletLabel}"
                    : SelectedCustomer.TierLabel + "  ·  " + block;
            }
            // Other customers show whether they can be charged to VIP debit, or their last visit
            // when they cannot.
            return CheckoutPayments.CanChargeHouse(SelectedCustomer)
                ? SelectedCustomer.TierLabel + "  ·  " + SelectedCustomer.WalletLabel + "  ·  can charge VIP debit"
                : $"{SelectedCustomer.TierLabel}  ·  {SelectedCustomer.WalletLabel}  ·  {SelectedCustomer.LastVisitLabel}";
        }
    }
    /// <summary>
    /// A promo name wins; failing that, "Sale" is prefixed when any line carries its own discount;
    /// otherwise only the amount is shown.
    /// </summary>
    public string DiscountLabel => DiscountTotal > 0
        ? (string.IsNullOrWhiteSpace(AppliedPromoName) ? (LineDiscountTotal > 0 ? $"Sale {DiscountTotal:C}" : DiscountTotal.ToString("C")) : AppliedPromoName!)
        : "None";
    public string DiscountDrawerHint => DiscountTotal > 0
        ? $"Saving {DiscountTotal:C} on this ticket."
        : "No discount on this sale.";
    public string SelectedLineHint => SelectedLine is not null
        ? $"{SelectedLine.DisplayName} · {SelectedLine.Gross:C}"
        : "Tap a cart line first for item discounts.";
    public bool IsCouponDiscount => DiscountMode == SellDiscountMode.Coupon;
    public bool IsSalePercentDiscount => DiscountMode == SellDiscountMode.SalePercent;
    public bool IsSaleAmountDiscount => DiscountMode == SellDiscountMode.SaleAmount;
    public bool IsItemPercentDiscount => DiscountMode == SellDiscountMode.ItemPercent;
    public bool IsItemAmountDiscount => DiscountMode == SellDiscountMode.ItemAmount;
    public bool IsItemDiscountMode => IsItemPercentDiscount || IsItemAmountDiscount;
    public bool IsValueDiscountMode => !IsCouponDiscount;
    /// <summary>
    /// Both percent modes prompt for a percent; every other mode, coupon included, prompts for an
    /// amount.
    /// </summary>
    public string DiscountValuePrompt => DiscountMode is SellDiscountMode.SalePercent or SellDiscountMode.ItemPercent ? "Percent" : "Amount";
    public string DiscountApplyLabel => DiscountMode switch
    {
        SellDiscountMode.Coupon => "Apply coupon",
        SellDiscountMode.SalePercent => "Apply sale %",
        SellDiscountMode.SaleAmount => "Apply sale $",
        SellDiscountMode.ItemPercent => "Apply item %",
        _ => "Apply item $"
    };
    /// <summary>
    /// Each branch matches one pay method group; anything not cash, card or phone falls to the last
    /// text.
    /// </summary>
    public string TenderHint => IsCashPay
        ? "Type cash received, or tap Exact."
        : IsCardPay
            ? "Card is recorded on this ticket. Charge the card on your terminal."
            : IsPhonePay
                ? CheckoutPayments.Name(PayMethod) + " is recorded on this ticket. Confirm the transfer on your phone."
                : "Other tenders use the sale total.";

    #region Checkout totals

    /// <summary>Per-line <see cref="CartLine.LineDiscount"/> summed for the ticket.</summary>
    public decimal LineDiscountTotal => Cart.Sum(l => l.LineDiscount);

    /// <summary>
    /// Ticket discount, line discounts and redeemed money together,
    /// never below zero and never above the subtotal.
    /// </summary>
    public decimal DiscountTotal =>
        Math.Min(Subtotal, Math.Max(decimal.Zero, TicketDiscount + LineDiscountTotal + _redeemedMoney));

    /// <summary>What the till taxes — subtotal less every discount, and less gift and not-taxable lines (gifts never pay tax).</summary>
    public decimal Taxable =>
        Math.Max(0m, Subtotal - DiscountTotal - Cart.Where(l => l.IsGift || !l.Product.Taxable).Sum(l => l.LineTotal));

    /// <summary>
    /// Wholesale pricing can be toggled only for customers WholesaleCheckout accepts.
    /// </summary>
    public bool CanTogglePriceBook => WholesaleCheckout.CanApply(SelectedCustomer);
    /// <summary>
    /// The flag alone is not enough: dropping or changing the customer to one that fails CanApply
    /// returns the sale to retail without clearing _chargeWholesale.
    /// </summary>
    public bool IsWholesaleSale => _chargeWholesale && CanTogglePriceBook;
    public bool IsRetailPriceBook => !IsWholesaleSale;
    /// <summary>
    /// "needs tax cert" appears only for a wholesale-tier customer that CanApply rejects.
    /// </summary>
    public string PriceBookLabel => IsWholesaleSale
        ? "Wholesale · tax off"
        : CanTogglePriceBook
            ? "Retail prices"
            : SelectedCustomer is { Tier: CustomerTier.Wholesale }
                ? "Retail prices · needs tax cert"
                : "Retail prices";
    /// <summary>Wholesale clears the general rate automatically.</summary>
    public bool ChargeTax
    {
        get => _chargeTax;
        set
        {
            // Skipping equal values avoids repeat notifications and an extra Recalc.
            if (_chargeTax == value) return;
            _chargeTax = value;
            OnPropertyChanged(nameof(ChargeTax));
            OnPropertyChanged(nameof(TaxToggleLabel));
            // Recalc runs after the label notifications so totals follow the new tax setting.
            Recalc();
        }
    }

    public string TaxToggleLabel => ChargeTax ? "Tax on" : "Tax off";
    public string TaxLabel => IsWholesaleSale ? "Tax exempt" : ChargeTax ? "Tax" : "Tax off";
    /// <summary>
    /// Zero for wholesale or tax off. Otherwise Math.Round to 2 places rounds half to even: taxable
    /// 10.00 at rate 8.25 gives 0.825, which becomes 0.82.
    /// </summary>
    public decimal TaxTotal => IsWholesaleSale || !ChargeTax
        ? 0m
        : Math.Round(Taxable * (TaxRate / 100m), 2);
    /// <summary>
    /// For example, subtotal 50.00, discounts 5.00 and tax 3.71 give 48.71.
    /// </summary>
    public decimal Total => Subtotal - DiscountTotal + TaxTotal;

    public decimal ExchangeCredit => _exchangeCredit;
    /// <summary>What the till still takes after an exchange credit.</summary>
    public decimal AmountDue => Math.Max(0m, Total - _exchangeCredit);

    /// <summary>Sum of every tender already recorded for this ticket.</summary>
    public decimal PaidSoFar => Tenders.Sum(t => t.Amount);
    /// <summary>
    /// Floored at zero, so overpaying with tenders never yields a negative remainder.
    /// </summary>
    public decimal RemainingDue => Math.Max(0m, AmountDue - PaidSoFar);
    public bool HasTenders => Tenders.Count > 0;
    public string TendersLabel => HasTenders
        ? string.Join("  ·  ", Tenders.Select(t => t.Label))
        : "No split yet — Pay uses the method above for the full amount.";

    /// <summary>Leftover credit when the new items cost less than the returned ticket.</summary>
    public decimal ExchangeLeftover => Math.Max(0m, _exchangeCredit - Total);
    public bool HasExchangeCredit => _exchangeCredit > 0.001m;
    /// <summary>
    /// Example: credit 30.00 against a 20.00 total gives AmountDue 0 and ExchangeLeftover 10.00,
    /// and ChangeDue then adds that 10.00 to any cash handed over beyond the remainder.
    /// </summary>
    public string ExchangeBanner => HasExchangeCredit
        ? $"Exchange {_exchangeCredit:C} from {_exchangeTicket}. Collect {AmountDue:C}."
        : string.Empty;

    /// <summary>What's handed back, once all tenders are taken.</summary>
    public decimal ChangeDue => Math.Max(0m, Tendered - RemainingDue) + ExchangeLeftover;
    /// <summary>What is still due after split tenders, otherwise the whole amount due.</summary>
    public decimal PayPanelAmount => HasTenders && RemainingDue > 0 ? RemainingDue : AmountDue;
    /// <summary>
    /// Uses the same condition as PayPanelAmount, so the label always names the figure shown.
    /// </summary>
    public string PayPanelAmountLabel => HasTenders && RemainingDue > 0 ? "Still due" : "Amount due";
    /// <summary>
    /// Inline split appears only for a non-empty cart paid by a method other than cash, card or
    /// phone.
    /// </summary>
    public bool ShowInlineSplit => HasCart && IsCashPay is false && IsCardPay is false && IsPhonePay is false;

    /// <summary>
    /// Quantities may be fractional; their sum is rounded half to even before the cast, so 1.5 + 1
    /// = 2.5 counts as 2.
    /// </summary>
    public int CartCount => (int)Math.Round(Cart.Sum(l => l.Quantity));
    public int CartLineCount => Cart.Count;
    public bool HasCart => Cart.Count > 0;

    #endregion

    #region History + returns

    public bool HasCustomerMatches => CustomerMatches.Count > 0;
    public bool HasHeldTickets => HeldTickets.Count > 0;
    public bool HasPausedSales => PausedSales.Count > 0;
    public bool HasLivePromos => LivePromos.Count > 0;
    /// <summary>
    /// The count is read when the label is read, so it needs a notification when HeldTickets
    /// changes.
    /// </summary>
    public string HeldListLabel => $"Held ({HeldTickets.Count})";
    public bool HasReturnTickets => ReturnTickets.Count > 0;
    public bool HasReturnReasons => ReturnReasonRows.Count > 0;

    /// <summary>
    /// The same panel serves reprints and returns; IsReprintLookup switches the title, the return
    /// tools and the empty-list hint.
    /// </summary>
    public string ReceiptPanelTitle => IsReprintLookup ? "Reprint receipt" : "Return or exchange";
    public bool ShowReturnTools => !IsReprintLookup;
    public bool ShowReturnReasons => ShowReturnTools && HasReturnReasons;
    public string ReceiptEmptyHint => IsReprintLookup
        ? "No receipt in these dates. Type the customer phone, change the dates, or tap Last receipt."
        : "No receipt in these dates. Type the customer phone or receipt number, or widen the dates.";

    #endregion

    #region Catalogue

    /// <summary>
    /// Keeps only categories with positive ids and builds a new list on each read.
    /// </summary>
    public IReadOnlyList<ProductCategory> ManualCategories => CategoriesList.Where(c => c.Id > 0).ToList();
    public bool HasSubcategories => SubcategoryList.Count > 0;
    /// <summary>
    /// Sale shelves appear only in SKU search and only when subcategories exist.
    /// </summary>
    public bool ShowSaleShelves => IsSkuSearch && HasSubcategories;
    #endregion
}
