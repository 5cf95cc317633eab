namespace dalsaNo.Models;

/// <summary>How gratuity is split.</summary>
public enum TipRuleType
{
    Individual = 0,
    Pooled = 1,
    /// <summary>Split equally.</summary>
    Split = 2
}
