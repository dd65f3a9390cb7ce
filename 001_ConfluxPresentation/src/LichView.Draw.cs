/*
 * Drives the lich boss's on-screen body and effects from simulation state, and answers discrete
 * sim events with particles, spikes and camera shakes. Event calls such as OnMoment,
 * OnPatchShattered and OnWindowTick spawn one-off effects, while LateUpdate runs Draw once per
 * frame. Draw reads the boss from the loop's event world and eases facing, pose, presence and sink
 * toward it. It then hands the results to the rig, glow, orbit, telegraph, guide and winter
 * helpers. Die freezes the death position and clears combat visuals, Discard clears everything and
 * destroys the object, and OnDestroy releases the helpers and generated meshes.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Conflux.Presentation
{
    public sealed partial class LichView : MonoBehaviour, IBossPresence
    {
        /// <summary>
        /// Does nothing after death or before a loop is bound, and moments not listed here do
        /// nothing. The three finishing blows (Shattered, WebStruck, WallsBurst) restart _pulseAt
        /// and throw a large glint burst at chest height, while cast starts glint at the hands.
        /// Shake strength comes from LichLook.ShakeOf for the matching attack, except WallsRaised,
        /// which always uses Small.
        /// </summary>
        public void OnMoment(LichMoment moment, Vec2 at)
        {
            if (_dead || _loop is null) return;

            switch (moment)
            {
                case LichMoment.Shattered:
                    // Erupt reads the shattered patches back from _frost through TryShattered, so
                    // _frost is told first.
                    _frost?.OnShattered();
                    Erupt();
                    _pulseAt = Time.time;
                    Glints(transform.position + Vector3.up * 3f, 50, 1.5f, 4f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.Shatter));
                    break;
                case LichMoment.WebStruck:
                    WebStrike();
                    _pulseAt = Time.time;
                    Glints(transform.position + Vector3.up * 3f, 50, 1.5f, 4f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.PillarWeb));
                    break;
                case LichMoment.WallsBurst:
                    OnWallsBurst();
                    _pulseAt = Time.time;
                    Glints(transform.position + Vector3.up * 3f, 50, 1.5f, 4f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.RimeWall));
                    break;
                case LichMoment.WallsRaised:
                    OnWallsRaised();
                    Glints(HandsAt(), 24, 0.5f, 3.5f);
                    _onShake?.Invoke(at, FeedbackRules.ShakeTier.Small);
                    break;
                case LichMoment.TornadoEnded:
                    TornadoEnded(at);
                    break;
                case LichMoment.TornadoSpawned:
                    TornadoSpawned(at);
                    Glints(HandsAt(), 24, 0.5f, 3.5f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.FrostTornado));
                    break;
                case LichMoment.SpiralStarted:
                    Glints(HandsAt(), 24, 0.5f, 3.5f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.RimeSpiral));
                    break;
                case LichMoment.TraceStarted:
                    Glints(HandsAt(), 24, 0.5f, 3.5f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.RimeTrace));
                    break;
                case LichMoment.StandStarted:
                    Mist(transform.position, 14, 1.2f, 2.2f);
                    Glints(HandsAt(), 24, 0.5f, 3.5f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.RimeStand));
                    break;
                case LichMoment.StandFailed:
                    _domeFlashAt = Time.time;
                    Glints(HandsAt(), 30, 0.5f, 4f);
                    _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.RimeStand));
                    break;
                case LichMoment.ChainLaunched:
                    Glints(HandsAt(), 24, 0.5f, 3.5f);
                    break;
                case LichMoment.ChainJumped:
                    ChainJumped(at);
                    break;
                case LichMoment.ChainHit:
                    ChainHit(at);
                    break;
                case LichMoment.ChainEnded:
                    ChainEnded(at);
                    break;
            }
        }

        /// <summary>
        /// Treats the centrelines of all shattered patches as one continuous path and spreads a
        /// capped number of spikes and impact bursts along it. Leftover distance is carried from
        /// one patch into the next, so spacing does not restart at each patch boundary. Returns at
        /// once when there is no frost helper or nothing was shattered.
        /// </summary>
        private void Erupt()
        {
            if (_frost == null || !_frost.TryShattered(out IReadOnlyList<FrostPatch> patches)) return;

            float total = 0f;
            for (int i = 0; i < patches.Count; i++)
            {
                FrostPatch patch = patches[i];
                total += Centreline(in patch, out _, out _);
            }
            // Zero-length patches would leave total at 0. The floor keeps it positive, so both
            // steps below fall back to their minimum spacing.
            if (total <= 0f) total = 0.01f;

            // The spacing is the larger of the fixed minimum and an even share of the path. For
            // example, a total of 12 split over 8 spikes gives 1.5. When the minimum wins, the
            // path ends before the cap is reached, so fewer spikes are placed.
            float spikeStep = Mathf.Max(EruptSpacing, total / EruptSpikes);
            float burstStep = Mathf.Max(EruptBurstEvery, total / EruptBursts);
            OneShotEffect impact = _fx != null ? _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Heavy) : null;
            // Both carries start at half a step, so the first item sits half a step in and the
            // items are centred along the path.
            float burstCarry = burstStep * 0.5f;
            float spikeCarry = spikeStep * 0.5f;
            int spikes = 0;
            int bursts = 0;

            for (int i = 0; i < patches.Count; i++)
            {
                FrostPatch patch = patches[i];
                float length = Centreline(in patch, out Vec2 from, out Vec2 to);
                Capsule blast = LichFrost.Blast(ref patch);
                // The unit direction of the segment. A degenerate patch falls back to +X so that
                // the perpendicular stays defined.
                Vec2 along = length > 0.0001f
                    ? (to - from) * SimScalar.FromSingle(1f / length)
                    : new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f));
                Vec2 across = new Vec2(-along.Y, along.X);

                // The spikes counter is shared across all patches. Placement stops when the carry
                // runs past this segment or the cap is reached.
                for (; spikeCarry <= length && spikes < EruptSpikes; spikes++)
                {
                    // Jitters each spike by up to 30% of a step either way, clamped so it stays on
                    // the segment.
                    float distance = Mathf.Clamp(spikeCarry + spikeStep * Random.Range(-0.3f, 0.3f), 0f, length);
                    float side = Random.Range(-1f, 1f);
                    // Offsets sideways by up to 70% of the blast radius, on the side picked above.
                    Vec2 spikeAt = from + along * SimScalar.FromSingle(distance) + across * SimScalar.FromSingle(side * (float)blast.Radius * 0.7f);
                    // Tilts the spike outward toward the side it sits on, in addition to pointing
                    // up.
                    Vector3 lean = SimSpace.ToWorld(across * SimScalar.FromSingle(side), 0f) * 0.6f + Vector3.up;
                    AddSpike(spikeAt, Random.Range(1.4f, 2.1f), lean, Random.Range(0.55f, 0.7f), false, true, StrikeRiseSeconds, StrikeSpikeWidth, StrikeSpikeFlash);
                    spikeCarry += spikeStep;
                }
                // Converts the carry into the distance still owed into the next patch. For
                // example, with length 3, step 1.5 and a start carry of 0.75, spikes land at 0.75
                // and 2.25. The carry ends at 3.75, which becomes 0.75 into the next patch.
                spikeCarry -= length;

                // Bursts count distance the other way: the carry grows by the segment length, and
                // one burst is emitted each time it reaches burstStep.
                burstCarry += length;
                while (burstCarry >= burstStep && bursts < EruptBursts)
                {
                    bursts++;
                    burstCarry -= burstStep;
                    // Places the burst at the point where the step was crossed, measured back from
                    // the segment end by the leftover carry. For example, with burstStep 2, the
                    // carry starts at 1, and a 3-long segment raises it to 4. The loop emits at 1
                    // from the start (carry 2 left), then at the end (carry 0).
                    Vec2 burstAt = length > 0.0001f ? to - along * SimScalar.FromSingle(Mathf.Min(length, burstCarry)) : from;
                    if (impact != null)
                    {
                        OneShotEffect effect = Instantiate(impact, SimSpace.ToWorld(burstAt, 0.3f), Quaternion.identity);
                        _attackVfx.Own(effect.gameObject);
                        WardenStrikes.ScaleParticles(effect.gameObject, 1.05f);
                    }
                    Glints(SimSpace.ToWorld(burstAt, 0.5f), 18, (float)(blast.Radius * SimScalar.FromRaw(3435973888L)), 4.5f);
                    Mist(SimSpace.ToWorld(burstAt, 0.2f), 6, (float)(blast.Radius * SimScalar.FromRaw(3006477056L)), 1.2f);
                }
            }
        }

        /// <summary>
        /// For a box, the line runs from A−B to A+B, centred on A and twice B's length. Other
        /// shapes use A and B directly as endpoints. Returns the line's length.
        /// </summary>
        private static float Centreline(in FrostPatch patch, out Vec2 from, out Vec2 to)
        {
            if (patch.Shape == FrostShape.Box)
            {
                from = patch.A - patch.B;
                to = patch.A + patch.B;
            }
            else
            {
                from = patch.A;
                to = patch.B;
            }
            return (float)Vec2.Distance(from, to);
        }

        /// <summary>
        /// Effects for a single shattered patch. A missing _fx skips everything, including glints
        /// and spikes. Sizes scale with radius: the effect scale is clamped to 1.2–3.6, and glints
        /// number 24 per unit of radius. The spike ring holds radius×3.5 spikes, clamped to 5–14,
        /// so radius 2 gives 7 and radius 5 gives 18, clamped to 14.
        /// </summary>
        public void OnPatchShattered(Vec2 at, float radius)
        {
            if (_dead || _fx == null) return;

            OneShotEffect impact = _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Heavy);
            if (impact != null)
            {
                OneShotEffect effect = Instantiate(impact, SimSpace.ToWorld(at, 0.3f), Quaternion.identity);
                _attackVfx.Own(effect.gameObject);
                WardenStrikes.ScaleParticles(effect.gameObject, Mathf.Clamp(radius * 0.9f, 1.2f, 3.6f));
            }
            Glints(SimSpace.ToWorld(at, 0.4f), Mathf.RoundToInt(24f * radius), radius * 0.8f, 5f);
            RingOfSpikes(at, radius * 0.85f, Mathf.Clamp(Mathf.RoundToInt(radius * 3.5f), 5, 14), 0.9f, 0.55f);
        }

        /// <summary>
        /// Only shakes the camera, and only while a loop is bound and the world still has a boss.
        /// </summary>
        public void OnWindowTick(Vec2 at, int index)
        {
            if (_loop is null || _loop.EventWorld.Boss is null) return;
            _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.AbsoluteWinter));
        }

        /// <summary>
        /// Runs once. It records the time, floor point, height and sim position that the death
        /// animation starts from. The live sim position is preferred, with the transform converted
        /// to sim space as the fallback.
        /// </summary>
        public void Die()
        {
            if (_dead) return;
            _dead = true;
            _deadAt = Time.time;
            _deadFloor = new Vector3(transform.position.x, 0f, transform.position.z);
            _deadY = transform.position.y;
            EnemyState body = _loop?.EventWorld.FindEnemy(EnemyId);
            _deadSim = body != null ? body.Position : SimSpace.ToSim(transform.position);
            // After this, Draw stops drawing frost and goes straight to the death animation each
            // frame.
            ClearCombatPresentation();
        }

        /// <summary>
        /// Empties every combat effect and marker and lifts the dazed flag. Helpers are cleared
        /// here rather than destroyed, so the view can keep drawing.
        /// </summary>
        internal void ClearCombatPresentation()
        {
            _attackVfx.Clear();
            ClearAttackResidue();
            _tele?.Clear();
            _winter?.Clear();
            _guide?.Clear();
            ClearMoves();
            EndWinterShadows();
            if (_enemy != null) _enemy.Dazed = false;
        }

        /// <summary>
        /// Pooled spikes and fragments are deactivated and their lists emptied, and every wall slot
        /// is hidden. Every particle system under this object, inactive ones included, is stopped
        /// and wiped.
        /// </summary>
        private void ClearAttackResidue()
        {
            _frost?.Clear();
            foreach (Spike spike in _spikes)
            {
                if (spike.T != null) spike.T.gameObject.SetActive(false);
            }
            _spikes.Clear();
            foreach (Fragment fragment in _fragments)
            {
                if (fragment.T != null) fragment.T.gameObject.SetActive(false);
            }
            _fragments.Clear();
            foreach (WallSlot slot in _wallSlots)
            {
                Hide(slot);
            }
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Callbacks are dropped first so nothing raised during teardown reaches listeners.
        /// _discarded makes Draw return immediately, because Unity only destroys the object at the
        /// end of the frame.
        /// </summary>
        public void Discard()
        {
            _onImpact = null;
            _onShake = null;
            _discarded = true;
            _attackVfx.Clear();
            ClearAttackResidue();
            Destroy(gameObject);
        }

        /// <summary>
        /// Destroys the helpers, the meshes generated per piece, the crystal objects and the shapes
        /// object that this view owns.
        /// </summary>
        private void OnDestroy()
        {
            _attackVfx.Clear();
            _tele?.Destroy();
            _winter?.Destroy();
            _guide?.Destroy();
            DestroyWinterShadows();
            DestroyWalls();
            _frost?.Destroy();
            foreach (Piece piece in _pieces)
            {
                if (piece.Mesh != null) Destroy(piece.Mesh);
            }
            if (_crystals != null)
            {
                foreach (Renderer crystal in _crystals)
                {
                    if (crystal != null) Destroy(crystal.gameObject);
                }
            }
            if (_shapes != null) Destroy(_shapes.gameObject);
        }

        private void LateUpdate()
        {
            Draw();
        }

        /// <summary>
        /// Spikes, fragments and sinking walls keep animating after death. Only the live boss path
        /// below needs a matching boss record.
        /// </summary>
        private void Draw()
        {
            if (_loop is null || _discarded) return;

            float dt = Time.deltaTime;
            DrawSpikes();
            DrawFragments(dt);
            SinkWalls();
            if (!_dead) _frost?.Draw(_loop.EventWorld, _loop.VisualTick);
            if (_dead)
            {
                DrawDeath(dt, Time.time - _born);
                return;
            }

            SimWorld world = _loop.EventWorld;
            BossState boss = world.Boss;
            EnemyState body = world.FindEnemy(EnemyId);
            // While the world's boss is missing or belongs to another enemy, everything is cleared
            // again each frame, with the same steps as ClearCombatPresentation.
            if (body == null || boss == null || boss.EnemyId != EnemyId)
            {
                _attackVfx.Clear();
                ClearAttackResidue();
                _tele.Clear();
                _winter.Clear();
                _guide.Clear();
                ClearMoves();
                EndWinterShadows();
                if (_enemy != null) _enemy.Dazed = false;
                return;
            }

            // All timing comes from the sim's warning tick, not wall-clock time, so animation
            // stays in step with the simulation. time is that tick expressed in seconds.
            float tick = _loop.WarningTick;
            int tier = WardenRules.BossTier(boss.Encounter);
            AiState ai = boss.Ai;
            StateId id = ai.State;
            float phase = StateClock.Phase(in ai, tick);
            float since = StateClock.Since(in ai, tick);
            float seconds = StateClock.Seconds(in ai);
            float time = tick * (float)Tuning.TickSeconds;
            LichState lich = boss.Lich;

            // A spiral needs the RimeSpiral attack, a non-zero spin sign and a start direction
            // that is not near zero.
            bool spiral = id.Attack == AiAttack.RimeSpiral && lich.SpinSign != 0 && lich.SpinStart.LengthSquared > SimScalar.FromRaw(4294L);
            if (spiral && id.Stage == AiStage.Active)
            {
                // In the Active stage, facing is set directly: the spin start direction is rotated
                // by the signed turn for the current tick.
                float turn = lich.SpinSign * LichLook.SpiralTurn(ai.StateStartTick, tier, tick);
                transform.rotation = ViewMotion.Facing(Rotate(lich.SpinStart.Normalized(), turn), transform.rotation);
            }
            else
            {
                // Otherwise facing eases toward the sim facing, three times faster during the Turn
                // stage.
                Quaternion facing = ViewMotion.Turn(transform.rotation, ViewMotion.Facing(boss.Facing, transform.rotation), id.Stage == AiStage.Turn ? 30f : 10f, dt);
                float left = seconds - since;
                // In the last 0.35 s of a spiral wind-up, facing is blended toward the spin start
                // with smoothstep k²(3−2k). With 0.175 s left, k is 0.5 and the weight is 0.5; at
                // 0 s the weight is 1, so Active starts without a snap.
                if (spiral && id.Stage == AiStage.WindUp && left < 0.35f)
                {
                    float k = Mathf.Clamp01(1f - left / 0.35f);
                    facing = Quaternion.Slerp(facing, ViewMotion.Facing(lich.SpinStart, facing), k * k * (3f - 2f * k));
                }
                transform.rotation = facing;
            }

            bool dazed = id.Stage == AiStage.Dazed;
            bool inRift = boss.InRift;
            // The first frame seeds sink, presence, phase and rift state from the current sim
            // state. A view created mid-fight therefore neither fades in from defaults nor fires
            // edge effects.
            if (!_settled)
            {
                _settled = true;
                _sunk = SettledSink(id, since, inRift, boss.OpeningIntro);
                _presence = LichLook.Presence(in ai, tick);
                _phaseSeen = boss.Phase;
                _wasInRift = inRift;
            }
            Edges(boss, inRift);
            // The sink eases toward 1 over SinkSeconds in the rift, and back toward 0 over the
            // boss emerge time.
            _sunk = Mathf.MoveTowards(_sunk, inRift ? 1f : 0f, dt / (inRift ? SinkSeconds : (float)Tuning.BossEmergeSeconds));
            if (_enemy != null) _enemy.Dazed = dazed;

            Vec2 centre = _loop.Interpolated(body.Id, body.Position);
            MeasureGlide(boss, id, centre, dt);
            Entered(boss, body, in ai, since);

            bool windup = id.Stage == AiStage.WindUp && id.Attack != AiAttack.None;
            // When the simulation runs elsewhere, the start of a telegraph is inferred from a new
            // wind-up start tick, which fires OnTelegraphStarted once per wind-up.
            if (!_loop.OwnsSimulation && windup && _confirmedWindStart != ai.StateStartTick)
            {
                _confirmedWindStart = ai.StateStartTick;
                OnTelegraphStarted();
            }

            float introSince = LichLook.IntroSince(in ai, boss.OpeningIntro, tick);
            bool intro = introSince >= 0f;
            LichLook.Pose target;
            if (intro)
            {
                target = LichLook.IntroPose(introSince, time);
                IntroBeats(boss, body, introSince);
            }
            else
            {
                var inputs = new LichLook.Inputs
                {
                    State = id,
                    Phase = phase,
                    Since = since,
                    Seconds = seconds,
                    Glide = _glide,
                    Time = time,
                    Conduct = _conduct,
                };
                target = LichLook.For(in inputs);
            }

            // Each casting state instance, keyed by state and start tick, snapshots its starting
            // pose once. CastEntry then moves from that pose to the target by phase.
            bool casting = !intro && (windup || id.Stage == AiStage.Fuse || id.Stage == AiStage.Gathering);
            if (casting)
            {
                if (_castEntryTick != ai.StateStartTick || !_castEntryState.Equals(id))
                {
                    // Uses the current pose when one exists, so the cast starts from where the
                    // body actually is.
                    _castEntry = _poseSeeded ? _pose : target;
                    _castEntryState = id;
                    _castEntryTick = ai.StateStartTick;
                }
                target = LichLook.CastEntry(in _castEntry, in target, phase, seconds);
            }

            // The pose is set outright on the first frame, in the intro and while casting.
            // Otherwise it follows the target by exponential smoothing at rate 8, independent of
            // frame rate: at 60 fps each frame closes about 12.5% of the gap.
            if (!_poseSeeded || intro || casting)
            {
                _pose = target;
                _poseSeeded = true;
            }
            else
            {
                _pose = LichLook.Blend(in _pose, in target, 1f - Mathf.Exp(-8f * dt));
            }

            // _conduct eases toward 1 over 0.3 s while a tornado is alive, and back to 0 when it
            // is gone.
            _conduct = Mathf.MoveTowards(_conduct, boss.Lich.TornadoAlive ? 1f : 0f, dt / 0.3f);
            _presence = Mathf.MoveTowards(_presence, LichLook.Presence(in ai, tick), dt * 8f);
            // The larger of the smoothed rift sink and the intro's own sink applies.
            float sink = Mathf.Max(Mathf.SmoothStep(0f, 1f, _sunk), intro ? LichLook.IntroSunk(introSince) : 0f);
            // Visible amount is smoothed presence times one minus smoothed sink. For example,
            // presence 1 with sink 0.5 gives 0.5.
            float shown = Mathf.SmoothStep(0f, 1f, _presence) * (1f - Mathf.SmoothStep(0f, 1f, sink));
            Presence = shown;

            // The idle bob has a 3.1 s period and 0.14 amplitude, damped by up to 60% while
            // gliding.
            float bob = Mathf.Sin(time * Mathf.PI * 2f / 3.1f) * 0.14f * (1f - 0.6f * _glide);
            Vector3 position = transform.position;
            // Height is 0.55 plus the bob, lowered by the pose's own sink, up to 6 for a full sink
            // and up to 0.8 when presence is gone.
            position.y = 0.55f + bob - _pose.Sink - sink * 6f - (1f - _presence) * 0.8f;
            transform.position = position;

            if (_model != null)
            {
                // As presence falls, the model narrows to 25% width and stretches to 125% height.
                // It is hidden below 0.04 presence or once almost fully sunk.
                float girth = Mathf.Lerp(0.25f, 1f, Mathf.SmoothStep(0f, 1f, _presence));
                _model.localScale = Vector3.Scale(_baseScale, new Vector3(girth, Mathf.Lerp(1.25f, 1f, _presence), girth));
                _model.gameObject.SetActive(_presence > 0.04f && sink < 0.995f);
            }

            float burst = intro ? LichLook.IntroBurst(introSince) : 0f;
            PoseRig(in _pose);
            Glow(boss, _pose.Frost + 1.5f * burst, shown, time);
            Orbit(boss, body, id, phase, since, seconds, tier, tick, time, dt, shown, intro ? introSince : -1f);
            Particles(shown, _pose.Frost, inRift);
            Wake(boss, centre, shown, inRift);
            DrawShadow(centre, body, shown);

            // TrackWalls runs before the telegraph because its sinking result feeds the
            // telegraph's fade.
            bool wallsSinking = TrackWalls(boss, id, tick, time, dt);
            bool walls = !inRift && id == new StateId(AiAttack.RimeWall, AiStage.Fuse);
            _live.Clear();
            // Seconds left in the state are only measured during a wind-up or wall fuse; otherwise
            // a fixed 1 is passed.
            float remaining = windup || walls ? (ai.StateEndTick - tick) * (float)Tuning.TickSeconds : 1f;
            if (!inRift && windup) Describe(boss, id, body, centre, tier, _live);
            if (walls) WallBands(boss, _live);
            // Progress follows the phase during a wind-up or wall fuse and shows full otherwise.
            // The telegraph fades once a cancel was seen outside a wind-up, or while walls are
            // sinking.
            _tele.Telegraph(_live, EnemyLook.TelegraphColour, windup || walls ? phase : 1f, remaining, (_cancelSeen && !windup) || wallsSinking, (int)id.Attack);

            // Ground moves paint only outside the rift. In the rift, the stand marker is cleared
            // and the tornado is drawn instead.
            _guide.BeginPaint();
            if (!inRift)
            {
                Moves(world, boss, id, body, centre, tier, phase, windup, dt);
            }
            else
            {
                ClearStand();
                Tornado(world, boss, _loop.Alpha, time, dt);
            }
            _guide.EndPaint();

            Winter(boss, id, tick);
        }

        private static float SettledSink(StateId id, float since, bool inRift, bool opening)
        {
            // Only SeatStep, rift and a non-opening Emerging start partly sunk; an opening Emerging
            // starts fully shown because the intro drives the sink itself.
            if (id.Stage == AiStage.SeatStep) return Mathf.Clamp01(since / SinkSeconds);
            if (inRift) return 1f;
            // For example, halfway through the emerge time the view starts half sunk.
            if (id.Stage == AiStage.Emerging && !opening) return 1f - Mathf.Clamp01(since / (float)Tuning.BossEmergeSeconds);
            return 0f;
        }

        /// <summary>
        /// One-shot mist on entering or leaving the rift, and glints on a phase change. Draw's
        /// first-frame seeding keeps both from firing on creation.
        /// </summary>
        private void Edges(BossState state, bool inRift)
        {
            if (inRift != _wasInRift)
            {
                _wasInRift = inRift;
                Mist(transform.position + Vector3.up * 0.6f, 50, 1.6f, 2.2f);
            }
            if (state.Phase != _phaseSeen)
            {
                _phaseSeen = state.Phase;
                Glints(transform.position + Vector3.up * 2.5f, 40, 1.5f, 3f);
            }
        }

        /// <summary>
        /// Glide is the share of LichGlideSpeed actually covered per frame. It is measured only in
        /// non-attack Idle or Chase with the sim's gliding flag set. Speeds above a fixed multiple
        /// of the glide speed are ignored and leave the target at 0. Moves under 1 unit add to the
        /// wake distance, and larger jumps add nothing. The first call only records the centre.
        /// </summary>
        private void MeasureGlide(BossState state, StateId id, Vec2 centre, float dt)
        {
            float target = 0f;
            bool gliding = id.Attack == AiAttack.None && (id.Stage == AiStage.Idle || id.Stage == AiStage.Chase) && state.Lich.Gliding;
            if (_hadCentre && dt > 0.0001f && gliding)
            {
                float speed = (float)Vec2.Distance(centre, _lastCentre) / dt;
                if (speed < (float)(Tuning.LichGlideSpeed * SimScalar.FromRaw(12884901888L)))
                    target = Mathf.Clamp01(speed / (float)Tuning.LichGlideSpeed);
            }
            if (_hadCentre && gliding)
            {
                float step = (float)Vec2.Distance(centre, _lastCentre);
                _wakeCarry += step < 1f ? step : 0f;
            }
            _lastCentre = centre;
            _hadCentre = true;
            _glide = Mathf.MoveTowards(_glide, target, dt * GlideEase);
        }

        /// <summary>
        /// Turns accumulated glide distance into whole puffs and keeps the fraction. With
        /// WakePerMetre at 4, a distance of 0.7 gives 2 puffs and keeps 0.2. The distance is
        /// drained even when nothing is drawn, so it cannot pile up while hidden. At most 12 puffs
        /// are emitted per frame.
        /// </summary>
        private void Wake(BossState state, Vec2 centre, float shown, bool inRift)
        {
            int puffs = Mathf.FloorToInt(_wakeCarry * WakePerMetre);
            _wakeCarry -= puffs / WakePerMetre;
            if (puffs <= 0 || _glide < 0.15f || shown < 0.5f || inRift || _burst == null) return;

            // Puffs start 0.9 behind the facing direction, never below the origin height, and
            // drift backward and up.
            Vector3 back = -SimSpace.ToWorld(state.Facing, 0f).normalized;
            Vector3 origin = SimSpace.ToWorld(centre, 0.35f) + back * 0.9f;
            var emit = default(ParticleSystem.EmitParams);
            for (int i = 0; i < Mathf.Min(puffs, 12); i++)
            {
                Vector3 jitter = Random.insideUnitSphere;
                emit.position = origin + new Vector3(jitter.x * 0.9f, Mathf.Abs(jitter.y) * 0.35f, jitter.z * 0.9f);
                emit.velocity = back * Random.Range(0.4f, 1.1f) + new Vector3(jitter.x * 0.4f, 0.25f + Mathf.Abs(jitter.y) * 0.3f, jitter.z * 0.4f);
                _burst.Emit(emit, 1);
            }
            if (Random.value < 0.35f * _glide)
            {
                Glints(origin + Vector3.up * 0.3f, 2, 0.6f, 0.8f);
            }
        }

        /// <summary>
        /// Reacts once per state instance, keyed by state and start tick. The first observation,
        /// and any state noticed more than EnterLate seconds in, are only recorded, so joining
        /// mid-state replays nothing. The volley check can fire together with one of the later
        /// cases, and those later cases are exclusive, in order.
        /// </summary>
        private void Entered(BossState state, EnemyState body, in AiState ai, float since)
        {
            StateId current = ai.State;
            if (current == _stateSeen && ai.StateStartTick == _stateStartSeen) return;

            StateId previous = _stateSeen;
            bool first = _stateStartSeen == int.MinValue;
            _stateSeen = current;
            _stateStartSeen = ai.StateStartTick;
            if (first || since > EnterLate) return;

            Vec2 at = body.Position;
            if (LichLook.ReleasesVolley(previous, current))
            {
                Glints(HandsAt(), 40, 0.5f, 6f);
                _onShake?.Invoke(at, LichLook.ShakeOf(AiAttack.IceSpearVolley));
            }

            if (current.Attack == AiAttack.PillarWeb && current.Stage == AiStage.Active)
            {
                Glints(HandsAt(), 50, 1.2f, 5f);
                return;
            }
            if (current.Attack == AiAttack.RimeWall && current.Stage == AiStage.Fuse)
            {
                Glints(HandsAt(), 30, 0.6f, 3f);
                return;
            }
            if (current.Stage == AiStage.Dazed && previous.Stage != AiStage.Dazed)
            {
                OneShotEffect impact = _fx != null ? _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Heavy) : null;
                if (impact != null)
                {
                    OneShotEffect effect = Instantiate(impact, SimSpace.ToWorld(at, 2.6f), Quaternion.identity);
                    _attackVfx.Own(effect.gameObject);
                    WardenStrikes.ScaleParticles(effect.gameObject, 2.2f);
                }
                Glints(SimSpace.ToWorld(at, 2.6f), 90, 1.8f, 6f);
                Mist(SimSpace.ToWorld(at, 0.5f), 40, 1.6f, 1.8f);
                _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 1f);
                return;
            }
            // Leaving Dazed straight into Recovery plays no mist.
            if (previous.Stage == AiStage.Dazed && current.Stage != AiStage.Dazed && current.Stage != AiStage.Recovery)
            {
                Mist(SimSpace.ToWorld(at, 0.5f), 30, 1.4f, 2.4f);
                return;
            }
            if (current.Attack == AiAttack.AbsoluteWinter && current.Stage == AiStage.Gathering)
            {
                Mist(SimSpace.ToWorld(at, 0.6f), 40, 2f, 2.5f);
            }
        }

        /// <summary>
        /// The midpoint of the two hands. If either hand is missing, a point 2.5 above the body is
        /// used.
        /// </summary>
        private Vector3 HandsAt()
        {
            if (_handR != null && _handL != null) return (_handR.position + _handL.position) * 0.5f;
            return transform.position + Vector3.up * 2.5f;
        }

        /// <summary>
        /// On the first call, beats already more than 0.25 s past are skipped without effects. Each
        /// later beat fires once when reached, and a beat found over 0.25 s late is passed
        /// silently. Beat 0 plays mist and glints, beat 1 plays mist, and every later index plays
        /// the heavy impact with spikes, flash and a Heavy shake.
        /// </summary>
        private void IntroBeats(BossState state, EnemyState body, float since)
        {
            if (_introBeat < 0)
            {
                _introBeat = 0;
                while (_introBeat < IntroBeatAt.Length && since > IntroBeatAt[_introBeat] + 0.25f)
                {
                    _introBeat++;
                }
            }

            while (_introBeat < IntroBeatAt.Length && since >= IntroBeatAt[_introBeat])
            {
                bool late = since > IntroBeatAt[_introBeat] + 0.25f;
                int beat = _introBeat++;
                if (late) continue;

                Vec2 at = body.Position;
                switch (beat)
                {
                    case 0:
                        Mist(SimSpace.ToWorld(at, 0.3f), 70, 1.8f, 2.6f);
                        Glints(SimSpace.ToWorld(at, 0.5f), 40, 1.4f, 3f);
                        break;
                    case 1:
                        Mist(SimSpace.ToWorld(at, 0.6f), 40, 2.2f, 1.6f);
                        break;
                    default:
                        OneShotEffect impact = _fx != null ? _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Heavy) : null;
                        if (impact != null)
                        {
                            OneShotEffect effect = Instantiate(impact, SimSpace.ToWorld(at, 2.8f), Quaternion.identity);
                            _attackVfx.Own(effect.gameObject);
                            WardenStrikes.ScaleParticles(effect.gameObject, 2.6f);
                        }
                        RingOfSpikes(at, 3.4f, 14, 1.3f, 0.9f);
                        Mist(SimSpace.ToWorld(at, 0.3f), 90, 3.2f, 3.4f);
                        Glints(SimSpace.ToWorld(at, 2.6f), 120, 2f, 7f);
                        _pulseAt = Time.time;
                        _hitAt = Time.time;
                        _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 1f);
                        _onShake?.Invoke(at, FeedbackRules.ShakeTier.Heavy);
                        break;
                }
            }
        }
    }
}
