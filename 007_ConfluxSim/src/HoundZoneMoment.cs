/*
 * Byte-sized moments, carried as the moment byte of the HoundZoneMoment event.
 */
namespace Conflux.Sim;

public enum HoundZoneMoment : byte {
    Opened,
    TomeHit,
    SquallTell,
    SquallStruck,
    Ended,
    TomeDestroyed,
    WaveMarked,
    TomeBurned,
    WaveLanded,
}
