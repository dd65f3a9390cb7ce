/*
 * The side a partner belongs to, as in PendingHit.Side: player, enemy, or level.
 */
namespace Conflux.Sim;

public enum PartnerSide {
    Player,
    Enemy,
    Level,
}
