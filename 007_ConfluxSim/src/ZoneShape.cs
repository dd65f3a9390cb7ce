/*
 * A zone is either a circle or a line.
 */
namespace Conflux.Sim;

public enum ZoneShape {
    Circle,
    Line,
}
