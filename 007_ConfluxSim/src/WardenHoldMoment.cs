/*
 * Byte-sized warden hold moments, from the domes rising through to Ended.
 */
namespace Conflux.Sim;

public enum WardenHoldMoment : byte {
    DomesRising,
    DomeHeld,
    DomeEmptied,
    ShellOpened,
    ShellClosed,
    CollapseTell,
    RingBurst,
    Ended,
}
