/*
 * Six room types; Combat is zero, so it is the default.
 */
namespace Conflux.Sim;

public enum RoomType {
    Combat,
    Shop,
    Elite,
    Rest,
    Gauntlet,
    Boss,
}
