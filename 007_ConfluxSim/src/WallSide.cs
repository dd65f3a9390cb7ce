/*
 * The four wall sides by compass direction; North is zero, so it is the default.
 */
namespace Conflux.Sim;

public enum WallSide {
    North,
    South,
    East,
    West,
}
