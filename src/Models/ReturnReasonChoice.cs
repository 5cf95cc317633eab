namespace dalsaNo.Models;

/// <summary>Row in the return reason manager (name + whether the cashier still sees it).</summary>
public sealed class ReturnReasonChoice
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Disabled reasons stay stored but are hidden from the cashier.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
