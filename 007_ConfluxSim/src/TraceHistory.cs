namespace Conflux.Sim
{
    /// <summary>
    /// A player's recent positions, kept in a ring.
    /// </summary>
    public sealed class TraceHistory
    {
        public int PlayerId;

        /// <summary>
        /// A fixed ring of 20; Head is the next write and Count saturates at 20.
        /// </summary>
        public readonly Vec2[] Points = new Vec2[20];

        public int Head;

        public int Count;
    }

    /// <summary>
    /// A path traced along a player's recent positions.
    /// </summary>
    public sealed class TracePath
    {
        public int PlayerId;

        /// <summary>Who cast it.</summary>
        public int SourceId;

        public readonly System.Collections.Generic.List<Vec2> Points = new System.Collections.Generic.List<Vec2>();

        /// <summary>How far along the path the front is.</summary>
        public SimScalar Front;
    }

    /// <summary>
    /// The Lich boss's state: its attack count, glides and teleports, the current attack's
    /// spin, paths, walls and frost, its windstorm and its chain.
    /// </summary>
    public sealed class LichState
    {
        /// <summary>Attacks since the last shatter.</summary>
        public int AttacksSinceShatter;

        // The glide: whether one is under way, its point and its trail.
        public bool Gliding;

        public Vec2 GlidePoint;

        public int GlideTrailId;

        /// <summary>A teleport waiting to happen.</summary>
        public bool TeleportDue;

        public Vec2 TeleportTo;

        // Attack state: the spin's start and sign, the lines fired, the traced paths.
        public Vec2 SpinStart;

        public int SpinSign;

        public int LinesFired;

        public readonly System.Collections.Generic.List<TracePath> Paths = new System.Collections.Generic.List<TracePath>();

        /// <summary>Rime walls up, in creation order.</summary>
        public readonly System.Collections.Generic.List<RimeWall> Walls = new System.Collections.Generic.List<RimeWall>();

        /// <summary>Each web's pick for the attack (-1: unpicked).</summary>
        public readonly int[] WebPick = new int[] { -1, -1, -1, -1, -1, -1 };

        /// <summary>The frost patches on the field.</summary>
        public readonly System.Collections.Generic.List<FrostPatch> Frost = new System.Collections.Generic.List<FrostPatch>();

        /// <summary>
        /// The windstorm's position (<see cref="TornadoAlive"/> says whether one is up).
        /// </summary>
        public Vec2 TornadoAt;

        /// <summary>The live storm's effect id; 0 if none.</summary>
        public int TornadoId;

        /// <summary>The storm's next strike tick.</summary>
        public int TornadoNextHitTick;

        /// <summary>The storm's despawn tick.</summary>
        public int TornadoEndTick;

        public Vec2 TornadoLastHit;

        public int TornadoSide;

        /// <summary>The live chain's effect id; 0 if none.</summary>
        public int ChainId;

        public Vec2 ChainAt;

        public int ChainTargetId;

        public int ChainLastId;

        public int ChainPauseEndTick;

        public Vec2 WinterSeat;

        /// <summary>True while a storm is up on the field.</summary>
        public bool TornadoAlive
        {
            get
            {
                return TornadoId != 0;
            }
        }

        /// <summary>True while a chain is up on the field.</summary>
        public bool ChainAlive
        {
            get
            {
                return ChainId != 0;
            }
        }

        /// <summary>The chain's end: its position, targets and pause cleared.</summary>
        public void ClearChain()
        {
            ChainId = 0;
            ChainAt = Vec2.Zero;
            ChainTargetId = 0;
            ChainLastId = 0;
            ChainPauseEndTick = 0;
        }

        /// <summary>
        /// The attack is over: spin reset, paths and walls cleared, web picks cleared.
        /// </summary>
        public void ClearAttack()
        {
            SpinStart = Vec2.Zero;
            SpinSign = 0;
            LinesFired = 0;
            Paths.Clear();
            Walls.Clear();
            for (int i = 0; i < WebPick.Length; i++)
            {
                WebPick[i] = -1;
            }
        }

        /// <summary>The storm's end: its position, id and timers cleared.</summary>
        public void ClearTornado()
        {
            TornadoAt = Vec2.Zero;
            TornadoId = 0;
            TornadoNextHitTick = 0;
            TornadoEndTick = 0;
            TornadoLastHit = Vec2.Zero;
            TornadoSide = 0;
        }

        /// <summary>The players' position histories.</summary>
        public readonly System.Collections.Generic.List<TraceHistory> History = new System.Collections.Generic.List<TraceHistory>();
    }
}
