/*
 * Drives the Unity visuals for a hound boss's attacks from simulation state: telegraph shapes,
 * floating books, orbs, storm bursts and a clipped storm wake on the floor. Show runs against one
 * BossState at a time. It appends telegraph shapes to the caller's list, paints between BeginPaint
 * and EndPaint on the given BossTelegraphs, places pooled books and orbs, and caches the attack's
 * origin, aim, reach and marks. OnEvent turns simulation events into bursts on the
 * HoundStormEffects helper, using that cached geometry so strikes line up with what was
 * telegraphed. Hide resets every visual, and Destroy also frees the root object and the materials
 * this class created.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    public sealed class HoundAttackEffects
    {
        /// <summary>
        /// Parent of every object this class creates; destroying it in Destroy removes books, orbs
        /// and wake surfaces with it.
        /// </summary>
        readonly Transform _root;
        /// <summary>
        /// Four copies of the surface material, in the order leather, parchment, brass, ink;
        /// EnsureBooks hands them to each book in that order.
        /// </summary>
        readonly Material[] _owned;
        readonly Material _orbMaterial;
        readonly HoundStormEffects _storm;
        /// <summary>
        /// When null, DrawWakeGround returns at once and no floor wake is drawn.
        /// </summary>
        EffectLibrary _groundEffects;
        /// <summary>
        /// One entry per trail segment index, reused across calls and rebuilt only when its
        /// endpoints move.
        /// </summary>
        readonly List<WakeGround> _wakeGround = new List<WakeGround>();
        /// <summary>
        /// TrailLiveTick that the current wake surfaces were built for; a different value clears
        /// them.
        /// </summary>
        int _groundWakeKey;
        int _groundWakeEndTick;
        /// <summary>
        /// Last tick the wake was drawn at; a smaller tick later means time went backwards, and the
        /// wake is cleared.
        /// </summary>
        float _groundWakeLastTick;
        Sim.BossState _groundWakeState;
        HostileGroundUnion _groundUnion;
        readonly List<HoundOpenBook> _books = new List<HoundOpenBook>();
        readonly List<HoundOrbVisual> _orbs = new List<HoundOrbVisual>();
        /// <summary>
        /// Show uses only the first four of these six.
        /// </summary>
        readonly HoundOrbVisual[] _chargeOrbs = new HoundOrbVisual[6];
        /// <summary>
        /// Copy of the marks taken while an attack winds up, is active or is in frenzy, so OnEvent
        /// can draw strike lanes after the live marks change.
        /// </summary>
        readonly List<Vec2> _locked = new List<Vec2>();
        /// <summary>
        /// Starts at int.MinValue so the first real WarningKey almost surely differs and resets the
        /// charge timer.
        /// </summary>
        int _key = int.MinValue;
        /// <summary>
        /// Time in simulation seconds when the next charge burst may spawn.
        /// </summary>
        float _nextCharge;
        /// <summary>
        /// Parallel to _burnedAt: positions of burned tomes, kept for 0.55 seconds of Time.time
        /// while they rise and shrink.
        /// </summary>
        readonly List<Vec2> _burned = new List<Vec2>();
        readonly List<float> _burnedAt = new List<float>();
        Vec2 _origin;
        Vec2 _aim;
        BossAttack _attack;
        float _reach;
        /// <summary>
        /// Setting this pushes the union to all existing wake surfaces; surfaces created later read
        /// it when built.
        /// </summary>
        public HostileGroundUnion GroundUnion
        {
            get => _groundUnion;
            set { _groundUnion = value; foreach (var wake in _wakeGround) if (wake.Surface != null) wake.Surface.Union = value; }
        }
        /// <summary>
        /// Identifies the current telegraph. It changes when a new wind-up starts and, during
        /// StormCircuit bursting, on each new leg.
        /// </summary>
        public int WarningKey { get; private set; }

        /// <summary>
        /// Makes a root under parent, the storm helper, four tinted materials with a rim strength
        /// of .12 and no tint, five books and six charge orbs. Orbs use the library's arc material
        /// when effects is given, otherwise beam.
        /// </summary>
        public HoundAttackEffects(Transform parent, Material surface, Material beam, Material core, EffectLibrary effects = null, CastBursts sharedCasts = null, GroundMarks sharedMarks = null)
        {
            _root = new GameObject("Hound attack effects").transform;
            _root.SetParent(parent, false);
            _storm = new HoundStormEffects(_root, effects);
            _groundEffects = effects;
            Material leather = new Material(surface) { name = "Hound archive leather" };
            leather.SetColor("_BaseColor", new Color(.12f, .3f, .45f));
            Material page = new Material(surface) { name = "Hound archive parchment" };
            page.SetColor("_BaseColor", new Color(.98f, .91f, .69f));
            Material brass = new Material(surface) { name = "Hound archive brass" };
            brass.SetColor("_BaseColor", new Color(.86f, .63f, .25f));
            Material ink = new Material(surface) { name = "Hound archive ink" };
            ink.SetColor("_BaseColor", new Color(.15f, .19f, .27f));
            _owned = new[] { leather, page, brass, ink };
            foreach (var material in _owned) { material.SetFloat("_RimStrength", .12f); material.SetFloat("_TintStrength", 0); }
            EnsureBooks(5);
            _orbMaterial = effects != null ? effects.ArcMaterial : beam;
            for (int i = 0; i < _chargeOrbs.Length; i++) _chargeOrbs[i] = new HoundOrbVisual(_root, _storm, _orbMaterial);
        }

        /// <summary>
        /// Only grows the pool; each new book is built with its own index.
        /// </summary>
        void EnsureBooks(int count)
        {
            while (_books.Count < count) _books.Add(new HoundOpenBook(_root, _books.Count, _owned[0], _owned[1], _owned[2], _owned[3]));
        }
        /// <summary>
        /// A 120-degree sector marked as Kind 6. Corner holds outer minus TailInner, so with outer
        /// 5 and TailInner 2 it is 3.
        /// </summary>
        public static BossTelegraphs.Shape TailShape(Vec2 at, Vec2 aim, float outer)
        {
            var shape = BossTelegraphs.Sector(at, aim, outer, 120);
            shape.Kind = 6; shape.Corner = outer - (float)HoundRules.TailInner; shape.Radii = new Vector4(0, outer, 0, 0); return shape;
        }
        /// <summary>
        /// Progress runs 0 to 1 from start to hit, with the span held to at least one tick so equal
        /// ticks don't divide by zero. Left is the remaining time in seconds and goes negative
        /// after hit. With start 100, hit 130 and tick 115, progress is .5.
        /// </summary>
        static BossTelegraphs.Shape Clock(BossTelegraphs.Shape shape, float tick, float start, float hit)
        {
            shape.Own = true;
            shape.Progress = Mathf.Clamp01((tick - start) / Mathf.Max(1, hit - start));
            shape.Left = (hit - tick) * (float)Tuning.TickSeconds; shape.Fade = 1; return shape;
        }
        /// <summary>
        /// Same clock, with an accent colour 60% of the way from the telegraph colour to white.
        /// </summary>
        static BossTelegraphs.Shape StepCue(BossTelegraphs.Shape shape, float tick, float start, float hit)
        {
            shape = Clock(shape, tick, start, hit);
            shape.Accent = Color.Lerp(EnemyLook.TelegraphColour, Color.white, .6f);
            return shape;
        }
        public void Show(BossState s, EnemyState body, float tick, float progress, List<BossTelegraphs.Shape> shapes, BossTelegraphs ground, Vector3? renderedPosition = null, Vector3? mouthPosition = null, RoomShape room = null, GameLoop loop = null)
        {
            var stage = s.Ai.State.Stage;
            // pressure means PageStorm is gathering; charges means ThunderHowl is winding up.
            bool windingUp = stage == AiStage.WindUp; bool pressure = s.Attack == BossAttack.PageStorm && stage == AiStage.Gathering;
            bool bookWindingUp = s.Attack == BossAttack.PageStorm && windingUp; bool charges = s.Attack == BossAttack.ThunderHowl && windingUp;
            bool frenzy = s.Attack == BossAttack.StormCircuit && (stage == AiStage.Gathering || stage == AiStage.Bursting);
            // The Sunk stage hides the books, orbs and wake ground.
            bool framingStep = stage == AiStage.Sunk;
            bool steppingStep = framingStep || s.Attack == BossAttack.StormCircuit;
            // StormCircuit counts from its state start, moved back by the tell time while
            // bursting; all other attacks count from the wind-up start.
            int telegraphStart = s.Attack == BossAttack.StormCircuit ? s.Ai.StateStartTick - (stage == AiStage.Bursting ? HoundRules.FrenzyTellTicks(s.Floor) : 0) : s.WindUpStartTick;
            WarningKey = telegraphStart * 37 + (int)s.Attack;
            // While bursting, the frenzy leg is mixed in, so each leg gets its own key.
            if (frenzy) WarningKey = WarningKey * 17 + (stage == AiStage.Bursting ? HoundRules.FrenzyLeg(SimScalar.FromSingle(tick - s.Ai.StateStartTick), s.Floor) : 0);
            // Setting _nextCharge to the current time makes the charge check below fire on this
            // same call.
            if ((windingUp || frenzy) && WarningKey != _key) { _key = WarningKey; _nextCharge = tick * (float)Tuning.TickSeconds; }
            // Cached for OnEvent, which may arrive after the state has moved on.
            if ((windingUp || stage == AiStage.Active || frenzy) && s.Attack != BossAttack.None)
            { _attack = s.Attack; _origin = s.Hound.Origin; _aim = s.Aim; _reach = (float)(body.Radius + HoundRules.Reach(s.Attack)); _locked.Clear(); _locked.AddRange(s.Marks); }
            if (windingUp)
                switch (s.Attack)
                {
                    case BossAttack.BoltLines:
                        // Marks are read in pairs as lane ends; an odd last mark is ignored.
                        for (int i = 0; i + 1 < s.Marks.Count; i += 2) shapes.Add(BossTelegraphs.Lane(s.Marks[i], s.Marks[i + 1], (float)HoundRules.LineHalfWidth));
                        break;
                    case BossAttack.HoundBite:
                        shapes.Add(BossTelegraphs.Lane(s.Hound.Origin, s.Hound.MoveTo, (float)HoundRules.LungeHalfWidth));
                        break;
                    case BossAttack.ThunderCharge:
                        // Lane from the hound to the wall point, clipped to the arena circle
                        // around the seat.
                        shapes.Add(BossTelegraphs.LaneClip(s.Hound.Origin, HoundRules.FrenzyWallPoint(s.Seat, s.Hound.Origin, s.Hound.MoveTo), (float)HoundRules.RushHalfWidth, s.Seat, (float)Tuning.BossArenaRadius));
                        break;
                    case BossAttack.DoubleBack:
                        // The step telegraph needs the start mark and at least one more mark.
                        if (s.Marks.Count < 2) break;
                        var from = s.Marks[0];
                        shapes.Add(Clock(BossTelegraphs.SectorClip(from, s.Aim, (float)HoundRules.StormStepHalfArc, (float)HoundRules.StormStepHalfWidth, s.Seat, (float)Tuning.BossArenaRadius), tick, s.WindUpStartTick, s.Ai.StateEndTick));
                        // Shows where the beam would end with no sweep yet, shortened at the first
                        // wall by StepEnd.
                        shapes.Add(StepCue(BossTelegraphs.LaneClip(from, StepEnd(s, 0, room), .11f, s.Seat, (float)Tuning.BossArenaRadius), tick, s.WindUpStartTick, s.Ai.StateEndTick));
                        // The next lines draw an arrow 4.5 units out. The shaft runs from sweep
                        // .18 to .42, and two strokes go .65 back and .38 to each side from its
                        // head, showing which way the sweep turns.
                        var tail = from + HoundRules.StormStepSweepDirection(s.Aim, SimScalar.FromSingle(.18f)) * SimScalar.FromSingle(4.5f);
                        var head = from + HoundRules.StormStepSweepDirection(s.Aim, SimScalar.FromSingle(.42f)) * SimScalar.FromSingle(4.5f);
                        var along = (head - tail).Normalized();
                        var side = new Vec2(-along.Y, along.X);
                        shapes.Add(StepCue(BossTelegraphs.Lane(tail, head, .11f), tick, s.WindUpStartTick, s.Ai.StateEndTick));
                        shapes.Add(StepCue(BossTelegraphs.Lane(head, head - along * SimScalar.FromSingle(.65f) + side * SimScalar.FromSingle(.38f), .11f), tick, s.WindUpStartTick, s.Ai.StateEndTick));
                        shapes.Add(StepCue(BossTelegraphs.Lane(head, head - along * SimScalar.FromSingle(.65f) - side * SimScalar.FromSingle(.38f), .11f), tick, s.WindUpStartTick, s.Ai.StateEndTick));
                        break;
                    case BossAttack.ChargedSwipe:
                        // 60-degree sector reaching the body radius plus the attack's reach.
                        shapes.Add(BossTelegraphs.Sector(s.Hound.Origin, s.Aim, (float)(body.Radius + HoundRules.Reach(s.Attack)), 60));
                        break;
                    case BossAttack.ChainLash:
                        shapes.Add(TailShape(s.Hound.Origin, s.Aim, (float)(body.Radius + HoundRules.Reach(s.Attack))));
                        break;
                }
            if (s.Attack == BossAttack.Cutoff && (windingUp || stage == AiStage.Active) && s.Marks.Count > 0)
            {
                // While winding up, the countdown runs past the wind-up end by .3 seconds' worth
                // of ticks; once active it ends one tick before the state ends.
                float hit = windingUp ? s.Ai.StateEndTick + Tuning.Ticks(SimScalar.FromSingle(.3f)) - 1 : s.Ai.StateEndTick - 1;
                shapes.Add(Clock(BossTelegraphs.Circle(s.Marks[0], (float)HoundRules.CutoffRadius), tick, s.WindUpStartTick, hit));
            }
            bool field = s.Ai.State == new StateId(AiAttack.PageHold, AiStage.WindUp);
            bool field32 = s.Ai.State == new StateId(AiAttack.PageHold, AiStage.Gathering);
            float now = tick * (float)Tuning.TickSeconds;
            // Charge bursts spawn at most once per 0.17 seconds of simulation time.
            bool fresh = now >= _nextCharge;
            if (fresh) _nextCharge = now + 0.17f;
            // Walks backwards so RemoveAt doesn't skip the next entry; entries are dropped 0.55
            // seconds of Time.time after the burn.
            for (int i = _burned.Count - 1; i >= 0; i--) if (Time.time - _burnedAt[i] >= 0.55f)
                { _burned.RemoveAt(i); _burnedAt.RemoveAt(i); }
            // Burned tomes borrow the pool slots after the live books, so the pool must cover
            // both.
            EnsureBooks(s.Hound.Books.Count + _burned.Count);
            for (int i = 0; i < _books.Count; i++)
            {
                bool on = stage != AiStage.Sunk && i < s.Hound.Books.Count;
                _books[i].Root.gameObject.SetActive(on);
                if (!on) continue;
                _books[i].Root.position = SimSpace.ToWorld(s.Hound.Books[i], HoundTomeView.BookLift(now, i));
                _books[i].Pose(now, i, bookWindingUp ? progress : 0);
                // The last four books grow from almost nothing and rise from .65 below as progress
                // goes from 0 to 1. Scale is held at .001 or more so it is never zero.
                if (pressure && i >= s.Hound.Books.Count - 4)
                {
                    float spawn = Mathf.SmoothStep(0, 1, progress);
                    _books[i].Root.localScale *= Mathf.Max(.001f, spawn);
                    _books[i].Root.position += Vector3.down * ((1 - spawn) * .65f);
                }
                if (fresh && HoundTomeView.TomesCharged(s))
                {
                    // During PageHold gathering, the first book gets a stronger burst every time;
                    // the others alternate by the parity of tick plus index.
                    bool frenzySpawn = field32 && i == 0;
                    if (frenzySpawn || ((int)tick + i) % 2 == 0) _storm.Charge(_books[i].Root.position, frenzySpawn ? .65f : .3f);
                }
                if (bookWindingUp)
                {
                    float hit = s.Ai.StateEndTick;
                    shapes.Add(Clock(BossTelegraphs.Circle(s.Hound.Books[i], (float)HoundRules.BookRadius), tick, s.WindUpStartTick, hit));
                    // Burst strength rises over the last 30 ticks, so 15 ticks before the hit it
                    // is .5.
                    if (fresh) _storm.Charge(_books[i].Root.position, Mathf.Clamp01(1 - (hit - tick) / 30));
                }
            }
            for (int i = 0; i < _burned.Count; i++)
            {
                // Over 0.55 seconds, a burned tome rises from height 2 to 5 and shrinks with grow
                // squared. At grow .5 it sits at 2.75 with scale .75.
                float grow = Mathf.Clamp01((Time.time - _burnedAt[i]) / .55f);
                var book = _books[s.Hound.Books.Count + i];
                book.Root.gameObject.SetActive(true);
                book.Root.position = SimSpace.ToWorld(_burned[i], 2 + grow*grow*3);
                book.Pose(now, i, 0);
                book.Root.localScale *= Mathf.Max(.001f, 1 - grow*grow);
            }
            if (field)
            {
                foreach (var mark in s.Marks) shapes.Add(Clock(BossTelegraphs.Circle(mark, (float)Tuning.HoundSquallRadius), tick, s.Ai.StateStartTick, s.Ai.StateEndTick));
            }
            while (_orbs.Count < s.Hound.Orbs.Count) _orbs.Add(new HoundOrbVisual(_root, _storm, _orbMaterial));
            for (int i = 0; i < _orbs.Count; i++)
                if (!framingStep && i < s.Hound.Orbs.Count && tick < s.Hound.Orbs[i].EndTick)
                {
                    // Height is the orb radius plus a fixed extra lift.
                    var position = SimSpace.ToWorld(OrbAt(s.Hound.Orbs[i], i, tick, loop), (float)(Sim.HoundRules.OrbRadius + Sim.SimScalar.FromRaw(515396064L)));
                    _orbs[i].Show(position, now, i, true);
                }
                else _orbs[i].Hide();
            for (int i = 0; i < _chargeOrbs.Length; i++)
                if (charges && i < 4 && i * 2 + 1 < s.Marks.Count)
                { var position = SimSpace.ToWorld(s.Marks[i*2], (float)(Sim.HoundRules.OrbRadius + Sim.SimScalar.FromRaw(515396064L))); _chargeOrbs[i].Show(position, now, i, false); }
                else _chargeOrbs[i].Hide();
            if (frenzy)
            {
                var leg = tick - s.Ai.StateStartTick;
                // Leg 0 is the dash announced during Gathering; while bursting, it is the next leg
                // after the one in progress.
                int current = stage == AiStage.Gathering ? 0 : HoundRules.FrenzyLeg(SimScalar.FromSingle(leg), s.Floor) + 1;
                if (current + 1 < s.Marks.Count)
                {
                    // The clock below runs from end to start. In Gathering that is the state start
                    // to the state end; while bursting, it is the previous leg's dash start to
                    // this leg's.
                    float start = stage == AiStage.Gathering ? s.Ai.StateEndTick : s.Ai.StateStartTick + HoundRules.FrenzyDashStart(current, s.Floor);
                    float end = stage == AiStage.Gathering ? s.Ai.StateStartTick : s.Ai.StateStartTick + HoundRules.FrenzyDashStart(current - 1, s.Floor);
                    // The first leg starts at mark 0 itself; later legs start at a wall point from
                    // FrenzyWallPoint.
                    Vec2 end3 = current == 0 ? s.Marks[current] : HoundRules.FrenzyWallPoint(s.Seat, s.Marks[current + 1], s.Marks[current]);
                    Vec2 start3 = HoundRules.FrenzyWallPoint(s.Seat, s.Marks[current], s.Marks[current + 1]);
                    shapes.Add(Clock(BossTelegraphs.LaneClip(end3, start3, (float)HoundRules.RushHalfWidth, s.Seat, (float)Tuning.BossArenaRadius), tick, end, start));
                }
            }
            // All floor painting in this call happens between this and EndPaint.
            ground.BeginPaint();
            // The DoubleBack path is painted only once active, and it follows the live sweep end;
            // during wind-up the beam is still told about it.
            bool visibleStep = s.Attack == BossAttack.DoubleBack && s.Marks.Count >= 2;
            bool stepReady = visibleStep && stage == AiStage.Active;
            float sweep = (float)HoundRules.StormStepSweepProgress(SimScalar.FromSingle(tick - s.Ai.StateStartTick), s.Ai.StateEndTick - s.Ai.StateStartTick);
            var liveStepEnd = visibleStep ? StepEnd(s, sweep, room) : Vec2.Zero;
            if (stepReady)
            {
                var path = BossTelegraphs.LaneClip(s.Marks[0], liveStepEnd, (float)HoundRules.StormStepHalfWidth, s.Seat, (float)Tuning.BossArenaRadius);
                ground.Paint(in path, new Color(.48f,.19f,.95f,.72f), .06f, 1, true);
            }
            // Without a given mouth, it sits 1.6 up over the step start or the body, pushed 2
            // units along the sweep direction (sweep 0 unless active).
            var mouth = mouthPosition ?? (SimSpace.ToWorld(visibleStep ? s.Marks[0] : body.Position, 1.6f) + SimSpace.ToWorld(HoundRules.StormStepSweepDirection(s.Aim, SimScalar.FromSingle(stepReady ? sweep : 0)), 0) * 2);
            _storm.StepBeam(mouth, SimSpace.ToWorld(liveStepEnd, 0.9f), s.Seat, visibleStep ? s.Marks[0] : Vec2.Zero, now, visibleStep && windingUp, stepReady, progress);
            if (!framingStep)
                for (int i = 0; i < s.Hound.Orbs.Count; i++)
                {
                    var orb = s.Hound.Orbs[i];
                    if (tick >= orb.EndTick) continue;
                    var at = OrbAt(orb, i, tick, loop);
                    // Alpha pulses by .035 around .26, out of phase from orb to orb.
                    var color = new Color(.4f,.19f,.9f, .26f + .035f * Mathf.Sin(now * 7 + i));
                    var wake = BossTelegraphs.Circle(at, (float)HoundRules.OrbRadius);
                    ground.Paint(in wake, color, 0, 1, true);
                }
            DrawWakeGround(s, tick, renderedPosition, steppingStep);
            ground.EndPaint();
            _storm.Wake(s, tick, renderedPosition);
            // Generic wind-up burst at the body, for attacks that have no charge visual of their
            // own above.
            if (windingUp && fresh && s.Attack != BossAttack.DoubleBack && s.Attack != BossAttack.HoundBite && s.Attack != BossAttack.ChargedSwipe
                && !bookWindingUp && !charges)
                _storm.Charge(SimSpace.ToWorld(body.Position, 2.3f), progress);
            _storm.Prune();
        }
        /// <summary>
        /// Needs at least one mark. The beam end for the given sweep progress is cut back to the
        /// first wall entry when a room is given.
        /// </summary>
        static Vec2 StepEnd(BossState s, float progress, RoomShape room)
        {
            var origin = s.Marks[0];
            var end = HoundRules.StormStepBeamEnd(s.Seat, origin, s.Aim, SimScalar.FromSingle(progress));
            var direction = end - origin; SimScalar first = default; bool outward = default, open = default;
            if (room != null && Collision.FirstWallEntry(room, origin, direction, out first, out outward, out open)) end = origin + direction * first;
            return end;
        }
        static Vec2 OrbAt(HoundOrb orb, int index, float tick, GameLoop loop)
        {
            // Lerps by the fractional part of tick, so at tick 12.25 the orb sits a quarter of the
            // way from the previous position to the current one.
            if (loop == null || loop.OwnsSimulation) return orb.PreviousPosition + (orb.Position - orb.PreviousPosition) * SimScalar.FromSingle(Mathf.Repeat(tick, 1));
            // Otherwise the loop's own interpolation is used.
            return loop.InterpolatedHoundOrb(orb, index);
        }
        /// <summary>
        /// Motion counts as damaging in Dash, in Bursting unless told otherwise, and in an active
        /// ThunderCharge. The second flag is set for no attack or DoubleBack.
        /// </summary>
        public void Motion(Vector3 from, Vector3 to, AiStage stage, BossAttack attack, bool? damagingMotion = null) => _storm.Motion(from, to, stage == AiStage.Dash || (stage == AiStage.Bursting && (damagingMotion ?? true)) || (stage == AiStage.Active && attack == BossAttack.ThunderCharge), attack == BossAttack.None || attack == BossAttack.DoubleBack);
        public void OnEvent(in SimEvent e, BossState s)
        {
            // A phase change drops charge orbs and all storm bursts.
            if (e.Type == SimEventType.BossPhaseChanged) { foreach (var orb in _chargeOrbs) orb?.Hide(); _storm.Clear(); }
            if (e.Type == SimEventType.BossStrike)
                switch ((BossAttack)e.Other)
                {
                    case BossAttack.Cutoff: _storm.Landing(e.Position, (float)HoundRules.CutoffRadius); break;
                    case BossAttack.BoltLines:
                        // Uses the marks cached in Show, because the live marks may already have
                        // changed when the strike arrives.
                        for (int i = 0; i + 1 < _locked.Count; i += 2) _storm.Lance(_locked[i], _locked[i+1], (float)HoundRules.LineHalfWidth, true); break;
                    case BossAttack.ChargedSwipe: _storm.Physical(_origin, _aim, _reach, false); break;
                    case BossAttack.ChainLash: _storm.Tail(_origin, _aim, _reach); break;
                    default: break;
                }
            // HoundBite's lunge burst takes its length from the event amount rather than the
            // cached reach.
            if (e.Type == SimEventType.BossCharged && e.Other == 0 && _attack == BossAttack.HoundBite)
                _storm.Physical(_origin, _aim, (float)e.Amount, true);
            if (e.Type == SimEventType.HoundZoneMoment)
            {
                var moment = (HoundZoneMoment)(byte)e.Other;
                if (moment == HoundZoneMoment.SquallStruck) _storm.Landing(e.Position, (float)Tuning.HoundSquallRadius);
                else if (moment == HoundZoneMoment.TomeHit || moment == HoundZoneMoment.TomeBurned) _storm.Charge(SimSpace.ToWorld(e.Position, 2), 1);
                // Recorded so Show can animate the burned tome rising and shrinking.
                if (moment == HoundZoneMoment.TomeBurned) { _burned.Add(e.Position); _burnedAt.Add(Time.time); }
            }
            if (e.Type == SimEventType.BossWindUp)
            {
                // The attack arrives in the event amount.
                var phase = (BossAttack)(int)e.Amount;
                if (phase == BossAttack.PageStorm) _storm.Landing(e.Position, (float)HoundRules.BookRadius);
                else if (phase == BossAttack.StormCircuit) _storm.Charge(SimSpace.ToWorld(e.Position, 1.5f), 1);
            }
            if (e.Type == SimEventType.BossStormWallImpact)
            {
                // Prefers the cached aim when it isn't near zero length, then the live aim, then
                // zero. For StormCircuit, e.Other picks a leg, and that leg's segment direction
                // wins, from locked marks first, then live ones.
                var direction = _aim.LengthSquared > SimScalar.FromRaw(42949L) ? _aim : s != null ? s.Aim : Vec2.Zero;
                if (_attack == BossAttack.StormCircuit && e.Other >= 0 && e.Other + 1 < _locked.Count) direction = (_locked[e.Other + 1] - _locked[e.Other]).Normalized();
                else if (s != null && s.Attack == BossAttack.StormCircuit && e.Other >= 0 && e.Other + 1 < s.Marks.Count) direction = (s.Marks[e.Other + 1] - s.Marks[e.Other]).Normalized();
                _storm.WallImpact(e.Position, direction);
            }
        }
        /// <summary>
        /// Hides every pooled visual, forgets burned tomes, clears storm bursts and frees the wake
        /// surfaces and meshes.
        /// </summary>
        public void Hide() { foreach (var book in _books) if (book != null && book.Root != null) book.Root.gameObject.SetActive(false); _burned.Clear(); _burnedAt.Clear(); foreach (var orb in _orbs) orb?.Hide(); foreach (var orb in _chargeOrbs) orb?.Hide(); _storm.Clear(); ClearWakeGround(); }
        public void Destroy()
        {
            Hide();
            if (_root != null) _root.gameObject.SetActive(false);
            // Destroy is deferred in play mode; edit mode needs DestroyImmediate.
            if (_root != null) { if (Application.isPlaying) Object.Destroy(_root.gameObject); else Object.DestroyImmediate(_root.gameObject); }
            foreach (var material in _owned) { if (Application.isPlaying) Object.Destroy(material); else Object.DestroyImmediate(material); }
        }

        /// <summary>
        /// Draws the hound's trail as storm floor surfaces, one per trail segment. Surfaces are
        /// cleared when hidden, when the BossState object changes, or when the tick moves
        /// backwards.
        /// </summary>
        void DrawWakeGround(BossState state, float tick, Vector3? renderedPosition, bool hidden)
        {
            if (_groundEffects == null) return;
            if (hidden || (_groundWakeState != null && _groundWakeState != state) || tick < _groundWakeLastTick) ClearWakeGround();
            if (hidden) return;
            float opacity;
            // With no live trail, the last surfaces keep fading for 0.4 seconds after their end
            // tick (opacity .5 at 0.2 seconds), then are cleared.
            if (state.Hound.TrailLiveTick == 0)
            {
                float age = (tick - _groundWakeEndTick) * (float)Tuning.TickSeconds;
                opacity = 1 - age / .4f;
                if (_groundWakeEndTick > 0 && tick >= _groundWakeEndTick && opacity > 0)
                {
                    for (int i = 0; i < _wakeGround.Count; i++) _wakeGround[i].Surface?.Draw(tick * (float)Tuning.TickSeconds, opacity);
                    _groundWakeLastTick = tick;
                    return;
                }
                ClearWakeGround(); return;
            }
            if (_groundWakeKey != state.Hound.TrailLiveTick) ClearWakeGround();
            _groundWakeKey = state.Hound.TrailLiveTick;
            _groundWakeEndTick = state.Hound.TrailEndTick;
            _groundWakeState = state;
            _groundWakeLastTick = tick;
            // Full opacity until the trail end tick, then a linear fade to zero over 0.4 seconds.
            opacity = 1 - Mathf.Max(0, tick - state.Hound.TrailEndTick) * (float)Tuning.TickSeconds / .4f;
            // Nothing is drawn before the trail goes live or after it fades; the segment count is
            // the shorter of the start and end lists.
            int count = !hidden && state.Hound.TrailLiveTick > 0 && tick >= state.Hound.TrailLiveTick && opacity > 0
                ? Mathf.Min(state.Hound.TrailStarts.Count, state.Hound.TrailEnds.Count)
                : 0;
            for (int i = 0; i < count; i++)
            {
                var from = state.Hound.TrailStarts[i];
                var to = HoundStormEffects.WakeEnd(state, i, renderedPosition);
                while (_wakeGround.Count <= i) _wakeGround.Add(new WakeGround());
                var wake = _wakeGround[i];
                // Rebuilds the mesh only when endpoints change, and the old mesh is released only
                // after the new one is in place.
                if (wake.Mesh == null || wake.From != from || wake.To != to)
                {
                    var mesh = WakeGroundMesh(from, to, (float)HoundRules.TrailHalfWidth, state.Seat, (float)Tuning.BossArenaRadius);
                    if (wake.Surface == null) wake.Surface = new ElementalGroundSurface(_root, Element.Storm, _groundEffects, mesh) { Hostile = true, Union = GroundUnion };
                    else wake.Surface.SetMesh(mesh);
                    if (wake.Mesh != null) ReleaseWakeMesh(wake.Mesh);
                    wake.Mesh = mesh; wake.From = from; wake.To = to;
                }
                wake.Surface.Draw(tick * (float)Tuning.TickSeconds, opacity);
            }
            // Surfaces past the count are hidden, not freed, so they can be reused.
            for (int i = count; i < _wakeGround.Count; i++) _wakeGround[i].Surface?.Hide();
        }

        /// <summary>
        /// Builds a capsule around the segment, clips it to the arena circle around seat, and
        /// fan-triangulates the result with bounding-box UVs.
        /// </summary>
        internal static Mesh WakeGroundMesh(Vec2 from, Vec2 to, float radius, Vec2 seat, float arenaRadius)
        {
            var points = new List<Vector2>();
            var segment = to - from;
            var axis = segment.Normalized();
            // A zero-length segment falls back to the x axis, so the caps still form a circle.
            if (axis.LengthSquared < SimScalar.FromRaw(4294967L)) axis = new Vec2(SimScalar.One, SimScalar.Zero);
            float angle = Mathf.Atan2((float)axis.Y, (float)axis.X);
            for (int cap = 0; cap < 2; cap++)
                for (int step = 0; step <= 24; step++)
                {
                    // Cap 0 traces the half circle in front of to, and cap 1 the half behind from,
                    // giving one closed loop of 50 points.
                    float angle2 = angle - Mathf.PI / 2 + cap * Mathf.PI + step * Mathf.PI / 24;
                    var centre = cap == 0 ? to : from;
                    points.Add(new Vector2((float)centre.X + Mathf.Cos(angle2) * radius, (float)centre.Y + Mathf.Sin(angle2) * radius));
                }
            // Clips against 128 half-planes tangent to the arena circle; together they stand in
            // for the circle.
            for (int plane = 0; plane < 128 && points.Count > 0; plane++)
            {
                float circle = plane * Mathf.PI * 2 / 128;
                Vector2 normal = new Vector2(Mathf.Cos(circle), Mathf.Sin(circle));
                // Distance of the tangent plane along normal for a circle of arenaRadius centred
                // on seat.
                float radiusAlongNormal = arenaRadius + Vector2.Dot(normal, new Vector2((float)seat.X, (float)seat.Y));
                var next = new List<Vector2>();
                for (int i = 0; i < points.Count; i++)
                {
                    var a = points[i]; var b = points[(i + 1) % points.Count];
                    float da = Vector2.Dot(normal, a) - radiusAlongNormal;
                    float db = Vector2.Dot(normal, b) - radiusAlongNormal;
                    if (da <= 0) next.Add(a);
                    // Adds the crossing point on an edge that leaves or enters; da -1 and db 3
                    // give t .25.
                    if ((da <= 0) != (db <= 0)) next.Add(Vector2.Lerp(a, b, da / (da - db)));
                }
                points = next;
            }
            var mesh = new Mesh { name = "ThunderRush shared Storm floor" };
            // Fewer than three points leaves an empty mesh.
            if (points.Count < 3) return mesh;
            var vertices = new Vector3[points.Count]; var uv = new Vector2[points.Count];
            var min = points[0]; var max = points[0];
            foreach (var point in points) { min = Vector2.Min(min, point); max = Vector2.Max(max, point); }
            var span = max - min;
            for (int i = 0; i < points.Count; i++)
            {
                vertices[i] = new Vector3(points[i].x, 0, points[i].y);
                uv[i] = new Vector2((points[i].x - min.x) / Mathf.Max(.001f, span.x), (points[i].y - min.y) / Mathf.Max(.001f, span.y));
            }
            var triangles = new int[(points.Count - 2) * 3];
            // A fan from vertex 0 works because a capsule cut by half-planes stays convex; the
            // i+2, i+1 order sets the winding.
            for (int i = 0; i < points.Count - 2; i++) { triangles[i*3]=0; triangles[i*3+1]=i+2; triangles[i*3+2]=i+1; }
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Disposes every surface, frees every mesh and resets the tracking fields, so the next
        /// draw starts fresh.
        /// </summary>
        void ClearWakeGround()
        {
            foreach (var wake in _wakeGround) { wake.Surface?.Dispose(); if (wake.Mesh != null) ReleaseWakeMesh(wake.Mesh); }
            _wakeGround.Clear(); _groundWakeKey = _groundWakeEndTick = 0; _groundWakeLastTick = 0; _groundWakeState = null;
        }
        static void ReleaseWakeMesh(Mesh mesh) { if (Application.isPlaying) Object.Destroy(mesh); else Object.DestroyImmediate(mesh); }
        /// <summary>
        /// A surface, its current mesh and the endpoints it was built from, which are compared to
        /// detect moves.
        /// </summary>
        sealed class WakeGround { public ElementalGroundSurface Surface; public Mesh Mesh; public Vec2 From; public Vec2 To; }
    }
}
