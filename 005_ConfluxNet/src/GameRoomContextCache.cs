/*
 * Holds one world's derived room data (layout, shape, arena points, flow field and frost cells)
 * with its owner and a validity flag. Clear drops all of it but leaves Identity and the
 * GeometryBuilds count in place.
 */
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    internal sealed class GameRoomContextCache
    {
        internal SimWorld Owner;
        internal bool Valid;
        internal RoomLayout Layout;
        internal RoomShape ExplicitShape;
        internal RoomPoints Arena;
        internal FlowField Flow;
        internal IReadOnlyList<bool> Frost;
        internal int FrostCells;
        internal readonly GameRoomContextRecord Identity = new GameRoomContextRecord();
        public int GeometryBuilds { get; internal set; }

        internal void Clear()
        {
            Owner = null; Valid = false; Layout = null; ExplicitShape = null;
            Arena = null; Flow = null; Frost = null; FrostCells = 0;
        }
    }
}
