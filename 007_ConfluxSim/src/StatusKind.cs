/*
 * Status kinds: None is zero, and nine statuses follow it.
 */
namespace Conflux.Sim;

public enum StatusKind {
    None,
    Burn,
    Chill,
    Shocked,
    Volatile,
    Blind,
    Freeze,
    Brittle,
    Marked,
    Stun,
}
