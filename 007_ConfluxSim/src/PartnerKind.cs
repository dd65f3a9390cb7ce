/*
 * The object kind on the partner side: effect, hazard, frost, orb, enemy attack, or burst.
 */
namespace Conflux.Sim;

public enum PartnerKind {
    Effect,
    Hazard,
    Frost,
    Orb,
    EnemyAttack,
    Burst,
}
