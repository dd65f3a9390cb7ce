/*
 * An enemy delivery is one of three kinds: a heal, a bombardment, or a shield wave.
 */
namespace Conflux.Sim;

public enum EnemyDeliveryKind {
    Heal,
    Bombardment,
    ShieldWave,
}
