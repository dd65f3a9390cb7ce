/*
 * A room is either still in the fighting phase or already cleared.
 */
namespace Conflux.Sim;

public enum RoomPhase {
    Fighting,
    Cleared,
}
