/*
 * Five callout kinds, running from a plain ping to a retreat call.
 */
namespace Conflux.Sim;

public enum Callout {
    Ping,
    Rally,
    Attack,
    Careful,
    Retreat,
}
