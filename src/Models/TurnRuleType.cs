/*
 * Explicit numbers keep each rule's integer value stable when reordered.
 */
namespace dalsaNo.Models;

public enum TurnRuleType
{
    RoundRobin = 0,
    LeastTurns = 1,
    SkillBased = 2,
    TurnByServiceCategory = 3,
    TurnByAmount = 4,
    HybridSmartMode = 5
}
