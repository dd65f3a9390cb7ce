/*
 * Four room themes; Sanctum is zero, so it is the default.
 */
namespace Conflux.Sim;

public enum RoomTheme {
    Sanctum,
    Library,
    Forge,
    Catacomb,
}
