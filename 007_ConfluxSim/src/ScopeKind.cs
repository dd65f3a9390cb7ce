/*
 * Eleven scope kinds, running from All at zero to Ultimates.
 */
namespace Conflux.Sim;

public enum ScopeKind {
    All,
    Element,
    ElementPair,
    Ability,
    Reaction,
    BasicAttack,
    QAndE,
    Status,
    Abilities,
    Form,
    Ultimates,
}
