/*
 * How a modifier combines: as an increase, as a "more" multiplier, or as a flat amount.
 */
namespace Conflux.Sim;

public enum ModKind {
    Increased,
    More,
    Flat,
}
