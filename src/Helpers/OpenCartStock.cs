namespace dalsaNo.Helpers;

/// <summary>Shared OpenCart cart-stock arithmetic so the cart UI, the charge path, and tests cannot drift apart.
/// 
/// The line being edited still counts its own quantity as reserved — otherwise raising 2→3 reads false
/// "stock changed" when the stored stock number never moved (another register consumed the unit in MySQL).</summary>
public static class OpenCartStock
{
    /// <summary>Units this POS may add on the line: live on-hand minus other carts, plus this line's hold.</summary>
    public static decimal Room(decimal onHand, decimal reservedOnThisLine, decimal heldInOtherCarts)
    {
        // Negative inputs are clamped to zero first so a bad count cannot inflate room. Example:
        // onHand 5, other carts 3, this line 2 gives 4.
        var room = Math.Max(0m, onHand) - Math.Max(0m, heldInOtherCarts) + Math.Max(0m, reservedOnThisLine);
        // Other carts can hold more than is on hand, so the result is floored at zero.
        return room < 0m ? 0m : room;
    }

    /// <summary>
    /// The branch order matters: the combined "other cart and no room" case must be checked before
    /// the two single cases.
    /// </summary>
    public static string BlockMessage(string? name, decimal heldInOtherCarts, decimal room)
    {
        var title = string.IsNullOrWhiteSpace(name) ? "This product" : name.Trim();
        // Room is at or below zero while units sit in another cart, so the shortage is blamed on
        // that cart.
        if (heldInOtherCarts > 0m && room <= 0m)
            return $"{title} is already in another cart and has reached the stock level.";
        if (heldInOtherCarts > 0m)
            return $"Only {room:0.##} of {title} left. {heldInOtherCarts:0.##} are already in another cart.";
        if (room <= 0m)
            return $"{title} is out of stock.";
        return $"Only {room:0.##} of {title} in stock.";
    }
}
