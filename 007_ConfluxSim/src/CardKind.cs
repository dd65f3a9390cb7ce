/*
 * Kinds a card can be; None is zero, so it is the default.
 */
namespace Conflux.Sim;

public enum CardKind {
    None,
    NewAbility,
    NewFacet,
    TierUp,
    Gold,
    Heal,
    Might,
}
