/*
 * Six room layout archetypes, ranging from an open arena to a round room.
 */
namespace Conflux.Sim;

public enum RoomArchetype {
    Arena,
    LongHall,
    LShape,
    Cross,
    Plain,
    Round,
}
