/*
 * Splits damage by source: direct hits, reactions, or status effects.
 */
namespace Conflux.Sim;

public enum DamageGroup {
    Direct,
    Reaction,
    Status,
}
