/*
 * Turns a list of pickup orders into lanes of display cards for a staff pickup rack. Arrange and
 * Numbers both rank orders through Ranked, so the ticket number on a card matches the number
 * Numbers hands out for the same order. Arrange builds one card per ranked order, picks its lane
 * from the order status, then groups the cards into lanes in a fixed priority order and drops
 * empty lanes. Each card carries ready-made text: the place in line, when it was placed and how
 * long ago, where the customer is and what they ordered.
 */
namespace dalsaNo.Services.Storefront
{
    /// <summary>
    /// One card on the Branch rack. Order numbering stays stable; the rack
    /// itself is arranged by what staff can do next.
    /// </summary>
    public sealed record PickupCardModel(
        StorefrontPickupOrder Order,
        int QueueNumber,
        string PlaceLabel,
        string LaneKey,
        string StatusLabel,
        string PlacedText,
        string Customer,
        string WhereText,
        string ItemsText,
        string Accent,
        string ChipBackground,
        string ChipForeground);

    public sealed record PickupLaneModel(
        string Key,
        string Title,
        string Hint,
        string Accent,
        IReadOnlyList<PickupCardModel> Cards);

    public static class PickupQueue
    {
        /// <summary>
        /// A customer standing at the door outranks a customer driving in, who
        /// outranks a quiet missed trip. Within one lane, oldest first. Numbers
        /// stay the ticket number the customer was given, on every lane.
        /// </summary>
        public static IReadOnlyList<PickupLaneModel> Arrange(
            IReadOnlyList<StorefrontPickupOrder> orders,
            DateTime? nowUtc = null)
        {
            // The clock is read once, so every card's age is measured against the same moment;
            // passing nowUtc pins that moment.
            var now = nowUtc ?? DateTime.UtcNow;

            var ranked = Ranked(orders);
            var cards = new List<PickupCardModel>(ranked.Count);
            for (var i = 0; i < ranked.Count; i++)
            {
                // The number comes from the overall ranking, not from the position within a lane.
                // With three orders where the oldest is new and the second is arrived, the arrived
                // card sits first on the rack but shows 2 and 2nd.
                cards.Add(Build(ranked[i], i + 1, now));
            }

            var lanes = new List<PickupLaneModel>();
            // The order of these Add calls is the order the lanes appear in. Every key LaneOf can
            // return has a call here, so no card is dropped.
            Add(lanes, cards, "here", "I'm here", "At the store now. Serve this line first.", "#C2410C");
            Add(lanes, cards, "moving", "On the way", "Driving in. They are not at the door yet.", "#C4841D");
            Add(lanes, cards, "missed", "Did not arrive", "The trip went quiet. Hold the bag or cancel it.", "#9F1239");
            Add(lanes, cards, "ready", "Ready for pickup", "Bag is packed. A hold time shows on the card.", "#148F78");
            Add(lanes, cards, "waiting", "New orders", "Just placed. Pull the items, then mark ready.", "#3D5C59");
            return lanes;
        }

        /// <summary>
        /// Ticket number per pickup order number, numbered in the same queue
        /// order the Branch window uses. Used to greet customers the same
        /// number the store shows on its own screen.
        /// </summary>
        public static IReadOnlyDictionary<string, int> Numbers(IReadOnlyList<StorefrontPickupOrder> orders)
        {
            var ranked = Ranked(orders);
            var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < ranked.Count; i++)
            {
                // If two orders share an order number apart from letter case, the later-ranked one
                // overwrites the earlier one's number.
                numbers[ranked[i].OrderNumber] = i + 1;
            }

            return numbers;
        }

        /// <summary>Spoken/written place in line: 1 → 1st, 12 → 12th, 21 → 21st.</summary>
        public static string PlaceLabel(int number)
        {
            var tens = number % 100;
            // Numbers ending in 11, 12 or 13 take th, so 112 gives 112th rather than 112nd.
            if (tens is >= 11 and <= 13)
            {
                return $"{number}th";
            }

            return (number % 10) switch
            {
                1 => $"{number}st",
                2 => $"{number}nd",
                3 => $"{number}rd",
                _ => $"{number}th"
            };
        }

        private static List<StorefrontPickupOrder> Ranked(IReadOnlyList<StorefrontPickupOrder> orders)
        {
            // An unset creation time sorts as DateTime.MaxValue, which puts those orders last.
            // ToUtc makes local and UTC times comparable. The order number breaks ties, so equal
            // times still rank the same way on every call.
            return orders
                .OrderBy(order => order.CreatedUtc == default ? DateTime.MaxValue : ToUtc(order.CreatedUtc))
                .ThenBy(order => order.OrderNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static void Add(
            List<PickupLaneModel> lanes,
            List<PickupCardModel> cards,
            string key,
            string title,
            string hint,
            string accent)
        {
            // Where keeps the ranked order, which is what makes each lane oldest first.
            var inLane = cards.Where(card => card.LaneKey == key).ToList();
            if (inLane.Count == 0)
            {
                return;
            }

            lanes.Add(new PickupLaneModel(key, title, hint, accent, inLane));
        }

        private static PickupCardModel Build(StorefrontPickupOrder order, int number, DateTime nowUtc)
        {
            // A null or unrecognised status lands in the waiting lane.
            var lane = LaneOf(order.Status);
            // Chip and accent are the same colour for each lane, and the text is white on all of
            // them.
            var (label, chip, accent, foreground) = lane switch
            {
                "here" => ("I'm here", "#C2410C", "#C2410C", "#FFFFFF"),
                "moving" => ("On the way", "#C4841D", "#C4841D", "#FFFFFF"),
                "missed" => ("Did not arrive", "#9F1239", "#9F1239", "#FFFFFF"),
                "ready" => ("Ready", "#148F78", "#148F78", "#FFFFFF"),
                _ => ("New order", "#3D5C59", "#3D5C59", "#FFFFFF")
            };

            // A blank customer name falls back to the order number, so the card always has
            // something to call out.
            return new PickupCardModel(
                order,
                number,
                PlaceLabel(number),
                lane,
                label,
                PlacedText(order.CreatedUtc, nowUtc),
                string.IsNullOrWhiteSpace(order.CustomerName) ? order.OrderNumber : order.CustomerName.Trim(),
                WhereText(order),
                ItemsText(order),
                accent,
                chip,
                foreground);
        }

        private static string LaneOf(string? status)
        {
            // Matching ignores case, and a null status matches none of these.
            if (string.Equals(status, "CustomerArrived", StringComparison.OrdinalIgnoreCase))
            {
                return "here";
            }

            if (string.Equals(status, "CustomerEnRoute", StringComparison.OrdinalIgnoreCase))
            {
                return "moving";
            }

            if (string.Equals(status, "DidNotArrive", StringComparison.OrdinalIgnoreCase))
            {
                return "missed";
            }

            if (string.Equals(status, "ReadyForPickup", StringComparison.OrdinalIgnoreCase))
            {
                return "ready";
            }

            return "waiting";
        }

        private static string WhereText(StorefrontPickupOrder order)
        {
            // A blank delivery mode reads as Pickup. Example: Curbside, Blue van, spot 4 and a
            // 12.50 total give "Curbside · Blue van · spot 4 · $12.50" in a US culture. The C
            // format uses the current culture's currency.
            var where = string.IsNullOrWhiteSpace(order.Delivery) ? "Pickup" : order.Delivery.Trim();
            if (!string.IsNullOrWhiteSpace(order.Vehicle))
            {
                where += " · " + order.Vehicle.Trim();
            }

            if (!string.IsNullOrWhiteSpace(order.Spot))
            {
                where += " · spot " + order.Spot.Trim();
            }

            if (!string.IsNullOrWhiteSpace(order.ShipAddress))
            {
                where += " · " + order.ShipAddress.Trim();
            }

            return $"{where} · {order.Total:C}";
        }

        private static string ItemsText(StorefrontPickupOrder order)
        {
            if (order.Lines.Count == 0)
            {
                return "No items yet";
            }

            // At most three lines are shown. Five lines give "2× Milk, 1× Bread, 3× Eggs…".
            var first = string.Join(", ", order.Lines.Take(3).Select(line => $"{line.Quantity}× {line.Name}"));
            if (order.Lines.Count > 3)
            {
                first += "…";
            }

            return first;
        }

        private static string PlacedText(DateTime createdUtc, DateTime nowUtc)
        {
            // A default DateTime means the time was never recorded.
            if (createdUtc == default)
            {
                return "Placed time unavailable";
            }

            var utc = ToUtc(createdUtc);
            // The clock time is shown in the server's local time zone, while the age is worked out
            // in UTC.
            var placed = utc.ToLocalTime();
            var age = nowUtc - utc;
            // A creation time later than now, as when clocks disagree, is clamped to zero and
            // reads as just now.
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }

            // An age of 90 minutes is not under 60 minutes but is under 24 hours, so it reads "1
            // hr ago". Any age of a day or more shows the local date, such as "Mar 5".
            var relative = age.TotalMinutes < 1 ? "just now"
                : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes} min ago"
                : age.TotalHours < 24 ? $"{(int)age.TotalHours} hr ago"
                : placed.ToString("MMM d");

            return $"Placed {placed:h:mm tt} · {relative}";
        }

        private static DateTime ToUtc(DateTime value)
        {
            // Unspecified times are taken to be UTC already and are not shifted.
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }
    }
}
