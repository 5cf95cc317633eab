using System.Text.Json;

namespace dalsaNo.Services.Storefront
{
    /// <summary>
    /// Which items the storefront home page shows in each strip.
    ///
    /// <para>
    /// Each strip is either *auto* (the newest, the cheapest, the sales) or
    /// *picked* (a SKU list the owner maintains).
    /// </para>
    /// </summary>
    public sealed class StorefrontMerch
    {
        public string? ThemeColor { get; set; }

        /// <summary>
        /// These AutoPick and Week settings are not normalized by Read or Write; only their values
        /// are carried through JSON.
        /// </summary>
        public bool ArrivalsAutoPick { get; set; }
        public string? ArrivalsWeek { get; set; }

        public bool OffersAutoPick { get; set; }
        public string? OffersWeek { get; set; }

        public bool TrendingAutoPick { get; set; }
        public string? TrendingWeek { get; set; }

        /// <summary>How the top strip changes slides: <c>slide</c> (default) or <c>fade</c>.</summary>
        public string? SlideStyle { get; set; }

        /// <summary>
        /// Only 5, 10, 15 or 20 survive reading or writing; any other count becomes 10.
        /// </summary>
        public int DisplayCount { get; set; } = 10;

        public bool ArrivalsAuto { get; set; } = true;
        public List<string> ArrivalsSkus { get; set; } = new();

        public bool OffersAuto { get; set; } = true;
        public List<string> OffersSkus { get; set; } = new();

        public bool TrendingAuto { get; set; } = true;
        public List<string> TrendingCategories { get; set; } = new();

        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public static int NormalizeCount(int count)
        {
            return count is 5 or 10 or 15 or 20 ? count : 10;
        }

        /// <summary><c>fade</c> stays; anything else reads as <c>slide</c>.</summary>
        public static string NormalizeStyle(string? style)
        {
            return string.Equals(style?.Trim(), "fade", StringComparison.OrdinalIgnoreCase)
                ? "fade"
                : "slide";
        }

        public static StorefrontMerch Read(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new StorefrontMerch();
            }

            // Read applies the same cleanup as Write, so values saved by hand or by older writers
            // still come back within range.
            try
            {
                // A JSON literal null deserializes to null, which also falls back to the defaults.
                var merch = JsonSerializer.Deserialize<StorefrontMerch>(json, Options) ?? new StorefrontMerch();
                merch.DisplayCount = NormalizeCount(merch.DisplayCount);
                merch.ArrivalsSkus = Clean(merch.ArrivalsSkus);
                merch.OffersSkus = Clean(merch.OffersSkus);
                merch.TrendingCategories = Clean(merch.TrendingCategories);
                merch.SlideStyle = NormalizeStyle(merch.SlideStyle);
                return merch;
            }
            catch (JsonException)
            {
                // A mangled row must not take the whole storefront down — the
                // home page falls back to the built-in auto strips.
                return new StorefrontMerch();
            }
        }

        public string Write()
        {
            DisplayCount = NormalizeCount(DisplayCount);
            ArrivalsSkus = Clean(ArrivalsSkus);
            OffersSkus = Clean(OffersSkus);
            TrendingCategories = Clean(TrendingCategories);
            // A blank theme colour is stored as null, not as whitespace.
            ThemeColor = string.IsNullOrWhiteSpace(ThemeColor) ? null : ThemeColor.Trim();
            SlideStyle = NormalizeStyle(SlideStyle);
            return JsonSerializer.Serialize(this, Options);
        }

        /// <summary>
        /// Parses the comma list the admin types into clean SKUs, capped at 20.
        /// </summary>
        public static List<string> Split(string? text)
        {
            return Clean((text ?? string.Empty).Split(
                new[] { ',' },
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }

        private static List<string> Clean(IEnumerable<string>? rows)
        {
            // Trimming comes before the empty check and the duplicate check, so " A1" and "a1"
            // count as one SKU. The first spelling is kept, and the list is cut to 20 after
            // duplicates are removed.
            return (rows ?? Array.Empty<string>())
                .Select(row => row.Trim())
                .Where(row => row.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .ToList();
        }
    }
}
