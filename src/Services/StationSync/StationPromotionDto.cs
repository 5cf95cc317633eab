/*
 * Plain carrier of one promotion for station sync, keyed by SyncId, with no logic.
 */
namespace dalsaNo.Services.StationSync;

public sealed class StationPromotionDto
{
    public string SyncId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Kind is carried as a plain int.
    /// </summary>
    public int Kind { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal BonusAmount { get; set; }
    public decimal MinSubtotal { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Both the limit and the current usage count are carried.
    /// </summary>
    public int UsageLimit { get; set; }
    public int UsedCount { get; set; }
    public decimal MaxDiscount { get; set; }
    public bool AutoApply { get; set; }
    public bool Stackable { get; set; }
    public decimal BuyQty { get; set; }
    public decimal GetQty { get; set; }
    public string? ScopeBrand { get; set; }
    /// <summary>
    /// The category scope carries both an int id and a name, and either may be null.
    /// </summary>
    public int? ScopeCategoryId { get; set; }
    public string? ScopeCategoryName { get; set; }
    public DateTime UpdatedAt { get; set; }
}
