/*
 * The three elements come first and None comes last, so a default-initialised Element reads as
 * Fire, not None.
 */
namespace Conflux.Sim;

public enum Element {
    Fire,
    Frost,
    Storm,
    None,
}
