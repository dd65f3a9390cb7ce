/*
 * Holds the per-entity records and rule helpers for a tick-based combat simulation: enemy, hazard,
 * hostile-shot and hound state, hub zones, floor-intro timing and item pricing. Most timed effects
 * are stored as end ticks and are active only while the current tick is strictly below that end
 * tick. FlowField turns the room's walls and bound into a grid, floods distances outward from
 * living players' cells (or from one goal cell), and then answers direction queries by stepping to
 * the neighbour with a smaller distance. EnemyTargets resolves an id to a player first and then to
 * an effigy. ItemShop and ItemMath are pure functions over tier, reroll count and distance.
 */
using System;

namespace Conflux.Sim
{
    /// <summary>
    /// Mutable per-enemy record read and written by the simulation each tick. Status checks compare
    /// the tick against a stored end tick, so an end tick of 0 reads as inactive for every
    /// non-negative tick.
    /// </summary>
    public sealed class EnemyState
    {
        public int Id;
        public int EmpoweredEndTick;
        public int GuardedEndTick;
        public int HastenedEndTick;
        public SimScalar AttackMultiplier = SimScalar.One;
        public AiState Ai;
        public EnemyKind Kind;
        public Vec2 Position;
        public Vec2 Velocity;
        public SimScalar Radius;
        public SimScalar Speed;
        public SimScalar Health;
        public SimScalar MaxHealth;
        public SimScalar AttackDamage;
        public int AttackIntervalTicks;
        public int NextAttackTick;

        public AttackKind Attack;

        public SimScalar TriggerGap;

        public int WindUpTicks;

        /// <summary>
        /// Health exactly at zero already counts as dead, because the comparison is strict.
        /// </summary>
        public bool Alive => Health > SimScalar.Zero;

        public int Price;

        public bool Shielded;
        public SimScalar ShieldOffset;

        public EnemyModifier Modifier;

        public SimScalar Ward, MaxWard;

        public int LastHitBy;

        public Vec2 AttackOrigin, AttackDirection;
        public int AttackTargetId, ChaseTargetId;
        public Vec2 AttackPoint;
        public int StunEndTick;
        public int RushHits;

        public bool Heavy;
        public bool Exploded;

        public Vec2 WanderDirection;
        public int NextWanderTick;
        public int BurnNextTick;
        public int ChillEndTick;
        public bool ChillFrostbound;

        /// <summary>
        /// Fixed at three slots; the array reference is readonly, but its contents are not.
        /// </summary>
        public readonly int[] HealTargets = new int[3];

        public Element ElementalAffinity = Element.None;

        public int Wave = -1;
        /// <summary>
        /// The three burn arrays are parallel, with four slots; HasBurnFrom reads slot playerId -
        /// 1, and a slot counts as burning while its BurnTicksLeft is positive.
        /// </summary>
        public readonly SimScalar[] BurnStored = new SimScalar[4];
        public readonly int[] BurnTicksLeft = new int[4];
        public readonly AbilityId[] BurnSources = new AbilityId[4];
        public SimScalar ChillSlow = Tuning.ChillSlow;
        public int ChillStacks = 1;
        /// <summary>
        /// Example: with ChillStackSlow 0.1 and 3 stacks, the stacked total is 0.3.
        /// </summary>
        public SimScalar ChillStackTotal => ChillStackSlow * (SimScalar)ChillStacks;
        /// <summary>
        /// Takes the larger of the base ChillSlow and the stacked total, caps it at MaxChillSlow,
        /// and then scales it by BossChillShare for bosses. Example: base 0.2, stacked 0.3 and cap
        /// 0.5 give 0.3 for a normal enemy.
        /// </summary>
        public SimScalar ChillSlowNow => SimMath.Min(Tuning.MaxChillSlow, SimMath.Max(ChillSlow, ChillStackTotal)) * (IsBoss ? Tuning.BossChillShare : SimScalar.One);
        public SimScalar BrittleEffect = Tuning.BrittleEffect;
        public SimScalar ChillStackSlow;

        public bool IsBurning(int tick)
        {
            // The answer comes only from the four slot counters.
            for (int i = 0; i < 4; i++) if (BurnTicksLeft[i] > 0) return true;
            return false;
        }

        /// <summary>
        /// Player ids 1 to 4 map to slots 0 to 3; any other id, including 0 or a negative one,
        /// returns false rather than indexing out of range.
        /// </summary>
        public bool HasBurnFrom(int playerId)
        {
            int i = playerId - 1;
            return i >= 0 && i < 4 && BurnTicksLeft[i] > 0;
        }

        /// <summary>
        /// These checks use a strict less-than, so each effect is already over on its end tick
        /// itself.
        /// </summary>
        public bool IsChilled(int tick) => tick < ChillEndTick;

        public bool IsShocked(int tick) => tick < ShockedEndTick;

        public bool IsVolatile(int tick) => tick < VolatileEndTick;

        public bool IsBlind(int tick) => tick < BlindEndTick;

        public bool IsBrittle(int tick) => tick < BrittleEndTick;

        public int ShockedEndTick;
        public SimScalar ShockEffect;
        public int ShockOwnerId;
        public bool ShockConduction;
        public SimScalar ShockRange;

        public int VolatileEndTick;
        public SimScalar VolatileDamage;
        public int VolatileOwnerId;
        public Element VolatileElement;

        public int BlindEndTick;
        public SimScalar BlindVision;
        public int BlindOwnerId;
        public Element BlindElement;

        public int BrittleEndTick;
        public int BrittleOwnerId;
        public Element BrittleElement;

        public int FreezeEndTick;
        public int MarkEndTick;
        public SimScalar MarkEffect;
        public int BrandEndTick;
        public SimScalar BrandEffect;

        public int TauntTargetId;

        public int FreezeImmuneEndTick;

        public int WhiteoutTicks;

        public int IcebreakMarks;

        public bool Stunned(int tick) => tick < StunEndTick;

        public bool IsFrozen(int tick) => tick < FreezeEndTick;
        public bool IsMarked(int tick) => tick < MarkEndTick;
        public bool IsBranded(int tick) => tick < BrandEndTick;

        /// <summary>
        /// Only Fire, Frost and Storm map to a status; any other element, None included, reports
        /// false.
        /// </summary>
        public bool Has(Element element, int tick) => element switch
        {
            Element.Fire => IsBurning(tick),
            Element.Frost => IsChilled(tick),
            Element.Storm => IsShocked(tick),
            _ => false,
        };

        /// <summary>
        /// True in the Airborne, Rush, Dash and Sunk stages; every other stage counts as not
        /// moving.
        /// </summary>
        public bool Moving => Ai.State.Stage == AiStage.Airborne
                              || Ai.State.Stage == AiStage.Rush
                              || Ai.State.Stage == AiStage.Dash
                              || Ai.State.Stage == AiStage.Sunk;

        /// <summary>
        /// Only living enemies that are neither airborne nor submerged can be targeted; the
        /// Submerged check applies to bosses only.
        /// </summary>
        public bool Targetable => Alive && !Airborne && !Submerged;

        public bool Airborne => Ai.State.Stage == AiStage.Airborne;
        public bool WindingUp => Ai.State.Stage == AiStage.WindUp;
        public bool Rushing => Ai.State.Stage == AiStage.Rush;
        public bool Lunging => Ai.State.Stage == AiStage.Dash;

        public Vec2 Facing = new Vec2(SimScalar.Zero, SimScalar.One);

        /// <summary>
        /// Warden counts as a boss on its own; any other kind is a boss only if BossRules says so.
        /// </summary>
        public bool IsBoss => Kind == EnemyKind.Warden || BossRules.Is(Kind);
        public bool Submerged => IsBoss && Ai.State.Stage == AiStage.Sunk;

        /// <summary>
        /// Replaces the whole AI state. Sinking starts a fresh Sunk state, and surfacing resets it
        /// to default, so either call discards any progress the AI had in its previous stage.
        /// </summary>
        internal void SetSunk(bool sunk) => Ai = sunk
            ? new AiState { State = new StateId(AiStage.Sunk) }
            : default;
    }

    /// <summary>
    /// Snapshot of what an enemy is aiming at. Id 0 means no target, so the default value (None)
    /// reports IsNone. The radius comes from tuning constants, not from the entity itself.
    /// </summary>
    internal readonly struct EnemyTarget
    {
        public readonly int Id;
        public readonly Vec2 Position;
        public readonly SimScalar Radius;
        public readonly bool IsEffigy;

        public EnemyTarget(int id, Vec2 position, SimScalar radius, bool isEffigy)
        {
            Id = id;
            Position = position;
            Radius = radius;
            IsEffigy = isEffigy;
        }

        public bool IsNone => Id == 0;

        public static EnemyTarget None => default;

        public static EnemyTarget Of(PlayerState p) => new EnemyTarget(p.Id, p.Position, Tuning.PlayerRadius, false);

        public static EnemyTarget Of(EffigyState e) => new EnemyTarget(e.Id, e.Position, Tuning.EffigyRadius, true);
    }

    internal static class EnemyTargets
    {
        public static EnemyTarget Find(SimWorld world, int id)
        {
            // Players are checked first. A matching player that is dead yields None immediately,
            // without falling through to the effigy lookup.
            PlayerState player = world.FindPlayer(id);
            if (player != null) return player.Alive ? EnemyTarget.Of(player) : EnemyTarget.None;
            EffigyState effigy = world.FindEffigy(id);
            if (effigy == null || !effigy.Alive) return EnemyTarget.None;
            return EnemyTarget.Of(effigy);
        }
    }

    /// <summary>
    /// Times the countdown shown before the first wave of a run's opening room.
    /// </summary>
    public static class FloorIntroRules
    {
        public static readonly SimScalar Seconds = SimScalar.FromRaw(15032385536L);
        public static readonly SimScalar HoldSeconds = SimScalar.FromRaw(5153960960L);

        public static int DelayTicks(RunState run)
        {
            // No intro at all unless the run is generated, is not practice, is not over, is in
            // room 1 and has the default Type; otherwise the delay is Seconds converted to ticks.
            if (run == null || !run.Generated || run.Practice != null || run.Over || run.Room != 1 || run.Type != default) return 0;
            return Tuning.Ticks(Seconds);
        }

        /// <summary>
        /// Active for ticks in [WaveStartTick - delay, WaveStartTick), and only before any wave has
        /// begun (Wave is -1), while the director is not cleared and the phase is default. Example:
        /// WaveStartTick 1000 and a delay of 300 give ticks 700 through 999.
        /// </summary>
        public static bool Active(SimWorld world, SimScalar tick)
            => world?.Director != null
               && DelayTicks(world.Run) > 0
               && world.Run.Phase == default
               && world.Director.Wave == -1
               && !world.Director.Cleared
               && tick >= (SimScalar)(world.Director.WaveStartTick - DelayTicks(world.Run))
               && tick < (SimScalar)world.Director.WaveStartTick;

        /// <summary>
        /// Seconds since the intro window opened: 0 at WaveStartTick - delay, growing by
        /// TickSeconds each tick. The result is not clamped, so a tick outside the window gives a
        /// negative value or one past the window length.
        /// </summary>
        public static SimScalar Elapsed(SimWorld world, SimScalar tick)
            => (tick - (SimScalar)world.Director.WaveStartTick + (SimScalar)Tuning.Ticks(Seconds)) * Tuning.TickSeconds;
    }

    /// <summary>
    /// Breadth-first distance grid over the room's bounding box. A step along an axis and a
    /// diagonal step both cost 1, and the distances lead enemies downhill toward the seed cells.
    /// </summary>
    public sealed class FlowField
    {
        /// <summary>
        /// Steps 0 to 3 are the four axis moves and steps 4 to 7 are diagonals; CanStep relies on k
        /// &lt; 4 meaning an axis move.
        /// </summary>
        static readonly int[] StepX = { 1, -1, 0, 0, 1, -1, 1, -1 };
        static readonly int[] StepY = { 0, 0, 1, -1, 1, 1, -1, -1 };

        readonly bool[] _blocked;
        /// <summary>Eight bits per cell — bit <c>k</c> set means step <c>k</c> can be made from this cell.</summary>
        readonly byte[] _links;
        /// <summary>
        /// Flat-index delta for each step, StepY * Columns + StepX. Example: with 10 columns, step
        /// 4 (1, 1) is +11.
        /// </summary>
        readonly int[] _stepOffsets;
        /// <summary>
        /// -1 means unreached, 0 marks a seed, and n is the number of steps to the nearest seed.
        /// </summary>
        readonly int[] _distance;
        /// <summary>
        /// BFS queue sized to the cell count. Each cell is marked before it is enqueued, so it
        /// enters at most once and the queue never overflows. Rebuild also uses it as scratch space
        /// for the seed list.
        /// </summary>
        readonly int[] _queue;
        /// <summary>
        /// Number of seeds in the last flood; Rebuild compares against it to skip a redundant
        /// reflood.
        /// </summary>
        int _seedCount;

        public FlowField(RoomShape room)
        {
            // With no walls and no bound the grid stays empty and Columns is 0, so CellOf fails
            // and every query returns -1 or a zero vector.
            if (room.Walls.Count == 0 && !room.Bound.HasValue)
            {
                _blocked = Array.Empty<bool>();
                _links = Array.Empty<byte>();
                _stepOffsets = Array.Empty<int>();
                _distance = Array.Empty<int>();
                _queue = Array.Empty<int>();
                return;
            }
            // The grid spans the union of all wall boxes and the bound circle's bounding square.
            SimScalar minX = SimScalar.MaxValue, minY = SimScalar.MaxValue;
            SimScalar maxX = SimScalar.MinValue, maxY = SimScalar.MinValue;
            for (int i = 0; i < room.Walls.Count; i++)
            {
                Box wall = room.Walls[i];
                minX = SimMath.Min(minX, wall.Min.X);
                minY = SimMath.Min(minY, wall.Min.Y);
                maxX = SimMath.Max(maxX, wall.Max.X);
                maxY = SimMath.Max(maxY, wall.Max.Y);
            }
            if (room.Bound.HasValue)
            {
                Circle bound = room.Bound.Value;
                minX = SimMath.Min(minX, bound.Centre.X - bound.Radius);
                minY = SimMath.Min(minY, bound.Centre.Y - bound.Radius);
                maxX = SimMath.Max(maxX, bound.Centre.X + bound.Radius);
                maxY = SimMath.Max(maxY, bound.Centre.Y + bound.Radius);
            }
            Origin = new(minX, minY);
            // Rounded up so the far edge is covered, with at least one cell. Example: a width of
            // 10 with a cell size of 0.75 gives 13.33, so 14 columns.
            Columns = SimMath.Max(1, (int)SimMath.Ceiling((maxX - minX) / Tuning.FlowCellSize));
            Rows = SimMath.Max(1, (int)SimMath.Ceiling((maxY - minY) / Tuning.FlowCellSize));
            _blocked = new bool[Columns * Rows];
            _distance = new int[Columns * Rows];
            _queue = new int[Columns * Rows];
            Array.Fill(_distance, -1);

            // First pass: a cell is blocked when a body of clearance radius at its centre would
            // cross the room bound.
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                    if (room.BodyBeyondBound(CellCentre(column, row), Tuning.FlowWallClearance))
                        _blocked[row * Columns + column] = true;

            // Second pass: each wall tests only the cells near its clearance-expanded box, not the
            // whole grid.
            SimScalar clearance = Tuning.FlowWallClearance;
            for (int i = 0; i < room.Walls.Count; i++)
            {
                Box wall = room.Walls[i];
                // Subtracting a half converts the position to cell-centre units, the extra one
                // cell on each side widens the scan, and the range is clamped to the grid; the
                // exact circle-box test below decides each cell.
                int from = SimMath.Max(0, (int)SimMath.Floor((wall.Min.X - clearance - Origin.X) / Tuning.FlowCellSize - SimScalar.Half) - 1);
                int to = SimMath.Min(Columns - 1, (int)SimMath.Ceiling((wall.Max.X + clearance - Origin.X) / Tuning.FlowCellSize - SimScalar.Half) + 1);
                int lowRow = SimMath.Max(0, (int)SimMath.Floor((wall.Min.Y - clearance - Origin.Y) / Tuning.FlowCellSize - SimScalar.Half) - 1);
                int highRow = SimMath.Min(Rows - 1, (int)SimMath.Ceiling((wall.Max.Y + clearance - Origin.Y) / Tuning.FlowCellSize - SimScalar.Half) + 1);
                for (int row = lowRow; row <= highRow; row++)
                    for (int column = from; column <= to; column++)
                    {
                        int index = row * Columns + column;
                        if (!_blocked[index] && Geometry.CircleOverlapsBox(CellCentre(column, row), clearance, wall, out _))
                            _blocked[index] = true;
                    }
            }

            // One byte per cell caches which of the eight steps are legal, so Flood and
            // DirectionAt only test bits.
            _links = new byte[_blocked.Length];
            _stepOffsets = new int[StepX.Length];
            for (int k = 0; k < StepX.Length; k++) _stepOffsets[k] = StepY[k] * Columns + StepX[k];
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                    for (int k = 0; k < StepX.Length; k++)
                        if (CanStep(column, row, k))
                            _links[row * Columns + column] |= (byte)(1 << k);
        }

        /// <summary>
        /// Lazily created field that shares this grid's walls and links but has its own distances.
        /// _pointSeed caches the last goal cell so repeated queries toward the same goal reuse the
        /// flood.
        /// </summary>
        FlowField? _pointQuery;
        int _pointSeed = -1;

        public int Columns { get; }
        public int Rows { get; }
        public Vec2 Origin { get; }
        /// <summary>
        /// Stays at int.MinValue until Rebuild or RestoreSeeds sets it.
        /// </summary>
        public int BuiltTick { get; private set; } = int.MinValue;

        public Vec2 CellCentre(int column, int row) => new(
            Origin.X + ((SimScalar)column + SimScalar.Half) * Tuning.FlowCellSize,
            Origin.Y + ((SimScalar)row + SimScalar.Half) * Tuning.FlowCellSize);

        /// <summary>
        /// Returns -1 both for points outside the grid and for cells no seed can reach.
        /// </summary>
        public int DistanceAt(Vec2 point) => CellOf(point, out int index) ? _distance[index] : -1;

        /// <summary>
        /// Moves toward the linked neighbour with the strictly smallest distance; on ties the lower
        /// step index wins, because only a smaller value replaces the best. Seed cells, unreached
        /// cells and points outside the grid give a zero vector, and a diagonal result is
        /// normalised.
        /// </summary>
        public Vec2 DirectionAt(Vec2 point)
        {
            if (!CellOf(point, out int index)) return Vec2.Zero;
            int distance = _distance[index];
            if (distance <= 0) return Vec2.Zero;
            int bestDistance = distance;
            int best = -1;
            for (int k = 0; k < StepX.Length; k++)
            {
                if ((_links[index] & (1 << k)) == 0) continue;
                int neighbour = _distance[index + _stepOffsets[k]];
                if (neighbour < 0 || neighbour >= bestDistance) continue;
                bestDistance = neighbour;
                best = k;
            }
            return best < 0 ? Vec2.Zero : new Vec2((SimScalar)StepX[best], (SimScalar)StepY[best]).Normalized();
        }

        /// <summary>
        /// Seeds come from the unique in-grid cells of living players; two players in one cell
        /// yield a single seed. BuiltTick is updated even when the flood is skipped.
        /// </summary>
        public void Rebuild(System.Collections.Generic.IReadOnlyList<PlayerState> players, int tick)
        {
            BuiltTick = tick;
            if (Columns == 0) return;
            int tail = 0;
            bool changed = false;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerState player = players[i];
                if (!player.Alive || !CellOf(player.Position, out int cell)) continue;
                bool known = false;
                for (int j = 0; j < tail; j++) if (_queue[j] == cell) { known = true; break; }
                if (known) continue;
                if (_distance[cell] != 0) changed = true;
                _queue[tail++] = cell;
            }
            // Flood only ever writes 0 to seeds, so if every new seed already had distance 0 and
            // the count matches the last flood, the seed set is unchanged and the old distances
            // stay valid.
            if (!changed && tail == _seedCount) return;
            Array.Fill(_distance, -1);
            for (int i = 0; i < tail; i++) _distance[_queue[i]] = 0;
            Flood(tail);
        }

        /// <summary>The cells the flood is seeded from — every cell at distance 0.</summary>
        internal void SeedCells(System.Collections.Generic.List<int> into)
        {
            // Appends to the caller's list without clearing it, in ascending cell order.
            if (into == null) throw new System.ArgumentNullException(nameof(into));
            for (int i = 0; i < _distance.Length; i++)
            {
                if (_distance[i] == 0) into.Add(i);
            }
        }

        /// <summary>The restore leg of <see cref="SeedCells"/>: floods again from the given seeds
        /// and claims the given tick.</summary>
        internal void RestoreSeeds(int builtTick, System.Collections.Generic.IReadOnlyList<int> seedCells)
        {
            // Every index is checked before anything is changed, so bad input throws and leaves
            // the field intact. On an empty grid any seed at all throws.
            if (seedCells == null) throw new System.ArgumentNullException(nameof(seedCells));
            for (int i = 0; i < seedCells.Count; i++)
            {
                if (seedCells[i] < 0 || seedCells[i] >= _distance.Length)
                    throw new System.ArgumentOutOfRangeException(nameof(seedCells), seedCells[i], $"this room's grid has {_distance.Length} cells");
            }
            BuiltTick = builtTick;
            if (Columns == 0) return;
            Array.Fill(_distance, -1);
            int tail = 0;
            for (int i = 0; i < seedCells.Count; i++)
            {
                int cell = seedCells[i];
                // The distance check enqueues duplicate seeds only once, so _seedCount matches the
                // unique seeds that Rebuild would later compare against.
                if (_distance[cell] != 0)
                {
                    _distance[cell] = 0;
                    _queue[tail++] = cell;
                }
            }
            Flood(tail);
        }

        internal int CellCount => _distance.Length;

        void Flood(int tail)
        {
            // Recording the seed count here keeps Rebuild's skip check consistent no matter which
            // path seeded the flood.
            _seedCount = tail;
            int head = 0;
            while (head < tail)
            {
                int current = _queue[head++];
                for (int k = 0; k < StepX.Length; k++)
                {
                    if ((_links[current] & (1 << k)) == 0) continue;
                    int neighbour = current + _stepOffsets[k];
                    if (_distance[neighbour] >= 0) continue;
                    _distance[neighbour] = _distance[current] + 1;
                    _queue[tail++] = neighbour;
                }
            }
        }

        /// <summary>
        /// The target cell must be open, and a diagonal also needs both adjacent axis cells open,
        /// so paths never cut across a wall corner.
        /// </summary>
        bool CanStep(int column, int row, int k)
        {
            if (!Open(column + StepX[k], row + StepY[k])) return false;
            return k < 4 || (Open(column + StepX[k], row) && Open(column, row + StepY[k]));
        }

        /// <summary>
        /// Returns a fresh field flooded from the point's cell; if the point lies outside the grid,
        /// every distance stays -1.
        /// </summary>
        internal FlowField ToPoint(Vec2 point)
        {
            var field = new FlowField(this);
            if (field.Columns == 0 || !field.CellOf(point, out int seed)) return field;
            field._distance[seed] = 0;
            field._queue[0] = seed;
            field.Flood(1);
            return field;
        }

        /// <summary>
        /// Shares the blocked, link and offset arrays by reference and allocates fresh distance and
        /// queue arrays. BuiltTick stays at int.MinValue and _seedCount at 0.
        /// </summary>
        FlowField(FlowField source)
        {
            _blocked = source._blocked;
            _links = source._links;
            _stepOffsets = source._stepOffsets;
            _distance = new int[source._distance.Length];
            _queue = new int[source._queue.Length];
            Array.Fill(_distance, -1);
            Columns = source.Columns;
            Rows = source.Rows;
            Origin = source.Origin;
        }

        internal Vec2 DirectionToPoint(Vec2 from, Vec2 goal)
        {
            // A goal outside the grid gives a zero vector without creating the query field.
            if (!CellOf(goal, out int seed)) return Vec2.Zero;
            FlowField query = _pointQuery ?? (_pointQuery = new FlowField(this));
            // A reflood happens only when the goal cell changes; further goal points in the same
            // cell reuse the cached distances.
            if (_pointSeed != seed)
            {
                Array.Fill(query._distance, -1);
                query._distance[seed] = 0;
                query._queue[0] = seed;
                query.Flood(1);
                _pointSeed = seed;
            }
            return query.DirectionAt(from);
        }

        /// <summary>
        /// Anything outside the grid counts as blocked.
        /// </summary>
        bool Open(int column, int row)
            => column >= 0 && column < Columns && row >= 0 && row < Rows && !_blocked[row * Columns + column];

        /// <summary>
        /// Uses floor division relative to Origin. Example: Origin.X 0, cell size 1 and X 3.5 give
        /// column 3; points at or past the far edge fall outside.
        /// </summary>
        bool CellOf(Vec2 point, out int index)
        {
            index = -1;
            if (Columns == 0) return false;
            int column = (int)SimMath.Floor((point.X - Origin.X) / Tuning.FlowCellSize);
            int row = (int)SimMath.Floor((point.Y - Origin.Y) / Tuning.FlowCellSize);
            if (column < 0 || column >= Columns || row < 0 || row >= Rows) return false;
            index = row * Columns + column;
            return true;
        }
    }

    public sealed class HazardState
    {
        public int Id;
        public HazardKind Kind;
        public EnemyKind DropEnemy;
        public int OwnerEnemyId;
        public bool ChargePending;
        public Vec2 Position;
        public SimScalar Radius;
        public int LiveTick, EndTick, NextDamageTick;
        public Vec2 SegmentEnd;
        public int AppearTick;
        public SimScalar Damage;
        /// <summary>
        /// Whether the hazard deals repeated damage is decided by HazardSystem from Kind alone.
        /// </summary>
        public bool Ticks => HazardSystem.Ticks(Kind);
    }

    public static class HoldRules
    {
        /// <summary>
        /// A slot counts as held if the caster is channelling it with a nonzero ChannelEffectId, or
        /// if any effect owned by that id has this HoldSlot. The effect scan still runs when no
        /// player matches the id.
        /// </summary>
        public static bool SlotHeld(SimWorld world, int ownerId, int slot)
        {
            var caster = world.FindPlayer(ownerId);
            if (caster != null && caster.ChannelEffectId != 0 && caster.ChannelSlot == slot) return true;
            for (int i = 0; i < world.Effects.Count; i++)
            {
                var e = world.Effects[i];
                if (e.OwnerId == ownerId && e.HoldSlot == slot) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Moving shot with a travel distance and range. As a reactor it reports Frost unless a
    /// reflected element has been set.
    /// </summary>
    public sealed class HostileState : IReactor
    {
        public int Id;
        public int OwnerId;
        public Vec2 Position;
        public Vec2 Direction;
        public SimScalar Speed;
        public SimScalar Radius;
        public SimScalar Damage;
        public SimScalar Travelled;
        public int TargetId;
        public bool Dead;
        public SimScalar Range;
        public bool Shard;
        public BossShot BossShot;
        public ReactedState Reacted;
        public int EndTick;
        public SimScalar ReactionB;
        public SimScalar ReactionC;
        public Element ReflectedElement = Element.None;

        int IReactor.Id => Id;
        Element IReactor.Element => ReflectedElement == Element.None ? Element.Frost : ReflectedElement;
        ReactedState IReactor.Reacted { get => Reacted; set => Reacted = value; }
        SimScalar IReactor.ReactionB { get => ReactionB; set => ReactionB = value; }
        SimScalar IReactor.ReactionC { get => ReactionC; set => ReactionC = value; }
    }

    public sealed class HoundState
    {
        public Vec2 Origin, MoveFrom, MoveTo;
        public readonly System.Collections.Generic.List<Vec2> TrailStarts = new(), TrailEnds = new();
        public readonly System.Collections.Generic.List<int> TrailHit = new();

        public readonly System.Collections.Generic.List<int> ImpactHit = new();
        public int TrailLiveTick, TrailEndTick, TrailGraceTick;
        public int LinksSinceReposition;
        public int EffectIndex;
        public int SquallWaves, Tomes;

        /// <summary>
        /// Resets every field the hound uses, trail included, back to its starting state.
        /// </summary>
        public void Clear()
        {
            Origin = MoveFrom = MoveTo = Vec2.Zero;
            LinksSinceReposition = EffectIndex = SquallWaves = Tomes = 0;
            ClearTrail();
            Orbs.Clear();
            Books.Clear();
            for (int i = 0; i < 4; i++) RackReturnTick[i] = 0;
        }

        /// <summary>
        /// Clears only the trail timing and its hit lists; orbs, books and positions are kept.
        /// </summary>
        public void ClearTrail()
        {
            TrailLiveTick = TrailEndTick = TrailGraceTick = 0;
            TrailStarts.Clear();
            TrailEnds.Clear();
            TrailHit.Clear();
            ImpactHit.Clear();
        }

        public readonly System.Collections.Generic.List<HoundOrb> Orbs = new();

        public readonly System.Collections.Generic.List<Vec2> Books = new();
        public readonly int[] RackReturnTick = new int[4];
    }

    public sealed class HoundOrb
    {
        public Vec2 Position;

        public Vec2 PreviousPosition;

        public Vec2 Velocity;

        public readonly System.Collections.Generic.List<int> HitPlayers = new(), NextHitTicks = new();

        public int SpawnTick, EndTick;
    }

    /// <summary>
    /// Zone 0 is the run portal and zone 1 the practice portal; a VotedZone of -1 means no vote.
    /// </summary>
    public sealed class HubState
    {
        public const int RiftZone = 0, PracticeZone = 1;
        public int VotedZone = -1;

        public HubState(Vec2 portal) : this(portal, null) { }

        public HubState(Vec2 portal, Vec2? practicePortal, Vec2 practiceFacing = default, SimScalar runGateRadius = default)
        {
            // A negative gate radius throws; zero keeps the run zone rectangular.
            if (runGateRadius < (SimScalar)0) throw new System.ArgumentOutOfRangeException(nameof(runGateRadius));
            RunGateRadius = runGateRadius;
            Portal = portal;
            PracticePortal = practicePortal;
            // A zero practice facing falls back to South. With no practice portal, Zones holds
            // only the run zone.
            PracticeFacing = practicePortal == null ? Vec2.Zero
                : practiceFacing.X == SimScalar.Zero && practiceFacing.Y == SimScalar.Zero ? HubZone.South : practiceFacing;
            Zones = practicePortal == null
                ? new[] { RunZone(portal, runGateRadius) }
                : new[] { RunZone(portal, runGateRadius), new HubZone(practicePortal.Value, PracticeFacing, default, default, true) };
        }

        /// <summary>
        /// The run zone always faces south; a positive radius turns it into a circle around the
        /// portal.
        /// </summary>
        static HubZone RunZone(Vec2 portal, SimScalar radius)
            => new(portal, HubZone.South, radius: radius);
        public SimScalar RunGateRadius { get; }

        public Vec2? PracticePortal { get; }

        public Vec2 PracticeFacing { get; }

        public bool PracticeVoted => VotedZone == PracticeZone;

        public Vec2 Portal { get; }
        public System.Collections.Generic.IReadOnlyList<HubZone> Zones { get; }

        /// <summary>
        /// Axis-aligned box PortalZoneHalfWidth to each side of the portal, spanning PortalZoneNear
        /// to PortalZoneFar in Y.
        /// </summary>
        public static Box PortalZone(Vec2 portal) => new(
            new Vec2(portal.X - Tuning.PortalZoneHalfWidth, portal.Y + Tuning.PortalZoneNear),
            new Vec2(portal.X + Tuning.PortalZoneHalfWidth, portal.Y + Tuning.PortalZoneFar));

        /// <summary>
        /// A CountdownEndTick of 0 means no countdown is running; once set, it is done from the end
        /// tick onward.
        /// </summary>
        public bool Counting => CountdownEndTick != 0;
        public int CountdownEndTick;
        public bool CountdownDone(int tick) => CountdownEndTick != 0 && tick >= CountdownEndTick;
    }

    /// <summary>
    /// Standing zone that is a circle when Radius is positive, and otherwise a rectangle oriented
    /// by Facing.
    /// </summary>
    public readonly struct HubZone : IStandZone
    {
        public static readonly Vec2 South = new(SimScalar.Zero, -SimScalar.One);

        public readonly Vec2 Portal, Facing;
        public readonly SimScalar Deeper, Radius;

        public readonly bool Centered;

        public HubZone(Vec2 portal, Vec2 facing, SimScalar deeper = default, SimScalar radius = default, bool centered = false)
        {
            Portal = portal;
            Facing = facing;
            Deeper = deeper;
            Radius = radius;
            Centered = centered;
        }

        /// <summary>
        /// Centered zones span symmetrically around the portal; other zones sit from Near to Far
        /// beyond it, pushed by Deeper.
        /// </summary>
        SimScalar Near => Centered ? -Tuning.PracticeHubHalfDepth : Tuning.PortalZoneNear + Deeper;
        SimScalar Far => Centered ? Tuning.PracticeHubHalfDepth : Tuning.PortalZoneFar + Deeper;
        SimScalar HalfWidth => Centered ? Tuning.PracticeHubHalfWidth : Tuning.PortalZoneHalfWidth;

        Box SouthBox => new(
            new(Portal.X - HalfWidth, Portal.Y + Near),
            new(Portal.X + HalfWidth, Portal.Y + Far));

        public bool FacesSouth => Facing.X == SimScalar.Zero && Facing.Y == -SimScalar.One;

        /// <summary>
        /// The circle test takes precedence. Otherwise the offset is projected onto -Facing and its
        /// perpendicular. Example: for Facing (0, -1), along equals dz and lateral equals dx, which
        /// matches the south box.
        /// </summary>
        public bool Contains(Vec2 position)
        {
            if (Radius > (SimScalar)0)
                return (position - Portal).LengthSquared <= Radius * Radius;
            if (FacesSouth) return SouthBox.Holds(position);
            SimScalar dx = position.X - Portal.X, dz = position.Y - Portal.Y;
            SimScalar along = -(dx * Facing.X + dz * Facing.Y);
            SimScalar lateral = dz * Facing.X - dx * Facing.Y;
            return along >= Near && along <= Far && lateral >= -HalfWidth && lateral <= HalfWidth;
        }

        bool IStandZone.Holds(Vec2 position) => Contains(position);

        /// <summary>
        /// For a rectangle, the centre is the midpoint of Near and Far along -Facing.
        /// </summary>
        public Vec2 Centre => Radius > (SimScalar)0 ? Portal : Portal - Facing * ((Near + Far) * SimScalar.Half);

        public Vec2 Corner(bool far, bool right)
        {
            // Lateral is Facing rotated a quarter turn, the same axis Contains measures against.
            Vec2 outward = -Facing, lateral = new(-Facing.Y, Facing.X);
            return Portal + outward * (far ? Far : Near) + lateral * (right ? HalfWidth : -HalfWidth);
        }

        public Box Bounds
        {
            get
            {
                // Circle zones give the enclosing square, south-facing zones give their box, and
                // rotated zones give the min and max of their four corners.
                if (Radius > (SimScalar)0) return new Box(Portal - new Vec2(Radius, Radius), Portal + new Vec2(Radius, Radius));
                if (FacesSouth) return SouthBox;
                Vec2 a = Corner(false, false), b = Corner(false, true), c = Corner(true, false), d = Corner(true, true);
                return new Box(
                    new Vec2(Min(Min(a.X, b.X), Min(c.X, d.X)), Min(Min(a.Y, b.Y), Min(c.Y, d.Y))),
                    new Vec2(Max(Max(a.X, b.X), Max(c.X, d.X)), Max(Max(a.Y, b.Y), Max(c.Y, d.Y))));
            }
        }

        static SimScalar Min(SimScalar a, SimScalar b) => a < b ? a : b;
        static SimScalar Max(SimScalar a, SimScalar b) => a > b ? a : b;
    }

    public static class ItemMath
    {
        public static SimScalar LensMultiplier(RelicId lens, int tier, SimScalar distance)
        {
            // Tiers outside 1 to 3, and any relic other than the two lenses, leave damage unscaled
            // at 1.
            if (tier < 1 || tier > 3) return SimScalar.One;
            switch (lens)
            {
                case RelicId.FarLens:
                case RelicId.NearLens:
                    SimScalar value = RelicCatalog.Get(lens).Tier(tier).A;
                    // FarLens ramps from 0 at LensNear to 1 at LensFar; NearLens ramps from 1 at
                    // distance 0 to 0 at LensNear. The degree is clamped to [0, 1]. Example:
                    // LensNear 2, LensFar 6, distance 4 and A 0.4 give 1.2.
                    SimScalar degree = lens == RelicId.FarLens
                        ? (distance - Tuning.LensNear) / (Tuning.LensFar - Tuning.LensNear)
                        : (Tuning.LensNear - distance) / Tuning.LensNear;
                    return SimScalar.One + value * (degree < SimScalar.Zero ? SimScalar.Zero : degree > SimScalar.One ? SimScalar.One : degree);
                default:
                    return SimScalar.One;
            }
        }
    }

    public static class ItemShop
    {
        /// <summary>
        /// Tier 1 or higher includes the 400 base cost plus the first tier - 1 upgrade prices,
        /// stopping at the end of the list. Example: tier 3 is 400 + prices[0] + prices[1]; tier 0
        /// or below is 0.
        /// </summary>
        public static int Invested(int tier)
        {
            int total = 0;
            if (tier >= 1) total += 400;
            for (int i = 1; i < tier && i <= Tuning.ItemUpgradePrices.Count; i++) total += Tuning.ItemUpgradePrices[i - 1];
            return total;
        }

        /// <summary>
        /// Uses banker's rounding, so an exact half goes to the even integer.
        /// </summary>
        public static int SellBack(int tier)
            => (int)SimMath.Round((SimScalar)Invested(tier) * Tuning.SellBackFraction, MidpointRounding.ToEven);

        /// <summary>
        /// The cost to move from this tier to the next, matching what Invested adds for that tier;
        /// tier 0 and the top tier both return 0.
        /// </summary>
        public static int UpgradePrice(int tier)
            => tier < 1 || tier > Tuning.ItemUpgradePrices.Count ? 0 : Tuning.ItemUpgradePrices[tier - 1];

        /// <summary>
        /// Starts at 100 and doubles per reroll: 0 rerolls cost 100 and 3 cost 800. The price is
        /// held in a long and saturates at int.MaxValue instead of overflowing; a negative count
        /// still costs 100.
        /// </summary>
        public static int RerollPrice(int rerolls)
        {
            long price = 100L;
            for (int i = 0; i < rerolls; i++)
            {
                price *= 2L;
                if (price >= int.MaxValue) return int.MaxValue;
            }
            return (int)price;
        }
    }
}
