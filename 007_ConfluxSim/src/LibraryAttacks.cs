/*
 * Runs each attack of a boss that fights in a circular arena around four racks that can be knocked
 * down. Start sets the aim, destination and Marks (lane ends, book spots or a landing point) into
 * BossState during wind-up. Resolve enters the Active stage with a tick budget and either strikes
 * at once or begins a move. Run then advances moves, sweeps and book volleys every tick until the
 * stage times out, and End hands back to BossSystem.EndEffect and schedules the next attack.
 * Movement is clipped to the arena circle, room walls and standing racks; ChargeHit and the Hound
 * hit sets keep one sweep from hitting a target twice, and TickEnvironment runs the charge trail,
 * orbs and rack regrowth each tick.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Sim
{
    /// <summary>
    /// Holds no fields of its own: all fight state lives in the BossState, EnemyState and SimWorld
    /// passed to each call, so calling order is the only thing linking these methods.
    /// </summary>
    internal static class LibraryAttacks
    {
        /// <summary>
        /// The same Tell value is used by Start to lead a Cutoff target by the wind-up time.
        /// </summary>
        internal static SimScalar WindUpSeconds(BossAttack attack, int floor) => HoundRules.Tell(attack, floor);
        internal static bool Plants(BossAttack attack) => true;
        /// <summary>
        /// StormCircuit and DoubleBack do not turn first because they set their own aim, in
        /// BeginFrenzy and in StepReposition at the end of the dash.
        /// </summary>
        internal static bool TurnsFirst(BossAttack attack) =>
            attack != BossAttack.StormCircuit && attack != BossAttack.DoubleBack;

        static int Tier(BossState s) => WardenRules.BossTier(s.Encounter);

        /// <summary>
        /// Keeps the current focus while that player is alive and otherwise draws a new one; the id
        /// is written to both FocusId and TargetId and returned, and it is 0 when no player could
        /// be drawn.
        /// </summary>
        internal static int PickTarget(SimWorld w, BossState s)
        {
            PlayerState focus = w.FindPlayer(s.FocusId);
            if (focus == null || !focus.Alive) focus = BossMovement.DrawFocus(w, s);
            return s.FocusId = s.TargetId = focus == null ? 0 : focus.Id;
        }

        internal static bool Condition(SimWorld w, BossState s, EnemyState b, BossAttack a)
        {
            // Swipe and lash measure from the boss edge (body radius plus reach), while every
            // other attack uses a flat 18 units from the centre; the player radius is added so a
            // player whose edge touches the range counts.
            SimScalar range = a == BossAttack.ChargedSwipe || a == BossAttack.ChainLash ? b.Radius + HoundRules.Reach(a) : 18 * SimScalar.One;
            foreach (var p in w.Players) if (p.Alive && Vec2.Distance(b.Position, p.Position) <= range + Tuning.PlayerRadius) return true;
            return false;
        }

        internal static void Start(SimWorld w, BossState s, EnemyState b, BossAttack a)
        {
            // PageStorm skips target picking because TryPageStorm clears TargetId and its books go
            // on all players instead.
            if (s.TargetId == 0 && a != BossAttack.PageStorm) PickTarget(w, s);
            PlayerState target = w.FindPlayer(s.TargetId);
            // Keeps the current facing when there is no target or the target is almost on the boss
            // centre, so a near-zero vector is never normalized.
            s.Aim = target == null || (target.Position - b.Position).LengthSquared <= SimScalar.FromRaw(42949L)
                ? s.Facing : (target.Position - b.Position).Normalized();
            s.Facing = s.Aim;
            s.TurnResumeTick = int.MaxValue;
            // Both per-attack lists start empty, so hits and marks from the previous attack cannot
            // carry over.
            s.ChargeHit.Clear(); s.Marks.Clear();
            // MoveFrom is where MoveAttack interpolates from, and Origin is where the
            // ThunderCharge trail starts; both are pinned to the wind-up position.
            Vec2 from = s.Hound.MoveFrom = s.Hound.Origin = b.Position; s.Hound.EffectIndex = 0;
            // Default destination is straight ahead by the attack's reach; the lines below
            // override it per attack.
            Vec2 to = from + s.Aim * HoundRules.Reach(a);
            // Cutoff leads its target: a target at (10,0) moving at (2,0) with a tell of 0.5 gives
            // a destination of (11,0); with no target it keeps the straight-ahead point.
            if (a == BossAttack.Cutoff) to = target == null ? to : target.Position + target.MoveVelocity * HoundRules.Tell(a, s.Floor);
            if (a == BossAttack.ThunderCharge) to = HoundRules.ArenaEdge(s.Seat, b.Position, s.Aim, b.Radius);
            if (a == BossAttack.DoubleBack) to = RepositionLanding(w, s, b);
            // BoltLines backs away from its aim by up to 3 units, stopped short of the rim by the
            // body radius and wall margin.
            if (a == BossAttack.BoltLines) to = AlongToRim(s, b, b.Position, -s.Aim, 3 * SimScalar.One);
            if (a == BossAttack.HoundBite) to = AlongToRim(s, b, b.Position, s.Aim, HoundRules.Reach(a));
            // The DoubleBack landing is used as is because RepositionLanding already kept it away
            // from walls and racks; every other destination goes through ClipStatic to the arena
            // and walls.
            s.Hound.MoveTo = s.ChargeTo = a == BossAttack.DoubleBack ? to : ClipStatic(w, s, b, b.Position, to, out _);
            // The Cutoff landing point is the only mark, shown as the blast spot.
            if (a == BossAttack.Cutoff) { s.Marks.Add(s.ChargeTo); return; }
            if (a == BossAttack.PageStorm)
            {
                // Four books are placed, first one under each living player in list order until
                // four are filled.
                s.Hound.Books.Clear(); int n = 4, filled = 0;
                foreach (var p in w.Players) if (p.Alive && filled < n) { AddBook(s, p.Position); filled++; }
                // Any remaining books go around Seat at an angle stepped by the book count and a
                // radius of 6 + count % 5; with two player books, the third book uses radius 8 and
                // the fourth radius 9.
                while (filled++ < n)
                {
                    SimScalar ang = s.Hound.Books.Count * SimScalar.FromRaw(10307762176L);
                    AddBook(s, s.Seat + new Vec2(SimMath.Cos(ang), SimMath.Sin(ang)) * (6 + s.Hound.Books.Count % 5));
                }
                // The books are copied into Marks because Book reads Marks through EffectIndex.
                s.Marks.AddRange(s.Hound.Books); return;
            }
            // ThunderHowl only locks its orb volley here; it uses no destination or marks.
            if (a == BossAttack.ThunderHowl) { HoundOrbs.LockVolley(w, s, b); return; }
            if (a == BossAttack.BoltLines)
                for (int n = 4, i = 0; i < n; i++)
                {
                    // Four lanes fan around the aim with offsets of -30, -10, 10 and 30, since the
                    // step is 60 / 3.
                    Vec2 d = BossGeometry.Rotate(s.Aim, -30 + i * (60 / (SimScalar)(n - 1)));
                    // Each lane is stored as a start/end pair in Marks, starting at the body edge;
                    // StrikeLanes reads Marks two at a time, so the pairing must be kept.
                    Vec2 c = b.Position + d * b.Radius; s.Marks.Add(c);
                    s.Marks.Add(LaneEnd(w, s, c, d, 12 * SimScalar.One));
                }
        }
        /// <summary>
        /// Starts from the preferred spot clamped into the arena, and while it lies too close to a
        /// placed book it tries up to 24 candidates on a widening spiral around the preferred spot;
        /// the candidate from the 24th try is added without a further check.
        /// </summary>
        static void AddBook(BossState s, Vec2 preferred)
        {
            Vec2 p = ClampArena(s, preferred, HoundRules.BookRadius);
            for (int i = 0; i < 24; i++)
            {
                bool occupied = false;
                foreach (Vec2 q in s.Hound.Books)
                    if (Vec2.Distance(q, p) < SimScalar.FromRaw(5583457280L)) { occupied = true; break; }
                if (!occupied) break;
                // The angle step is offset by the book count as well as the try index, so books
                // that share a preferred spot spiral out in different directions, and the spiral
                // radius grows linearly with i.
                SimScalar ang = (s.Hound.Books.Count + i) * SimScalar.FromRaw(10307762176L);
                p = ClampArena(s, preferred + new Vec2(SimMath.Cos(ang), SimMath.Sin(ang)) *
                    (SimScalar.FromRaw(6012954112L) + i * SimScalar.FromRaw(1717986944L)), HoundRules.BookRadius);
            }
            s.Hound.Books.Add(p);
        }

        /// <summary>
        /// The order of the branches matters. StormCircuit and DoubleBack manage all their own
        /// stages, PageStorm waits out Gathering before starting its wind-up, any other stage than
        /// Active does nothing, and a timed-out Active stage ends before any stepping.
        /// </summary>
        internal static void Run(SimWorld w, BossState s, EnemyState b)
        {
            if (s.Attack == BossAttack.StormCircuit) StepFrenzy(w, s, b);
            else if (s.Attack == BossAttack.DoubleBack)
            {
                // For DoubleBack the Active stage is the sweep, and every other stage (Gathering,
                // Dash) belongs to the reposition.
                if (s.Ai.State.Stage == AiStage.Active) StepStormStep(w, s, b);
                else StepReposition(w, s, b);
            }
            else if (s.Attack == BossAttack.PageStorm && s.Ai.State.Stage == AiStage.Gathering)
            { if (AiCore.TimedOut(in s.Ai, w.Tick)) BossSystem.BeginWindUp(w, s, b); }
            else if (s.Ai.State.Stage != AiStage.Active) { }
            else if (AiCore.TimedOut(in s.Ai, w.Tick)) End(w, s, b);
            else if (s.Attack == BossAttack.PageStorm)
                while (s.Hound.EffectIndex < s.Marks.Count) Book(w, s, b);
            else if (IsMovement(s.Attack)) MoveAttack(w, s, b, s.Attack);
        }

        /// <summary>
        /// Picks an Active duration per attack, enters Active, then starts a move or sweep, or
        /// strikes at once and ends. The StateEndTick it returns is read after that work, so for
        /// instant attacks it reflects the state End left behind.
        /// </summary>
        internal static int Resolve(SimWorld w, BossState s, EnemyState b, BossAttack a)
        {
            // Instant attacks (swipe, lash, howl) get 0 ticks because they end in this same call;
            // PageStorm gets a single tick.
            int ticks = a == BossAttack.HoundBite ? Tuning.Ticks(SimScalar.FromRaw(429496736L))
                : a == BossAttack.DoubleBack ? Tuning.Ticks(HoundRules.StormStepSweepSeconds)
                : a == BossAttack.ThunderCharge ? HoundRules.DashTicks(s.Floor)
                : a == BossAttack.Cutoff || a == BossAttack.BoltLines ? Tuning.Ticks(SimScalar.FromRaw(1288490240L))
                : a == BossAttack.PageStorm ? 1
                : 0;
            // This must come before the stepping calls below, since they read StateStartTick and
            // StateEndTick of the new stage.
            BossAi.Enter(w, s, new(AiAttacks.Of(a), AiStage.Active), ticks);
            if (a == BossAttack.DoubleBack)
            {
                // The sweep starts with an empty hit set, so each target is hit at most once
                // across the whole sweep.
                s.ChargeHit.Clear();
                StrikeEvent(w, b, a);
                // The first slice of the sweep is applied on the resolve tick itself.
                StepStormStep(w, s, b);
            }
            else if (IsMovement(a))
            {
                if (a == BossAttack.ThunderCharge)
                {
                    // Starts a fresh trail that is live from now and lasts 2 seconds past the
                    // charge end; targets struck by the charge itself are spared from trail damage
                    // until half a second past the end.
                    s.Hound.ClearTrail();
                    s.Hound.TrailLiveTick = w.Tick;
                    s.Hound.TrailEndTick = s.Ai.StateEndTick + Tuning.Ticks(2);
                    s.Hound.TrailGraceTick = s.Ai.StateEndTick + Tuning.Ticks(SimScalar.Half);
                }
                s.ChargeEndTick = s.Ai.StateEndTick;
                // The value 0 marks the start of the move; End emits the same event with 1 at the
                // boss's final position.
                w.Emit(new SimEvent(SimEventType.BossCharged, b.Id, s.ChargeTo, 0, Vec2.Distance(b.Position, s.ChargeTo), Element.None));
                // Bolt lanes strike once, at resolve, before the boss starts backing away.
                if (a == BossAttack.BoltLines) StrikeLanes(w, s, b, a, Tuning.HoundBoltDamage);
                MoveAttack(w, s, b, a);
            }
            else if (a == BossAttack.PageStorm)
                while (s.Hound.EffectIndex < s.Marks.Count) Book(w, s, b);
            else
            {
                if (a == BossAttack.ThunderHowl)
                {
                    HoundOrbs.Spawn(w, s, b);
                    StrikeEvent(w, b, a);
                }
                else
                {
                    // The swipe covers a 120 sector in front. The lash covers 240 but only reaches
                    // targets whose far edge is at least TailInner from the centre, so anyone
                    // pressed against the boss is missed. Both need line of sight.
                    bool swipe = a == BossAttack.ChargedSwipe;
                    SimScalar range = b.Radius + HoundRules.Reach(a);
                    foreach (var p in w.Players) if (p.Alive && (swipe ||
                        Vec2.Distance(b.Position, p.Position) + Tuning.PlayerRadius >= HoundRules.TailInner) &&
                        BossGeometry.InSector(b.Position, s.Aim, p.Position, Tuning.PlayerRadius, range, swipe ? 120 : 240) &&
                        Collision.LineOfSight(w.Room, b.Position, p.Position))
                        Hit(w, s, b, p, swipe ? Tuning.HoundSwipeDamage : Tuning.HoundLashDamage, swipe ? Element.None : Element.Storm, AiAttacks.Of(a));
                    // Effigies follow the same sector, band and sight rules as players.
                    foreach (var e in w.Effigies) if (e.Alive && (swipe ||
                        Vec2.Distance(b.Position, e.Position) + Tuning.EffigyRadius >= HoundRules.TailInner) &&
                        BossGeometry.InSector(b.Position, s.Aim, e.Position, Tuning.EffigyRadius, range, swipe ? 120 : 240) &&
                        Collision.LineOfSight(w.Room, b.Position, e.Position)) HitEffigy(w, s, b, e, swipe ? Tuning.HoundSwipeDamage : Tuning.HoundLashDamage, swipe ? Element.None : Element.Storm);
                    StrikeEvent(w, b, a);
                }
                // Instant attacks end on the same tick they resolve.
                End(w, s, b);
            }
            return s.Ai.StateEndTick;
        }

        static bool IsMovement(BossAttack a) => a == BossAttack.HoundBite || a == BossAttack.ThunderCharge || a == BossAttack.Cutoff || a == BossAttack.BoltLines;
        /// <summary>
        /// Progress is (elapsed + 1) / span capped at 1. With a span of 10 ticks, t is 0.1 on the
        /// start tick and reaches 1 on the tenth. ThunderCharge follows HoundRules.ChargePosition
        /// instead of the straight line.
        /// </summary>
        static void MoveAttack(SimWorld w, BossState s, EnemyState b, BossAttack a)
        {
            Vec2 before = b.Position;
            // Max(1, …) keeps a zero-length stage from dividing by zero.
            int span = SimMath.Max(1, s.Ai.StateEndTick - s.Ai.StateStartTick);
            SimScalar raw = (w.Tick - s.Ai.StateStartTick + SimScalar.One) / span;
            SimScalar t = SimMath.Min(SimScalar.One, raw);
            Vec2 travel = s.Hound.MoveTo - s.Hound.MoveFrom;
            Vec2 proposed = a == BossAttack.ThunderCharge ? HoundRules.ChargePosition(s.Hound.MoveFrom, s.Hound.MoveTo, w.Tick - s.Ai.StateStartTick + 1, s.Floor) : s.Hound.MoveFrom + travel * t;
            // edge records whether the step was clipped by a room wall; it later decides whether
            // the boss is dazed.
            bool edge; proposed = ClipStatic(w, s, b, before, proposed, out edge);
            SimScalar damage = a == BossAttack.HoundBite ? Tuning.HoundBiteDamage : a == BossAttack.ThunderCharge ? Tuning.HoundRushDamage : 0;
            bool bolt = a == BossAttack.BoltLines;
            // BoltLines passes through racks instead of stopping at them, and deals no contact
            // damage because damage is 0 for it.
            bool moved = MoveThroughRacks(w, s, b, before, proposed, damage, a == BossAttack.HoundBite ? Element.None : Element.Storm,
                !bolt);
            if (a == BossAttack.ThunderCharge)
            {
                // The trail end trails one body radius behind the boss, and stays at Origin until
                // the boss has moved more than one radius.
                Vec2 reveal = Vec2.Distance(s.Hound.Origin, b.Position) <= b.Radius ? s.Hound.Origin : b.Position - s.Aim * b.Radius;
                // The charge keeps one trail segment, at index 0, created on the first step and
                // stretched afterwards.
                if (s.Hound.TrailStarts.Count == 0) { s.Hound.TrailStarts.Add(s.Hound.Origin); s.Hound.TrailEnds.Add(reveal); }
                else s.Hound.TrailEnds[0] = reveal;
            }
            // Being stopped by a rack ends the attack at once, so there is no wall impact, cutoff
            // blast or daze.
            if (!moved) { End(w, s, b); return; }
            // On the last charge tick the sweep is extended to the wall point, and targets struck
            // here join ImpactHit so the trail grace delay applies to them.
            if (t >= 1 && a == BossAttack.ThunderCharge)
            {
                Vec2 wall = RushWallPoint(s, b); s.Hound.TrailEnds[0] = wall;
                foreach (var p in w.Players) if (p.Alive && !s.ChargeHit.Contains(p.Id) &&
                    NearSegment(before, wall, p.Position, HoundRules.RushHalfWidth + Tuning.PlayerRadius))
                {
                    s.ChargeHit.Add(p.Id); s.Hound.ImpactHit.Add(p.Id);
                    Hit(w, s, b, p, Tuning.HoundRushDamage, Element.Storm, AiAttack.ThunderCharge);
                }
                foreach (var e in w.Effigies) if (e.Alive && !s.ChargeHit.Contains(e.Id) &&
                    NearSegment(before, wall, e.Position, HoundRules.RushHalfWidth + Tuning.EffigyRadius))
                { s.ChargeHit.Add(e.Id); s.Hound.ImpactHit.Add(e.Id); HitEffigy(w, s, b, e, Tuning.HoundRushDamage, Element.Storm); }
                Declare(w, EnemyAttackDecl.Segment(b.Id, Element.Storm, before, wall, HoundRules.RushHalfWidth,
                    Tuning.HoundRushDamage * RunState.BossFloorMultiplier(s.Floor), true, 0));
                w.Emit(new SimEvent(SimEventType.BossStormWallImpact, b.Id, wall, 0, b.Radius, Element.Storm));
            }
            // Cutoff's blast goes off only on its final tick, centred where the boss landed.
            if (t >= 1 && a == BossAttack.Cutoff)
            {
                foreach (var p in w.Players) if (p.Alive && Vec2.Distance(b.Position, p.Position) <= HoundRules.CutoffRadius + Tuning.PlayerRadius)
                    Hit(w, s, b, p, Tuning.HoundCutoffDamage, Element.Storm, AiAttack.Cutoff);
                foreach (var e in w.Effigies) if (e.Alive && Vec2.Distance(b.Position, e.Position) <= HoundRules.CutoffRadius + Tuning.EffigyRadius)
                    HitEffigy(w, s, b, e, Tuning.HoundCutoffDamage, Element.Storm);
                Declare(w, EnemyAttackDecl.Circle(b.Id, Element.Storm, b.Position, HoundRules.CutoffRadius,
                    Tuning.HoundCutoffDamage * RunState.BossFloorMultiplier(s.Floor), true, 0));
                StrikeEvent(w, b, a);
            }
            // A wall clip dazes the boss for every moving attack except BoltLines: the chain is
            // cancelled, the stage becomes Dazed and the next attack gap is measured from the end
            // of the daze.
            if (edge && !bolt)
            {
                BossChain.Cancel(ref s.Chain);
                BossAi.Enter(w, s, new StateId(AiStage.Dazed));
                w.Emit(new SimEvent(SimEventType.BossDazed, b.Id, b.Position, 0, 1, Element.None));
                ScheduleGap(s);
            }
        }
        /// <summary>
        /// Moves the boss from from toward to, checking up to four passes for the nearest standing
        /// rack on the swept path. A hit rack is broken with the boss placed at the contact point.
        /// With stopsAtStack the travel is cut there and false is returned; otherwise later passes
        /// look again among the racks still standing.
        /// </summary>
        static bool MoveThroughRacks(SimWorld w, BossState s, EnemyState b, Vec2 from, Vec2 to,
            SimScalar damage, Element element, bool stopsAtStack = true)
        {
            Vec2 delta = to - from; SimScalar maxLength = delta.Length;
            // Steps shorter than this threshold are treated as no movement: there are no rack
            // checks and no contact damage, and the step counts as not stopped.
            if (maxLength < SimScalar.FromRaw(4294L)) return true;
            Vec2 dir = delta / maxLength; SimScalar closest = maxLength; bool stopped = false;
            for (int pass = 0; pass < 4; pass++)
            {
                // The search starts just past closest so that a contact anywhere up to the end of
                // the path qualifies.
                int hit = -1; SimScalar at = closest + SimScalar.FromRaw(42949672L);
                // t is a fraction of the tested segment, so t * closest turns it into a distance
                // along dir for comparison.
                for (int i = 0; i < 4; i++) if (BossRules.StackStanding(s, i, w.Tick) && Geometry.SegmentHitsObb(from, from + dir * closest, b.Radius, HoundRules.RackFootprint(s.Seat, i), out SimScalar t) && t * closest < at)
                { at = t * closest; hit = i; }
                if (hit < 0) break;
                b.Position = from + dir * at; BreakRack(w, s, b, hit);
                if (stopsAtStack) { closest = at; stopped = true; break; }
            }
            // Contact damage covers only the length actually travelled; the charge uses the rush
            // width and every other attack the lunge width.
            if (damage > 0) foreach (var p in w.Players) if (p.Alive && !s.ChargeHit.Contains(p.Id) &&
                Contact(from, dir, closest, p.Position, (s.Attack == BossAttack.ThunderCharge ? HoundRules.RushHalfWidth : HoundRules.LungeHalfWidth) + Tuning.PlayerRadius, out _))
            {
                s.ChargeHit.Add(p.Id); if (element == Element.Storm && !s.Hound.ImpactHit.Contains(p.Id)) s.Hound.ImpactHit.Add(p.Id);
                Hit(w, s, b, p, damage, element, AiAttacks.Of(s.Attack));
            }
            if (damage > 0)
            {
                SimScalar effigyWidth = s.Attack == BossAttack.ThunderCharge ? HoundRules.RushHalfWidth : HoundRules.LungeHalfWidth;
                foreach (var e in w.Effigies) if (e.Alive && !s.ChargeHit.Contains(e.Id) &&
                    Contact(from, dir, closest, e.Position, effigyWidth + Tuning.EffigyRadius, out _))
                {
                    s.ChargeHit.Add(e.Id);
                    if (element == Element.Storm && !s.Hound.ImpactHit.Contains(e.Id)) s.Hound.ImpactHit.Add(e.Id);
                    HitEffigy(w, s, b, e, damage, element);
                }
                // Only Storm moves declare a strike shape, so the None-element bite hits without
                // one; after the first tick the declaration carries the start point as its prior
                // shape.
                if (element == Element.Storm) Declare(w, MovingStrike(EnemyAttackDecl.Segment(b.Id, Element.Storm, from, from + dir * closest,
                    effigyWidth, damage * RunState.BossFloorMultiplier(s.Floor)), w.Tick > s.Ai.StateStartTick, from, effigyWidth));
            }
            // When nothing stopped the move, the boss lands exactly on to instead of a recomputed
            // point, avoiding rounding drift.
            b.Position = closest == maxLength ? to : from + dir * closest;
            return !stopped;
        }
        /// <summary>
        /// The break after a hit means a target standing in several lanes is still hit only once;
        /// every lane is declared whether it hit or not.
        /// </summary>
        static void StrikeLanes(SimWorld w, BossState s, EnemyState b, BossAttack a, SimScalar damage)
        {
            foreach (var p in w.Players) if (p.Alive)
                    for (int i = 0; i + 1 < s.Marks.Count; i += 2) if (NearSegment(s.Marks[i], s.Marks[i + 1], p.Position,
                        (a == BossAttack.DoubleBack ? HoundRules.StormStepHalfWidth : HoundRules.LineHalfWidth) + Tuning.PlayerRadius))
                        { Hit(w, s, b, p, damage, Element.Storm, AiAttacks.Of(a)); break; }
            SimScalar laneHalf = a == BossAttack.DoubleBack ? HoundRules.StormStepHalfWidth : HoundRules.LineHalfWidth;
            foreach (var e in w.Effigies) if (e.Alive)
                    for (int i = 0; i + 1 < s.Marks.Count; i += 2) if (NearSegment(s.Marks[i], s.Marks[i + 1], e.Position,
                        laneHalf + Tuning.EffigyRadius))
                    { HitEffigy(w, s, b, e, damage, Element.Storm); break; }
            for (int i = 0; i + 1 < s.Marks.Count; i += 2) Declare(w, EnemyAttackDecl.Segment(b.Id, Element.Storm,
                s.Marks[i], s.Marks[i + 1], laneHalf,
                damage * RunState.BossFloorMultiplier(s.Floor)));
            StrikeEvent(w, b, a);
        }
        /// <summary>
        /// Fires the next book: EffectIndex is advanced before the hits, so callers loop until it
        /// reaches Marks.Count; the index goes out in the event so each book can be matched to its
        /// mark.
        /// </summary>
        static void Book(SimWorld w, BossState s, EnemyState b)
        {
            SimScalar radius = HoundRules.BookRadius; int index = s.Hound.EffectIndex++; Vec2 at = s.Marks[index];
            foreach (var p in w.Players) if (p.Alive && Vec2.Distance(at, p.Position) <= radius + Tuning.PlayerRadius)
                Hit(w, s, b, p, Tuning.HoundBookDamage, Element.Storm, AiAttack.PageStorm);
            foreach (var e in w.Effigies) if (e.Alive && Vec2.Distance(at, e.Position) <= radius + Tuning.EffigyRadius)
                HitEffigy(w, s, b, e, Tuning.HoundBookDamage, Element.Storm);
            Declare(w, EnemyAttackDecl.Circle(b.Id, Element.Storm, at, radius,
                Tuning.HoundBookDamage * RunState.BossFloorMultiplier(s.Floor)));
            w.Emit(new SimEvent(SimEventType.BossWindowTick, b.Id, at, index, 18, Element.Storm));
        }
        /// <summary>
        /// Bite and swipe strikes carry no element; all others are Storm.
        /// </summary>
        static void StrikeEvent(SimWorld w, EnemyState b, BossAttack a) => w.Emit(new SimEvent(SimEventType.BossStrike, b.Id, b.Position, (int)a, 0,
            a == BossAttack.HoundBite || a == BossAttack.ChargedSwipe ? Element.None : Element.Storm));
        /// <summary>
        /// PageStorm hands off to HoundTomes.Open and returns at once, skipping EndEffect and the
        /// gap, so the tome phase decides what follows.
        /// </summary>
        static void End(SimWorld w, BossState s, EnemyState b)
        {
            var a = s.Attack;
            if (a == BossAttack.PageStorm) { HoundTomes.Open(w, s, b); return; }
            if (IsMovement(a)) w.Emit(new SimEvent(SimEventType.BossCharged, b.Id, b.Position, 1, 0, Element.None));
            // A charge that ends early, for example against a rack, restarts the trail expiry and
            // grace from the actual end tick.
            if (a == BossAttack.ThunderCharge && s.Hound.TrailStarts.Count > 0)
            { s.Hound.TrailEndTick = w.Tick + Tuning.Ticks(2); s.Hound.TrailGraceTick = w.Tick + Tuning.Ticks(SimScalar.Half); }
            BossSystem.EndEffect(w, s, b, s.Ai.State);
            ScheduleGap(s);
        }
        /// <summary>
        /// Only sets the next attack tick when the state has become Recovery or Dazed; in any other
        /// stage NextAttackTick is left as it was.
        /// </summary>
        static void ScheduleGap(BossState s)
        {
            if (s.Ai.State.Stage == AiStage.Recovery || s.Ai.State.Stage == AiStage.Dazed)
                s.NextAttackTick = s.Ai.StateEndTick + Tuning.Ticks(WardenRules.AttackGap(s.Floor));
        }

        /// <summary>
        /// Due once three links have passed since the last reposition.
        /// </summary>
        internal static bool PageStormDue(BossState s) => s.Hound.LinksSinceReposition >= 3;
        /// <summary>
        /// Fires only while the boss is idle or chasing with no attack running. It cancels the
        /// chain, resets the link counter and the target, then begins the wind-up; it returns
        /// whether the storm was started.
        /// </summary>
        internal static bool TryPageStorm(SimWorld w, BossState s, EnemyState b)
        {
            if (!PageStormDue(s) || s.Ai.State.Attack != AiAttack.None ||
                (s.Ai.State.Stage != AiStage.Idle && s.Ai.State.Stage != AiStage.Chase)) return false;
            BossChain.Cancel(ref s.Chain); s.Hound.LinksSinceReposition = 0; s.TargetId = 0;
            s.LastAttack = BossAttack.PageStorm; BossSystem.BeginWindUp(w, s, b); return true;
        }
        /// <summary>
        /// Gathering gives way to Dash on timeout. Dash moves linearly toward MoveTo, and when it
        /// times out the boss aims at the farthest living player, stores the sweep origin and rim
        /// point in Marks and enters WindUp.
        /// </summary>
        static void StepReposition(SimWorld w, BossState s, EnemyState b)
        {
            if (s.Ai.State.Stage == AiStage.Gathering && AiCore.TimedOut(in s.Ai, w.Tick))
            {
                BossAi.Enter(w, s, new(AiAttack.DoubleBack, AiStage.Dash));
                w.Emit(new SimEvent(SimEventType.BossStormStep, b.Id, b.Position, 1, 0, Element.Storm));
            }
            if (s.Ai.State.Stage != AiStage.Dash) return;
            if (AiCore.TimedOut(in s.Ai, w.Tick))
            {
                PlayerState target = null; SimScalar best = -1;
                foreach (var p in w.Players) if (p.Alive) { SimScalar d = (p.Position - b.Position).LengthSquared;
                        // best starts at -1, so the first living player is always taken; equal
                        // distances go to the lower Id, which keeps the choice independent of list
                        // order.
                        if (d > best || (d == best && (target == null || p.Id < target.Id))) { target = p; best = d; } }
                s.TargetId = target == null ? 0 : target.Id;
                Vec2 toward = target == null ? s.Facing : target.Position - b.Position;
                // Facing is kept when the target is almost on the boss.
                if (toward.LengthSquared > SimScalar.FromRaw(42949L)) s.Aim = s.Facing = toward.Normalized();
                s.Marks.Clear(); s.Marks.Add(b.Position);
                s.Marks.Add(HoundRules.ArenaEdge(s.Seat, b.Position, s.Aim, 0));
                BossAi.Enter(w, s, new(AiAttack.DoubleBack, AiStage.WindUp));
                s.WindUpStartTick = w.Tick; w.Emit(new SimEvent(SimEventType.BossStormStep, b.Id, b.Position, 2, 0, Element.Storm));
                w.Emit(new SimEvent(SimEventType.BossTargetEntry, b.Id, b.Position, s.TargetId, (s.Ai.StateEndTick - w.Tick) * Tuning.TickSeconds, Element.None));
                return;
            }
            SimScalar raw = (w.Tick - s.Ai.StateStartTick + SimScalar.One) / SimMath.Max(1, s.Ai.StateEndTick - s.Ai.StateStartTick);
            Vec2 edge = s.Hound.MoveFrom + (s.Hound.MoveTo - s.Hound.MoveFrom) * SimMath.Min(SimScalar.One, raw);
            // Running into a rack cuts the dash short by moving its end tick to now.
            if (!MoveThroughRacks(w, s, b, b.Position, edge, 0, Element.None)) s.Ai.StateEndTick = w.Tick;
        }
        /// <summary>
        /// Each tick the sweep covers the wedge from the previous tick's direction l to the current
        /// one r. A target is hit if it lies near either edge ray, or inside the wedge and no
        /// farther than the wall along its own direction.
        /// </summary>
        static void StepStormStep(SimWorld w, BossState s, EnemyState b)
        {
            if (AiCore.TimedOut(in s.Ai, w.Tick)) { End(w, s, b); return; }
            if (s.Marks.Count < 2) return; Vec2 origin = s.Marks[0];
            int span = s.Ai.StateEndTick - s.Ai.StateStartTick, tick = w.Tick - s.Ai.StateStartTick;
            SimScalar now = HoundRules.StormStepSweepProgress(tick, span), before = HoundRules.StormStepSweepProgress(tick - 1, span);
            Vec2 l = HoundRules.StormStepSweepDirection(s.Aim, before), r = HoundRules.StormStepSweepDirection(s.Aim, now);
            Vec2 lEnd = StormStepEnd(w, s, origin, l), rEnd = StormStepEnd(w, s, origin, r);
            SimScalar halfWidth = HoundRules.StormStepHalfWidth + Tuning.PlayerRadius;
            foreach (var p in w.Players) if (p.Alive && !s.ChargeHit.Contains(p.Id) && Collision.LineOfSight(w.Room, origin, p.Position))
            {
                Vec2 rel = p.Position - origin;
                // rel lies inside the wedge when it is on the r side of l, on the l side of r, and
                // not in the opposite wedge (the dot test). With l=(1,0), r=(0,1) and rel=(1,1),
                // both cross products are 1 and the dot is 2, so rel is inside.
                bool between = Cross(l, rel) >= 0 && Cross(rel, r) >= 0 && Vec2.Dot(rel, l + r) >= 0;
                bool contact = NearSegment(origin, lEnd, p.Position, halfWidth) ||
                    NearSegment(origin, rEnd, p.Position, halfWidth);
                if (!contact && between)
                {
                    // The reach is measured along the target's own direction, so a wall between
                    // the origin and the target stops the hit.
                    SimScalar reach = Vec2.Distance(origin, StormStepEnd(w, s, origin, rel.Normalized()));
                    contact = rel.Length <= reach + Tuning.PlayerRadius;
                }
                if (contact)
                { s.ChargeHit.Add(p.Id); Hit(w, s, b, p, Tuning.HoundDoubleBackDamage, Element.Storm, AiAttack.DoubleBack); }
            }
            SimScalar effigyHalf = HoundRules.StormStepHalfWidth + Tuning.EffigyRadius;
            foreach (var e in w.Effigies) if (e.Alive && !s.ChargeHit.Contains(e.Id) && Collision.LineOfSight(w.Room, origin, e.Position))
            {
                Vec2 rel = e.Position - origin;
                bool between = Cross(l, rel) >= 0 && Cross(rel, r) >= 0 && Vec2.Dot(rel, l + r) >= 0;
                bool contact = NearSegment(origin, lEnd, e.Position, effigyHalf) ||
                    NearSegment(origin, rEnd, e.Position, effigyHalf);
                if (!contact && between) contact = rel.Length <= Vec2.Distance(origin,
                    StormStepEnd(w, s, origin, rel.Normalized())) + Tuning.EffigyRadius;
                if (contact)
                { s.ChargeHit.Add(e.Id); HitEffigy(w, s, b, e, Tuning.HoundDoubleBackDamage, Element.Storm); }
            }
            SimScalar finalDamage = Tuning.HoundDoubleBackDamage * RunState.BossFloorMultiplier(s.Floor);
            bool moving = tick > 0;
            // Three segments describe the swept wedge: the new edge (with the old edge as its
            // prior shape once moving), the old edge, and the chord between their ends.
            Declare(w, MovingStrike(EnemyAttackDecl.Segment(b.Id, Element.Storm, origin, rEnd,
                    HoundRules.StormStepHalfWidth, finalDamage), moving, origin, lEnd, HoundRules.StormStepHalfWidth));
            Declare(w, MovingStrike(EnemyAttackDecl.Segment(b.Id, Element.Storm, origin, lEnd,
                    HoundRules.StormStepHalfWidth, finalDamage), moving, Vec2.Zero, Vec2.Zero,
                    0, true));
            Declare(w, MovingStrike(EnemyAttackDecl.Segment(b.Id, Element.Storm, lEnd, rEnd,
                    HoundRules.StormStepHalfWidth, finalDamage), moving, Vec2.Zero, Vec2.Zero,
                    0, true));
        }
        /// <summary>
        /// z component of the 2D cross product: positive when b is counter-clockwise from a.
        /// </summary>
        static SimScalar Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
        /// <summary>
        /// Runs to the arena rim along direction, cut short at the first room wall crossed on the
        /// way.
        /// </summary>
        static Vec2 StormStepEnd(SimWorld w, BossState s, Vec2 origin, Vec2 direction)
        {
            Vec2 edge = HoundRules.ArenaEdge(s.Seat, origin, direction, 0);
            Vec2 delta = edge - origin;
            if (Collision.FirstWallEntry(w.Room, origin, delta, out SimScalar entry, out _, out _))
                edge = origin + delta * entry;
            return edge;
        }
        /// <summary>
        /// Runs every tick. During death or the StormCircuit the trail is cleared and neither
        /// damages nor regrows racks. Orbs tick unless the boss is dead, the trail expires at
        /// TrailEndTick, and downed racks return once their area has stayed clear.
        /// </summary>
        internal static void TickEnvironment(SimWorld w, BossState s, EnemyState b)
        {
            bool trailDependent = s.Ai.State.Stage == AiStage.Dead || s.Ai.State.Attack == AiAttack.StormCircuit;
            if (trailDependent) s.Hound.ClearTrail();
            if (s.Ai.State.Stage == AiStage.Dead) s.Hound.Orbs.Clear();
            else HoundOrbs.Tick(w, s, b);
            if (s.Hound.TrailEndTick > 0 && w.Tick >= s.Hound.TrailEndTick) s.Hound.ClearTrail();
            if (!trailDependent)
            {
                // Each target takes trail damage once per trail (TrailHit), and a target struck by
                // the charge itself waits until TrailGraceTick.
                if (s.Hound.TrailLiveTick > 0 && w.Tick >= s.Hound.TrailLiveTick)
                    foreach (var p in w.Players) if (p.Alive && !s.Hound.TrailHit.Contains(p.Id) &&
                        (!s.Hound.ImpactHit.Contains(p.Id) || w.Tick >= s.Hound.TrailGraceTick))
                        for (int i = 0; i < s.Hound.TrailStarts.Count; i++) if (NearSegment(
                            s.Hound.TrailStarts[i], s.Hound.TrailEnds[i], p.Position, HoundRules.TrailHalfWidth + Tuning.PlayerRadius))
                        { s.Hound.TrailHit.Add(p.Id); Hit(w, s, b, p, Tuning.HoundChargeTrailDamage, Element.Storm, AiAttack.ThunderCharge); break; }
                if (s.Hound.TrailLiveTick > 0 && w.Tick >= s.Hound.TrailLiveTick)
                {
                    foreach (var e in w.Effigies) if (e.Alive && !s.Hound.TrailHit.Contains(e.Id) &&
                        (!s.Hound.ImpactHit.Contains(e.Id) || w.Tick >= s.Hound.TrailGraceTick))
                        for (int i = 0; i < s.Hound.TrailStarts.Count; i++) if (NearSegment(
                            s.Hound.TrailStarts[i], s.Hound.TrailEnds[i], e.Position,
                            HoundRules.TrailHalfWidth + Tuning.EffigyRadius))
                        { s.Hound.TrailHit.Add(e.Id); HitEffigy(w, s, b, e, Tuning.HoundChargeTrailDamage, Element.Storm); break; }
                    // The last number passed scales with the floor multiplier divided by the trail
                    // lifetime in seconds, with Max keeping that lifetime at least one tick.
                    for (int i = 0; i < s.Hound.TrailStarts.Count; i++) Declare(w, MovingStrike(
                        EnemyAttackDecl.Segment(b.Id, Element.Storm, s.Hound.TrailStarts[i],
                            s.Hound.TrailEnds[i], HoundRules.TrailHalfWidth,
                            Tuning.HoundChargeTrailDamage * RunState.BossFloorMultiplier(s.Floor),
                            false, 8 * RunState.BossFloorMultiplier(s.Floor) / SimMath.Max(Tuning.TickSeconds,
                                (s.Hound.TrailEndTick - s.Hound.TrailLiveTick) * Tuning.TickSeconds)), w.Tick > s.Hound.TrailLiveTick + 1, Vec2.Zero, Vec2.Zero, 0, true));
                }
            }
            // After its down time a rack must stay clear for a further delay; any obstruction
            // resets that timer, so the rack waits until the delay passes with the area clear.
            for (int i = 0; i < 4; i++) if (s.StackDownUntilTick[i] != 0 &&
                w.Tick >= s.StackDownUntilTick[i] && !trailDependent)
                {
                    if (!RackClear(w, s, b, i))
                    {
                        s.Hound.RackReturnTick[i] = 0;
                        continue;
                    }

                    if (s.Hound.RackReturnTick[i] == 0)
                        s.Hound.RackReturnTick[i] = w.Tick + Tuning.Ticks(SimScalar.FromRaw(3435973888L));
                    else if (w.Tick >= s.Hound.RackReturnTick[i])
                    {
                        s.StackDownUntilTick[i] = 0;
                        s.Hound.RackReturnTick[i] = 0;
                    }
                }
        }
        /// <summary>
        /// A rack cannot return during a burst or the DoubleBack gather and dash. Its spot, plus a
        /// gap, must be free of the boss, living players and other living enemies, and must not lie
        /// on the path of a movement attack being wound up or in progress.
        /// </summary>
        static bool RackClear(SimWorld w, BossState s, EnemyState b, int i)
        {
            if (LibraryLocomotion.IsBurst(s.Ai.State) ||
                (s.Attack == BossAttack.DoubleBack && (s.Ai.State.Stage == AiStage.Gathering ||
                    s.Ai.State.Stage == AiStage.Dash))) return false;
            Vec2 stack = BossRules.StackCentre(s.Seat, i);
            SimScalar clearGap = SimScalar.FromRaw(429496736L);
            if (Vec2.Distance(stack, b.Position) < b.Radius + Tuning.HoundStackRadius + clearGap) return false;
            foreach (var p in w.Players) if (p.Alive &&
                Vec2.Distance(stack, p.Position) < Tuning.PlayerRadius + Tuning.HoundStackRadius + clearGap) return false;
            foreach (var e in w.Enemies) if (e.Alive && e.Id != b.Id &&
                Vec2.Distance(stack, e.Position) < e.Radius + Tuning.HoundStackRadius + clearGap) return false;
            if (IsMovement(s.Attack) && (s.Ai.State.Stage == AiStage.WindUp || s.Ai.State.Stage == AiStage.Active) &&
                NearSegment(b.Position, s.Hound.MoveTo, stack, b.Radius + Tuning.HoundStackRadius)) return false;
            return true;
        }
        /// <summary>
        /// Knocks a rack down for the tuned time and clears any pending return timer.
        /// </summary>
        static void BreakRack(SimWorld w, BossState s, EnemyState b, int i)
        {
            s.StackDownUntilTick[i] = w.Tick + Tuning.Ticks(Tuning.HoundStackDownSeconds);
            s.Hound.RackReturnTick[i] = 0;
            w.Emit(new SimEvent(SimEventType.BossStackToppled, b.Id, BossRules.StackCentre(s.Seat, i),
                i, Tuning.HoundStackDownSeconds));
        }
        /// <summary>
        /// Builds a 13-point circuit (12 legs) from the boss position. Each leg aims at a rim point
        /// on the side of the seat opposite its start, turned by a random amount within 90 either
        /// way, and stops at the arena edge. From the exact centre the direction is fully random.
        /// </summary>
        internal static void BeginFrenzy(SimWorld w, BossState s, EnemyState b)
        {
            s.Hound.ClearTrail(); s.Marks.Clear(); s.Marks.Add(b.Position);
            for (int n = 0; n < 12; n++)
            {
                Vec2 at = s.Marks[s.Marks.Count - 1];
                Vec2 approach = at - s.Seat;
                // Drawn from the world RNG, so the circuit follows the simulation's random
                // sequence.
                SimScalar bias = w.Random.NextFloat();
                Vec2 octile = !(approach.X == 0 && approach.Y == 0)
                    ? approach / SimMath.Max(SimMath.Abs(approach.X), SimMath.Abs(approach.Y))
                    : Vec2.Zero;
                Vec2 toward = !(approach.X == 0 && approach.Y == 0)
                    ? BossGeometry.Rotate(octile / -octile.Length, bias * 180 - 90)
                    : BossGeometry.Rotate(new Vec2(1, 0), bias * 360);
                Vec2 toSeat = s.Seat + toward * (Tuning.BossArenaRadius - b.Radius) - at;
                Vec2 dir = toSeat.Normalized();
                s.Marks.Add(HoundRules.ArenaEdge(s.Seat, at, dir, b.Radius));
            }
            // EffectIndex -1 matches no leg, so StepFrenzy sets up leg 0 on its first moving tick.
            s.Hound.EffectIndex = -1; s.ChargeLeg = 0;
            Vec2 first = s.Marks[1] - s.Marks[0];
            if (first.LengthSquared > SimScalar.FromRaw(42949L)) s.Aim = s.Facing = first.Normalized();
            w.Emit(new SimEvent(SimEventType.BossTargetEntry, b.Id, b.Position, 0,
                (s.Ai.StateEndTick - w.Tick) * Tuning.TickSeconds, Element.None));
        }
        /// <summary>
        /// Gathering gives way to Bursting on timeout and topples all four racks. During Bursting,
        /// leg and part come from elapsed ticks: a negative part is a pause that only turns the
        /// boss, a new leg resets the hit set and emits its wind-up, and parts past the leg length
        /// do nothing.
        /// </summary>
        static void StepFrenzy(SimWorld w, BossState s, EnemyState b)
        {
            if (s.Ai.State.Stage == AiStage.Gathering)
            {
                if (!AiCore.TimedOut(in s.Ai, w.Tick)) return;
                BossAi.Enter(w, s, new(AiAttack.StormCircuit, AiStage.Bursting),
                    HoundRules.FrenzyBurstTicks(s.Floor));
                for (int i = 0; i < 4; i++) BreakRack(w, s, b, i);
            }
            if (s.Ai.State.Stage != AiStage.Bursting) return;
            if (AiCore.TimedOut(in s.Ai, w.Tick))
            {
                // The circuit runs once: UltimateDone is set and the stage goes to Recovery.
                s.UltimateDone = true; BossAi.Enter(w, s, new(AiAttack.StormCircuit, AiStage.Recovery));
                ScheduleGap(s);
                return;
            }
            int elapsed = w.Tick - s.Ai.StateStartTick, leg = HoundRules.FrenzyLeg(elapsed, s.Floor);
            // Once the last leg has run there is no next mark and the boss stands still until the
            // burst times out.
            if (leg + 1 >= s.Marks.Count) return;
            int legTotal = HoundRules.DashTicks(s.Floor);
            int part = (int)HoundRules.FrenzyPart(elapsed, s.Floor);
            s.ChargeLeg = leg; Vec2 direction = s.Marks[leg + 1] - s.Marks[leg];
            if (direction.LengthSquared > SimScalar.FromRaw(42949L)) s.Aim = s.Facing = direction.Normalized();
            if (part < 0) return;
            if (s.Hound.EffectIndex != leg)
            {
                s.Hound.EffectIndex = s.ChargeLeg = leg; s.ChargeHit.Clear();
                s.Hound.MoveFrom = s.Marks[leg]; s.Hound.MoveTo = s.ChargeTo = s.Marks[leg + 1];
                Vec2 toward = s.ChargeTo - b.Position;
                if (toward.LengthSquared > SimScalar.FromRaw(42949L)) s.Aim = s.Facing = toward.Normalized();
                w.Emit(new SimEvent(SimEventType.BossWindUp, b.Id, b.Position, leg,
                    21, Element.Storm));
            }
            if (part >= legTotal) return;
            Vec2 before = b.Position;
            // part + 1 places the boss where this tick ends, so the last counted part reaches the
            // leg's end.
            Vec2 proposed = HoundRules.ChargePosition(s.Marks[leg], s.Marks[leg + 1], part + SimScalar.One, s.Floor);
            b.Position = proposed;
            // On the leg's last counted tick the sweep runs on to the rim impact point instead of
            // stopping at the boss.
            Vec2 wall = part == legTotal - 1 ? HoundRules.FrenzyWallPoint(s.Seat, s.Marks[leg], s.Marks[leg + 1]) : b.Position;
            foreach (var p in w.Players) if (p.Alive && !s.ChargeHit.Contains(p.Id) &&
                NearSegment(before, wall, p.Position, HoundRules.RushHalfWidth + Tuning.PlayerRadius))
            { s.ChargeHit.Add(p.Id); Hit(w, s, b, p, Tuning.HoundFrenzyDamage, Element.Storm, AiAttack.StormCircuit); }
            foreach (var e in w.Effigies) if (e.Alive && !s.ChargeHit.Contains(e.Id) &&
                NearSegment(before, wall, e.Position, HoundRules.RushHalfWidth + Tuning.EffigyRadius))
            { s.ChargeHit.Add(e.Id); HitEffigy(w, s, b, e, Tuning.HoundFrenzyDamage, Element.Storm); }
            Declare(w, MovingStrike(EnemyAttackDecl.Segment(b.Id, Element.Storm, before, wall,
                HoundRules.RushHalfWidth, Tuning.HoundFrenzyDamage *
                RunState.BossFloorMultiplier(s.Floor)), part > 0, before, HoundRules.RushHalfWidth));
            // The wall impact belongs only to this leg's final counted sweep.
            if (part == legTotal - 1) w.Emit(new SimEvent(SimEventType.BossStormWallImpact, b.Id, wall,
                leg, b.Radius, Element.Storm));
        }
        /// <summary>
        /// Tests 24 evenly spaced spots 12 units out, clamped into the arena and pushed out of
        /// walls. Spots that end too near or too far, overlap a standing rack, or touch a player
        /// are dropped. Of the rest it prefers the fewest players within 6, then the largest
        /// distance to the nearest player, then the longest move, and it falls back to the current
        /// position.
        /// </summary>
        static Vec2 RepositionLanding(SimWorld w, BossState s, EnemyState b)
        {
            Vec2 best = b.Position; int bestCrowd = int.MaxValue; SimScalar bestNear = -1, bestDistance = -1;
            for (int rayIndex = 0; rayIndex < 24; rayIndex++)
            {
                SimScalar ang = rayIndex * SimMath.TwoPi / 24;
                Vec2 anchor = ClampArena(s, b.Position + new Vec2(SimMath.Cos(ang), SimMath.Sin(ang)) * 12,
                    b.Radius);
                anchor = Collision.PushOutOfWalls(w.Room, anchor, b.Radius, null);
                SimScalar distance = Vec2.Distance(anchor, b.Position);
                if (distance < 4 * SimScalar.One || distance > SimScalar.FromRaw(51582558208L)) continue;
                bool blocked = false;
                for (int i = 0; i < 4; i++) if (BossRules.StackStanding(s, i, w.Tick))
                    { if (Geometry.CircleOverlapsObb(anchor, b.Radius + SimScalar.FromRaw(429496736L),
                        HoundRules.RackFootprint(s.Seat, i), out _)) { blocked = true; break; } }
                int players = 0; SimScalar near = SimScalar.MaxValue;
                foreach (var p in w.Players) if (p.Alive)
                { SimScalar d = Vec2.Distance(p.Position, anchor); if (d < b.Radius + Tuning.PlayerRadius + SimScalar.FromRaw(429496736L)) blocked = true; if (d < 6 * SimScalar.One) players++; near = SimMath.Min(near, d); }
                if (blocked) continue;
                // Near-player distances within a small tolerance count as equal, so the longer
                // move decides between them.
                if (players < bestCrowd || (players == bestCrowd && (near > bestNear + SimScalar.FromRaw(4294967L) ||
                    (SimMath.Abs(near - bestNear) < SimScalar.FromRaw(4294967L) && distance > bestDistance))))
                { best = anchor; bestCrowd = players; bestNear = near; bestDistance = distance; }
            }
            return best;
        }
        /// <summary>
        /// If the charge destination stops well inside the rim, the impact point is the boss's
        /// front edge; otherwise it is the rim wall point on the charge line.
        /// </summary>
        static Vec2 RushWallPoint(BossState s, EnemyState b)
        {
            if (Vec2.Distance(s.Seat, s.Hound.MoveTo) + b.Radius < Tuning.BossArenaRadius - SimScalar.FromRaw(42949672L))
                return b.Position + s.Aim * b.Radius;
            return HoundRules.FrenzyWallPoint(s.Seat, s.Hound.MoveFrom, s.Hound.MoveTo);
        }
        static Vec2 ArenaEdge(BossState s, Vec2 from, Vec2 direction, SimScalar radius)
        {
            Vec2 rel = from - s.Seat; SimScalar limit = Tuning.BossArenaRadius - radius - Tuning.BossWallMargin;
            SimScalar proj = Vec2.Dot(rel, direction);
            SimScalar t = -proj + SimMath.Sqrt(SimMath.Max(0, proj * proj + limit * limit - rel.LengthSquared));
            return from + direction * SimMath.Max(0, t);
        }
        /// <summary>
        /// Keeps a point inside arena radius minus margin minus wall margin: with a radius of 20, a
        /// margin of 1 and a wall margin of 0.5, anything beyond 18.5 from Seat is pulled back onto
        /// that circle.
        /// </summary>
        static Vec2 ClampArena(BossState s, Vec2 to, SimScalar margin)
        {
            Vec2 rel = to - s.Seat; SimScalar limit = Tuning.BossArenaRadius - margin - Tuning.BossWallMargin;
            return rel.Length <= limit ? to : s.Seat + rel.Normalized() * limit;
        }
        /// <summary>
        /// ThunderCharge subtracts the wall margin from its clamp margin, so it can travel that
        /// much closer to the rim than other attacks.
        /// </summary>
        static Vec2 ClipStatic(SimWorld w, BossState s, EnemyState b, Vec2 from, Vec2 to, out bool wall)
        {
            to = ClampArena(s, to, b.Radius - (s.Attack == BossAttack.ThunderCharge ? Tuning.BossWallMargin : 0));
            return ClipWalls(w, from, to, b.Radius, out wall);
        }
        /// <summary>
        /// Moves along dir by length, but no farther than the rim, keeping body radius and wall
        /// margin clear.
        /// </summary>
        static Vec2 AlongToRim(BossState s, EnemyState b, Vec2 from, Vec2 dir, SimScalar length)
        {
            SimScalar edge = Vec2.Distance(from, HoundRules.ArenaEdge(s.Seat, from, dir, b.Radius + Tuning.BossWallMargin));
            return from + dir * SimMath.Min(length, edge);
        }
        /// <summary>
        /// Lane ends stop at the rim, kept one lane half-width inside it, and then at the first
        /// wall.
        /// </summary>
        static Vec2 LaneEnd(SimWorld w, BossState s, Vec2 from, Vec2 dir, SimScalar length)
        {
            SimScalar edge = Vec2.Distance(from, HoundRules.ArenaEdge(s.Seat, from, dir, HoundRules.LineHalfWidth));
            return ClipWalls(w, from, from + dir * SimMath.Min(length, edge), HoundRules.LineHalfWidth, out _);
        }
        /// <summary>
        /// If the swept circle hits a wall, it bisects 16 times between 0 and the reported hit
        /// distance for the farthest clear point. low always stays on the clear side, so the result
        /// never overlaps a wall; wall reports whether clipping happened.
        /// </summary>
        static Vec2 ClipWalls(SimWorld w, Vec2 from, Vec2 to, SimScalar radius, out bool wall)
        {
            Vec2 delta = to - from; SimScalar length = delta.Length; wall = false;
            if (length < SimScalar.FromRaw(42949L)) return from;
            Vec2 dir = delta / length;
            if (!Collision.SweepHitsWall(w.Room, from, to, radius, out Vec2 hit, true)) return to;
            wall = true; SimScalar low = 0, high = SimMath.Min(length, Vec2.Distance(from, hit));
            for (int i = 0; i < 16; i++)
            {
                SimScalar mid = (low + high) * SimScalar.Half;
                if (Collision.SweepHitsWall(w.Room, from, from + dir * mid, radius, out _, true)) high = mid;
                else low = mid;
            }
            return from + dir * low;
        }
        /// <summary>
        /// Clips like ClipStatic, then cuts the path at the first standing rack or living player. A
        /// later, nearer contact replaces an earlier one, and only the last kind found is reported
        /// (the other index is -1 and wall is cleared). player is a list index, not an Id.
        /// </summary>
        internal static Vec2 ClipTravel(SimWorld w, BossState s, EnemyState b, Vec2 to,
            out bool wall, out int stack, out int player)
        {
            Vec2 from = b.Position; to = ClipStatic(w, s, b, from, to, out wall);
            stack = player = -1; Vec2 delta = to - from; SimScalar length = delta.Length;
            if (length < SimScalar.FromRaw(42949L)) return from; Vec2 dir = delta / length;
            for (int i = 0; i < 4; i++) if (BossRules.StackStanding(s, i, w.Tick) &&
                Contact(from, dir, length, BossRules.StackCentre(s.Seat, i),
                b.Radius + Tuning.HoundStackRadius, out SimScalar t) && t < length) { length = t; stack = i; wall = false; }
            for (int i = 0; i < w.Players.Count; i++) if (w.Players[i].Alive && Contact(from, dir, length,
                w.Players[i].Position, b.Radius + Tuning.PlayerRadius, out SimScalar t) && t < length)
            { length = t; player = i; stack = -1; wall = false; }
            return from + dir * length;
        }
        /// <summary>
        /// A ray against a circle grown by radius, done as a zero-length capsule; distance is how
        /// far along dir the contact happens.
        /// </summary>
        static bool Contact(Vec2 from, Vec2 dir, SimScalar length, Vec2 centre, SimScalar radius, out SimScalar distance)
            => Geometry.RayEntersCapsule(from, dir, length, Capsule.Circle(centre, 0), radius, out distance);
        /// <summary>
        /// Compares squared distances, so no square root is needed.
        /// </summary>
        static bool NearSegment(Vec2 a, Vec2 b, Vec2 p, SimScalar radius)
        {
            return Geometry.SegmentDistanceSquared(a, b, p, p, out _, out _) <= radius * radius;
        }

        /// <summary>
        /// The floor multiplier is applied here, so callers pass base damage; the boss is both the
        /// source and the owner of the hit.
        /// </summary>
        internal static void Hit(SimWorld w, BossState s, EnemyState b, PlayerState p, SimScalar damage, Element element, AiAttack cause)
            => EnemyReactionSystem.Hit(w, p, damage * RunState.BossFloorMultiplier(s.Floor),
                b.Id, element, AttackShape.Burst, b.Id, false, 0,
                cause: cause);
        internal static void HitEffigy(SimWorld w, BossState s, EnemyState b, EffigyState e, SimScalar damage, Element element)
            => EnemyReactionSystem.HitEffigy(w, e, damage * RunState.BossFloorMultiplier(s.Floor),
                element, AttackShape.Burst, b.Id, false);
        /// <summary>
        /// While moving, the declaration carries a circle at the previous position as its prior
        /// shape.
        /// </summary>
        internal static EnemyAttackDecl MovingStrike(EnemyAttackDecl decl, bool moving, Vec2 priorAt, SimScalar radius)
            => moving ? decl.WithPriorShape(Capsule.Circle(priorAt, radius)) : decl;
        /// <summary>
        /// With unchanged set, a moving declaration gets WithPrior(0) instead of a capsule prior;
        /// when not moving the declaration is returned as it is.
        /// </summary>
        static EnemyAttackDecl MovingStrike(EnemyAttackDecl decl, bool moving, Vec2 from, Vec2 to,
            SimScalar radius, bool unchanged = false)
            => moving
                ? unchanged
                    ? decl.WithPrior(0)
                    : decl.WithPriorShape(new Capsule(from, to, radius))
                : decl;
        internal static void Declare(SimWorld w, in EnemyAttackDecl decl) => EnemyReactionSystem.Declare(w, in decl);
    }
}
