/*
 * Presents a library boss from the game loop's event world, with the simulation as the only source
 * of truth. Bind must run first: it wires the rig, the enemy view, the telegraph and attack
 * helpers and four rack models. After that, LateUpdate poses everything each frame from the boss's
 * AI state. OnEvent feeds LateUpdate through shared fields: the strike tick, the current moving
 * attack and per-rack contact waits. Die starts a timed death sequence that DrawDeath plays on
 * later frames. Discard and ClearEncounter tear down every per-encounter object.
 */
using System.Collections.Generic;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    [DefaultExecutionOrder(100)]
    public sealed class LibraryView : MonoBehaviour, IBossPresence
    {
        /// <summary>
        /// Timestamps in seconds after Die: the ground impact lands at 1.1, cracks grow from 2.05
        /// and the body shatters at 2.6.
        /// </summary>
        public const float DeathSeconds = 5.3f, DeathBreakSeconds = 2.6f,
            DeathImpactSeconds = 1.1f, DeathCrackSeconds = 2.05f;
        readonly List<BossTelegraphs.Shape> _shapes = new List<BossTelegraphs.Shape>();
        readonly Transform[] _stacks = new Transform[4];
        readonly LibraryRackModel[] _rackModels = new LibraryRackModel[4];
        /// <summary>
        /// Sentinel far in the past, so the lunge computed in LateUpdate falls outside 0..1 and no
        /// lunge pose is shown until a strike is recorded.
        /// </summary>
        int _strikeTick = -1000000;
        /// <summary>
        /// Set by a BossStackToppled event; while true, LateUpdate keeps that rack drawn with down
        /// set until the body's swept path touches it or the deadline passes.
        /// </summary>
        readonly bool[] _rackAwaitContact = new bool[4];
        readonly int[] _rackContactDeadline = new int[4];
        /// <summary>
        /// Only forwards to the attack effects, so a value set before Bind or after ClearEncounter
        /// is dropped.
        /// </summary>
        public HostileGroundUnion GroundUnion
        {
            set { if (_attacks != null) _attacks.GroundUnion = value; }
        }
        HoundDeathShatter _shatter;
        EffectLibrary _effects;
        CastBursts _sharedCasts;
        GroundMarks _sharedMarks;
        bool _dying, _deathBroken;
        OneShotEffect _deathDust;
        float _deathAt;
        bool _deathImpacted;

        GameLoop _loop;
        int _id;
        HoundRig _rig;
        EnemyView _enemy;
        Transform _model, _head, _stunStars;
        BossTelegraphs _telegraphs;
        HoundAttackEffects _attacks;
        HoundTomeView _tomes;
        Vector3 _last;
        float _distance;
        LineRenderer _trail;
        /// <summary>
        /// _movingAttack is latched by the first BossCharged event so the second one knows which
        /// attack to strike with; _lastAttack is the previous frame's attack, used as a fallback.
        /// </summary>
        BossAttack _struck, _movingAttack, _lastAttack;
        Vector3 _movementFacing;
        System.Action<Vec2, FeedbackRules.ShakeTier, float> _onImpact;
        System.Action<Vec2, FeedbackRules.ShakeTier> _onShake;

        public float Presence { get; private set; } = 1;

        public void Bind(GameLoop loop, int id, EffectLibrary effects,
            System.Action<Vec2, FeedbackRules.ShakeTier, float> onImpact = null,
            System.Action<Vec2, FeedbackRules.ShakeTier> onShake = null,
            CastBursts sharedCasts = null, GroundMarks sharedMarks = null)
        {
            _loop = loop; _id = id; _deathDust = effects ? effects.SlamDust : null; _effects = effects;
            _sharedCasts = sharedCasts; _sharedMarks = sharedMarks;
            _onImpact = onImpact; _onShake = onShake;
            // Bind expects a HoundRig child with Spine/ArchiveSeal0 and Spine/Core objects and an
            // EnemyView on this object; the lookups below assume they exist.
            _rig = GetComponentInChildren<HoundRig>();
            _model = _rig.transform;
            var electricity = _rig.GetComponent<HoundBodyElectricity>();
            if (electricity) electricity.enabled = true;
            _enemy = GetComponent<EnemyView>();
            // This view writes the rotation itself, so the enemy view must not.
            _enemy.ExternalFacing = true;
            _last = transform.position;
            _telegraphs = new BossTelegraphs(effects.Telegraph ? effects.Telegraph.FootprintRenderer : null,
                transform.parent, "HoundTell");
            // Warning ink wears the seal's material, bursts wear the core's.
            var ink = _model.Find("Spine/ArchiveSeal0").GetComponent<Renderer>().sharedMaterial;
            _attacks = new HoundAttackEffects(transform.parent, ink, effects.ArcMaterial,
                _model.Find("Spine/Core").GetComponent<Renderer>().sharedMaterial, effects,
                sharedCasts, sharedMarks);
            _tomes = new HoundTomeView(effects.Telegraph ? effects.Telegraph.FootprintRenderer : null,
                transform.parent, effects.ArcMaterial);
            _head = _model.Find("Spine/Head");
            _stunStars = transform.Find("StunStars");
            for (int i = 0; i < 4; i++)
            {
                // Racks are parented to this view's parent, not to the boss, so they do not turn
                // with the body; LateUpdate places them from the seat each frame.
                _rackModels[i] = LibraryRackModel.Create(transform.parent, effects, ink);
                _stacks[i] = _rackModels[i].transform;
                _stacks[i].name = $"Library archive rack {i + 1}";
            }
        }
        void LateUpdate()
        {
            // The dying check comes before the loop check, because ClearEncounter nulls _loop
            // while the death sequence still has to keep drawing.
            if (_dying) { DrawDeath(Time.time - _deathAt); return; }
            if (_loop == null) return;
            // The death pose is drawn at age zero in the same frame, so no live pose shows after
            // the enemy view reports dying.
            if (_enemy.IsDying) { Die(); DrawDeath(0); return; }
            var play = _loop.EventWorld;
            var b = play.Boss;
            EnemyState enemy = play.FindEnemy(_id);
            // The view is discarded if the boss is absent, belongs to another enemy id, or its
            // enemy state is missing or dead.
            if (b == null || b.EnemyId != _id || enemy == null || !enemy.Alive) { Discard(); return; }
            if (_head != null && _stunStars != null)
            {
                _stunStars.position = _head.position + Vector3.up * DeathImpactSeconds;
                _stunStars.localScale = Vector3.one * 2.2f;
            }
            // Progress through the current AI state: start 100, end 140 and tick 120 give 20/40 =
            // 0.5. The Max(1, …) keeps a zero-length state from dividing by zero.
            float time = _loop.WarningTick;
            float progress = Mathf.Clamp01((time - b.Ai.StateStartTick) /
                Mathf.Max(1, b.Ai.StateEndTick - b.Ai.StateStartTick));
            var state = b.Ai.State.Stage;
            if (b.Attack == BossAttack.DoubleBack && state == AiStage.Active)
                progress = (float)HoundRules.StormStepSweepProgress(SimScalar.FromSingle(time - b.Ai.StateStartTick), b.Ai.StateEndTick - b.Ai.StateStartTick);
            // Outside the rift phases, the seat for this boss kind is closed on every frame.
            if (!b.InRift && state != AiStage.SeatStep && state != AiStage.RiftOpening
                && state != AiStage.Emerging && state != AiStage.RiftClosing)
                BossSeat.CloseFor(EnemyKind.LibraryBoss);
            // Frenzy legs: the live dash's fraction drives the pose.
            float dashProgress = -1f;
            bool dashing = false;
            if (state == AiStage.Bursting && b.Attack == BossAttack.StormCircuit)
            {
                float t = time - b.Ai.StateStartTick;
                int leg = HoundRules.FrenzyLeg(SimScalar.FromSingle(t), b.Floor);
                float part = (float)HoundRules.FrenzyPart(SimScalar.FromSingle(t), b.Floor);
                // The last leg, with no mark after it, counts as a single part; other legs last
                // DashTicks. Part 3 of 6 gives dashProgress 0.5, and dashing holds while part is
                // in [0, parts).
                int parts = leg + 1 < b.Marks.Count
                    ? HoundRules.DashTicks(b.Floor) : 1;
                dashing = part >= 0 && part < parts;
                dashProgress = part / Mathf.Max(1, parts);
            }
            _enemy.Dazed = state == AiStage.Dazed || state == AiStage.Staggered;
            // SeatStep fades from 1 to 0 over BossSinkSeconds, Emerging rises with progress, the
            // rift holds 0 and all other states hold 1.
            Presence = state == AiStage.SeatStep ? 1 - Mathf.Clamp01((time - b.Ai.StateStartTick) / Tuning.Ticks(Tuning.BossSinkSeconds))
                : state == AiStage.Emerging ? progress : b.InRift ? 0 : 1;
            // The model sinks by the missing presence; at presence 0.25 it drops three quarters of
            // the head height.
            _model.localPosition = Vector3.down * ((1 - Presence) * BossLook.HeadHeight(EnemyKind.LibraryBoss));
            // Distance this frame; it accumulates into the gait distance and, divided by
            // deltaTime, becomes a speed for the rig.
            float speed = Vector3.Distance(_last, transform.position);
            _distance += speed;
            bool moving = dashing
                || (state == AiStage.Active && b.Attack == BossAttack.ThunderCharge)
                || (state == AiStage.Dash && b.Attack == BossAttack.DoubleBack);
            Vector3 moved = transform.position - _last;
            moved.y = 0;
            // The movement direction is forgotten when the boss is not moving. Moves smaller than
            // 0.001 units are ignored, so the last good heading is kept instead of normalising
            // noise.
            if (!moving) _movementFacing = Vector3.zero;
            if (moving && moved.sqrMagnitude > 0.000001f)
                _movementFacing = moved.normalized;
            Vector3 forward = moving && _movementFacing.sqrMagnitude > 0.001f
                ? _movementFacing : SimSpace.ToWorld(b.Facing, 0);
            // Storm step: the body follows the aim while it winds up, acts and recovers.
            if (b.Attack == BossAttack.DoubleBack
                && (state == AiStage.WindUp || state == AiStage.Active
                    || state == AiStage.Recovery))
                forward = SimSpace.ToWorld(b.Aim, 0);
            if (forward.sqrMagnitude > 1e-3f)
            {
                var look = Quaternion.LookRotation(forward, Vector3.up);
                // When this loop owns the simulation, the rotation snaps to the target; otherwise
                // it turns toward it at rate 24.
                transform.rotation = _loop.OwnsSimulation ? look
                    : ViewMotion.Turn(transform.rotation, look, 24, Time.deltaTime);
            }
            // Seconds since the last strike. lunged rescales that to a 0.22-second window, so 0.11
            // s gives 0.5, and it is passed to the rig only while in [0,1), else as -1.
            float lunge = (time - _strikeTick) *
                (float)Tuning.TickSeconds;
            float lunged = lunge / 0.22f;
            _rig.Pose(_distance, time * (float)Tuning.TickSeconds, state, b.Attack, progress,
                speed / Mathf.Max(0.001f, Time.deltaTime),
                lunged >= 0 && lunged < 1 ? lunged : -1f,
                _struck, Mathf.Max((float)Tuning.TickSeconds, (float)((SimScalar)(b.Ai.StateEndTick - b.Ai.StateStartTick) * Tuning.TickSeconds)),
                lunge, dashProgress);
            _lastAttack = b.Attack;
            // The dashing flag is passed only for StormCircuit; for other attacks the argument is
            // null.
            _attacks.Motion(_last, transform.position, state, b.Attack,
                b.Attack == BossAttack.StormCircuit ? dashing : default(bool?));
            // Shapes are rebuilt on every frame: the attack effects fill the list, then the
            // telegraphs draw it.
            _shapes.Clear();
            _attacks.Show(b, enemy, time, progress, _shapes, _telegraphs,
                transform.position, _rig.Mouth, play.Room, _loop);
            _tomes?.Step(b, enemy.Position, time, Time.deltaTime);
            // Fill is full while Bursting and follows progress otherwise. The time left is
            // converted from ticks to seconds, and the flag is raised for dazed, staggered and
            // seat-step states.
            _telegraphs.Telegraph(_shapes, EnemyLook.TelegraphColour,
                state == AiStage.Bursting ? 1 : progress, (b.Ai.StateEndTick - time) * (float)Tuning.TickSeconds,
                state == AiStage.Dazed || state == AiStage.SeatStep
                || state == AiStage.Staggered, _attacks.WarningKey);
            for (int i = 0; i < 4; i++)
            {
                _stacks[i].position = SimSpace.ToWorld(BossRules.StackCentre(b.Seat, i), 0);
                // Each rack faces 225, 135, 45 or -45 degrees by its index.
                _stacks[i].rotation = Quaternion.Euler(0, 225 - 90 * i, 0);
                int recall = b.Hound.RackReturnTick[i];
                // Once a return tick is set, this ramps from 0 to 1 across the last 0.75 span
                // before it, converted by Tuning.Ticks; halfway through gives 0.5. With no return
                // tick it is -1.
                float recallRaw = recall > 0
                    ? Mathf.Clamp01(1 - (recall - time) / Tuning.Ticks(SimScalar.FromSingle(0.75f))) : -1;
                bool down = b.StackDownUntilTick[i] == 0;
                if (down)
                {
                    _rackAwaitContact[i] = false;
                }
                else if (_rackAwaitContact[i])
                {
                    // Hold the rack up until the moving body actually reaches it.
                    var rackBlock = HoundRules.RackFootprint(b.Seat, i);
                    SimScalar hitAt = default;
                    // The segment is the body's movement since last frame, widened by the enemy
                    // radius plus a fixed margin and tested against the rack's oriented box.
                    if (Geometry.SegmentHitsObb(SimSpace.ToSim(_last), SimSpace.ToSim(transform.position),
                        enemy.Radius + SimScalar.FromRaw(64424508L), in rackBlock, out hitAt)
                        || time >= _rackContactDeadline[i])
                    {
                        _rackAwaitContact[i] = false;
                    }
                    else
                    {
                        down = true;
                    }
                }
                _rackModels[i].Show(down,
                    recallRaw, time * (float)Tuning.TickSeconds);
            }
            // This must stay the last step, since next frame's speed, facing and rack sweep all
            // measure from here.
            _last = transform.position;
        }
        public void OnEvent(in SimEvent e)
        {
            if (e.Type == SimEventType.BossStackToppled && e.Other is >= 0 and < 4)
            {
                // Contact is awaited only when a boss exists and its attack is not StormCircuit.
                // The deadline is the event world's tick plus a 0.15 span.
                _rackAwaitContact[e.Other] = _loop?.EventWorld.Boss is { } boss
                    && boss.Attack != BossAttack.StormCircuit;
                _rackContactDeadline[e.Other] = (_loop?.EventWorld.Tick ?? 0)
                    + Tuning.Ticks(SimScalar.FromSingle(0.15f));
                _rackModels[e.Other]?.ContactDirection(transform.forward);
            }
            if (e.Type == SimEventType.BossStrike) Strike((BossAttack)e.Other);
            if (e.Type == SimEventType.BossCharged)
            {
                // The first charge event (Other 0) latches the current attack if it moves, else
                // the previous frame's attack if it moves, else default. A later charge event
                // strikes only for HoundBite or ThunderCharge.
                if (e.Other == 0)
                    _movingAttack = Moving(_loop?.EventWorld.Boss?.Attack
                        ?? default) ? _loop.EventWorld.Boss.Attack
                        : Moving(_lastAttack) ? _lastAttack : default;
                else if (_movingAttack == BossAttack.HoundBite
                    || _movingAttack == BossAttack.ThunderCharge)
                    Strike(_movingAttack);
            }
            if (e.Type == SimEventType.HoundZoneMoment) _tomes?.Moment(in e);
            if (_loop != null) _attacks?.OnEvent(in e, _loop.EventWorld.Boss);
            // The shake uses the latched moving attack, so the charge tier depends on the branch
            // above having run.
            var shake = StrikeShake(e, _movingAttack);
            if (shake != FeedbackRules.ShakeTier.None) _onShake?.Invoke(e.Position, shake);
            if (e.Type == SimEventType.TelegraphStarted)
            {
                // A new telegraph clears the lunge and the latched attack, so they cannot carry
                // into the next attack.
                _strikeTick = -1000000;
                _movingAttack = default;
                if (_trail != null) _trail.enabled = false;
            }
        }
        /// <summary>Screen-shake tier for a boss event.</summary>
        public static FeedbackRules.ShakeTier StrikeShake(in SimEvent e, BossAttack moving)
            => e.Type switch
            {
                SimEventType.BossStrike => (BossAttack)e.Other switch
                {
                    BossAttack.DoubleBack or BossAttack.Cutoff => FeedbackRules.ShakeTier.Medium,
                    BossAttack.ChainLash or BossAttack.ThunderHowl
                        or BossAttack.ChargedSwipe or BossAttack.BoltLines => FeedbackRules.ShakeTier.Small,
                    _ => FeedbackRules.ShakeTier.None
                },
                SimEventType.BossCharged => e.Other != 0
                    && moving == BossAttack.HoundBite
                    ? FeedbackRules.ShakeTier.Medium : FeedbackRules.ShakeTier.None,
                SimEventType.BossWindowTick => (int)e.Amount == 18
                    ? FeedbackRules.ShakeTier.Small : FeedbackRules.ShakeTier.None,
                SimEventType.BossDazed => FeedbackRules.ShakeTier.Heavy,
                _ => FeedbackRules.ShakeTier.None
            };
        /// <summary>
        /// These four attacks count as moves that can be latched by the first charge event.
        /// </summary>
        static bool Moving(BossAttack attack) => attack == BossAttack.HoundBite
            || attack == BossAttack.ThunderCharge
            || attack == BossAttack.BoltLines || attack == BossAttack.Cutoff;
        void Strike(BossAttack attack)
        {
            _struck = attack;
            _strikeTick = _loop?.EventWorld.Tick ?? -1000000;
        }
        public void Die()
        {
            // Repeat calls do nothing, so the death start time is set only once.
            if (_dying) return;
            _dying = true;
            _deathAt = Time.time;
            if (_rig == null) _rig = GetComponentInChildren<HoundRig>();
            if (_enemy == null) _enemy = GetComponent<EnemyView>();
            _rig?.BeginDeath();
            ClearEncounter();
            // The component is re-enabled so LateUpdate keeps drawing the death even if Discard
            // has disabled it.
            enabled = true;
        }
        public void DrawDeath(float age)
        {
            if (!_dying) return;
            _rig?.PoseDeath(Mathf.Max(0, age));
            // The impact fires once, 1.1 s in: a heavy shake plus slam dust scaled 1.5 at ground
            // level.
            if (age >= DeathImpactSeconds && !_deathImpacted)
            {
                _deathImpacted = true;
                _onImpact?.Invoke(SimSpace.ToSim(transform.position), FeedbackRules.ShakeTier.Heavy, 0);
                if (_deathDust)
                {
                    var impact = Instantiate(_deathDust,
                        new Vector3(transform.position.x, 0.08f, transform.position.z),
                        Quaternion.identity, transform);
                    WardenStrikes.ScaleParticles(impact.gameObject, 1.5f);
                }
            }
            // The body cracks open before it breaks into shards.
            if (!_deathBroken && age >= DeathCrackSeconds)
                _rig?.DeathCracks((age - DeathCrackSeconds) / (DeathBreakSeconds - DeathCrackSeconds));
            // At 2.6 s the shatter is built once, and the enemy view is told to finish its death
            // even when the rig is missing.
            if (age >= DeathBreakSeconds && !_deathBroken)
            {
                _deathBroken = true;
                if (_rig != null)
                {
                    _shatter = new HoundDeathShatter(_rig, transform.parent, _effects, _sharedCasts, _sharedMarks);
                    _onImpact?.Invoke(SimSpace.ToSim(transform.position), FeedbackRules.ShakeTier.Medium, 0);
                }
                _enemy?.FinishProceduralDeath();
            }
            // Before the break, _shatter is still null, so the negative age is never drawn.
            _shatter?.Draw(age - DeathBreakSeconds);
        }
        public void ShieldStruck() => _tomes?.Struck();
        /// <summary>
        /// After discard, _loop is null, so LateUpdate draws nothing more unless Die is called.
        /// </summary>
        public void Discard()
        {
            ClearEncounter();
            if (_rig != null) _rig.GetComponent<HoundBodyElectricity>()?.Stop();
            enabled = false;
        }
        /// <summary>
        /// Releases every object built for the encounter. Destroy is deferred and meant for play
        /// mode, so DestroyImmediate is used outside it. Presence drops to 0.
        /// </summary>
        void ClearEncounter()
        {
            _loop = null;
            if (_enemy != null) _enemy.Dazed = false;
            _attacks?.Destroy(); _attacks = null;
            _tomes?.Destroy(); _tomes = null;
            _telegraphs?.Clear(); _telegraphs?.Destroy(); _telegraphs = null;
            if (_trail != null)
            {
                _trail.gameObject.SetActive(false);
                if (Application.isPlaying) Destroy(_trail.gameObject);
                else DestroyImmediate(_trail.gameObject);
                _trail = null;
            }
            foreach (var t in _stacks)
                if (t != null)
                {
                    t.gameObject.SetActive(false);
                    if (Application.isPlaying) Destroy(t.gameObject); else DestroyImmediate(t.gameObject);
                }
            Presence = 0;
        }

        /// <summary>
        /// The shatter outlives ClearEncounter, so it is destroyed here on its own.
        /// </summary>
        void OnDestroy() { Discard(); _shatter?.Destroy(); _shatter = null; }
    }
}
