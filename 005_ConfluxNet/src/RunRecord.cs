/*
 * Byte-sized internal tags for snapshot record kinds, numbered from 1, and for room shape modes,
 * where Explicit is 0.
 */
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Byte-backed and starting at 1, so a zero byte matches no record kind.
    /// </summary>
    internal enum GameRecordKind : byte
    {
        World = 1,
        Player = 2,
        Enemy = 3,
        Effect = 4,
        Hostile = 5,
        EnemyDelivery = 6,
        Pickup = 7,
        Hazard = 8,
        PendingSplit = 9,
        Effigy = 10,
        Orbit = 11,
        RecentBurst = 12,
        Warden = 13,
        Boss = 14,
        RoomContext = 15,
        Run = 16,
        RunPlayer = 17,
        RunStats = 18,
        Practice = 19,
        Director = 20,
        Hub = 21,
        ConfirmedEffectEnd = 22,
        ConfirmedRoomOutcome = 23
    }

    internal enum GameRoomShapeMode : byte
    {
        Explicit = 0,
        Open = 1,
        Sealed = 2
    }
}
