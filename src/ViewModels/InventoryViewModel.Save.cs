/*
 * Saves the product editor either as a new product or as an edit of the selected one, then writes
 * stock adjustments and catalog audit entries. A new product is built from the Edit fields and
 * added, and a nonzero opening quantity is logged as a Receive adjustment. An edit reloads the
 * stored product, applies the fields through a callback to the products service, and diffs
 * snapshots taken before and after. A changed Qty field adds an Adjustment entry. Both paths
 * finish by leaving edit mode, refreshing and setting the status message.
 */
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.ViewModels.Base;
using Microsoft.Win32;
using WpfClipboard = System.Windows.Clipboard;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace dalsaNo.ViewModels;

public partial class InventoryViewModel : ViewModelBase, IDeskRefresh
{
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanMutateInventory()) return;
        // A blank or whitespace name stops the save before any store call, and no other field is
        // checked here.
        if (string.IsNullOrWhiteSpace(EditName)) { StatusMessage = "Name is required."; return; }
        // A brand that BrandCatalog.Canonical resolves from the typed text wins; when it gives
        // null, the brand is inferred from name, SKU and search alias.
        var brand = BrandCatalog.Canonical(EditBrand)
                    ?? BrandCatalog.FromProduct(EditName, EditSku, EditSearchAlias);
        if (Selected is null)
        {
            // UnitsPerCase of zero or less is stored as 1, and a CategoryId of zero or less is
            // stored as null.
            var p = new Product
            {
                Name = EditName.Trim(), SearchAlias = NullIfEmpty(EditSearchAlias), Sku = NullIfEmpty(EditSku),
                Barcode = NullIfEmpty(EditBarcode), VendorName = NullIfEmpty(EditVendor),
                BinLocation = NullIfEmpty(EditBin), ProductType = NullIfEmpty(EditType),
                Size = NullIfEmpty(EditSize), Color = NullIfEmpty(EditColor), Brand = brand,
                UnitOfMeasure = NullIfEmpty(EditUnit), Description = NullIfEmpty(EditDescription),
                Price = EditPrice, WholesalePrice = EditWholesale, CompareAtPrice = EditCompareAt,
                DiscountPercent = EditDiscountPercent, Cost = EditCost, Quantity = EditQty,
                LowStockThreshold = EditLow, ReorderQty = EditReorder,
                UnitsPerCase = EditUnitsPerCase > 0 ? EditUnitsPerCase : 1,
                BreakQty1 = EditBreakQty1, BreakPrice1 = EditBreakPrice1,
                BreakQty2 = EditBreakQty2, BreakPrice2 = EditBreakPrice2,
                CategoryId = EditCategoryId is > 0 ? EditCategoryId : null,
                Taxable = EditTaxable, IsActive = EditActive,
                ImagePath = NullIfEmpty(EditImagePath),
            };
            // Selected is replaced with the returned product, so the Id and SyncId used below are
            // the stored ones.
            Selected = await _products.AddAsync(p);
            // The opening stock counts as a receipt: a quantity of 12 logs a delta of 12 with 12
            // after, and zero logs nothing.
            if (Selected.Quantity != 0)
                await _adjustments.AddAsync(new InventoryAdjustment
                {
                    ProductId = Selected.Id, ProductSyncId = Selected.SyncId,
                    EmployeeId = _auth.CurrentEmployee?.Id,
                    Reason = InventoryReason.Receive, QuantityDelta = Selected.Quantity,
                    QuantityAfter = Selected.Quantity, Note = "Opening qty",
                });
            await LogCatalogAsync("ProductCreated", ProductAudit.Created(Selected),
                Selected, "SKU", "new", ProductAudit.Created(Selected));
        }
        else
        {
            // If the product no longer exists, the save stops quietly with editing still on and no
            // status message.
            var existing = await _products.GetByIdAsync(Selected.Id);
            if (existing is null) return;
            KeepTypedPrice(existing);
            // The old path is kept so that DeleteReplacedImage can compare it with the saved path
            // once the edit is stored.
            var oldImagePath = existing.ImagePath;
            var before = ProductAudit.Snapshot(existing);
            var after = await _products.SaveEditorAsync(existing.Id, p =>
            {
                p.Name = EditName.Trim(); p.SearchAlias = NullIfEmpty(EditSearchAlias);
                p.Sku = NullIfEmpty(EditSku); p.Barcode = NullIfEmpty(EditBarcode);
                p.VendorName = NullIfEmpty(EditVendor); p.BinLocation = NullIfEmpty(EditBin);
                p.ProductType = NullIfEmpty(EditType); p.Size = NullIfEmpty(EditSize);
                p.Color = NullIfEmpty(EditColor); p.Brand = brand; p.UnitOfMeasure = NullIfEmpty(EditUnit);
                p.Description = NullIfEmpty(EditDescription); p.Price = EditPrice;
                p.WholesalePrice = EditWholesale; p.CompareAtPrice = EditCompareAt;
                p.DiscountPercent = EditDiscountPercent; p.Cost = EditCost; p.Quantity = EditQty;
                p.LowStockThreshold = EditLow; p.ReorderQty = EditReorder;
                p.UnitsPerCase = EditUnitsPerCase > 0 ? EditUnitsPerCase : 1;
                p.BreakQty1 = EditBreakQty1; p.BreakPrice1 = EditBreakPrice1;
                p.BreakQty2 = EditBreakQty2; p.BreakPrice2 = EditBreakPrice2;
                p.CategoryId = EditCategoryId is > 0 ? EditCategoryId : null;
                p.Taxable = EditTaxable; p.IsActive = EditActive;
                p.ImagePath = NullIfEmpty(EditImagePath);
            });
            // A null result ends the save without a refresh or status message.
            if (after is null) return;

            PhotoRoomService.DeleteReplacedImage(oldImagePath, after.ImagePath);
            var changes = ProductAudit.Diff(before, after);
            if (changes.Count > 0)
            {
                // The Field check on the result decides whether the diff holds a Qty entry.
                var qtyChange = changes.FirstOrDefault(d => d.Field == "Qty");
                if (qtyChange.Field == "Qty")
                {
                    // The delta comes from the two snapshots: a before of 10 and an after of 7
                    // give -3, with QuantityAfter 7.
                    var delta = after.Quantity - before.Quantity;
                    await _adjustments.AddAsync(new InventoryAdjustment
                    {
                        ProductId = after.Id, ProductSyncId = after.SyncId,
                        EmployeeId = _auth.CurrentEmployee?.Id,
                        Reason = InventoryReason.Adjustment, QuantityDelta = delta, QuantityAfter = after.Quantity,
                        Note = "Product editor",
                    });
                    await LogCatalogAsync("StockAdjusted", $"{after.Name} qty {qtyChange.Before} → {qtyChange.After}",
                        after, "Qty", qtyChange.Before, qtyChange.After);
                }
                // The entry lists every changed field but carries the before and after values of
                // the first change only. When Qty changed, it is written after the StockAdjusted
                // entry.
                await LogCatalogAsync("ProductUpdated", $"{after.Name} · {ProductAudit.Summarize(changes)}", after,
                    string.Join(", ", changes.Select(c => c.Field)), changes[0].Before, changes[0].After);
            }
        }
        // Reached only when the add or the edit completed.
        IsEditing = false;
        await RefreshAsync();
        StatusMessage = "Product saved.";
    }
}
