/*
 * Turns an online pickup or delivery order into register lines and printed text. Plan copies each
 * positive-quantity order line into a plan line, flagging each with whether the order's inventory
 * was already applied. SaleStockDelta and ShelfAvailable do the stock arithmetic for units the
 * order already reserved. StockNote, TicketNote and the pick list build cashier-facing and printed
 * wording from the same order.
 */
using dalsaNo.Models;
using dalsaNo.Services.Storefront;

namespace dalsaNo.Helpers;

/// <summary>
/// Register lines planned from an online pickup or delivery order.
/// </summary>
public readonly record struct WebPickupPlanLine(
    string Sku,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    bool StockAlreadyHeld);

public static class WebPickupCart
{
    public static IReadOnlyList<WebPickupPlanLine> Plan(StorefrontPickupOrder order)
    {
        // Read once per order, not per line: either every planned line is marked as already held
        // or none is.
        var hold = order.InventoryApplied;
        var lines = new List<WebPickupPlanLine>();
        foreach (var line in order.Lines ?? Array.Empty<StorefrontPickupLine>())
        {
            // Zero or negative quantities are dropped rather than rung up.
            if (line.Quantity <= 0)
            {
                continue;
            }

            var sku = (line.Sku ?? string.Empty).Trim();
            // The display name falls back to the trimmed SKU and then to a fixed label, so a line
            // never shows blank.
            var display = string.IsNullOrWhiteSpace(line.Name)
                ? (string.IsNullOrWhiteSpace(sku) ? "Online item" : sku)
                : line.Name.Trim();
            // Negative unit prices are clamped to zero; quantity is copied as given.
            lines.Add(new WebPickupPlanLine(
                Sku: sku,
                Name: display,
                Quantity: line.Quantity,
                UnitPrice: Math.Max(0m, line.UnitPrice),
                StockAlreadyHeld: hold));
        }

        return lines;
    }

    public static decimal SaleStockDelta(decimal quantity, decimal reservedQty)
    {
        // Only units beyond the reservation come off the shelf, returned as a negative change.
        // Example: selling 5 with 3 reserved gives -2, and selling 2 with 3 reserved gives 0. A
        // negative reservation counts as none.
        var shelfQty = quantity - Math.Max(0m, reservedQty);
        return shelfQty > 0m ? -shelfQty : 0m;
    }

    /// <summary>
    /// Units reserved for this line are added back to on-hand. Example: 4 on hand plus 3 reserved
    /// allows 7. Negative inputs count as zero.
    /// </summary>
    public static decimal ShelfAvailable(decimal onHand, decimal reservedOnLine)
        => Math.Max(0m, onHand) + Math.Max(0m, reservedOnLine);

    public static string StockNote(bool inventoryApplied)
        => inventoryApplied
            ? "Shelf already reduced. Charging this order will not take those units again."
            : "Stock comes off the shelf when this ticket is paid.";

    public static string TicketNote(StorefrontPickupOrder order)
    {
        var raw = string.IsNullOrWhiteSpace(order.CustomerName)
            ? order.OrderNumber
            : $"{order.OrderNumber} · {order.CustomerName.Trim()}";
        // Delivery text, when present, replaces the word pickup. Example: with no delivery,
        // customer or address, order 1042 gives "Web pickup 1042".
        var mode = string.IsNullOrWhiteSpace(order.Delivery) ? "pickup" : order.Delivery.Trim();
        return string.IsNullOrWhiteSpace(order.ShipAddress)
            ? $"Web {mode} {raw}"
            : $"Web {mode} {raw} · {order.ShipAddress.Trim()}";
    }
}

/// <summary>Plain text lines for a printed pick list.</summary>
public static class WebPickupPickList
{
    public static IReadOnlyList<string> Lines(StorefrontPickupOrder order)
    {
        var lines = new List<string>
        {
            "PICK LIST",
            order.OrderNumber,
            order.ArrivalText,
            string.Empty,
        };

        if (!string.IsNullOrWhiteSpace(order.CustomerName))
        {
            lines.Add(order.CustomerName.Trim());
        }

        if (!string.IsNullOrWhiteSpace(order.Phone))
        {
            lines.Add(order.Phone.Trim());
        }

        var mode = string.IsNullOrWhiteSpace(order.Delivery) ? "Pickup" : order.Delivery.Trim();
        if (!string.IsNullOrWhiteSpace(order.Vehicle))
        {
            mode = $"{mode} · {order.Vehicle.Trim()}";
        }

        if (!string.IsNullOrWhiteSpace(order.Spot))
        {
            mode = $"{mode} · spot {order.Spot.Trim()}";
        }

        lines.Add(mode);
        lines.Add(string.Empty);

        // A missing Lines collection is treated as empty, as in Plan.
        var rows = (order.Lines ?? Array.Empty<StorefrontPickupLine>()).Where(line => line.Quantity > 0).ToList();
        if (rows.Count == 0)
        {
            lines.Add("No items");
        }
        else
        {
            foreach (var line in rows)
            {
                // The SKU is the title when present, otherwise the raw name. The name is printed
                // indented beneath only when its trimmed form differs from the title, ignoring
                // case.
                var title = string.IsNullOrWhiteSpace(line.Sku) ? line.Name : line.Sku.Trim();
                lines.Add($"{line.Quantity}   {title}");
                if (!string.IsNullOrWhiteSpace(line.Name)
                    && !string.Equals(line.Name.Trim(), title, StringComparison.OrdinalIgnoreCase))
                {
                    lines.Add($"    {line.Name.Trim()}");
                }
            }
        }

        lines.Add(string.Empty);
        // The currency format follows the current culture.
        lines.Add($"Total {order.Total:C}");
        return lines;
    }
}
