/*
 * Two room sizes; Normal is zero, so it is the default.
 */
namespace Conflux.Sim;

public enum RoomSize {
    Normal,
    Large,
}
