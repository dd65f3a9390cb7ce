/*
 * Keeps per-tick memory that bot controllers use to aim, pace their opening casts and react to
 * danger. BotAimMemory.Observe runs once per world tick. It infers casts by comparing each slot's
 * cooldown with the previous tick's, and it smooths enemy velocities; the pacing queries read that
 * memory. BotPerception.Refresh gathers enemy attacks, deliveries, hazards, barrels, projectiles
 * and boss threats, but exposes each one only after it has been seen for ReactionTicks ticks. Both
 * classes drop their history when the run seed, floor or room changes, and Capture/Restore
 * snapshot that history so a rewound world can be resumed.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// Per-player bot memory, rebuilt from consecutive world ticks: inferred casts, the opening
    /// pacing windows and smoothed enemy motion.
    /// </summary>
    internal sealed class BotAimMemory
    {
        /// <summary>
        /// Last observed position, smoothed velocity and the tick of the observation for one enemy.
        /// </summary>
        private struct Motion { internal Vec2 Position, Velocity; internal int Tick; }
        /// <summary>
        /// Sentinel in _readySince meaning the slot is not continuously ready.
        /// </summary>
        internal const int NotReady = -1;
        /// <summary>
        /// _motion holds the latest tick's enemy motion; _next is a scratch buffer that Observe
        /// fills and then swaps in.
        /// </summary>
        private Dictionary<int, Motion> _motion = new Dictionary<int, Motion>();
        private Dictionary<int, Motion> _next = new Dictionary<int, Motion>();
        /// <summary>
        /// Flattened 5 players by 4 slots, addressed through Index(player, slot).
        /// </summary>
        private readonly int[] _readySince = new int[5 * 4];
        private readonly int[] _trackedTick = new int[5 * 4];
        /// <summary>
        /// _tick of int.MinValue means no tick has been observed yet, so the first Observe is never
        /// treated as sequential.
        /// </summary>
        private int _tick = int.MinValue, _seed, _floor, _room;
        /// <summary>
        /// Speed cap in units per second; a per-tick displacement implying more than this is not
        /// blended into the velocity.
        /// </summary>
        private static readonly SimScalar MaxSpeed = (SimScalar)12;
        /// <summary>
        /// Indexed directly by player Id, so player Ids must lie in 0..4.
        /// </summary>
        private readonly BotOpeningState[] _opening = new BotOpeningState[5];

        internal BotAimMemory()
        {
            Array.Fill(_readySince, NotReady);
            Array.Fill(_trackedTick, int.MinValue);
            ResetOpening();
        }
        private void ResetOpening() { for (int i = 0; i < _opening.Length; i++) _opening[i] = new BotOpeningState(); }
        /// <summary>
        /// Forgets all motion, cast inference and pacing state, returning to the freshly
        /// constructed condition.
        /// </summary>
        internal void Clear()
        {
            _motion.Clear();
            _next.Clear();
            _tick = int.MinValue;
            ResetOpening();
            Array.Fill(_readySince, NotReady);
            Array.Fill(_trackedTick, int.MinValue);
        }
        /// <summary>
        /// Must be called once per tick before the pacing queries, because cast inference compares
        /// the current cooldowns with those stored on the previous call.
        /// </summary>
        internal void Observe(SimWorld world)
        {
            int seed = world.Run?.RunSeed ?? 0, floor = world.Run?.Floor ?? 0, room = world.Run?.Room ?? 0;
            // A rewind or a new seed, floor or room invalidates every remembered value, so history
            // restarts.
            if (world.Tick < _tick || seed != _seed || floor != _floor || room != _room) Clear();
            _seed = seed; _floor = floor; _room = room;
            // A repeated call on the same tick changes nothing further, which keeps velocity
            // samples from being taken twice.
            if (world.Tick == _tick) return;
            foreach (PlayerState player in world.Players)
            {
                BotOpeningState memory = _opening[player.Id];
                // Casts are only inferred across exactly one tick; after a gap, the cooldown
                // change cannot be tied to a specific tick.
                bool sequential = _tick != int.MinValue && world.Tick == _tick + 1;
                for (int slot = 0; slot < 4; slot++)
                {
                    // A slot counts as used on the previous tick when it holds the same ability,
                    // was ready then and is now on cooldown. Example: stored cooldown 100, _tick
                    // 100, now tick 101 with ready tick 160, so LastCast becomes 100.
                    if (sequential && player.Slots[slot] != AbilityId.None &&
                        player.Slots[slot] == memory.Slots[slot] &&
                        memory.Cooldowns[slot] <= _tick &&
                        player.CooldownReadyTick[slot] > world.Tick)
                    {
                        // Slot 0 is the basic attack; it only updates LastBasic and never counts
                        // as an opening cast.
                        if (slot == 0) memory.LastBasic = _tick;
                        else
                        {
                            memory.LastCast = _tick; memory.LastSlot = slot;
                            memory.LastAbility = player.Slots[slot];
                            // The cast is attributed to whatever target was last recorded in
                            // OfferedTarget.
                            memory.CastTarget = memory.OfferedTarget;
                            memory.EligibleSince[slot] = -1;
                            // FirstUse is true only when this slot's bit was not yet set in
                            // OpeningUsed, meaning this is the first inferred cast of that slot.
                            memory.FirstUse =
                                (memory.OpeningUsed & (1 << slot)) == 0;
                            memory.OpeningUsed |= 1 << slot;
                        }
                    }
                    // Eligibility timing restarts after a tick gap or an ability swap in the slot.
                    if (!sequential || memory.Slots[slot] != player.Slots[slot])
                        memory.EligibleSince[slot] = -1;
                    memory.Slots[slot] = player.Slots[slot];
                    memory.Cooldowns[slot] = player.CooldownReadyTick[slot];
                }
                // The ultimate is inferred from the run's loadout rather than from the slot
                // arrays, and it uses index 4 and bit 16 of OpeningUsed.
                AbilityId ultimateSource = world.Run?.For(player.Id)?.Ultimate ?? AbilityId.None;
                bool ultimateActive = UltimateRules.Active(world, player);
                // An ultimate counts as cast when its stored charge was at or below zero and a
                // cooldown has now started, or when it has just become active.
                if (sequential && ultimateSource != AbilityId.None &&
                    ultimateSource == memory.Ultimate &&
                    ((memory.Charge <= SimScalar.Zero &&
                      player.UltimateCooldown > SimScalar.Zero) ||
                     (!memory.Active && ultimateActive)))
                {
                    memory.LastCast = _tick; memory.LastSlot = -1;
                    memory.LastAbility = ultimateSource;
                    memory.CastTarget = memory.OfferedTarget;
                    memory.EligibleSince[4] = -1;
                    memory.FirstUse = (memory.OpeningUsed & 16) == 0;
                    memory.OpeningUsed |= 16;
                }
                // Stored unconditionally so the next tick compares against this tick's values.
                memory.Ultimate = ultimateSource;
                memory.Charge = player.UltimateCooldown;
                memory.Active = ultimateActive;
            }
            // Dead enemies are not copied into the new buffer, so their motion is forgotten.
            _next.Clear();
            foreach (EnemyState enemy in world.Enemies)
            {
                if (!enemy.Alive) continue;
                Motion motion = new Motion { Position = enemy.Position, Tick = world.Tick };
                // Velocity is only updated when the previous sample is from exactly the previous
                // tick; otherwise it stays at the Motion default of zero.
                if (_motion.TryGetValue(enemy.Id, out Motion previous) && previous.Tick == world.Tick - 1)
                {
                    // Displacement over one tick, scaled by 30 to give a per-second rate.
                    Vec2 velocity = (enemy.Position - previous.Position) * (SimScalar)30;
                    // A sample above MaxSpeed, such as a teleport, leaves Velocity at zero rather
                    // than keeping the old estimate.
                    if (velocity.LengthSquared <= MaxSpeed * MaxSpeed)
                        motion.Velocity = (previous.Velocity * (SimScalar)2 + velocity) * ((SimScalar)1 / (SimScalar)3);
                }
                _next[enemy.Id] = motion;
            }
            // Swapping buffers reuses both dictionaries instead of allocating a new one each tick.
            Dictionary<int, Motion> older = _motion; _motion = _next; _next = older;
            _tick = world.Tick;
        }

        /// <summary>
        /// Returns whether the opening pacing rules apply this tick. mayCast reports whether an
        /// ability may be cast now.
        /// </summary>
        internal bool OpeningPaced(SimWorld world, PlayerState player,
            EnemyState target, out bool mayCast)
        {
            BotOpeningState memory = _opening[player.Id];
            // The opening clock starts on the first tick the player has a target and is never
            // restarted here.
            if (target != null && memory.Started < 0)
                memory.Started = world.Tick;
            // At least 6 ticks must pass after the last inferred cast.
            mayCast = memory.LastCast == int.MinValue ||
                world.Tick - memory.LastCast >= 6;
            // The first 45 ticks after the opening starts form the fresh window.
            bool fresh = memory.Started >= 0 && world.Tick - memory.Started < 45;
            // Casting is held back while an earlier cast is still expected to hit. Outside the
            // fresh window, this applies only to a first use of a slot that is still being
            // observed or is within its assessment window.
            bool awaiting = (fresh || (memory.FirstUse &&
                (memory.ObservingImpact || world.Tick < memory.AssessmentUntil)))
                && AwaitingOpeningImpact(world, player, target);
            if (awaiting) mayCast = false;
            // Each awaiting tick pushes the assessment window 6 ticks ahead, so it ends 6 ticks
            // after impact stops being expected.
            if (awaiting)
                memory.AssessmentUntil = world.Tick + 6;
            memory.ObservingImpact = awaiting;
            // Pacing only applies in a run that is not practice and whose build lacks the
            // WandReset rule.
            return world.Run != null && world.Run.Practice == null &&
                !Builds.SheetFor(world, player.Id).Has(RuleId.WandReset) &&
                (fresh || awaiting || world.Tick < memory.AssessmentUntil ||
                 world.Tick < memory.CleanupUntil ||
                 ReactionPending(world, memory));
        }
        /// <summary>
        /// A reaction is pending while a setup is recorded (ReactionSetup not negative) and the
        /// current tick has not passed ReactionUntil.
        /// </summary>
        internal static bool ReactionPending(SimWorld world,
            BotOpeningState opening)
        {
            return opening.ReactionSetup >= 0 && world.Tick <= opening.ReactionUntil;
        }
        /// <summary>
        /// Predicts whether the effect spawned by the last inferred cast will still hit the target.
        /// Matching effects are owner, slot and ability equal and started on the tick after the
        /// cast.
        /// </summary>
        internal bool AwaitingOpeningImpact(SimWorld world, PlayerState player,
            EnemyState target)
        {
            BotOpeningState memory = _opening[player.Id];
            // Without a target, with a different target or with no cast, the zone-contact tracking
            // is reset.
            if (target == null || target.Id != memory.CastTarget ||
                memory.LastCast == int.MinValue)
            {
                memory.ContactEffect = 0; memory.ContactTick = -1;
                return false;
            }
            foreach (EffectState effect in world.Effects)
            {
                if (effect.OwnerId != player.Id || effect.CastSlot != memory.LastSlot ||
                    effect.Source != memory.LastAbility ||
                    effect.StartTick != memory.LastCast + 1 || effect.Dead)
                    continue;
                // An unfired burst is tested against where the target will be at fire time,
                // extrapolated from its smoothed velocity.
                if (effect.Body == Body.Burst && !effect.Fired &&
                    effect.FireTick > world.Tick)
                {
                    Vec2 point = target.Position + VelocityOf(target.Id) *
                        ((SimScalar)(effect.FireTick - world.Tick) * Tuning.TickSeconds);
                    Capsule shape = Capsule.Circle(point, target.Radius);
                    if (effect.OverlapsShape(in shape, out _)) return true;
                }
                // Beyond this point only beams and moving zones are considered.
                if (effect.Body != Body.Beam &&
                    (effect.Body != Body.Zone || effect.Speed <= SimScalar.Zero))
                    continue;
                // Expired effects and effects that have already hit any enemy are no longer
                // awaited.
                if (effect.Speed <= SimScalar.Zero || effect.EndTick <= world.Tick ||
                    effect.HitEnemies.Count > 0) continue;
                // A zone already touching the target waits for its first damage tick after contact
                // began.
                if (effect.Body == Body.Zone)
                {
                    Capsule shape = Capsule.Circle(target.Position, target.Radius);
                    if (effect.OverlapsShape(in shape, out _))
                    {
                        // The contact tick is recorded once per effect, so later ticks compare
                        // against the moment contact started.
                        if (memory.ContactEffect != effect.Id)
                        {
                            memory.ContactEffect = effect.Id;
                            memory.ContactTick = world.Tick;
                        }
                        // NextHitTick minus the interval is the previous hit; if that was at or
                        // before contact, no hit has landed since, so impact is awaited only when
                        // the next hit comes before the zone ends.
                        return effect.TickIntervalTicks > 0 &&
                            effect.NextHitTick - effect.TickIntervalTicks <=
                                memory.ContactTick &&
                            effect.NextHitTick < effect.EndTick;
                    }
                }
                // The zone no longer overlaps, so its contact record is cleared.
                if (effect.Body == Body.Zone && memory.ContactEffect == effect.Id)
                {
                    memory.ContactEffect = 0; memory.ContactTick = -1;
                }
                Vec2 heading = effect.Body == Body.Beam ? effect.Direction :
                    effect.Velocity.Normalized();
                // Lead time is the shorter of the effect's remaining lifetime and the time it
                // needs to cover the current distance to the target.
                SimScalar lead = SimMath.Min(
                    (SimScalar)(effect.EndTick - world.Tick) * Tuning.TickSeconds,
                    Vec2.Distance(effect.Position, target.Position) / effect.Speed);
                Vec2 enemy = target.Position + VelocityOf(target.Id) * lead;
                Vec2 end = effect.Position + heading * effect.Speed *
                    ((SimScalar)(effect.EndTick - world.Tick) * Tuning.TickSeconds);
                // The effect's path is shortened at the first wall it would reach, so targets
                // behind cover are not counted as hits.
                if (Collision.SweepHitsWall(world.Room, effect.Position, end,
                        effect.Radius, out Vec2 stop, false, RoomSolids.Live(world)))
                    end = stop;
                Capsule pellet = new Capsule(effect.Position, end, effect.Radius);
                Capsule body = Capsule.Circle(enemy, target.Radius);
                if (Geometry.Overlaps(in pellet, in body, out _)) return true;
            }
            return false;
        }
        internal BotOpeningState OpeningFor(int actor)
        {
            return _opening[actor];
        }
        /// <summary>
        /// Keeps a per-target cleanup window of flightTicks + 3 ticks and reports whether a basic
        /// attack is still expected to reach the target. Example: flightTicks 10 at tick 200 gives
        /// a window ending at 213.
        /// </summary>
        internal bool CleanupOpportunity(SimWorld world, PlayerState player,
            EnemyState target, int flightTicks)
        {
            BotOpeningState memory = _opening[player.Id];
            // Switching target restarts the window and forgets the previously tracked basic.
            if (memory.CleanupTarget != target.Id)
            {
                memory.CleanupTarget = target.Id;
                memory.CleanupStarted = world.Tick;
                memory.CleanupUntil = world.Tick + flightTicks + 3;
                memory.CleanupCast = int.MinValue;
            }
            if (world.Tick >= memory.CleanupUntil) return false;
            // The first basic inferred since the window began becomes the tracked shot.
            if (memory.CleanupCast == int.MinValue && memory.LastBasic >= memory.CleanupStarted)
                memory.CleanupCast = memory.LastBasic;
            // With no basic yet, the opportunity lasts only the first 3 ticks of the window.
            if (memory.CleanupCast == int.MinValue)
                return world.Tick - memory.CleanupStarted < 3;
            return BasicHeadsAt(world, player, target,
                memory.CleanupCast + 1);
        }
        /// <summary>
        /// Checks whether any live, moving basic-attack effect of the player will pass through the
        /// target's current position. A negative startTick matches effects of any start tick, and a
        /// negative maxFlightTicks projects over the remaining lifetime without wall clipping.
        /// </summary>
        internal static bool BasicHeadsAt(SimWorld world, PlayerState player,
            EnemyState target, int startTick, int maxFlightTicks = -1)
        {
            foreach (EffectState effect in world.Effects)
            {
                // Effects that already hit this target are skipped, so a shot is not counted
                // twice.
                if (effect.OwnerId != player.Id || effect.CastSlot != 0 ||
                    (startTick >= 0 && effect.StartTick != startTick) || effect.Dead ||
                    effect.HitEnemies.Contains(target.Id) ||
                    effect.Speed <= SimScalar.Zero ||
                    effect.EndTick <= world.Tick) continue;
                int ticks = effect.EndTick - world.Tick;
                if (maxFlightTicks >= 0) ticks = SimMath.Min(ticks, maxFlightTicks);
                Vec2 end = effect.Position + effect.Direction * effect.Speed *
                    ((SimScalar)ticks * Tuning.TickSeconds);
                // Wall clipping is only done when flight is capped.
                if (maxFlightTicks >= 0 && Collision.SweepHitsWall(world.Room,
                        effect.Position, end, effect.Radius, out Vec2 wall,
                        false, RoomSolids.Live(world)))
                    end = wall;
                Capsule pellet = new Capsule(effect.Position, end, effect.Radius);
                Capsule body = Capsule.Circle(target.Position, target.Radius);
                if (Geometry.Overlaps(in pellet, in body, out _)) return true;
            }
            return false;
        }
        /// <summary>
        /// Picks, among the candidate buttons for slots 1..4 (4 being the ultimate), the slot that
        /// has been eligible the longest. Ties go to the lower priority value, so priority needs at
        /// least 5 entries.
        /// </summary>
        internal Buttons ChooseOpening(SimWorld world, PlayerState player,
            Buttons candidates, ReadOnlySpan<int> priority)
        {
            BotOpeningState memory = _opening[player.Id];
            // Eligibility only carries over if this was also called on this tick or the previous
            // one; otherwise every start tick is reset.
            bool continuing = memory.EligibleTick == world.Tick ||
                memory.EligibleTick == world.Tick - 1;
            memory.EligibleTick = world.Tick;
            int chosen = -1, start = int.MaxValue;
            for (int slot = 1; slot <= 4; slot++)
            {
                Buttons button = slot == 4 ? Buttons.Ultimate :
                    PlayerState.ButtonFor(slot);
                if (!continuing || (candidates & button) == 0)
                    memory.EligibleSince[slot] = -1;
                if ((candidates & button) == 0) continue;
                if (memory.EligibleSince[slot] < 0)
                    memory.EligibleSince[slot] = world.Tick;
                // An earlier eligibility start wins, and on equal starts the lower priority value
                // wins. Example: slot 2 eligible since 50 and slot 3 since 48 gives slot 3.
                if (memory.EligibleSince[slot] < start ||
                    (memory.EligibleSince[slot] == start && (chosen < 0 ||
                        priority[slot] < priority[chosen])))
                { chosen = slot; start = memory.EligibleSince[slot]; }
            }
            return chosen < 0 ? Buttons.None : chosen == 4 ? Buttons.Ultimate :
                PlayerState.ButtonFor(chosen);
        }
        /// <summary>
        /// Returns zero for enemies with no recorded motion.
        /// </summary>
        internal Vec2 VelocityOf(int enemyId)
        { return _motion.TryGetValue(enemyId, out Motion motion) ? motion.Velocity : Vec2.Zero; }
        private static int Index(int player, int slot) { return player * 4 + slot; }
        internal int ReadySince(int player, int slot) { return _readySince[Index(player, slot)]; }
        /// <summary>
        /// Returns the first tick of the slot's current unbroken ready streak, or NotReady. Calls
        /// must arrive on consecutive ticks. Example: ready at 10, 11 and 12 returns 10; skipping
        /// to 14 resets it and returns 14.
        /// </summary>
        internal int Track(int player, int slot, bool ready, int tick)
        {
            ref int since = ref _readySince[Index(player, slot)];
            ref int last = ref _trackedTick[Index(player, slot)];
            if (last != tick && last != tick - 1) since = NotReady;
            last = tick;
            if (!ready) since = NotReady;
            else if (since == NotReady) since = tick;
            return since;
        }

        /// <summary>
        /// Enemy ids are sorted so the snapshot has a deterministic order. The arrays and opening
        /// states are copied so later ticks cannot alter the snapshot.
        /// </summary>
        internal BotAimState Capture()
        {
            List<int> ids = new List<int>(_motion.Keys);
            ids.Sort();
            Vec2[] positions = new Vec2[ids.Count], velocities = new Vec2[ids.Count];
            int[] ticks = new int[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                Motion motion = _motion[ids[i]];
                positions[i] = motion.Position;
                velocities[i] = motion.Velocity;
                ticks[i] = motion.Tick;
            }
            BotOpeningState[] opening = new BotOpeningState[_opening.Length];
            for (int i = 0; i < opening.Length; i++)
                opening[i] = _opening[i].Clone();
            return new BotAimState(_tick, ids.ToArray(), positions, velocities,
                ticks, (int[])_readySince.Clone(), (int[])_trackedTick.Clone(), _seed,
                _floor, _room, opening);
        }

        /// <summary>
        /// Clears first, so a null state leaves the memory empty. The state must carry at least as
        /// many opening entries as there are players.
        /// </summary>
        internal void Restore(BotAimState state)
        {
            Clear();
            if (state == null) return;
            for (int i = 0; i < state.Ids.Length; i++)
            {
                _motion[state.Ids[i]] = new Motion
                {
                    Position = state.Positions[i], Velocity = state.Velocities[i],
                    Tick = state.Ticks[i]
                };
            }
            Array.Copy(state.ReadySince, _readySince, _readySince.Length);
            Array.Copy(state.TrackedTick, _trackedTick, _trackedTick.Length);
            _tick = state.Tick; _seed = state.Seed; _floor = state.Floor; _room = state.Room;
            for (int i = 0; i < _opening.Length; i++)
                _opening[i] = state.Opening[i].Clone();
        }
    }

    /// <summary>
    /// Produces the list of threats a bot may react to, each delayed by ReactionTicks from the
    /// first tick it was seen.
    /// </summary>
    internal sealed class BotPerception
    {
        /// <summary>
        /// First tick each threat id was seen; ids absent from a refresh are pruned.
        /// </summary>
        private readonly Dictionary<long, int> _seen = new Dictionary<long, int>();
        /// <summary>
        /// Ids added during the current refresh, used to prune _seen.
        /// </summary>
        private readonly HashSet<long> _live = new HashSet<long>();
        private readonly List<BotThreat> _boss = new List<BotThreat>();
        /// <summary>
        /// The previous tick's exposed threats, used to link a storm patch to the strike that
        /// preceded it.
        /// </summary>
        private readonly List<BotThreat> _previous = new List<BotThreat>();
        private readonly List<long> _stale = new List<long>();
        internal readonly List<BotThreat> Threats = new List<BotThreat>();
        internal const int ReactionTicks = 6;
        private int _tick = -1, _seed, _floor, _room;
        /// <summary>
        /// Rebuilds Threats for the current tick; repeated calls on the same tick do nothing.
        /// </summary>
        internal void Refresh(SimWorld world)
        {
            int floor = world.Run?.Floor ?? 0, room = world.Run?.Room ?? 0;
            if ((world.Run?.RunSeed ?? 0) != _seed || floor != _floor || room != _room)
            { _seen.Clear(); _tick = -1; _seed = world.Run?.RunSeed ?? 0; _floor = floor; _room = room; }
            // Going backwards would corrupt first-seen times, so rewinding requires Restore.
            if (world.Tick < _tick)
                throw new InvalidOperationException("Restore bot controller history when rewinding its world.");
            if (world.Tick == _tick) return;
            _tick = world.Tick; _previous.Clear(); _previous.AddRange(Threats); Threats.Clear();
            _live.Clear();
            foreach (EnemyState enemy in world.Enemies)
            {
                // Only non-boss, non-obstacle enemies that are winding up, lunging, rushing or
                // airborne count as threats.
                if (!enemy.Alive || enemy.IsBoss || EnemyKinds.IsObstacle(enemy.Kind) ||
                    (!enemy.WindingUp && !enemy.Lunging && !enemy.Rushing &&
                     !enemy.Airborne)) continue;
                // A wind-up threatens from its end, with 24 extra ticks for Bombard; other states
                // threaten from now.
                int start = enemy.WindingUp
                    ? enemy.Ai.StateEndTick + (enemy.Attack == AttackKind.Bombard
                        ? 24 : 0)
                    : world.Tick;
                // The window always spans at least one tick.
                int end = SimMath.Max(start + 1, enemy.Ai.StateEndTick + 1);
                // For lunges and rushes, the window is stretched to cover the remaining travel at
                // the current, possibly chilled, speed. Example: distance 9 with step 2 takes 5
                // ticks, so a rush ends no earlier than now + 7.
                if (enemy.Lunging || enemy.Rushing)
                {
                    SimScalar distance = enemy.Rushing
                        ? Vec2.Distance(enemy.Position, enemy.AttackPoint)
                        : SimMath.Max(SimScalar.Zero, Tuning.LungeLength -
                            Vec2.Dot(enemy.Position - enemy.AttackOrigin, enemy.AttackDirection));
                    SimScalar full = enemy.Rushing
                        ? Tuning.ChargeSpeed * (enemy.Speed / EnemyCatalog.Get(enemy.Kind).Speed)
                        : Tuning.LungeSpeed;
                    SimScalar slow = enemy.IsChilled(world.Tick) && enemy.ChillFrostbound
                        ? SimScalar.One - enemy.ChillSlowNow : SimScalar.One;
                    SimScalar step = full * slow * Tuning.TickSeconds;
                    // A non-positive step counts as one tick to avoid dividing by zero.
                    int ticks = step <= SimScalar.Zero
                        ? 1 : (int)SimMath.Ceiling(distance / step);
                    end = SimMath.Max(end,
                        world.Tick + SimMath.Max(1, ticks) + (enemy.Rushing ? 2 : 1));
                }
                Add(world, new BotThreat(enemy.Id,
                    EnemyAttacks.Shape(enemy, world.Tick), start, end, true));
                // A shielder with an element also gets a shield-wave tell. It uses the negated
                // enemy id, so it never collides with the enemy's own threat id.
                if (enemy.WindingUp && enemy.Kind == EnemyKind.Shielder &&
                    enemy.ElementalAffinity != Element.None)
                {
                    ShieldWaveSystem.Preview(world, enemy, out Vec2 from, out Vec2 to);
                    if (from != to)
                    {
                        // Arrival scales the preview distance relative to ShieldWaveSystem.Reach
                        // over 16 ticks, with at least 1.
                        int arrival = SimMath.Max(1, (int)SimMath.Ceiling(
                            Vec2.Distance(from, to) / ShieldWaveSystem.Reach *
                            (SimScalar)16));
                        Add(world, BotThreat.ShieldWaveTell(-enemy.Id, from, to,
                            enemy.Ai.StateEndTick, arrival));
                    }
                }
            }
            // Deliveries pass their owner, or the negated owner for shield waves, as
            // continuationOf. A delivery therefore inherits the first-seen tick of the wind-up or
            // tell that announced it, and no second reaction delay is added.
            foreach (EnemyDeliveryState delivery in world.EnemyDeliveries)
            {
                if (delivery.Kind == EnemyDeliveryKind.Bombardment &&
                    world.Tick <= delivery.ArrivalTick)
                    Add(world, new BotThreat(delivery.Id,
                        Capsule.Circle(delivery.Point, EnemySupportSystem.BlastRadius),
                        delivery.ArrivalTick, delivery.ArrivalTick + 1, true), delivery.OwnerId);
                else if (delivery.Kind == EnemyDeliveryKind.ShieldWave &&
                    world.Tick < delivery.ArrivalTick)
                    Add(world, BotThreat.ShieldWave(delivery, world.Tick), -delivery.OwnerId);
            }
            foreach (HazardState hazard in world.Hazards)
            {
                // Hazards that have ended, have a pending charge or have not appeared yet are
                // skipped.
                if (hazard.EndTick < world.Tick || hazard.ChargePending ||
                    world.Tick < hazard.AppearTick) continue;
                Vec2 end = hazard.Position;
                // Trail hazards threaten along their whole segment rather than at a point.
                if (hazard.Kind == HazardKind.IceTrail ||
                    hazard.Kind == HazardKind.MoltenCrack ||
                    hazard.Kind == HazardKind.ChargeTrail || EliteHazards.IsTrail(hazard.Kind))
                    end = hazard.SegmentEnd;
                // A dormant crack's segment grows from its start at GreatForgingGrowSpeed since it
                // appeared.
                if (hazard.Kind == HazardKind.DormantCrack)
                    end = hazard.Position + (hazard.SegmentEnd - hazard.Position)
                        .ClampLength((SimScalar)(world.Tick - hazard.AppearTick) *
                            Tuning.TickSeconds * Tuning.GreatForgingGrowSpeed);
                SimScalar radius = hazard.Kind == HazardKind.FrostCreep
                    ? HazardSystem.CreepRadius(hazard, world.Tick)
                    : hazard.Radius;
                if (hazard.Kind == HazardKind.Lava)
                    radius *= SimScalar.FromRaw(6_074_001_000L);
                // The boolean is false for frost hazard kinds and true for the rest.
                Add(world, new BotThreat(hazard.Id,
                    new Capsule(hazard.Position, end, radius), hazard.LiveTick,
                    SimMath.Max(hazard.LiveTick + 1, hazard.EndTick),
                    hazard.Kind != HazardKind.Rime &&
                        hazard.Kind != HazardKind.IceTrail &&
                        hazard.Kind != HazardKind.FrostCreep &&
                        !EliteHazards.IsFrost(hazard.Kind), hazard.Kind));
            }
            // Barrel ids are offset from long.MinValue so they cannot clash with entity ids.
            for (int index = 0; index < world.BarrelSpots.Count; index++)
            {
                BarrelSpot spot = world.BarrelSpots[index];
                // A FuseTick of 0 marks an unlit barrel; fuses that have already passed are
                // skipped.
                if (spot.FuseTick == 0 || spot.FuseTick < world.Tick) continue;
                Add(world, new BotThreat(long.MinValue + index,
                    Capsule.Circle(spot.Position, (SimScalar)3),
                    spot.FuseTick, spot.FuseTick + 1, true));
            }
            foreach (HostileState hostile in world.Hostiles)
            {
                if (hostile.Dead) continue;
                // A projectile threatens the rest of its range along its direction, cut short at
                // the first wall. Enemy solids are included only when barrels exist.
                SimScalar remaining = SimMath.Max(SimScalar.Zero,
                    hostile.Range - hostile.Travelled);
                Vec2 end = hostile.Position + hostile.Direction * remaining;
                end = Collision.SweepHitsWall(world.Room, hostile.Position, end,
                    hostile.Radius, out Vec2 wall,
                    solids: world.BarrelSpots.Count > 0 ? RoomSolids.EnemySolids(world) : null) ? wall : end;
                // A projectile continues the threat of its announcing shard owner, or of its
                // firing enemy for ordinary shots, so its reaction delay counts from that earlier
                // sighting.
                long owner = BotBossPerception.ShardAnnouncement(world, hostile);
                if (owner == 0 && !hostile.Shard &&
                    hostile.BossShot == BossShot.None &&
                    hostile.ReflectedElement == Element.None) owner = hostile.OwnerId;
                Add(world, BotThreat.Projectile(hostile.Id, hostile.Position, end,
                    hostile.Radius, hostile.Speed, world.Tick,
                    hostile.EndTick > 0 ? hostile.EndTick : int.MaxValue), owner);
            }
            _boss.Clear(); BotBossPerception.Append(world, _boss);
            foreach (BotThreat threat in _boss) Add(world, threat);
            // Ids not seen this refresh are forgotten, so a threat that disappears and returns
            // starts a new delay.
            _stale.Clear();
            foreach (KeyValuePair<long, int> pair in _seen)
                if (!_live.Contains(pair.Key)) _stale.Add(pair.Key);
            foreach (long id in _stale) _seen.Remove(id);
        }
        /// <summary>
        /// Records the first sighting and adds the threat to Threats once it has been seen for
        /// ReactionTicks ticks. Example: first seen at 100, it is exposed from tick 106.
        /// </summary>
        private void Add(SimWorld world, BotThreat threat, long continuationOf = 0)
        {
            _live.Add(threat.Id);
            if (!_seen.TryGetValue(threat.Id, out int firstSeen))
            {
                firstSeen = world.Tick;
                // The inherited start only applies if the announcing id is still tracked.
                if (continuationOf != 0 && _seen.TryGetValue(continuationOf, out int previous))
                    firstSeen = previous;
                // A storm patch at the same centre and radius as a strike from the previous tick
                // keeps that strike's first-seen tick.
                if (threat.Hazard == HazardKind.StormPatch)
                    foreach (BotThreat prior in _previous)
                        if (prior.Hazard == HazardKind.Strike &&
                            prior.Shape.A == threat.Shape.A &&
                            prior.Shape.Radius == threat.Shape.Radius &&
                            _seen.TryGetValue(prior.Id, out int earlier))
                        { firstSeen = earlier; break; }
                _seen.Add(threat.Id, firstSeen);
            }
            if (world.Tick - firstSeen >= ReactionTicks) Threats.Add(threat);
        }

        /// <summary>
        /// Sorted by id so the snapshot is deterministic; only the first-seen times are saved, and
        /// threats are recomputed on restore.
        /// </summary>
        internal BotPerceptionState Capture()
        {
            KeyValuePair<long, int>[] seen = new KeyValuePair<long, int>[_seen.Count];
            int n = 0;
            foreach (KeyValuePair<long, int> pair in _seen) seen[n++] = pair;
            Array.Sort(seen, (a, b) => a.Key.CompareTo(b.Key));
            return new BotPerceptionState(_tick, _seed, _floor, _room, seen);
        }

        /// <summary>
        /// The state must come from the same tick, seed, floor and room as the world; otherwise an
        /// ArgumentException is thrown.
        /// </summary>
        internal void Restore(SimWorld world, BotPerceptionState state)
        {
            if (state == null || state.Tick != world.Tick ||
                state.Seed != (world.Run?.RunSeed ?? 0) ||
                state.Floor != (world.Run?.Floor ?? 0) ||
                state.Room != (world.Run?.Room ?? 0))
                throw new ArgumentException("Bot history must match the saved world tick, seed and room.", nameof(state));
            _seen.Clear();
            foreach (KeyValuePair<long, int> pair in state.Seen) _seen.Add(pair.Key, pair.Value);
            _seed = state.Seed; _floor = state.Floor; _room = state.Room;
            // Resetting _tick lets the following Refresh rebuild Threats for this same tick from
            // the restored first-seen times.
            _tick = -1; Threats.Clear(); _previous.Clear();
            Refresh(world);
        }
    }
}
