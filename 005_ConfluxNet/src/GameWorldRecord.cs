/*
 * Plain mutable records with no behavior: world counters, random state and flow grid settings;
 * room walls and openings; arena spawn, service, reward and door points; room context; hub portals
 * and countdown; and director state. GameRoomContextRecord owns one geometry record and one arena
 * record as readonly instances.
 */
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    internal sealed class GameWorldRecord
    {
        public int Tick;
        public int NextId;
        public int FlowBuiltTick;
        public int FlowColumns;
        public int FlowRows;
        public int NextLavaTick;
        public int NextStrikeTick;
        public uint RandomState;
        public SimScalar EnemyScale;
        public Vec2 FlowOrigin;
        /// <summary>
        /// readonly fixes only the list reference, so callers clear and refill these lists in
        /// place.
        /// </summary>
        public readonly List<int> FlowSeeds = new List<int>();
        public readonly List<Vec2> Grates = new List<Vec2>();
        public readonly List<BarrelSpot> BarrelSpots = new List<BarrelSpot>();
        public bool HasRun;
        public bool HasHub;
        public bool HasDirector;
        public bool HasPractice;
        public GameRoomShapeMode ShapeMode;
        public int NextBarrelRefillTick;
    }

    internal sealed class GameRoomGeometry
    {
        public int OuterCount;
        /// <summary>
        /// Nullable, so a room geometry may carry no bounding circle.
        /// </summary>
        public Circle? Bound;
        public readonly List<Box> Walls = new List<Box>();
        public readonly List<Box> Openings = new List<Box>();
    }

    internal sealed class GameArenaPoints
    {
        public Vec2 PlayerSpawn;
        public readonly List<Vec2> EnemySpawns = new List<Vec2>();
        public Vec2 ServicePoint;
        public Vec2 RewardPoint;
        public readonly List<DoorSlot> Doors = new List<DoorSlot>();
    }

    internal sealed class GameRoomContextRecord
    {
        public bool HasRun;
        public bool Generated;
        public bool Practice;
        public bool HasExplicitGeometry;
        public int RunSeed;
        public int Floor;
        public int Room;
        public int LayoutSeed;
        public RoomSpec Current;
        /// <summary>
        /// As with the geometry and arena records, the offer list's reference is fixed and its
        /// contents are replaced in place.
        /// </summary>
        public readonly List<RoomSpec> Offer = new List<RoomSpec>();
        public readonly GameRoomGeometry Geometry = new GameRoomGeometry();
        public readonly GameArenaPoints Arena = new GameArenaPoints();
    }

    internal sealed class GameHubRecord
    {
        public Vec2 Portal;
        public Vec2 PracticePortal;
        public Vec2 PracticeFacing;
        public SimScalar RunGateRadius;
        public int CountdownEndTick;
        public bool HasPractice;
        public int VotedZone;
    }

    internal sealed class GameDirectorRecord
    {
        internal WaveDirectorState State;
    }
}
