/*
 * The three rest choices: heal, gain a point, or fortify.
 */
namespace Conflux.Sim;

public enum RestChoice {
    Heal,
    Point,
    Fortify,
}
