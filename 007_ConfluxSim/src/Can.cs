/*
 * Byte-sized capability flags, where All sets the move, turn and attack bits together.
 */
using System;

namespace Conflux.Sim;

[Flags]
public enum Can : byte {
    None = 0,
    Move = 1 << 0,
    Turn = 1 << 1,
    Attack = 1 << 2,
    All = Move | Turn | Attack,
}
