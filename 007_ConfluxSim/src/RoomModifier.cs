/*
 * Room-wide modifiers: None is zero, and twelve named modifiers follow it.
 */
namespace Conflux.Sim;

public enum RoomModifier {
    None,
    VolatileDead,
    Brood,
    Shrouded,
    Swift,
    Enrage,
    LavaFloor,
    Stormfront,
    Permafrost,
    Horde,
    Escort,
    Demolition,
    OrbitalDrop,
}
