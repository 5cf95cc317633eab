using System.Linq;

namespace dalsaNo.Services.Storefront;

/// <summary>
/// One order in the storefront's pickup queue.
/// </summary>
public sealed class StorefrontPickupOrder
{
    /// <summary>The number the customer was shown.</summary>
    public string OrderNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; }
    public string Phone { get; set; }

    public string Vehicle { get; set; }

    /// <summary>"Pickup" or "Curbside".</summary>
    public string Delivery { get; set; } = string.Empty;

    /// <summary>Only used when <see cref="Delivery"/> is <c>Curbside</c>.</summary>
    public string Spot { get; set; }

    public string ShipAddress { get; set; }

    public decimal Total { get; set; }

    /// <summary>
    /// One of: <c>Placed</c>, <c>CustomerEnRoute</c>, <c>CustomerArrived</c>,
    /// <c>ReadyForPickup</c>, <c>DidNotArrive</c>, <c>Cancelled</c>. The counter is
    /// shown something simpler — see <see cref="ArrivalText"/>.
    /// </summary>
    public string Status { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Null when no hold time applies.
    /// </summary>
    public DateTime? HoldUntilUtc { get; set; }

    /// <summary>
    /// Whether the server has already charged this order's lines against stock.
    /// </summary>
    public bool InventoryApplied { get; set; }

    public IReadOnlyList<StorefrontPickupLine> Lines { get; set; } = Array.Empty<StorefrontPickupLine>();

    /// <summary>An order number plus the customer's name, if we have one.</summary>
    public string Title =>
        string.IsNullOrWhiteSpace(CustomerName) ? OrderNumber : $"{OrderNumber} · {CustomerName}";

    /// <summary>Where the customer is, for the counter's end of the line.</summary>
    public string ArrivalText => Status switch
    {
        "CustomerArrived" => "Customer is here",
        "CustomerEnRoute" => "Customer is on the way",
        "DidNotArrive" => "Did not arrive",
        "ReadyForPickup" => "Ready for pickup",
        "Cancelled" => "Cancelled",
        _ => "Placed — waiting"
    };

    /// <summary>One line for the queue: how, how much and what.</summary>
    public string Summary
    {
        get
        {
            // At most four lines are listed, and an ellipsis marks more. Example: six lines show
            // the first four followed by "…".
            var items = Lines.Count == 0
                ? "No lines"
                : string.Join(", ", Lines.Take(4).Select(l => $"{l.Quantity}× {l.Name}"));

            if (Lines.Count > 4)
            {
                items += "…";
            }

            // An empty Delivery is shown as Pickup.
            var mode = string.IsNullOrWhiteSpace(Delivery) ? "Pickup" : Delivery;
            if (!string.IsNullOrWhiteSpace(Vehicle))
            {
                mode += $" · {Vehicle}";
            }

            if (!string.IsNullOrWhiteSpace(Spot))
            {
                mode += $" · spot {Spot}";
            }

            if (!string.IsNullOrWhiteSpace(ShipAddress))
            {
                mode += $" · {ShipAddress.Trim()}";
            }

            // Lead with where the customer is.
            if (string.Equals(Status, "CustomerArrived", StringComparison.OrdinalIgnoreCase))
            {
                mode = $"HERE · {mode}";
            }
            else if (string.Equals(Status, "CustomerEnRoute", StringComparison.OrdinalIgnoreCase))
            {
                mode = $"ON THE WAY · {mode}";
            }
            else if (string.Equals(Status, "ReadyForPickup", StringComparison.OrdinalIgnoreCase))
            {
                mode = $"Ready · {mode}";
            }

            // Total is formatted in the current culture's currency.
            return $"{mode} · {Total:C} · {items}";
        }
    }
}

public sealed class StorefrontPickupLine
{
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
