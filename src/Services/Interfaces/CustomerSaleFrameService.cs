namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Cart line for Customer View — accessories, prepaid cards, offers, anything in the running cart.
/// Same list the customer sees after scanning.
/// </summary>
public sealed class CustomerCartLine
{
    /// <summary>
    /// Name, Detail, Qty and Amount are preformatted display text; Quantity keeps the numeric value
    /// separately.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Qty { get; init; } = string.Empty;
    public string Amount { get; init; } = string.Empty;
    public string? ImagePath { get; init; }
    public decimal Quantity { get; init; }
    /// <summary>Brief highlight when this row was just added via mirror scan.</summary>
    public bool IsJustAdded { get; init; }
}

/// <summary>Current Sell cart totals for the Customer View (or mirror) window.</summary>
public sealed class CustomerSaleFrame
{
    public bool HasCart { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a frame built without lines needs no null check.
    /// </summary>
    public IReadOnlyList<CustomerCartLine> Lines { get; init; } = Array.Empty<CustomerCartLine>();
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
    public string? PromoName { get; init; }
}
