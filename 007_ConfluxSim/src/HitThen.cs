/*
 * The follow-up a PendingHit carries in Then: nothing, a shove, or a pull.
 */
namespace Conflux.Sim;

public enum HitThen {
    None,
    Shove,
    Pull,
}
