namespace dalsaNo.Services.Storefront;

/// <param name="Toast">The notification text, or null when nothing is worth showing.</param>
/// <param name="PlayHereChime">
/// A customer has arrived in person.
/// </param>
/// <param name="PlayNewOrderChime">
/// A brand-new online order. A different cue to the one that means somebody is
/// waiting, so the till can tell a sale from a person.
/// </param>
public readonly record struct StorefrontPickupAlertUpdate(string? Toast, bool PlayHereChime, bool PlayNewOrderChime = false);

/// <summary>
/// The back-of-house pickup bell.
///
/// Tracks server order state between polls and yields the human notifications for
/// what changed: a new order, a customer on the way, a customer parked, a customer
/// who did not arrive. Those fall into tiers, and within a tier they are ordered by
/// queue place.
/// </summary>
public sealed class StorefrontPickupAlerts
{
    /// <summary>
    /// Last status seen per order number, case-insensitive so a re-cased number is the same order.
    /// An order missing here on a poll counts as new.
    /// </summary>
    private readonly Dictionary<string, string> _seen = new(StringComparer.OrdinalIgnoreCase);

    // What the operator has already sighted. The bell pulses until they look at it,
    // and keeps pulsing while there is anything in the queue they have not.
    private readonly Dictionary<string, string> _acknowledged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The queue as of the last Apply; Acknowledge snapshots from it, so it must be replaced before
    /// IsPulsing is computed.
    /// </summary>
    private List<StorefrontPickupOrder> _orders = new();

    /// <summary>Number of orders currently in the queue.</summary>
    public int Count { get; private set; }

    public bool HasAlerts => Count > 0;

    /// <summary>
    /// The most urgent level in the queue: <c>here</c> beats <c>moving</c> beats
    /// <c>missed</c> beats <c>waiting</c> beats <c>none</c>. The bell is coloured by this.
    /// </summary>
    public string Level { get; private set; } = "none";

    /// <summary>Whether anything in the queue still needs the operator to look.</summary>
    public bool IsPulsing { get; private set; }

    /// <summary>Fires whenever display state changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Call once per poll with the full queue. An order absent from this list is treated as gone
    /// and forgotten, so a partial list would re-announce the dropped orders as new next time.
    /// </summary>
    public StorefrontPickupAlertUpdate Apply(IReadOnlyList<StorefrontPickupOrder> orders)
    {
        // Notify in terms of the queue's positions.
        // Placed → ready does not put a toast on the screen.
        var notes = new List<(int Tier, int Place, string Text)>();
        // Set only for an arrival that changed this poll, not for a customer who was already here.
        var here = false;
        // Set only for a first sighting that is not already arrived, en route or missed; an order
        // first seen as arrived rings the arrival cue instead.
        var placed = false;

        // Orders missing from the numbering get place 0, which sorts ahead of numbered ones within
        // a tier.
        var places = PickupQueue.Numbers(orders);

        foreach (var order in orders)
        {
            // A null status is stored as empty, so null and empty never count as a change between
            // polls.
            var status = order.Status ?? string.Empty;
            var known = _seen.TryGetValue(order.OrderNumber, out var previous);
            // Any status change counts, but only the three customer statuses below produce a note,
            // so Placed to Ready is recorded silently.
            var changed = !known || !string.Equals(previous, status, StringComparison.OrdinalIgnoreCase);

            var place = places.TryGetValue(order.OrderNumber, out var n) ? n : 0;
            var spot = place > 0 ? " · " + PickupQueue.PlaceLabel(place) : string.Empty;

            if (changed && IsArrived(status))
            {
                // Tier 0 sorts first in the toast. Example: an arrival at place 3 and a new order
                // at place 1 show the arrival first.
                notes.Add((0, place, $"{Who(order)} is here{spot} · {order.OrderNumber}."));
                here = true;
            }
            else if (changed && IsEnRoute(status))
            {
                notes.Add((1, place, $"{Who(order)} is on the way{spot} · {order.OrderNumber}."));
            }
            else if (changed && IsMissed(status))
            {
                notes.Add((2, place, $"{Who(order)} did not arrive{spot} · {order.OrderNumber}."));
            }
            else if (!known)
            {
                // First sighting of this order.
                notes.Add((3, place, $"New order{spot} · {order.Title}."));
                placed = true;
            }

            // Recorded after the checks so the comparison above sees the previous poll's status.
            _seen[order.OrderNumber] = status;
        }

        // Forget orders that have left the queue.
        foreach (var key in _seen.Keys.Where(key => orders.All(order =>
                     !string.Equals(order.OrderNumber, key, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            // Dropping the acknowledgement too means an order number that returns later pulses
            // again.
            _seen.Remove(key);
            _acknowledged.Remove(key);
        }

        _orders = orders.ToList();
        // The list is copied so later changes to the caller's list do not alter the count or the
        // acknowledgement snapshot.
        Count = _orders.Count;

        // The colour is graded by urgency, not by volume.
        Level = LevelOf(_orders);

        // Pulsing means "go and look". That ends once the operator has, until
        // something new needs attention.
        IsPulsing = _orders.Any(NeedsAttention);

        // Fired on every poll, even when nothing changed.
        Changed?.Invoke();

        // Most urgent first, and queue place within a tier.
        var toast = notes.Count == 0
            ? (string?)null
            : string.Join("\n", notes.OrderBy(note => note.Tier).ThenBy(note => note.Place).Select(note => note.Text));

        // The two cues are kept apart: one for an arrival, one for a new order.
        return new StorefrontPickupAlertUpdate(toast, here, placed);
    }

    /// <summary>The operator has seen the queue: quieten the bell until there is something new.</summary>
    public void Acknowledge()
    {
        // Cleared first so acknowledgements for orders no longer queued do not linger.
        _acknowledged.Clear();
        foreach (var order in _orders)
        {
            _acknowledged[order.OrderNumber] = order.Status ?? string.Empty;
        }

        // No event when already quiet, so repeated acknowledgements do not redraw the bell.
        if (!IsPulsing)
        {
            return;
        }

        IsPulsing = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Whether anything about this order is calling for a look: an order never
    /// sighted, or a change in the customer's arrival since it was last sighted.
    /// </summary>
    private bool NeedsAttention(StorefrontPickupOrder order)
    {
        var status = order.Status ?? string.Empty;

        // Never acknowledged: this covers every order that arrived since the last look.
        if (!_acknowledged.TryGetValue(order.OrderNumber, out var seen))
        {
            return true;
        }

        if (string.Equals(seen, status, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A change to Ready, Placed or Cancelled after a look does not restart the pulse.
        return IsArrived(status) || IsEnRoute(status) || IsMissed(status);
    }

    private static string LevelOf(IReadOnlyList<StorefrontPickupOrder> orders)
    {
        if (orders.Any(order => IsArrived(order.Status)))
        {
            return "here";
        }

        if (orders.Any(order => IsEnRoute(order.Status)))
        {
            return "moving";
        }

        if (orders.Any(order => IsMissed(order.Status)))
        {
            return "missed";
        }

        // Any queued order with a status other than the three customer ones counts as waiting,
        // including Cancelled.
        return orders.Count > 0 ? "waiting" : "none";
    }

    /// <summary>
    /// Falls back to the order number so a toast is never left without a name.
    /// </summary>
    private static string Who(StorefrontPickupOrder order) =>
        string.IsNullOrWhiteSpace(order.CustomerName) ? order.OrderNumber : order.CustomerName.Trim();

    private static bool IsArrived(string status) =>
        string.Equals(status, "CustomerArrived", StringComparison.OrdinalIgnoreCase);

    private static bool IsEnRoute(string status) =>
        string.Equals(status, "CustomerEnRoute", StringComparison.OrdinalIgnoreCase);

    private static bool IsMissed(string status) =>
        string.Equals(status, "DidNotArrive", StringComparison.OrdinalIgnoreCase);
}
