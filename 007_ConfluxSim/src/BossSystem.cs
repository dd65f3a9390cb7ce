/*
 * Runs a single boss encounter tick by tick on the world's Boss state: Begin stores the state,
 * Step advances it each tick, and End or Die tear it down and clear world.Boss. Step takes one of
 * two paths. Bosses not on the AI machine use plain tick fields (IntroEndTick, WindUpEndTick,
 * AttackEndTick, StaggerEndTick, RiftStage), while bosses on the machine keep their stage in
 * state.Ai and move between stages through BossAi.Enter. Both paths share a cycle: appear, draw an
 * attack, wind up, resolve, wait out the gap, sink at each health floor until the adds are down,
 * then rise again. Each per-kind step (Start, Resolve, Run, Condition, targeting, turning) is
 * forwarded to the Forge, Catacomb or Library attack classes.
 */
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// The boss fight. Two beats:
    ///
    /// Appearance: wait out the opening, spawn, hold briefly, then start the
    /// attack clock.
    ///
    /// Fight: draw an attack, hold a wind-up, resolve, recover, repeat. Phase
    /// shifts come off health rather than off a clock. Each one closes with
    /// a sink, and the boss rises again once the adds are down.
    /// </summary>
    public static class BossSystem
    {
        /// <summary>
        /// Allowed only lets Stomp into the pool when a living player stands within this distance
        /// of the boss.
        /// </summary>
        internal static readonly SimScalar CloseRange = SimScalar.FromRaw(6L << 32);

        /// <summary>
        /// Sets up the boss and schedules its appearance without spawning anything. The body only
        /// appears later, from Step, once the intro clock runs out. It throws if the Rift Warden's
        /// fight already occupies world.Warden, so the two fights never overlap.
        /// </summary>
        internal static BossState Begin(SimWorld world, EnemyKind kind, int floor,
            Vec2 seat, int encounter, bool pillars)
        {
            if (world.Warden != null)
                throw new System.InvalidOperationException(
                    "an element boss cannot begin while the Rift Warden's fight is on");
            // Only the lookup matters here; the returned entry is discarded.
            BossCatalog.Get(kind);
            // Kinds that BossSequence covers use the rift-opening length, and the rest use the
            // Warden intro length. The same tick count drives both the timer and the event below.
            int intro = BossSequence.Applies(kind)
                ? BossSequence.OpeningTicks(AiStage.RiftOpening)
                : Tuning.Ticks(Tuning.WardenIntroSeconds);
            // Turns the intro tick count into the seconds value carried by the BossRising event,
            // for example 90 ticks becomes 3.
            SimScalar introSeconds = (SimScalar)intro / (SimScalar)30;
            var state = new BossState
            {
                Kind = kind,
                Floor = floor,
                Encounter = System.Math.Max(1, encounter),
                Seat = seat,
                Pillars = pillars,
                Phase = BossPhase.Rising,
            };
            // A machine boss times its intro through the RiftOpening state, and the other kind
            // uses IntroEndTick. Step checks exactly these to decide when to call Appear.
            if (state.OnAi)
                BossAi.Enter(world, state, new StateId(AiStage.RiftOpening), intro);
            else
                state.IntroEndTick = world.Tick + intro;
            // Step and End both read the boss through world.Boss, so it must be stored before
            // anything can step it.
            world.Boss = state;
            world.Emit(new SimEvent(SimEventType.BossRising, 0, seat, 0, introSeconds));
            return state;
        }

        /// <summary>
        /// Both Catacomb checks read world.Boss, so the lich chain and tornado are only ended while
        /// the state is still attached. For that reason the reference is cleared last.
        /// </summary>
        internal static void End(SimWorld world)
        {
            RoomHazards.EndBoss(world);
            if (world.Boss != null && world.Boss.Kind == EnemyKind.CatacombBoss)
                LichChain.End(world, world.Boss);
            if (world.Boss != null && world.Boss.Kind == EnemyKind.CatacombBoss)
                LichSpinMoves.EndTornado(world, world.Boss, world.FindEnemy(world.Boss.EnemyId));
            world.Boss = null;
        }

        /// <summary>
        /// Runs once per world tick. Machine bosses go straight to StepMachine. For the rest this
        /// handles the intro wait, death, the rift, stagger expiry, the phase floor, and then the
        /// draw, wind-up and resolve cycle.
        /// </summary>
        public static void Step(SimWorld world)
        {
            var state = world.Boss;
            if (state == null) return;
            if (state.OnAi) { StepMachine(world, state); return; }

            int now = world.Tick;

            if (state.Phase == BossPhase.Rising)
            {
                // EnemyId stays 0 until Appear spawns the body, so this spawns it exactly once
                // after the intro tick.
                if (state.EnemyId == 0 && now >= state.IntroEndTick) Appear(world, state);
                return;
            }

            var body = world.FindEnemy(state.EnemyId);
            // A missing or dead body ends the fight here, before any other step runs.
            if (body == null || !body.Alive) { Die(world, state, body); return; }
            // Statuses are stripped every tick the boss is untouchable, not only when it becomes
            // untouchable.
            if (state.Untouchable(now)) StatusSystem.Cleanse(body);

            // Out in the rift elsewhere there is no staggering, no attack and
            // no movement: just the holding itself.
            if (state.InRift) { StepRift(world, state, body); return; }

            // A stagger runs out on its own, and walks back into the hunt with
            // whatever was left of its clock so no one can buy more uptime.
            if (state.StaggerEndTick != 0 && now == state.StaggerEndTick)
            {
                // The equality test fires once, on the exact expiry tick. The max only ever delays
                // the next attack: with NextAttackTick 500, now 480 and a gap of 30, it becomes
                // 510.
                world.Emit(new SimEvent(SimEventType.BossStaggered, body.Id, body.Position));
                state.NextAttackTick = System.Math.Max(
                    state.NextAttackTick, now + Gap(world, state, body));
            }

            // Health thresholds close a phase before the boss is at whatever
            // health a gap in the damage happens to spent at.
            SimScalar floor = BossRules.HealthFloor(world, body);
            // A floor of zero turns the check off. While the boss is invulnerable, damage below
            // the floor waits until the invulnerability ends.
            if (floor > SimScalar.Zero && body.Health <= floor
                && !state.Invulnerable(now))
            {
                PhaseChange(world, state, body);
                return;
            }

            // Only this non-machine path counts a daze as a pause. Movement below still ticks
            // while paused.
            bool paused = state.Invulnerable(now) || state.Staggered(now) || state.Dazed(now);

            // Clear stale marks and timing after a pattern's full clock ends.
            if (state.Attack != BossAttack.None && state.WindUpEndTick == 0 &&
                now >= state.AttackEndTick)
            {
                // A WindUpEndTick of zero means no wind-up is pending. Once AttackEndTick passes,
                // the finished pattern and its per-target hit sets are dropped so the next draw
                // starts clean.
                state.Attack = BossAttack.None;
                state.Marks.Clear();
                state.RingHit.Clear();
                state.SecondRingHit.Clear();
            }

            if (!paused)
            {
                // An attack in flight keeps resolving first.
                if (state.Attack != BossAttack.None) Run(world, state, body);

                // A non-zero WindUpEndTick marks a pending wind-up. No new attack is drawn until
                // FinishAttack resolves it and resets the field to 0.
                if (state.WindUpEndTick != 0)
                {
                    if (now >= state.WindUpEndTick) FinishAttack(world, state, body);
                }
                else if (state.Attack == BossAttack.None && now >= state.NextAttackTick)
                {
                    // If nothing is allowed this tick, NextAttackTick stays as it was, so the draw
                    // is tried again on the next tick.
                    var drawn = DrawLink(world, state, body);
                    if (drawn != BossAttack.None) BeginAttack(world, state, body, drawn);
                }
            }

            BossMovement.Tick(world, state, body);
        }

        /// <summary>
        /// Machine-driven step, with the same overall order as Step plus per-kind environment work,
        /// venting, shatter, tomes, ultimates and attack chains. Several checks read state.Ai.State
        /// and its StateEndTick, so BossAi.Settle has to run before them.
        /// </summary>
        static void StepMachine(SimWorld world, BossState state)
        {
            int now = world.Tick;

            if (state.Phase == BossPhase.Rising)
            {
                // AiCore.TimedOut on the RiftOpening state plays the role IntroEndTick plays in
                // Step.
                if (state.EnemyId == 0 && AiCore.TimedOut(in state.Ai, now)) Appear(world, state);
                return;
            }

            var body = world.FindEnemy(state.EnemyId);
            if (body == null || !body.Alive) { Die(world, state, body); return; }
            // The lich trace and the library environment are updated before the rift check, so
            // they keep running while the boss is sunk.
            if (state.Kind == EnemyKind.CatacombBoss) LichTrace.Record(world, state);
            if (state.Kind == EnemyKind.LibraryBoss) LibraryAttacks.TickEnvironment(world, state, body);
            if (state.Untouchable(now)) StatusSystem.Cleanse(body);

            // The lich's tornado and chain keep going while it is under.
            if (state.Kind == EnemyKind.CatacombBoss && state.Lich.TornadoAlive && state.InRift)
                LichSpinMoves.StepTornado(world, state, body);
            if (state.Kind == EnemyKind.CatacombBoss && state.Lich.ChainAlive && state.InRift)
                LichChain.Step(world, state, body);
            // The tornado and chain steps above run only while in the rift, and the ones after
            // Settle run only outside it. Because this line returns, each runs at most once per
            // tick.
            if (state.InRift) { StepRift(world, state, body); return; }

            BossAi.Settle(world, state, body);
            if (state.Kind == EnemyKind.CatacombBoss && state.Lich.TornadoAlive)
                LichSpinMoves.StepTornado(world, state, body);
            if (state.Kind == EnemyKind.CatacombBoss && state.Lich.ChainAlive)
                LichChain.Step(world, state, body);

            // The stagger state ends when its clock expires. The boss goes to Idle, the attack
            // clock is pushed back by at least one gap, and a lich is marked to teleport as soon
            // as it is Idle.
            if (state.Ai.State.Stage == AiStage.Staggered && now >= state.Ai.StateEndTick)
            {
                BossAi.Enter(world, state, StateId.Idle, -1);
                world.Emit(new SimEvent(SimEventType.BossStaggered, body.Id, body.Position));
                state.NextAttackTick = System.Math.Max(
                    state.NextAttackTick, now + Gap(world, state, body));
                if (state.Kind == EnemyKind.CatacombBoss) state.Lich.TeleportDue = true;
            }

            // The Forge's fill drains while it is neither staggered nor venting.
            if (state.Kind == EnemyKind.ForgeBoss && state.Stagger > SimScalar.Zero
                && !state.Staggered(now) && !state.Venting)
            {
                // Each tick removes one tick's share of a full bar, so a full fill of 1 drains to
                // 0 over ForgeStaggerRegenSeconds. The Max keeps it from going below zero.
                state.Stagger = SimMath.Max(SimScalar.Zero,
                    state.Stagger - Tuning.TickSeconds / Tuning.ForgeStaggerRegenSeconds);
            }

            // An attack state that is not a wind-up and whose timer has run out returns to Idle,
            // but only when the kind's machine would itself go to Idle next. States with a
            // different successor are left for the machine to advance.
            if (state.Ai.State.Attack != AiAttack.None && state.Ai.State.Stage != AiStage.WindUp
                && AiCore.TimedOut(in state.Ai, now)
                && AiMachines.For(state.Kind).Next(state.Ai.State) == StateId.Idle)
            {
                BossAi.Enter(world, state, StateId.Idle, -1);
            }

            // The teleport waits for Idle, so a teleport flagged mid-attack starts after the
            // attack finishes.
            if (state.Kind == EnemyKind.CatacombBoss && state.Lich.TeleportDue
                && state.Ai.State == StateId.Idle)
                LichTeleport.Begin(world, state, body);

            // The health floor is not checked while the boss is performing its ultimate, so the
            // ultimate plays through below the floor.
            SimScalar floor = BossRules.HealthFloor(world, body);
            if (floor > SimScalar.Zero && body.Health <= floor
                && !state.Invulnerable(now)
                && state.Ai.State.Attack != BossRules.UltimateOf(state.Kind))
            {
                // With no ultimate due for this encounter and phase, the floor sinks the boss
                // straight away. Otherwise the ultimate comes first. If BeginUltimate is refused,
                // the tick carries on normally and the floor is checked again next tick.
                if (!WardenRules.UltimateDue(state.Encounter, BossRules.PhaseIndex(state.Phase),
                    state.UltimateDone))
                {
                    PhaseChange(world, state, body);
                    return;
                }
                if (BeginUltimate(world, state, body)) return;
            }

            bool paused = state.Invulnerable(now) || state.Staggered(now);
            // Each kind has one busy source: venting for the Forge, tomes for the Library, shatter
            // for the lich. Because of the &&, any other kind gets false without calling
            // StepShatter. When busy is true, no new attack starts.
            bool busy = state.Kind == EnemyKind.ForgeBoss
                ? StepVent(world, state, body, paused)
                : state.Kind == EnemyKind.LibraryBoss
                    ? HoundTomes.Step(world, state, body)
                    : state.Kind == EnemyKind.CatacombBoss
                      && CatacombAttacks.StepShatter(world, state, body, paused);

            if (!paused && !busy)
            {
                // A page storm that starts here ends the tick early, skipping the movement tick at
                // the end.
                if (state.Kind == EnemyKind.LibraryBoss
                    && LibraryAttacks.TryPageStorm(world, state, body))
                    return;

                // During a turn, the wind-up begins once the turn timer expires. Until then the
                // boss keeps turning. Forge detonations due during the turn still go off.
                if (state.Ai.State.Stage == AiStage.Turn)
                {
                    if (state.Kind == EnemyKind.ForgeBoss) ForgeAttacks.DetonateDue(world, state, body);
                    if (AiCore.TimedOut(in state.Ai, now)) BeginWindUp(world, state, body);
                    else StepTurn(world, state, body);
                    BossMovement.Tick(world, state, body);
                    return;
                }

                // An attack in flight keeps resolving first.
                if (state.Attack != BossAttack.None) Run(world, state, body);

                if (state.Ai.State.Stage == AiStage.WindUp)
                {
                    if (AiCore.TimedOut(in state.Ai, now)) FinishAttack(world, state, body);
                }
                else if (state.Attack == BossAttack.None && now >= state.NextAttackTick
                    && (BossAi.Row(state).Can & Can.Attack) != 0)
                {
                    // BeginDraw changes the chain before the draw. If nothing can be drawn, the
                    // saved copy is put back, so a failed draw leaves the chain as it was.
                    ChainState saved = state.Chain;
                    BossChain.BeginDraw(ref state.Chain, state.Encounter,
                        BossRules.PhaseIndex(state.Phase));
                    var drawn = DrawLink(world, state, body);
                    // followUp is false, so this first link counts toward the attack counters and
                    // may use the focus target.
                    if (drawn != BossAttack.None) StartLink(world, state, body, drawn, false);
                    else state.Chain = saved;
                }
            }

            BossMovement.Tick(world, state, body);
        }

        /// <summary>
        /// Returns true only when the ultimate actually starts. That requires the ultimate to be
        /// due and the AI to accept the Ultimate interrupt. A refusal leaves every field untouched.
        /// </summary>
        static bool BeginUltimate(SimWorld world, BossState state, EnemyState body)
        {
            if (!WardenRules.UltimateDue(state.Encounter, BossRules.PhaseIndex(state.Phase),
                state.UltimateDone))
                return false;
            // Read before the interrupt, which can move the boss out of its vent stage, so that
            // the vent-ended event is still sent.
            bool wasVenting = state.Venting;
            if (!BossAi.Interrupt(world, state, body, AiTrigger.Ultimate)) return false;
            if (wasVenting) EmitVentEnded(world, body);
            StatusSystem.Cleanse(body);
            BossChain.Cancel(ref state.Chain);
            if (state.Kind == EnemyKind.ForgeBoss) ForgeAttacks.EndHammerCircles(world);

            state.TargetId = 0;
            // Recorded as the last attack, so per-attack logic that reads LastAttack sees the
            // ultimate.
            state.LastAttack = AiAttacks.ToBoss(BossRules.UltimateOf(state.Kind));
            state.Marks.Clear();
            state.RingHit.Clear();
            state.SecondRingHit.Clear();

            // Each kind opens its ultimate differently. Any kind that is neither Forge nor
            // Catacomb gets the Library frenzy.
            if (state.Kind == EnemyKind.ForgeBoss) ForgeAttacks.StepWalk(world, state, body);
            else if (state.Kind == EnemyKind.CatacombBoss) CatacombAttacks.BeginWinter(world, state, body);
            else LibraryAttacks.BeginFrenzy(world, state, body);
            return true;
        }

        /// <summary>
        /// The Forge vents after a set number of attacks: it stands open, then
        /// tells and fires its exhaust, then recovers.
        /// </summary>
        static bool StepVent(SimWorld world, BossState state, EnemyState body, bool paused)
        {
            // Runs as a chain Stand, then WindUp, then Bursting, then Recovery. It returns true
            // while the vent occupies the boss, which stops normal attacks in StepMachine. Each
            // stage waits for StateEndTick before moving on.
            int now = world.Tick;
            var vent = new StateId(AiAttack.Overheat, AiStage.Stand);

            if (state.Ai.State == vent)
            {
                // Leaving the open stand is announced with the zero-length BossVented event before
                // the exhaust tell starts.
                if (now < state.Ai.StateEndTick) return true;
                EmitVentEnded(world, body);
                BossAi.Enter(world, state, new StateId(AiAttack.Overheat, AiStage.WindUp), -1);
                world.Emit(new SimEvent(SimEventType.TelegraphStarted, body.Id, body.Position, 0,
                    ForgeAttacks.ExhaustTell(state.Floor)));
                return true;
            }

            if (state.Ai.State == new StateId(AiAttack.Overheat, AiStage.WindUp))
            {
                if (now < state.Ai.StateEndTick) return true;
                BossAi.Enter(world, state, new StateId(AiAttack.Overheat, AiStage.Bursting), -1);
                // Cleared when the burst starts, so each target can be struck once by the new
                // pulse.
                state.RingHit.Clear();
                world.Emit(new SimEvent(SimEventType.BossExhaustBurst, body.Id, body.Position, 0,
                    ForgeAttacks.ExhaustPulseSpeed(state)));
                // The first pulse runs on the entry tick. That is why the Bursting branch skips
                // the tick equal to StateStartTick, which prevents a second pulse on that tick.
                ForgeAttacks.ExhaustPulseStep(world, state, body);
                return true;
            }

            if (state.Ai.State == new StateId(AiAttack.Overheat, AiStage.Bursting))
            {
                if (now > state.Ai.StateStartTick) ForgeAttacks.ExhaustPulseStep(world, state, body);
                if (now < state.Ai.StateEndTick) return true;
                BossAi.Enter(world, state, new StateId(AiAttack.Overheat, AiStage.Recovery), -1);
                state.NextAttackTick = System.Math.Max(state.NextAttackTick,
                    state.Ai.StateEndTick + Gap(world, state, body));
                // Returns false so the Recovery tick is not busy. The next attack is pushed to at
                // least one gap after the recovery state ends.
                return false;
            }

            if (paused || state.Attack != BossAttack.None) return false;
            // A vent needs AttacksPerVent started attacks. BeginLink only counts first links, so
            // follow-up chain links do not bring it closer.
            if (state.ForgeAttacksStarted < ForgeAttacks.AttacksPerVent(state)) return false;

            BossAi.Enter(world, state, vent, -1);
            BossChain.Cancel(ref state.Chain);
            // Starting a vent resets the counter and any stagger fill, and cancels any open chain.
            state.ForgeAttacksStarted = 0;
            state.Stagger = SimScalar.Zero;
            world.Emit(new SimEvent(SimEventType.BossVented, body.Id, body.Position, 0,
                Tuning.ForgeVentSeconds));
            return true;
        }

        static void EmitVentEnded(SimWorld world, EnemyState body)
        {
            // A duration of zero marks the end of a vent, while the start event carries
            // ForgeVentSeconds.
            world.Emit(new SimEvent(SimEventType.BossVented, body.Id, body.Position, 0,
                SimScalar.Zero));
        }

        internal static int Gap(SimWorld world, BossState state, EnemyState body)
        {
            // At least one tick, so a gap that rounds to 0 ticks still separates attacks.
            return System.Math.Max(1, Tuning.Ticks(GapSeconds(state)));
        }

        static SimScalar GapSeconds(BossState state)
        {
            return WardenRules.AttackGap(state.Floor);
        }

        static void Appear(SimWorld world, BossState state)
        {
            // Spawns the body, scales its health, and starts phase one. The first attack is held
            // until the emergence ends plus one gap.
            int now = world.Tick;
            // Fail at the seam rather than as a null argument somewhere in
            // spawning: the catalog's own error is the one that helps.
            BossCatalog.Get(state.Kind);

            var spawned = world.SpawnEnemy(state.Kind, state.Seat, EnemyModifier.None);
            // Health scales with the floor multiplier and the player count, which is clamped to 1.
            // Two players double it, and zero players count as one.
            SimScalar hp = Tuning.WardenHealth * RunState.BossFloorMultiplier(state.Floor)
                           * (SimScalar)System.Math.Max(1, world.Players.Count);
            spawned.MaxHealth = spawned.Health = hp;

            // Off the seat if the floor laid something under it.
            BossRules.PushOut(world, spawned);

            state.EnemyId = spawned.Id;
            state.Phase = BossPhase.One;
            state.AttacksStarted = 0;
            if (state.OnAi) BossAi.Enter(world, state, new StateId(AiStage.Emerging), -1);
            // If the opening intro already set EmergeEndTick, that time is used. Otherwise
            // emergence is timed from now.
            int emergeEnd = state.OpeningIntro
                ? state.EmergeEndTick
                : now + Tuning.Ticks(Tuning.BossEmergeSeconds);
            state.NextAttackTick = System.Math.Max(state.NextAttackTick,
                emergeEnd + Tuning.Ticks(GapSeconds(state)));
            state.Goal = spawned.Position;
            state.LastProgressPos = spawned.Position;
            // It faces up the rift while it lets everyone get in, so nobody
            // spends the appearance standing behind it.
            FaceSouth(state, emergeEnd);

            world.Emit(new SimEvent(SimEventType.BossEmerged, spawned.Id, spawned.Position,
                (int)state.Phase, default(SimScalar), Element.Storm, ReactedState.None,
                AbilityId.None, StatusKind.None, Element.Storm));
        }

        /// <summary>
        /// Sets the facing and when turning may resume. With NextAttackTick 0 it resumes at the
        /// hold tick. Otherwise it takes the earlier of the two: a hold of 200 and a next attack at
        /// 230 resume at 200.
        /// </summary>
        static void FaceSouth(BossState state, int holdUntilTick)
        {
            state.Facing = HubZone.South;
            state.TurnResumeTick = state.NextAttackTick > 0
                ? System.Math.Min(holdUntilTick, state.NextAttackTick)
                : holdUntilTick;
        }

        /// <summary>
        /// Builds the catalog pool for this tier, phase and signature state. It drops the ultimate
        /// and anything Allowed refuses, narrows the rest by last attack or chain blocks, then
        /// picks uniformly from world.Random. Returns None when nothing is left.
        /// </summary>
        internal static BossAttack DrawLink(SimWorld world, BossState state, EnemyState body)
        {
            var entry = BossCatalog.Get(state.Kind);
            var pool = BossRules.Pool(entry, WardenRules.BossTier(state.Encounter),
                state.Phase, state.SignatureUsed);
            AiAttack ultimate = BossRules.UltimateOf(state.Kind);
            if (ultimate != AiAttack.None)
                pool.RemoveAll(option => AiAttacks.Of(option) == ultimate);
            pool.RemoveAll(option => !Allowed(world, state, body, option));
            if (pool.Count == 0) return BossAttack.None;

            if (!state.OnAi)
            {
                // Two patterns in a row that need the same clear patch are a reset,
                // not a counter, however large the pool is.
                if (pool.Count > 1) pool.Remove(state.LastAttack);
            }
            else
            {
                bool fresh = state.Chain.DrawMask == 0UL;
                ChainState chain = state.Chain;
                var open = pool.FindAll(option => !BossChain.Blocked(in chain, AiAttacks.Of(option)));
                // On a fresh draw (empty DrawMask) where every option is blocked, the unfiltered
                // pool is kept so the first link can still start. Mid-chain, a fully blocked pool
                // returns None, which ends the chain.
                if (open.Count > 0 || !fresh) pool = open;
                if (pool.Count == 0) return BossAttack.None;
            }
            // The modulo maps the random draw onto a pool index. With 3 options, a draw of 7 picks
            // index 1.
            return pool[(int)(world.Random.NextUInt() % (uint)pool.Count)];
        }

        static bool Allowed(SimWorld world, BossState state, EnemyState body,
            BossAttack attack)
        {
            // Stomp and ThunderHowl need a living player in range. Every other attack goes to the
            // per-kind Condition.
            if (attack == BossAttack.Stomp && !AnyoneWithin(world, body.Position, CloseRange))
                return false;
            if (attack == BossAttack.ThunderHowl
                && !AnyoneWithin(world, body.Position, HoundRules.HowlRange))
                return false;
            return Condition(world, state, body, attack);
        }

        static bool AnyoneWithin(SimWorld world, Vec2 from, SimScalar range)
        {
            for (int i = 0; i < world.Players.Count; i++)
            {
                var player = world.Players[i];
                // Dead players never count, and the range is inclusive.
                if (player.Alive && Vec2.Distance(player.Position, from) <= range) return true;
            }
            return false;
        }

        static void BeginAttack(SimWorld world, BossState state, EnemyState body, BossAttack attack,
            int exclude = 0)
        {
            BeginLink(world, state, body, attack, exclude, true);
        }

        /// <summary>
        /// Starts one link of an attack. It clears per-attack marks, updates counters when counts
        /// is true, flags the signature, then either enters a Turn state or goes straight to the
        /// wind-up. Follow-up chain links pass counts as false.
        /// </summary>
        static void BeginLink(SimWorld world, BossState state, EnemyState body, BossAttack attack,
            int exclude, bool counts)
        {
            state.TargetId = 0;
            state.Marks.Clear();
            state.RingHit.Clear();
            state.SecondRingHit.Clear();
            // Library page storms do not count toward the hound's reposition tally, and Forge
            // links move the boss toward its next vent.
            if (counts && state.Kind == EnemyKind.LibraryBoss && attack != BossAttack.PageStorm)
                state.Hound.LinksSinceReposition++;
            if (counts && state.Kind == EnemyKind.ForgeBoss)
                state.ForgeAttacksStarted++;
            if (counts && state.Kind == EnemyKind.CatacombBoss)
                state.Lich.AttacksSinceShatter++;
            if (counts) state.AttacksStarted++;
            state.LastAttack = attack;

            var entry = BossCatalog.Get(state.Kind);
            // Any catalog row for this attack marked Signature sets the flag. PhaseChange resets
            // it.
            for (int i = 0; i < entry.Attacks.Length; i++)
                if (entry.Attacks[i].Attack == attack && entry.Attacks[i].Signature)
                    state.SignatureUsed = true;

            // Orb rings and pursuits turn toward their first target before the
            // release; plants, hall sweeps, rain, and call-names stay put.
            if (state.OnAi && TurnsFirst(state.Kind, attack))
            {
                var focus = world.FindPlayer(state.FocusId);
                // Only a counted first link takes the focus player. Follow-ups, and cases where
                // the focus is missing or dead, use the per-kind PickTarget with the exclude id.
                if (counts && focus != null && focus.Alive)
                    state.TargetId = state.LastTargetId = focus.Id;
                else
                    PickTarget(world, state, body, attack, exclude);
                var pointed = world.FindPlayer(state.TargetId);
                int turn = pointed != null && pointed.Alive
                    ? BossTurn.Ticks(state.Facing, pointed.Position - body.Position)
                    : 0;
                // A turn of zero ticks, or no living target, goes straight to the wind-up.
                // Otherwise one turn step runs on the entry tick, so turning starts without a
                // tick's delay.
                if (turn > 0)
                {
                    BossAi.Enter(world, state, new StateId(AiAttacks.Of(attack), AiStage.Turn), turn);
                    StepTurn(world, state, body);
                    return;
                }
            }

            BeginWindUp(world, state, body);
        }

        static void StartLink(SimWorld world, BossState state, EnemyState body, BossAttack attack,
            bool followUp)
        {
            // A follow-up excludes the chain's LinkTargetId and does not count. Only single-target
            // attacks record their target in the chain, and others record 0.
            BeginLink(world, state, body, attack, followUp ? state.Chain.LinkTargetId : 0, !followUp);
            BossChain.Record(ref state.Chain, AiAttacks.Of(attack),
                SingleTarget(state.Kind, attack) ? state.TargetId : 0);
        }

        /// <summary>
        /// Called when an attack's effect ends. If the chain continues and someone is alive, it
        /// draws and starts the next link and returns true. Otherwise it enters the state BossChain
        /// picks for after the effect and returns false.
        /// </summary>
        internal static bool EndEffect(SimWorld world, BossState state, EnemyState body, StateId effect)
        {
            BossAttack next = BossAttack.None;
            if (BossChain.Continues(in state.Chain))
            {
                bool anyone = false;
                for (int i = 0; i < world.Players.Count && !anyone; i++)
                    anyone = world.Players[i].Alive;
                if (anyone) next = DrawLink(world, state, body);
                // A chain with nobody alive, or with no drawable link, is cancelled before
                // AfterEffect is computed, so the after-state reflects the cancelled chain.
                if (next == BossAttack.None) BossChain.Cancel(ref state.Chain);
            }
            StateId after = BossChain.AfterEffect(AiMachines.For(state.Kind), effect,
                in state.Chain, AiAttacks.Of(next));
            if (next != BossAttack.None)
            {
                BossChain.NextLink(ref state.Chain);
                StartLink(world, state, body, next, true);
                return true;
            }
            BossAi.Enter(world, state, after, -1);
            return false;
        }

        /// <summary>
        /// Begins the telegraphed wind-up for LastAttack and emits its length in seconds. The
        /// Library page storm and double-back enter a Gathering stage here instead.
        /// </summary>
        internal static void BeginWindUp(SimWorld world, BossState state, EnemyState body)
        {
            int now = world.Tick;
            BossAttack attack = state.LastAttack;
            bool summoned = state.Kind == EnemyKind.LibraryBoss && attack == BossAttack.PageStorm
                && state.Ai.State == new StateId(AiAttack.PageStorm, AiStage.Gathering);

            // The first call for a page storm enters Gathering and runs Start. The second call,
            // made while already in Gathering, continues to the normal wind-up, and summoned stops
            // Start from running twice.
            if (state.Kind == EnemyKind.LibraryBoss && attack == BossAttack.PageStorm && !summoned)
            {
                BossAi.Enter(world, state, new StateId(AiAttack.PageStorm, AiStage.Gathering), -1);
                Start(world, state, body, attack);
                world.Emit(new SimEvent(SimEventType.HoundBookSummoned, body.Id, body.Position, 0,
                    HoundRules.PageStormSummonSeconds, Element.Storm));
                return;
            }

            if (state.Kind == EnemyKind.LibraryBoss && attack == BossAttack.DoubleBack)
            {
                BossAi.Enter(world, state, new StateId(AiAttack.DoubleBack, AiStage.Gathering), -1);
                Start(world, state, body, attack);
                world.Emit(new SimEvent(SimEventType.BossPursuitZap, body.Id, body.Position, 0,
                    default(SimScalar), Element.Storm));
                return;
            }

            int wind;
            if (state.OnAi)
            {
                BossAi.Enter(world, state, new StateId(AiAttacks.Of(attack), AiStage.WindUp), -1);
                // On the machine path the wind-up length is whatever the entered state's timer
                // gives, measured from now.
                wind = state.Ai.StateEndTick - now;
            }
            else
            {
                // Clamped to at least one tick. The non-machine path times its wind-up with the
                // kind's own seconds and uses AttackEndTick 0 to mean not yet resolved.
                wind = System.Math.Max(1,
                    Tuning.Ticks(WindUpSeconds(state.Kind, attack, state.Floor)));
                state.Attack = attack;
                state.WindUpEndTick = now + wind;
                state.AttackEndTick = 0;
            }
            state.WindUpStartTick = now;
            if (!summoned) Start(world, state, body, attack);
            world.Emit(new SimEvent(SimEventType.TelegraphStarted, body.Id, body.Position,
                state.TargetId, (SimScalar)wind * Tuning.TickSeconds));
        }

        /// <summary>
        /// Resolves the wound-up attack and schedules the next one from the end tick that Resolve
        /// returns. An end tick at or before now means the attack finished at once, so its marks
        /// are cleared here and not after AttackEndTick.
        /// </summary>
        static void FinishAttack(SimWorld world, BossState state, EnemyState body)
        {
            int now = world.Tick;
            BossAttack attack = state.Attack;
            state.LastAttack = attack;
            int end = Resolve(world, state, body, attack);
            if (!state.OnAi)
            {
                state.WindUpEndTick = 0;
                state.AttackEndTick = end;
            }
            state.NextAttackTick = end + Gap(world, state, body);
            state.TurnResumeTick = state.OnAi
                ? now
                : System.Math.Min(end + Tuning.Ticks(Tuning.WardenRecoverySeconds), state.NextAttackTick);
            if (end <= now)
            {
                if (state.OnAi) BossAi.Enter(world, state, StateId.Idle, -1);
                else state.Attack = BossAttack.None;
                state.Marks.Clear();
                state.RingHit.Clear();
                state.SecondRingHit.Clear();
            }
        }

        /// <summary>
        /// Picks uniformly among living players in two passes: count them, then walk to the pick-th
        /// one. With pick 1, the first living player only decrements it to 0 and the second is
        /// returned. Returns 0 when nobody is alive.
        /// </summary>
        internal static int NextTarget(SimWorld world, BossState state)
        {
            int living = 0;
            for (int i = 0; i < world.Players.Count; i++)
                if (world.Players[i].Alive) living++;
            if (living == 0) return 0;

            int pick = (int)(world.Random.NextUInt() % (uint)living);
            for (int i = 0; i < world.Players.Count; i++)
            {
                if (world.Players[i].Alive && pick-- == 0) return world.Players[i].Id;
            }
            return 0;
        }

        /// <summary>
        /// Any kind other than the Forge takes the Library timings.
        /// </summary>
        static SimScalar WindUpSeconds(EnemyKind kind, BossAttack attack, int floor)
        {
            return kind == EnemyKind.ForgeBoss
                ? ForgeAttacks.WindUpSeconds(attack, floor)
                : LibraryAttacks.WindUpSeconds(attack, floor);
        }

        /// <summary>
        /// Dispatches by kind. Any kind that is neither Forge nor Catacomb uses the Library rules.
        /// </summary>
        internal static bool Plants(EnemyKind kind, BossAttack attack)
        {
            return kind == EnemyKind.ForgeBoss
                ? ForgeAttacks.Plants(attack)
                : kind == EnemyKind.CatacombBoss
                    ? CatacombAttacks.Plants(attack)
                    : LibraryAttacks.Plants(attack);
        }

        static bool TurnsFirst(EnemyKind kind, BossAttack attack)
        {
            return kind == EnemyKind.LibraryBoss
                ? LibraryAttacks.TurnsFirst(attack)
                : kind == EnemyKind.CatacombBoss
                    ? CatacombAttacks.TurnsFirst(attack)
                    : ForgeAttacks.TurnsFirst(attack);
        }

        /// <summary>
        /// Only the Catacomb has its own rule. Every other kind, the Library included, uses the
        /// Forge's.
        /// </summary>
        static bool SingleTarget(EnemyKind kind, BossAttack attack)
        {
            return kind == EnemyKind.CatacombBoss
                ? CatacombAttacks.SingleTarget(attack)
                : ForgeAttacks.SingleTarget(attack);
        }

        static int PickTarget(SimWorld world, BossState state, EnemyState body,
            BossAttack attack, int exclude)
        {
            return state.Kind == EnemyKind.LibraryBoss
                ? LibraryAttacks.PickTarget(world, state)
                : state.Kind == EnemyKind.CatacombBoss
                    ? CatacombAttacks.PickTarget(world, state, body, attack, exclude)
                    : ForgeAttacks.PickTarget(world, state, body, attack, exclude);
        }

        /// <summary>
        /// The Library turns toward its pursued target one step at a time, and stops turning if
        /// that target is gone or dead. The other kinds turn in their own attack classes.
        /// </summary>
        static void StepTurn(SimWorld world, BossState state, EnemyState body)
        {
            if (state.Kind == EnemyKind.LibraryBoss)
            {
                var pursued = world.FindPlayer(state.TargetId);
                if (pursued != null && pursued.Alive)
                    state.Facing = BossTurn.Step(state.Facing,
                        pursued.Position - body.Position);
            }
            else if (state.Kind == EnemyKind.CatacombBoss) CatacombAttacks.StepTurn(world, state, body);
            else ForgeAttacks.StepTurn(world, state, body);
        }

        static bool Condition(SimWorld world, BossState state, EnemyState body,
            BossAttack attack)
        {
            return state.Kind == EnemyKind.ForgeBoss
                ? ForgeAttacks.Condition(world, state, body, attack)
                : state.Kind == EnemyKind.CatacombBoss
                    ? CatacombAttacks.Condition(world, state, body, attack)
                    : LibraryAttacks.Condition(world, state, body, attack);
        }

        static void Start(SimWorld world, BossState state, EnemyState body, BossAttack attack)
        {
            if (state.Kind == EnemyKind.ForgeBoss)
                ForgeAttacks.Start(world, state, body, attack);
            else if (state.Kind == EnemyKind.CatacombBoss)
                CatacombAttacks.Start(world, state, body, attack);
            else LibraryAttacks.Start(world, state, body, attack);
        }

        /// <summary>
        /// Returns the tick the attack's effect ends on, which FinishAttack uses as AttackEndTick
        /// and as the base for the next gap.
        /// </summary>
        static int Resolve(SimWorld world, BossState state, EnemyState body,
            BossAttack attack)
        {
            return state.Kind == EnemyKind.ForgeBoss
                ? ForgeAttacks.Resolve(world, state, body, attack)
                : state.Kind == EnemyKind.CatacombBoss
                    ? CatacombAttacks.Resolve(world, state, body, attack)
                    : LibraryAttacks.Resolve(world, state, body, attack);
        }

        static void Run(SimWorld world, BossState state, EnemyState body)
        {
            if (state.Kind == EnemyKind.ForgeBoss) ForgeAttacks.Run(world, state, body);
            else if (state.Kind == EnemyKind.CatacombBoss) CatacombAttacks.Run(world, state, body);
            else LibraryAttacks.Run(world, state, body);
        }

        /// <summary>
        /// Adds a fraction of a full stagger bar. Nothing fills while the boss is rising,
        /// untouchable or already staggered. Reaching 1 staggers the boss and resets the fill, so
        /// 0.7 plus 0.4 staggers and the extra 0.1 is lost.
        /// </summary>
        internal static void AddStagger(SimWorld world, BossState state, EnemyState body,
            SimScalar fraction)
        {
            if (fraction <= SimScalar.Zero) return;
            int now = world.Tick;
            if (state.Phase == BossPhase.Rising || state.Untouchable(now) || state.Staggered(now))
                return;
            if (CatacombAttacks.NoStaggerEdge(state)) return;
            state.Stagger += fraction;
            state.LastFillTick = now;
            if (state.Stagger >= SimScalar.One) Stagger(world, state, body);
        }

        /// <summary>
        /// Interrupts whatever the boss is doing, cancels the chain and clears attack marks and
        /// charge motion. A machine boss that is already staggered re-enters the stage, which
        /// restarts its clock. If the Stagger interrupt is refused, the boss is forced into
        /// Staggered anyway.
        /// </summary>
        internal static void Stagger(SimWorld world, BossState state, EnemyState body)
        {
            int now = world.Tick;
            state.Stagger = SimScalar.Zero;
            BossChain.Cancel(ref state.Chain);
            if (state.Venting) EmitVentEnded(world, body);

            if (state.OnAi)
            {
                if (state.Ai.State.Stage == AiStage.Staggered)
                    BossAi.Enter(world, state, new StateId(AiStage.Staggered), -1);
                else if (!BossAi.Interrupt(world, state, body, AiTrigger.Stagger))
                    BossAi.Enter(world, state, new StateId(AiStage.Staggered), -1);
            }
            else
            {
                state.StaggerEndTick = now + Tuning.Ticks(Tuning.StaggerSeconds);

                // Whatever it was building is interrupted before it lands; the hits
                // on the way in already warned anyone who was watching.
                if (state.WindUpEndTick != 0)
                    world.Emit(new SimEvent(SimEventType.TelegraphCancelled, body.Id, body.Position));
                // The attack fields are cleared even when nothing was winding up, so an attack
                // still in its effect stops as well.
                state.WindUpEndTick = 0;
                state.Attack = BossAttack.None;
                state.AttackEndTick = 0;
            }
            state.Marks.Clear();
            state.RingHit.Clear();
            state.SecondRingHit.Clear();
            ClearMotion(state);

            // The start event carries StaggerSeconds, while the expiry events in Step and
            // StepMachine carry none.
            world.Emit(new SimEvent(SimEventType.BossStaggered, body.Id, body.Position, 0,
                Tuning.StaggerSeconds));
        }

        static void ClearMotion(BossState state)
        {
            // Clears the charge timer, leg and per-charge hit set, so an interrupted charge leaves
            // nothing behind.
            state.ChargeEndTick = 0;
            state.ChargeLeg = 0;
            state.ChargeHit.Clear();
        }

        /// <summary>
        /// The Forge is struck in the back while it vents; a hit anywhere else
        /// on it does not count toward the stagger fill. The lich fills while
        /// it stands, from hits that come from inside the dome.
        /// </summary>
        internal static void DamageTaken(SimWorld world, EnemyState body, SimScalar amount,
            DamageGroup group, int ownerId)
        {
            // Only direct damage to this boss's body counts, and reaction damage never fills the
            // bar.
            var state = world.Boss;
            if (state == null || state.EnemyId != body.Id || amount <= SimScalar.Zero
                || group == DamageGroup.Reaction)
                return;

            if (state.Kind == EnemyKind.ForgeBoss)
            {
                var source = state.Venting ? world.FindPlayer(ownerId) : null;
                // For the Forge, only hits from a player's position in the back arc while it vents
                // count. The fill is the damage over threshold times max health: with a threshold
                // of 0.1 and 1000 max health, 100 damage fills the bar.
                if (source != null && ForgeAttacks.InBackArc(state, body, source.Position))
                {
                    AddStagger(world, state, body, amount
                        / (Tuning.ForgeStaggerThreshold * body.MaxHealth));
                    return;
                }
            }
            else if (state.Kind == EnemyKind.CatacombBoss && state.Standing
                && !BossRules.OutsideTheDome(world, body, ownerId))
            {
                // For the lich, hits count only while it stands and only from inside the dome.
                AddStagger(world, state, body, amount
                    / (Tuning.LichStandStaggerThreshold * body.MaxHealth));
            }
        }

        /// <summary>
        /// Sinks the boss into the rift and moves it to the next phase. It stops the current
        /// attack, kills boss projectiles, resets per-phase flags and counters, and starts the sink
        /// clock. Non-machine bosses raise their adds here, while machine bosses do so in StepRift
        /// once the rift has closed.
        /// </summary>
        static void PhaseChange(SimWorld world, BossState state, EnemyState body)
        {
            int now = world.Tick;
            // Read before the interrupt, for the same reason as in BeginUltimate.
            bool wasVenting = state.Venting;
            if (state.OnAi)
            {
                if (!BossAi.Interrupt(world, state, body, AiTrigger.PhaseChange))
                    BossAi.Enter(world, state, new StateId(AiStage.Sunk), -1);
            }
            else
            {
                if (state.WindUpEndTick != 0)
                    world.Emit(new SimEvent(SimEventType.TelegraphCancelled, body.Id, body.Position));
                state.WindUpEndTick = 0;
                state.Attack = BossAttack.None;
                state.AttackEndTick = 0;
            }
            state.Marks.Clear();
            state.RingHit.Clear();
            state.SecondRingHit.Clear();
            ClearMotion(state);

            // Casting and status hits do not sink a boss, and danger already
            // fired would leave a death hidden inside a clip.
            foreach (var shot in world.Hostiles)
                if (shot.BossShot != BossShot.None) shot.Dead = true;
            state.DazeEndTick = 0;

            state.SignatureUsed = false;
            state.BlockedSinceTick = 0;
            state.StuckSinceTick = 0;
            state.StuckStage = 0;
            state.SidestepEndTick = 0;
            if (wasVenting) EmitVentEnded(world, body);
            // Advancing the phase also re-arms the ultimate for the new phase.
            state.Phase++;
            state.UltimateDone = false;
            if (state.Kind == EnemyKind.CatacombBoss)
            {
                LichChain.End(world, state);
                state.Lich.TeleportDue = false;
                state.Lich.ClearAttack();
                LichFrost.Clear(state.Lich);
            }
            BossChain.ResetPhase(ref state.Chain);
            state.PhaseChanges++;
            state.Stagger = SimScalar.Zero;
            if (!state.OnAi)
            {
                state.StaggerEndTick = 0;
                // RiftStage 1 is the non-machine sunk stage, which StepRift reads until it sets
                // stage 2.
                state.RiftStage = 1;
            }

            state.SinkEndTick = now + Tuning.Ticks(Tuning.BossSinkSeconds);
            state.RiseTick = 0;
            ClearStatuses(body);
            // Closing hazards and marking the body sunk both happen before the events, so
            // listeners see the boss already under.
            body.SetSunk(true);
            // Everything it had open closes with it.
            RoomHazards.EndBoss(world);
            if (!state.OnAi) world.Director?.StartAdds(world, state.PhaseChanges);
            world.Emit(new SimEvent(SimEventType.BossSank, body.Id, body.Position));
            world.Emit(new SimEvent(SimEventType.BossPhaseChanged, body.Id, body.Position,
                (int)state.Phase, Tuning.BossSinkSeconds));
        }

        /// <summary>
        /// Sinking clears what the boss arrived in.
        /// </summary>
        static void ClearStatuses(EnemyState body)
        {
            // Called when the boss sinks.
            StatusSystem.Cleanse(body);
        }

        /// <summary>
        /// Holds the boss under the rift. It waits for the sink clock, closes the rift first on the
        /// machine path, then waits for the adds to be down plus a rise beat, and then starts the
        /// intro that leads to Reappear.
        /// </summary>
        static void StepRift(SimWorld world, BossState state, EnemyState body)
        {
            int now = world.Tick;
            if (state.RiftStage == 2)
            {
                // Non-machine stage 2 is the intro countdown after the rise beat. Reappear runs
                // when it ends.
                if (now >= state.IntroEndTick) Reappear(world, state, body);
                return;
            }
            if (now < state.SinkEndTick) return;

            if (state.OnAi)
            {
                // The Sunk state entered by PhaseChange started before SinkEndTick, which marks it
                // as the first one. The Sunk state re-entered after RiftClosing starts later, so
                // this branch cannot loop.
                if (state.Ai.State.Stage == AiStage.Sunk && state.Ai.StateStartTick < state.SinkEndTick)
                {
                    BossAi.Enter(world, state, new StateId(AiStage.RiftClosing), -1);
                    world.Emit(new SimEvent(SimEventType.BossRiftClosing, body.Id, state.Seat));
                    return;
                }
                if (state.Ai.State.Stage == AiStage.RiftClosing)
                {
                    if (!AiCore.TimedOut(in state.Ai, now)) return;
                    BossAi.Enter(world, state, new StateId(AiStage.Sunk), -1);
                    world.Director?.StartAdds(world, state.PhaseChanges);
                }
            }

            // Held under until the adds it raised are down, then for a
            // short beat.
            if (AddsLive(world, body)) { state.RiseTick = 0; return; }
            if (state.RiseTick == 0)
                state.RiseTick = now + Tuning.Ticks(Tuning.WardenRiseBeatSeconds);
            if (now < state.RiseTick) return;

            if (state.OnAi)
            {
                BossAi.Enter(world, state, new StateId(AiStage.RiftOpening), -1);
            }
            else
            {
                state.RiftStage = 2;
                state.IntroEndTick = now + Tuning.Ticks(Tuning.WardenIntroSeconds);
            }
            world.Emit(new SimEvent(SimEventType.BossRising, 0, state.Seat, (int)state.Phase,
                Tuning.WardenIntroSeconds));
        }

        /// <summary>
        /// Anything that can still kill a player, other than the boss sitting
        /// under the phase state. The training dummy is not a threat, and once
        /// an add is down it stops counting, or one dropped early would hold
        /// the boss under for the rest of the fight.
        /// </summary>
        static bool AddsLive(SimWorld world, EnemyState body)
        {
            // Splits still waiting and Director spawns that are pending or queued count as live,
            // so the boss cannot rise between waves. The boss body, dead enemies, dummies and
            // fixtures do not count.
            if (world.PendingSplits.Count > 0) return true;
            if (world.Director != null && (world.Director.PendingCount > 0
                || world.Director.QueuedCount > 0)) return true;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var other = world.Enemies[i];
                if (ReferenceEquals(other, body)) continue;
                if (!other.Alive || other.Kind == EnemyKind.Dummy
                    || EnemyKinds.IsFixture(other.Kind)) continue;
                return true;
            }
            return false;
        }

        static void Reappear(SimWorld world, BossState state, EnemyState body)
        {
            // Returns the body to the seat and clears the sink timers. The next attack is held
            // until emergence ends plus a gap, and the boss faces south until emergence ends.
            int now = world.Tick;
            if (state.OnAi) BossAi.Enter(world, state, new StateId(AiStage.Emerging), -1);
            else state.RiftStage = 0;
            state.SinkEndTick = 0;
            state.RiseTick = 0;
            body.SetSunk(false);
            // Back on the seat, so the read of "the middle" survives the
            // sink rather than being lost the moment it rises somewhere else.
            body.Position = state.Seat;
            BossRules.PushOut(world, body);
            state.AttacksStarted = 0;
            state.NextAttackTick = System.Math.Max(
                state.NextAttackTick, now + Tuning.Ticks(Tuning.BossEmergeSeconds)
                + Gap(world, state, body));
            state.Goal = body.Position;
            state.LastProgressPos = body.Position;
            FaceSouth(state, now + Tuning.Ticks(Tuning.BossEmergeSeconds));
        }

        /// <summary>
        /// The won floor clears what the boss left standing.
        /// </summary>
        static void Die(SimWorld world, BossState state, EnemyState body)
        {
            // Ends the fight when the body is gone or dead. It clears per-kind leftovers, hazards
            // and boss projectiles, removes every other living enemy except dummies, and detaches
            // the boss.
            if (state.Kind == EnemyKind.LibraryBoss)
            {
                state.Hound.Orbs.Clear();
                state.Hound.ClearTrail();
                HoundTomes.Clear(world, state);
            }
            if (state.OnAi) BossAi.Enter(world, state, new StateId(AiStage.Dead), -1);
            if (state.Kind == EnemyKind.CatacombBoss) LichChain.End(world, state);
            if (state.Kind == EnemyKind.CatacombBoss) LichSpinMoves.EndTornado(world, state, body);
            RoomHazards.EndBoss(world);
            LichFrost.Clear(state.Lich);

            foreach (var shot in world.Hostiles)
                if (shot.BossShot != BossShot.None) shot.Dead = true;

            int live = 0;
            // Compacts the list in place while keeping order. Kept entries are copied forward to
            // index live, and the tail is trimmed. For [boss, add, dummy], the add is dropped with
            // an EnemyDied event, leaving [boss, dummy]. Dead entries are kept.
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var enemy = world.Enemies[i];
                if (enemy.Alive && enemy.Kind != EnemyKind.Dummy && !ReferenceEquals(enemy, body))
                {
                    world.Emit(new SimEvent(SimEventType.EnemyDied, enemy.Id, enemy.Position));
                }
                else world.Enemies[live++] = enemy;
            }
            world.Enemies.RemoveRange(live, world.Enemies.Count - live);

            // A phase of -1 marks the end of the fight. When the body is null, the event uses the
            // seat position.
            world.Emit(new SimEvent(SimEventType.BossPhaseChanged, state.EnemyId,
                body != null ? body.Position : state.Seat, -1));
            world.Boss = null;
        }
    }
}
