/*
 * Turns the selected online pickup order into the sell cart so it can be charged at the register.
 * The command checks the cashier and the subscription gate, asks WebPickupCart for the lines to
 * ring, and asks before replacing a cart that already has items. Each line is matched to a catalog
 * product by SKU, first as a barcode and then through the import matcher; unmatched lines are rung
 * against the open-item product. Every line keeps the order's unit price, then the ticket note,
 * order number and customer (looked up by phone) are stored before Recalc totals the cart.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels
{
    public partial class SellViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns early, leaving the cart untouched, when a gate fails, no order is selected or
        /// the plan has no lines.
        /// </summary>
        [RelayCommand]
        private async Task ChargeWebPickupOrderAsync()
        {
            if (!RequireCashier("Sign in to charge this order."))
                return;
            if (!SubscriptionUiGate.EnsureMutation("Sell"))
                return;

            var order = SelectedWebPickupOrder;
            if (order == null)
            {
                StatusMessage = "Select an online order first.";
                return;
            }

            var plan = WebPickupCart.Plan(order);
            if (plan.Count == 0)
            {
                StatusMessage = order.OrderNumber + " has no items to ring.";
                return;
            }

            // An empty cart skips the prompt; choosing "Keep cart" stops here.
            if (Cart.Count > 0 &&
                !await _confirm.ConfirmAsync("Replace cart?", "The current cart will be replaced with this online order.", "Charge order", "Keep cart"))
                return;

            // The basket is cleared only after every check has passed.
            ResetBasket(false);
            var missing = new List<string>();
            // Unmatched lines are saved under the shared open-item product (a sale line needs a real product row).
            var open = await EnsureOpenItemAsync();

            foreach (var line in plan)
            {
                Product? product = null;
                if (!string.IsNullOrWhiteSpace(line.Sku))
                {
                    // A blank SKU skips both lookups, so that line always takes the open-item
                    // path.
                    product = await _products.GetByBarcodeAsync(line.Sku, false);
                    if (product == null)
                        product = await _products.FindImportMatchAsync(line.Sku, line.Sku);
                }

                // A product counts as matched only if it has a stored Id above zero.
                bool matched = product != null && product.Id > 0;
                // Missing lines are reported by SKU, or by name when the SKU is blank.
                if (!matched)
                    missing.Add(string.IsNullOrWhiteSpace(line.Sku) ? line.Name : line.Sku);

                // The price flags pin the order's price against catalog pricing and discounts;
                // ReservedQty records stock the order already holds, only for matched products.
                var cartLine = new CartLine
                {
                    Product = matched
                        ? product!
                        : new Product
                        {
                            Id = open.Id,
                            CloudId = "__OPEN_ITEM__",
                            Name = line.Name,
                            Sku = string.IsNullOrWhiteSpace(line.Sku) ? "OPEN" : line.Sku,
                            Price = line.UnitPrice,
                            Quantity = 999999m,
                            IsActive = false
                        },
                    IsManual = !matched,
                    UnitPrice = line.UnitPrice,
                    PriceOverridden = true,
                    KeepTicketPrice = true,
                    CatalogDiscountLocked = true,
                    // Set last: with the price fixed above, the quantity no longer reprices the line.
                    Quantity = line.Quantity,
                    ReservedQty = line.StockAlreadyHeld && matched ? line.Quantity : 0m
                };
                Cart.Add(cartLine);
            }

            // These fields carry the order's note and number into the sale that follows.
            _webPickupNote = WebPickupCart.TicketNote(order);
            _webPickupOrderNumber = order.OrderNumber;
            await AttachPickupCustomerAsync(order.Phone);

            Recalc();
            IsWebPickupPanelOpen = false;

            // For example, two unmatched lines add " 2 SKU not in the catalog — priced as typed."
            string missingNote = missing.Count == 0
                ? string.Empty
                : $" {missing.Count} SKU not in the catalog — priced as typed.";
            StatusMessage = $"Online order {order.OrderNumber} is on the cart. The reader keeps 2.85% + 15¢. {WebPickupCart.StockNote(order.InventoryApplied)}{missingNote}";
            _toast.Show(StatusMessage);
        }
    }
}
