/*
 * Integer entity categories numbered from 1, so a zero value matches no member.
 */
using Conflux.Sim;

namespace Conflux.Net
{
    public enum AuthorityKind : int
    {
        Player = 1,
        Enemy = 2,
        Effect = 3,
        Hostile = 4,
        Hazard = 5,
        Wall = 6,
        BossMark = 7,
        AttackMark = 8,
        RoomBound = 9,
        DoorOpening = 10
    }
}
