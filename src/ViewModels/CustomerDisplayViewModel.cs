using CommunityToolkit.Mvvm.ComponentModel;

namespace dalsaNo.ViewModels
{
    public sealed class CustomerCartRow
    {
        public string Name { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        public string Qty { get; init; } = string.Empty;
        public string Amount { get; init; } = string.Empty;
        public string? ImagePath { get; init; }
        /// <summary>
        /// Numeric quantity kept beside the display text in Qty.
        /// </summary>
        public decimal Quantity { get; init; }
        public bool IsJustAdded { get; init; }
        /// <summary>
        /// True only when ImagePath has a non-whitespace character, so null, empty or blank paths
        /// all count as no picture.
        /// </summary>
        public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);
    }

    public sealed class CustomerFavoriteRow
    {
        public string Name { get; init; } = string.Empty;
        public string QtyText { get; init; } = string.Empty;
        public string SpentText { get; init; } = string.Empty;
    }
}
