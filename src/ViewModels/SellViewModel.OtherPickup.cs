/*
 * Commands for the web pickup panel and the catalog of the sale screen. Every pickup action works
 * on SelectedWebPickupOrder, returns silently when none is selected, resolves the storefront
 * pickup service, stops with a toast when it is not configured, and turns exceptions into toasts
 * rather than letting them escape. Orders whose decrypted kind is "sale" are kept off the pickup
 * path: printing refuses them and marking ready loads them into the sale instead. AddProduct runs
 * a chain of guards where the first one that handles the product ends the command.
 */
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
    /// <summary>
    /// Shows the panel first, then loads its contents on a thread-pool task that is not awaited, so
    /// the panel appears at once; faults in that task are not observed here.
    /// </summary>
    [RelayCommand]
    private void OpenWebPickupPanel()
    {
        ShowWebPickupPanel();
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
            // A fresh snapshot is fetched by Id instead of printing the selected list entry, so
            // the slip reflects the order as it stands now.
            var snapshot = await storefront.GetOrderAsync(ready.Id);
            var printOrder = await storefront.TryDecryptPickupOrderAsync(snapshot);
            // A null decrypt result does not block printing; only an order whose kind matches
            // "sale", case-insensitively, is refused.
            if (printOrder is not null && string.Equals(printOrder.Kind, "sale", StringComparison.OrdinalIgnoreCase))
            {
                ShowToast("Không in tem giữ hàng", "Đơn sale web — thu ngân lên hàng trên POS; alert bếp gửi Pusher.");
                return;
            }

            var printReceiptVm = ComponentResolver.Resolve<StorefrontPickupReceiptPrintViewModel>();
            var ok = await printReceiptVm.PrintOrderAsync(snapshot);
            // No toast when the print view model reports false.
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
        // Closing falls back to the pay panel when payment or the receipt pickup print was open,
        // reloading its pickup orders without awaiting; otherwise all active order panels close.
        IsWebPickupPanelOpen = false;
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
            // Marks ready first and then refetches the detail, so the lane alert and the slip both
            // see the order after the change.
            var updated = await storefront.MarkReadyAsync(ready.Id);
            var detail = await storefront.GetOrderAsync(ready.Id);
            // With no detail nothing prints, yet the ready toast still shows because the
            // mark-ready call has already returned.
            if (detail is not null)
            {
                var printOrder = await storefront.TryDecryptPickupOrderAsync(detail);
                var isSaleOrder =
                    printOrder is not null &&
                    string.Equals(printOrder.Kind, "sale", StringComparison.OrdinalIgnoreCase);

                if (isSaleOrder)
                {
                    // Sale orders go into the cart and the method returns before the lane alert,
                    // the print and the ready toast.
                    LoadOrderFromPickup(detail!);
                    ShowToast("Đã mở đơn giao hàng", $"{detail.OrderNumber} — thu ngân thao tác trước khi thu tiền.");
                    return;
                }

                await storefront.TryPrintPickupLaneAlertAsync(updated, detail);
                var printReceiptVm = ComponentResolver.Resolve<StorefrontPickupReceiptPrintViewModel>();
                await printReceiptVm.PrintOrderAsync(detail);
            }

            // This toast goes through AlertMessageService directly, unlike the others in this
            // class.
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

        var trimmedNote = (note ?? string.Empty).Trim();
        // A blank or whitespace-only note is refused before the service is resolved.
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
            await storefront.HoldAsync(ready.Id, trimmedNote);
            // Hold and cancel reload the panel so the lanes show the new state; mark ready does
            // not reload it.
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
            // Both force flags are set; a false result ends the command without the toast.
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
        // The toast follows a completed LoadAsync; if that throws, no toast appears and the
        // exception propagates.
        await LoadAsync();
        ShowToast(Localize("commonNames.sellRefreshed", "Refreshed"));
    }

    [RelayCommand]
    private async Task LoadCatalogAsync()
    {
        int? department = SelectedDepartment?.Id;
        int? subcategory = SelectedSubcategory?.Id;

        // With no department and some search text, search results replace the catalog; once a
        // department is chosen the search text is ignored here.
        if (department is null && !string.IsNullOrWhiteSpace(SearchText))
        {
            await SearchProductsAsync(SearchText);
            return;
        }

        await LoadCatalogAsync(department, subcategory);
    }

    [RelayCommand]
    private async Task AddProduct(Product? product)
    {
        if (product is null)
        {
            return;
        }

        // Each guard may consume the product and the first that returns true ends the command, so
        // their order decides what wins: a sale container expands before return mode is even
        // checked.
        if (await TryExpandSaleContainerAsync(product, GetCatalogReceiptLineNo(product)))
        {
            return;
        }

        if (await TryAddSaleContainerShopLegAsync(product))
        {
            return;
        }

        // In a return mode no catalog product can be added until the sales receipt has been
        // scanned.
        if (IsReturnOperationMode(_operationMode) && _returnReceipt is null)
        {
            ShowToast(Localize("commonNames.sellReturnScanReceiptFirst", "Scan the sales receipt"));
            return;
        }

        if (ReturnCatalogReceiptGuard.TryWarnIfOffReceipt(
                SearchText,
                product,
                s => ShowToast(Localize(s.Key, s.Fallback))))
        {
            return;
        }

        // The promotion suggestion is shown and passed to _suggest before the discount and add
        // steps, so it appears even when the add then fails.
        var suggestion = await ComponentResolver.ResolveRequired<SellCheckoutService>()
            .GetPromotionSuggestionAsync(product);
        SellDrawerFeedback.ShowSuggestion(
            t => ShowToast(t.Key, t.Fallback),
            suggestion,
            CatalogSubject(product),
            SellDrawerFeedback.ToastReasonAddToCart);
        _suggest.Notify(suggestion);

        // When this returns true the product is not added as a cart line and no added toast shows.
        if (TryConsumeExternalDiscount(product))
        {
            return;
        }
        if (!await TryAddProductAsync(product))
        {
            return;
        }
        ShowToast(Localize(CatalogAddedToastKey(product), CatalogAddedToastFallback(product)));
        // The SKU input is readied in bulk mode only after a successful add.
        ReadySkuInput(bulkMode: true);
    }

    [RelayCommand]
    private void RemoveLine(CartLine? line)
    {
        // Removal goes through the combo-aware helper; the SKU input is readied afterwards even
        // when line is null.
        RemoveCartLineWithCombos(line);
        ReadySkuInput(bulkMode: true);
    }
}
