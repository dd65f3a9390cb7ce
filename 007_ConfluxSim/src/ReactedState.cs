/*
 * The reaction state an IReactor holds; None is zero, so it means no reaction.
 */
namespace Conflux.Sim;

public enum ReactedState {
    None,
    Plasma,
    Steam,
    Blizzard,
    Conflux,
}
