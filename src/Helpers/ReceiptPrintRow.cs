using dalsaNo.Models;

namespace dalsaNo.Helpers;

/// <summary>
/// One logical receipt line as printed/displayed — either a single sale line or a collapsed group
/// (quantity rolled up, subtotal and discount summed).
/// </summary>
public sealed record ReceiptPrintRow(
    string   QtyText,
    string   Name,
    decimal  Quantity,
    decimal  UnitPrice,
    decimal  Amount,    // LineTotal after discount — what the customer actually paid for the line
    decimal  Discount,
    bool     Grouped,   // true when this row represents a rolled-up set
    int      ShadeCount);
