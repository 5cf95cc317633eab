namespace dalsaNo.Models;

/// <summary>A sale line chosen for return and the quantity coming back.</summary>
public sealed record ReturnLinePick(int LineId, decimal Quantity);
