/*
 * Input bits: each button owns its own bit, so a combined press is the bitwise OR of its buttons.
 */
using System;

namespace Conflux.Sim;

[Flags]
public enum Buttons {
    None = 0,
    Primary = 1 << 0,
    Secondary = 1 << 1,
    SlotQ = 1 << 2,
    SlotE = 1 << 3,
    Dash = 1 << 4,
    Ultimate = 1 << 5,
}
