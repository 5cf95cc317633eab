/*
 * Runs the register's return, exchange and reprint flow, and also holds the shared cart upkeep:
 * basket reset, the tax switch, camera wiring, total refresh and offer application. The return
 * panel searches receipts by exact number and by text over a day range, and each listed ticket
 * carries lines whose return quantities the toggle, bump, cut and select-all commands adjust.
 * Return and Exchange both load the order afresh, need picked lines and a reason when reasons
 * exist, confirm, ask for a manager PIN, and then call the returns service. An exchange stores the
 * refunded amount and ticket in exchange fields so the current cart is paid down by it, while
 * ResetBasket clears those fields with every other per-sale value. Recalc raises change notices
 * for the derived totals, refreshes each cart line, restarts offer pricing and pushes the cart to
 * the customer display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SellViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task OpenReturnLookupAsync()
    {
        // The other drawers and reprint mode are shut so only the return panel shows;
        // IsReprintLookup being false also picks the return wording in the search hint.
        IsManualPanelOpen = false;
        IsCustomerPanelOpen = false;
        IsDiscountPanelOpen = false;
        IsReprintLookup = false;
        IsReturnPanelOpen = true;
        if (string.IsNullOrWhiteSpace(ReturnLookupText))
        {
            // Prefilled from the selected customer's phone, else the name, only when the box is
            // blank, so text the cashier already typed is kept.
            ReturnLookupText = SelectedCustomer?.Phone ?? SelectedCustomer?.FullName ?? string.Empty;
        }

        // Reasons are applied before the search and the status text so HasReturnReasons reflects
        // the current settings when the message is chosen.
        ApplyReturnReasons(await _settings.GetAsync());
        await SearchReturnTicketsAsync();
        StatusMessage = HasReturnReasons
            ? "Find the receipt, tap items, tap a reason, then Return or Exchange."
            : "Find the receipt by number, or by the phone on the account.";
    }

    [RelayCommand]
    private void CloseReturnPanel() => IsReturnPanelOpen = false;

    [RelayCommand]
    private async Task SearchReturnTicketsAsync()
    {
        // Only whole days count, and a reversed range is swapped rather than rejected.
        DateTime from = ReceiptFrom.Date;
        DateTime to = ReceiptTo.Date;
        if (from > to)
        {
            (from, to) = (to, from);
        }

        // The end day is made exclusive by adding one day: a range of Mar 1 to Mar 3 searches from
        // Mar 1 up to, but not including, Mar 4.
        DateTime toExclusive = to.AddDays(1);
        List<SaleOrder> hits = [];

        string query = (ReturnLookupText ?? string.Empty).Trim();
        // A query that is not a phone is first tried as an exact receipt number so that match
        // heads the list; a match whose Status is the enum's default value is left out.
        if (query.Length > 0 && !ReceiptSearch.IsPhoneQuery(query))
        {
            SaleOrder? exact = await _sales.GetByNumberAsync(query);
            if (exact != null && exact.Status != default)
            {
                hits.Add(exact);
            }
        }

        // The text search is capped at 80 rows, and rows whose Id is already in the list from the
        // exact match are skipped.
        foreach (SaleOrder row in await _sales.SearchReceiptsAsync(from, toExclusive, query, 80))
        {
            if (hits.All(h => h.Id != row.Id))
            {
                hits.Add(row);
            }
        }

        ReturnTickets = new ObservableCollection<EmployeeTicketRow>(
            hits.Select(EmployeeTicketRow.From));
        // Raised by hand after ReturnTickets is replaced, since the flag is derived from that
        // list.
        OnPropertyChanged(nameof(HasReturnTickets));
        string range = $"{from:MMM d} – {to:MMM d}";
        ReturnLookupHint = ReturnTickets.Count == 0
            ? $"No receipt from {range}. Try the phone, a receipt number, or a wider date range."
            : IsReprintLookup
                ? $"{ReturnTickets.Count} receipt(s) from {range}. Tap Reprint on the one you need."
                : $"{ReturnTickets.Count} receipt(s) from {range}. Tap the items, then Return or Exchange.";
    }

    [RelayCommand]
    private async Task ReprintTicketAsync(EmployeeTicketRow? row)
    {
        // With no row this falls back to the last paid receipt, so Reprint without a pick prints
        // the most recent sale.
        SaleOrder? order = await ResolveTicketAsync(row);
        if (order == null)
        {
            StatusMessage = "Pick a receipt first.";
            return;
        }

        SalonSettings settings = await _settings.GetAsync();
        StatusMessage = _receipts.Print(order, settings);
        // The panel closes after printing; the status keeps whatever text Print returned.
        CloseReturnPanel();
    }

    [RelayCommand]
    private async Task ReturnTicketAsync(EmployeeTicketRow? row)
    {
        SaleOrder? order = await ResolveTicketAsync(row);
        if (order == null)
        {
            StatusMessage = "Pick a receipt first.";
            return;
        }

        // Picks come only from the row's selected lines; with no row the list is empty and the
        // command stops at the prompt below.
        IReadOnlyList<ReturnLinePick> picks = row?.SelectedPicks() ?? Array.Empty<ReturnLinePick>();
        if (picks.Count == 0)
        {
            StatusMessage = "Tap the items on this receipt to return.";
            return;
        }
        // This gate fails only when reasons exist and none is selected.
        if (!RequireReturnReason())
        {
            return;
        }

        // The refunded or voided check happens inside CompleteReturnAsync, after the picks and
        // reason are known.
        await CompleteReturnAsync(order, picks, row);
    }

    [RelayCommand]
    private async Task ExchangeTicketAsync(EmployeeTicketRow? row)
    {
        SaleOrder? order = await ResolveTicketAsync(row);
        if (order == null)
        {
            StatusMessage = "Pick a receipt first.";
            return;
        }

        // A refunded or voided order is turned away before its lines are looked at.
        if (order.Status == OrderStatus.Refunded || order.Status == OrderStatus.Voided)
        {
            StatusMessage = $"{order.OrderNumber} is already {order.Status}.";
            return;
        }

        IReadOnlyList<ReturnLinePick> picks = row?.SelectedPicks() ?? Array.Empty<ReturnLinePick>();
        if (picks.Count == 0)
        {
            StatusMessage = "Tap the items on this receipt to exchange.";
            return;
        }
        if (!RequireReturnReason())
        {
            return;
        }

        // The confirm text names the customer, falls back to the phone, and says walk-in when the
        // order has no customer.
        string who = !string.IsNullOrWhiteSpace(order.Customer?.FullName)
            ? order.Customer.FullName
            : order.Customer?.Phone ?? "walk-in";
        string parts = row == null ? $"{picks.Count} item(s)" : string.Join(", ",
            row.Lines.Where(l => l.IsSelected).Select(l => $"{l.QtyLabel}× {l.Name}"));
        // The credit shown is the row's selected credit, or 0 when there is no row.
        decimal credit = row?.SelectedCredit ?? 0;
        string reason = CurrentReturnReason();
        string reasonNote = string.IsNullOrWhiteSpace(reason) ? string.Empty : $" Reason: {reason}.";
        // Confirmation comes before the manager PIN, and nothing is sent to the returns service if
        // either is declined.
        if (!await _confirm.ConfirmAsync(
                "Exchange selected items",
                $"Put {parts} from {order.OrderNumber} ({who}) back into inventory, then credit {credit:C} on this cart.{reasonNote} Add the new items — Pay takes those off the shelf.",
                "Exchange", "Keep sale"))
        {
            return;
        }

        if (!await _manager.TryAsync("Manager PIN to exchange this ticket."))
        {
            return;
        }

        (bool ok, string message, decimal refunded) = await _returns.ReturnAsync(
            order, addStoreCredit: false, exchange: true, picks, CurrentReturnReason());
        // On failure the service message is shown and the cart is left as it was.
        if (!ok)
        {
            StatusMessage = message;
            return;
        }

        // The stored credit is the amount the service reports as refunded, not the preview; ticket
        // and reason are kept for the sale now being built until ResetBasket clears them.
        _exchangeCredit = refunded;
        _exchangeTicket = order.OrderNumber;
        _exchangeReason = CurrentReturnReason();
        if (order.Customer != null)
        {
            // The exchange customer carries over to the new cart when the order has one.
            SelectedCustomer = order.Customer;
        }

        CloseReturnPanel();
        // Tender goes back to 0 and totals are refreshed before the status line so AmountDue
        // already reflects the credit.
        SetTendered(0);
        Recalc();
        StatusMessage = $"{message} Credit {_exchangeCredit:C}. Add the new items, then Pay. Due {AmountDue:C}.";
        // The catalog is reloaded after the returned items are put back into inventory.
        await LoadCatalogAsync();
    }

    [RelayCommand]
    private void ScanReturnReceipt()
    {
        // The command toggles: a second tap while scanning closes the scan.
        if (IsScanningReceipt)
        {
            IsScanningReceipt = false;
            StatusMessage = "Scan closed. Type a receipt number or phone.";
            return;
        }

        _ = DesktopCameraAccess.TryEnableForThisApp(out _);
        // IsScanningReceipt is set before StartCamera, which then skips starting the image watch
        // used for product scanning.
        IsScanningReceipt = true;
        StartCamera();
        CameraPreview = _camera.Preview;
        // The no-camera text is used only when there is no camera and none is still opening;
        // otherwise the live state or the camera's own status is shown.
        if (!HasCamera && !_camera.IsBusy)
        {
            CameraStatus = "No camera. Type the receipt number, or use a USB scanner.";
        }
        else
        {
            CameraStatus = _camera.IsRunning
                ? "Hold the receipt QR or barcode in this frame."
                : string.IsNullOrEmpty(_camera.Status) ? "Opening camera…" : _camera.Status;
        }

        StatusMessage = CameraStatus;
    }

    [RelayCommand]
    private void PickReturnReason(SellReturnReasonRow? row)
    {
        if (row == null)
        {
            return;
        }

        foreach (SellReturnReasonRow each in ReturnReasonRows)
        {
            // Selection is single-choice, matched by reference, so picking one reason clears the
            // rest.
            each.IsSelected = ReferenceEquals(each, row);
        }

        StatusMessage = $"Reason: {row.Name}.";
    }

    private bool RequireReturnReason()
    {
        // When no reasons are set up the gate always passes.
        if (!HasReturnReasons || ReturnReasonRows.Any(r => r.IsSelected))
        {
            return true;
        }

        StatusMessage = "Tap a reason first.";
        return false;
    }

    private string? CurrentReturnReason()
    {
        string reason = ReturnReasons.Normalize(ReturnReasonRows.FirstOrDefault(r => r.IsSelected)?.Name);
        // An empty normalized reason becomes null, so the returns service gets null rather than an
        // empty string.
        return reason.Length != 0 ? reason : null;
    }

    [RelayCommand]
    private void ToggleReturnLine(ReturnLineRow? line)
    {
        if (line == null)
        {
            return;
        }

        line.IsSelected = !line.IsSelected;
        // Ticking a line with no quantity set returns its whole remaining quantity; unticking
        // leaves ReturnQty as it was.
        if (line.IsSelected && line.ReturnQty <= 0)
        {
            line.ReturnQty = line.RemainingQty;
        }
    }

    [RelayCommand]
    private void BumpReturnLineQty(ReturnLineRow? line)
    {
        if (line == null)
        {
            return;
        }

        // The first tap sets 1, later taps add 1, never past RemainingQty. Example: remaining 3,
        // qty 3, another tap stays 3. The qty is set before the tick, so the tick keeps it.
        line.ReturnQty = Math.Min(line.RemainingQty, line.ReturnQty <= 0 ? 1 : line.ReturnQty + 1);
        line.IsSelected = true;
    }

    [RelayCommand]
    private void CutReturnLineQty(ReturnLineRow? line)
    {
        if (line == null)
        {
            return;
        }

        // At 1 or below the line is dropped entirely: qty 2 cut once stays ticked at 1, qty 1 cut
        // once becomes unticked at 0.
        if (line.ReturnQty <= 1)
        {
            line.IsSelected = false;
            line.ReturnQty = 0;
            return;
        }

        line.IsSelected = true;
        line.ReturnQty = Math.Max(1, line.ReturnQty - 1);
    }

    [RelayCommand]
    private void SelectAllReturnLines(EmployeeTicketRow? row)
    {
        if (row == null)
        {
            return;
        }

        foreach (ReturnLineRow line in row.Lines)
        {
            // Every line is set to its full remaining quantity and ticked, including lines already
            // ticked with a smaller amount.
            line.ReturnQty = line.RemainingQty;
            line.IsSelected = true;
        }
    }

    /// <summary>Confirm, manager PIN, store credit ask, then push the items back on the shelf.</summary>
    private async Task CompleteReturnAsync(SaleOrder order, IReadOnlyList<ReturnLinePick> picks, EmployeeTicketRow? row)
    {
        // Checked here as well because ReturnTicketAsync reaches this point without testing the
        // status.
        if (order.Status == OrderStatus.Refunded || order.Status == OrderStatus.Voided)
        {
            StatusMessage = $"{order.OrderNumber} is already {order.Status}.";
            return;
        }

        string who = !string.IsNullOrWhiteSpace(order.Customer?.FullName)
            ? order.Customer.FullName
            : order.Customer?.Phone ?? "walk-in";
        string parts = row == null ? $"{picks.Count} item(s)" : string.Join(", ",
            row.Lines.Where(l => l.IsSelected).Select(l => $"{l.QtyLabel}× {l.Name}"));
        // With no row the preview falls back to the whole order total.
        decimal creditPreview = row?.SelectedCredit ?? order.Total;
        string reason = CurrentReturnReason();
        string reasonNote = string.IsNullOrWhiteSpace(reason) ? string.Empty : $" Reason: {reason}.";
        if (!await _confirm.ConfirmAsync(
                "Return selected items",
                $"Return {parts} from {order.OrderNumber} ({who}) for {creditPreview:C} and put those catalog items back into inventory?{reasonNote}",
                "Return", "Keep sale"))
        {
            return;
        }

        if (!await _manager.TryAsync("Manager PIN to return this ticket."))
        {
            return;
        }

        bool addStoreCredit = false;
        // Store credit is offered only for a receipt tied to a customer (CustomerId above zero)
        // and a positive preview; otherwise addStoreCredit stays false.
        if (order.CustomerId is > 0 && creditPreview > 0)
        {
            addStoreCredit = await _confirm.ConfirmAsync(
                "Store credit?",
                $"Add {creditPreview:C} store credit to this customer account? Use No if you already handed cash back.",
                "Add credit", "No credit");
        }

        (bool ok, string message, _) = await _returns.ReturnAsync(
            order, addStoreCredit, exchange: false, picks, CurrentReturnReason());
        if (!ok)
        {
            StatusMessage = message;
            return;
        }

        // The returned order becomes the pinned last receipt, so a later Reprint without a pick
        // reaches it.
        RememberPaid(order);
        CloseReturnPanel();
        StatusMessage = message;
        await LoadCatalogAsync();
    }

    private async Task<SaleOrder?> ResolveTicketAsync(EmployeeTicketRow? row)
    {
        if (row == null)
        {
            return await ResolveLastPaidAsync();
        }

        // The stored order is reloaded by Id for current status; the copy held on the row is used
        // only if that lookup finds nothing.
        return await _sales.GetByIdAsync(row.Id) ?? row.Order;
    }

    private void RememberPaid(SaleOrder order)
    {
        LastPaidOrderId = order.Id;
        // Only an order with a saved Id above zero counts as a last ticket.
        HasLastTicket = order.Id > 0;
        LastReceipt = $"{order.OrderNumber}  {order.Total:C}  {CheckoutPayments.Name(order.PaymentMethod)}";
    }

    private async Task RememberLastPaidAsync()
    {
        SaleOrder? order = await _sales.GetLastPaidAsync();
        if (order == null)
        {
            // With no paid order the pin is cleared, so ResolveLastPaidAsync falls straight to the
            // latest paid lookup.
            LastPaidOrderId = 0;
            HasLastTicket = false;
            return;
        }

        RememberPaid(order);
    }

    private async Task<SaleOrder?> ResolveLastPaidAsync()
    {
        // The pinned order wins; if it is unset or no longer found, the newest paid order is used.
        if (LastPaidOrderId > 0)
        {
            SaleOrder? pinned = await _sales.GetByIdAsync(LastPaidOrderId);
            if (pinned != null)
            {
                return pinned;
            }
        }

        return await _sales.GetLastPaidAsync();
    }

    [RelayCommand]
    private async Task ToggleTaxAsync()
    {
        // The switch flips before saving; if the save throws, ChargeTax keeps its new value and
        // only the message reports it.
        ChargeTax = !ChargeTax;
        StatusMessage = IsWholesaleSale
            ? "Wholesale stays tax exempt. Retail sales on this register follow this switch."
            : ChargeTax
                ? $"Tax is on at {TaxRate:0.##}% for this register."
                : "Tax is off on this register.";

        try
        {
            await _settings.SaveChargeTaxAsync(ChargeTax);
        }
        catch
        {
            StatusMessage = "The tax switch did not save. Try it again.";
        }
    }

    private async Task ReloadTaxFromSettingsAsync()
    {
        // Only one reload runs at a time: a call made while another is in flight returns at once.
        if (Interlocked.Exchange(ref _taxReload, 1) == 1)
        {
            return;
        }

        try
        {
            SalonSettings settings = await _settings.GetAsync();
            decimal rate = settings.TaxRatePercent;
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, or when already on the UI thread, the rate is applied directly;
            // otherwise the change is marshalled to the UI thread.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ApplySyncedTaxRate(rate);
            }
            else
            {
                await dispatcher.InvokeAsync(() => ApplySyncedTaxRate(rate));
            }
        }
        catch
        {
            // Keep the rate already on screen.
        }
        finally
        {
            // Cleared in finally so a failed reload does not block every later one.
            Interlocked.Exchange(ref _taxReload, 0);
        }
    }

    private void ApplySyncedTaxRate(decimal rate)
    {
        // Only a changed rate is assigned, so an unchanged reload causes no property change.
        if (TaxRate != rate)
        {
            TaxRate = rate;
        }
    }

    [RelayCommand]
    private async Task ClearCartAsync()
    {
        // Clearing is refused while a card payment is in progress on the reader.
        if (IsCardBusy)
        {
            StatusMessage = "Finish or cancel the card on the reader before clearing the cart.";
            return;
        }

        // A paused sale is voided in storage after confirmation; existing notes are kept and a
        // default note is written only when none exists.
        if (_heldOrderId is > 0)
        {
            if (!await _confirm.ConfirmAsync(
                    "Cancel this paused sale?",
                    "This ticket leaves the resume list. Stock was never taken. The next scan starts a new sale.",
                    "Cancel sale", "Keep"))
            {
                return;
            }

            SaleOrder? held = await _sales.GetByIdAsync(_heldOrderId.Value);
            if (held != null)
            {
                held.Status = OrderStatus.Voided;
                if (string.IsNullOrWhiteSpace(held.Notes))
                {
                    held.Notes = "Canceled from the cart";
                }

                await _sales.UpdateAsync(held);
            }

            // The paused sale also leaves the quick-sale set.
            _quickSaleIds.Remove(_heldOrderId.Value);
            // Passing false drops the held order link too, so the next scan starts a new sale.
            ResetBasket(false);
            StatusMessage = "Paused sale canceled. Ready for a new sale.";
            await LoadHeldAsync();
            ReadySkuInput(true);
            return;
        }

        ResetBasket(false);
        StatusMessage = "Cart cleared.";
        ReadySkuInput(true);
    }

    public void PrepareFromScan(Employee employee, string message) => EnterScanLane(employee, message);

    /// <summary>
    /// keepHeld defaults to true, keeping the paused-sale link; only an explicit false clears it.
    /// </summary>
    private void ResetBasket(bool keepHeld = true)
    {
        Cart.Clear();
        // Tenders gets a new collection instead of being cleared in place.
        Tenders = new ObservableCollection<CheckoutTender>();
        GiftCardCode = string.Empty;
        SelectedLine = null;
        CartSearchText = string.Empty;
        PromoCode = string.Empty;
        AppliedPromoName = string.Empty;
        TicketDiscount = 0;
        _supplyOrderId = null;
        _supplyLines = new List<SupplyHandoffLine>();
        DiscountValueText = string.Empty;
        _appliedPromoId = 0;
        _promoManual = false;
        _redeemedPoints = 0;
        _redeemedMoney = 0;
        _exchangeCredit = 0;
        _exchangeTicket = null;
        _exchangeReason = null;
        _webPickupNote = null;
        _webPickupOrderNumber = null;
        _chargeWholesale = false;
        ShowMorePay = false;
        ShowSplitPay = false;
        DiscountMode = SellDiscountMode.Coupon;
        IsDiscountPanelOpen = false;
        SetTendered(0);
        LastAddedName = string.Empty;
        _customerFocusLine = null;
        IsLineEditorOpen = false;
        IsManualPanelOpen = false;
        IsCustomerPanelOpen = false;
        _cardNote = null;
        // The pay panel closes only if it is open.
        if (IsPayPanelOpen)
        {
            ClosePayPanel();
        }

        ClearManualFields();
        // The flag is raised only while the customer fields are blanked and lowered right after.
        _suppressCustomerLookup = true;
        // Dropping the customer writes its pricing note; what Pay or Hold said stays on show.
        var said = StatusMessage;
        SelectedCustomer = null;
        StatusMessage = said;
        CustomerSearch = string.Empty;
        NewCustomerPhone = string.Empty;
        CustomerMatches = new ObservableCollection<Customer>();
        _suppressCustomerLookup = false;
        if (!keepHeld)
        {
            _heldOrderId = null;
            _heldOrderNumber = null;
        }

        // Held state and totals are refreshed last, after every field above has been reset.
        NotifyHeld();
        Recalc();
    }

    private void StartCamera()
    {
        // The camera is started only if it isn't already running, and a camera still starting
        // counts as on.
        HasCamera = _camera.HasCamera;
        AttachCamera();
        _camera.SetPreviewEnabled(true);
        if (!_camera.IsRunning)
        {
            _camera.Start();
        }

        IsCameraOn = _camera.IsRunning || _camera.IsBusy;
        CameraPreview = _camera.Preview;
        FlashOn = _camera.FlashOn;
        CameraStatus = !HasCamera
            ? "No camera. Type a SKU or tap a product."
            : string.IsNullOrEmpty(_camera.Status) ? "Hold a barcode in the frame." : _camera.Status;
        IsScanLane = true;
        // The image watch runs only for plain product scanning, not during SKU search, receipt
        // scanning or the return panel.
        if (!IsSkuSearch && !IsScanningReceipt && !IsReturnPanelOpen)
        {
            StartImageWatch();
        }
    }

    private void StopCamera()
    {
        StopImageWatch();
        DetachCamera();
        // Stop is called only while the camera reports busy; the fields below are reset either
        // way.
        if (_camera.IsBusy)
        {
            _camera.Stop();
        }

        IsCameraOn = false;
        FlashOn = false;
        CameraPreview = null;
        CameraStatus = "USB scanner is ready. Tap Camera when you need the webcam.";
    }

    private void AttachCamera()
    {
        // Each handler is removed before being added, so repeated attaches leave exactly one
        // subscription per event.
        _camera.PreviewUpdated -= OnPreview;
        _camera.CodeDetected -= OnCodeDetected;
        _camera.StatusChanged -= OnCameraStatus;
        _camera.PreviewUpdated += OnPreview;
        _camera.CodeDetected += OnCodeDetected;
        _camera.StatusChanged += OnCameraStatus;
    }

    private void DetachCamera()
    {
        _camera.PreviewUpdated -= OnPreview;
        _camera.CodeDetected -= OnCodeDetected;
        _camera.StatusChanged -= OnCameraStatus;
    }

    private void Recalc()
    {
        // Every derived total and label is announced at once, so any cart, tender, discount or tax
        // change needs only this one call.
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(Taxable));
        OnPropertyChanged(nameof(TaxTotal));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(AmountDue));
        OnPropertyChanged(nameof(ChangeDue));
        OnPropertyChanged(nameof(HasExchangeCredit));
        OnPropertyChanged(nameof(ExchangeBanner));
        OnPropertyChanged(nameof(ExchangeCredit));
        OnPropertyChanged(nameof(CartCount));
        OnPropertyChanged(nameof(CartLineCount));
        OnPropertyChanged(nameof(HasCart));
        OnPropertyChanged(nameof(ShowInlineSplit));
        OnPropertyChanged(nameof(IsCartEmpty));
        OnPropertyChanged(nameof(CartFilterEmpty));
        OnPropertyChanged(nameof(LineDiscountTotal));
        OnPropertyChanged(nameof(DiscountTotal));
        OnPropertyChanged(nameof(DiscountLabel));
        OnPropertyChanged(nameof(DiscountDrawerHint));
        OnPropertyChanged(nameof(SelectedLineHint));
        OnPropertyChanged(nameof(PayRecordHint));
        OnPropertyChanged(nameof(HasPayRecordHint));
        OnPropertyChanged(nameof(IsWholesaleSale));
        OnPropertyChanged(nameof(IsRetailPriceBook));
        OnPropertyChanged(nameof(CanTogglePriceBook));
        OnPropertyChanged(nameof(PriceBookLabel));
        OnPropertyChanged(nameof(TaxLabel));
        OnPropertyChanged(nameof(TaxToggleLabel));
        OnPropertyChanged(nameof(PaidSoFar));
        OnPropertyChanged(nameof(RemainingDue));
        OnPropertyChanged(nameof(HasTenders));
        OnPropertyChanged(nameof(TendersLabel));
        OnPropertyChanged(nameof(PayPanelAmount));
        OnPropertyChanged(nameof(PayPanelAmountLabel));
        OnPropertyChanged(nameof(ChangeSpotlight));
        OnPropertyChanged(nameof(ShowSplitPayPanel));
        OnPropertyChanged(nameof(SplitPayLabel));
        OnPropertyChanged(nameof(IsGiftPay));
        OnPropertyChanged(nameof(CustomerDrawerHint));

        // Each line is told to refresh its own bound values as well.
        foreach (CartLine line in Cart)
        {
            line.NotifyLine();
        }

        // Skipped while the flag is set, so a promo recompute that is already running is not
        // started again from here; the task is not awaited.
        if (!_recomputingPromo)
        {
            RecomputePromoAsync();
        }

        PublishCustomerDisplay();
        // An emptied cart closes the pay panel; otherwise an open panel is repainted with the new
        // figures.
        if (!HasCart && IsPayPanelOpen)
        {
            ClosePayPanel();
        }
        else if (IsPayPanelOpen)
        {
            PaintPayFace();
        }

        bool hasLines = Cart.Count > 0;
        // SKU input is readied only when the cart goes from having lines to empty: 2 lines then 0
        // triggers it once, and a later Recalc with 0 does not.
        if (!hasLines && _cartHasLines)
        {
            ReadySkuInput(true);
        }

        _cartHasLines = hasLines;
    }

    private void PublishCustomerDisplay()
    {
        CartLine? focus = _customerFocusLine;
        var lines = Cart.Select(l => new CustomerCartLine
        {
            Name = l.DisplayName,
            Detail = CartLineDetail(l),
            Qty = $"Qty {CartLine.FormatQty(l.Quantity)}  ·  {l.UnitPrice:C} each",
            Amount = l.LineTotal.ToString("C"),
            ImagePath = l.ImagePath,
            Quantity = l.Quantity,
            IsJustAdded = ReferenceEquals(l, focus)
        }).ToList();
        // The just-added line is moved to the top; the others keep their cart order.
        if (lines.Any(l => l.IsJustAdded))
        {
            lines = lines.Where(l => l.IsJustAdded).Concat(lines.Where(l => !l.IsJustAdded)).ToList();
        }

        // The frame carries the current totals and promo name along with the lines.
        _display.PublishSale(new CustomerSaleFrame
        {
            HasCart = Cart.Count > 0,
            Lines = lines,
            Subtotal = Subtotal,
            Discount = DiscountTotal,
            Tax = TaxTotal,
            Total = Total,
            PromoName = AppliedPromoName
        });
    }

    private async Task LoadLivePromosAsync()
    {
        IReadOnlyList<Promotion> promos = await _promos.GetActiveAsync();
        LivePromos = new ObservableCollection<Promotion>(promos);
        // Raised by hand after LivePromos is replaced.
        OnPropertyChanged(nameof(HasLivePromos));
    }

    private async Task ApplyOfferAsync(Promotion promo, bool manual)
    {
        // Manual flag, offer Id and code are set before pricing so Recalc and later saves see this
        // offer.
        _promoManual = manual;
        _appliedPromoId = promo.Id;
        // The offer's own code, or none, so an earlier offer's code isn't saved with this one.
        PromoCode = promo.Code ?? string.Empty;

        // The label uses the name, then the code, then the word Offer.
        AppliedPromoName = !string.IsNullOrWhiteSpace(promo.Name) ? promo.Name : promo.Code ?? "Offer";
        IReadOnlyList<PromoLine> lines = CartOfferLines();
        // The discount base is the subtotal after line discounts, floored at zero: subtotal 50
        // with 60 off on lines prices the offer on 0.
        decimal discount = PromotionOffer.Compute(promo, Math.Max(0m, Subtotal - LineDiscountTotal), lines);
        TicketDiscount = discount;
        // Totals refresh before the message so the shown saving matches the screen.
        Recalc();
        string? miss = PromotionOffer.MissReason(promo, lines);
        // A saving wins; otherwise the offer's miss reason, then a buy-X-get-Y hint, then the
        // minimum subtotal, then a plain applied note.
        if (discount > 0)
        {
            StatusMessage = $"{AppliedPromoName} applied · saving {discount:C}.";
        }
        else if (miss != null)
        {
            StatusMessage = miss;
        }
        else if (promo.Kind == PromotionKind.BuyXGetY)
        {
            StatusMessage = "Add more matching items for " + promo.OfferLabel + ".";
        }
        else if (promo.MinSubtotal > 0)
        {
            StatusMessage = $"Need {promo.MinSubtotal:C} of matching items before this offer applies.";
        }
        else
        {
            StatusMessage = AppliedPromoName + " is on this ticket.";
        }
    }
}
