namespace Conflux.Presentation {
    using Conflux.Game;
    using Conflux.Sim;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;

    using static Conflux.Sim.Tuning;

    public sealed partial class WardenStrikes
    {
        /// <summary>
        /// Shader property ids are looked up once and reused for every meteor shadow update.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private static readonly int SizeId = Shader.PropertyToID("_Size");

        /// <summary>Where a boulder falls from, relative to its mark: up, and off to one side,
        /// so it is seen travelling.</summary>
        private static readonly Vector3 FallFrom = new Vector3(-2.8f, 10.0f, 1.4f);

        /// <summary>
        /// Width of the ground scorch each storm lane leaves, matching the sim's lane width.
        /// </summary>
        private static readonly float LaneWidth = (float)Tuning.ArcLineWidth;

        /// <summary>Distances from the Warden at which each slam sweep column puffs.</summary>
        private static readonly float[] SweepRings = { 2.8f, 5f, 7.2f, 9.6f, 12f, 14.2f };

        /// <summary>
        /// Sets the arena wall used to clip flames and spears; points farther than radius from
        /// centre are skipped.
        /// </summary>
        public void Wall(Vec2 centre, float radius)
        {
            _wallCentre = centre;
            _wallRadius = radius;
        }

        private bool InsideWall(Vec2 point) =>
            (float)Vec2.Distance(point, _wallCentre) <= _wallRadius;

        /// <summary>
        /// Called each frame of a wind-up. Meteors are made only for a meteor shower and are
        /// matched one-to-one with the marks.
        /// </summary>
        public void Winding(WardenState s, EnemyState body, int tick, float alpha, Vec2 wallCentre, float wallRadius)
        {
            _wallCentre = wallCentre;
            _wallRadius = wallRadius;
            // A new attack or a new wind-up replaces the previous one's meteors, so none are left behind.
            if (s.Attack != _attack || s.Ai.StateEndTick != _windEnd)
            {
                Cancelled();
                _attack = s.Attack;
                _windEnd = s.Ai.StateEndTick;
            }

            // Marks, position and radius are refreshed every frame, so Resolved uses the values
            // from the last wind-up frame.
            _marks.Clear();
            _marks.AddRange(s.Marks);
            _at = body.Position;
            _radius = (float)body.Radius;
            _encounter = s.Encounter;
            if (_attack != WardenAttack.EmberRain)
            {
                return;
            }

            // Seconds to the end of the wind-up, using the fractional tick so falls move smoothly
            // between ticks.
            var left = WardenLook.SecondsLeft(in s.Ai, tick + alpha);
            // Meteors are only ever added here; marks appearing later in the wind-up get their own
            // meteor, and each keeps the index it was made at for its stagger.
            while (_meteors.Count < _marks.Count)
            {
                _meteors.Add(MakeMeteor(_marks[_meteors.Count], _meteors.Count));
            }

            for (int i = 0; i < _meteors.Count; i++)
            {
                FallMeteor(_meteors[i], left);
            }
        }

        /// <summary>
        /// Draws the landing of the attack last wound up, then forgets it so a second call draws
        /// nothing.
        /// </summary>
        public void Resolved(Vec2 facing, Vec2 aim)
        {
            switch (_attack)
            {
                case WardenAttack.EmberRain:
                    // A shower shakes once, at its first mark, rather than once per meteor.
                    if (_marks.Count > 0)
                    {
                        Shake?.Invoke(_marks[0], WardenLook.ShakeOf(WardenAttack.EmberRain));
                    }
                    foreach (var meteor in _meteors)
                    {
                        LandMeteor(meteor);
                    }
                    // Landed meteors are handed to their own running effect, so the list only
                    // drops references; it must not release them as well.
                    _meteors.Clear();
                    break;
                case WardenAttack.ArcLines:
                {
                    Shake?.Invoke(_at, WardenLook.ShakeOf(WardenAttack.ArcLines));
                    // Several single lanes, evenly spread around the Warden, the first along the aim.
                    int lines = WardenRules.ArcLineCount(_encounter);
                    for (int i = 0; i < lines; i++)
                    {
                        // With 3 lines the lanes are 0, 120 and 240 degrees from the aim.
                        var dir = Rotate(aim, i * (360f / lines));
                        // Each lane starts at the Warden's edge, not its centre, and is clipped to
                        // the arena wall.
                        var fromPoint = _at + dir * SimScalar.FromSingle(_radius);
                        ArcLane(fromPoint, WardenLook.ArcLaneEnd(fromPoint, dir,
                            _at + dir * Tuning.ArcLineLength, _wallCentre, _wallRadius));
                    }

                    break;
                }
                case WardenAttack.ConfluxNova:
                    Shake?.Invoke(_at, WardenLook.ShakeOf(WardenAttack.ConfluxNova));
                    break;
                case WardenAttack.FlameSweep:
                    Shake?.Invoke(_at, WardenLook.ShakeOf(WardenAttack.FlameSweep));
                    FlameSweep(_at, facing);
                    break;
            }

            // Clearing the attack keeps a later Winding frame from rebuilding meteors for a
            // wind-up already resolved.
            _attack = WardenAttack.None;
            _windEnd = 0;
        }

        /// <summary>
        /// Drops everything: pending meteors, every owned effect, standing spears and thunder
        /// state.
        /// </summary>
        public void Clear()
        {
            Cancelled();
            _visuals.Clear();
            _spikes.Clear();
            _nextRow = -1f;
            _ringEndedAt = -1f;
            _thunderStart = -1;
            _thunderMarks.Clear();
        }

        /// <summary>
        /// Also forgets the current attack, so the next Winding starts a fresh set.
        /// </summary>
        public void Cancelled()
        {
            foreach (var meteor in _meteors)
            {
                // Through the same terminal path a spent meteor uses, or the falling shapes leak on
                // every cancellation.
                if (meteor.Root != null)
                {
                    ReleaseMeteor(meteor.Root);
                }
            }

            _meteors.Clear();
            _attack = WardenAttack.None;
            _windEnd = 0;
        }

        /// <summary>Removes a spent shape. `SetActive(false)` is the TERMINAL step and is
        /// explicit, because `Destroy` alone is deferred -- the object would keep updating for
        /// the rest of the frame.</summary>
        private static void ReleaseMeteor(GameObject root)
        {
            // Deactivated first because Destroy only takes effect at the end of the frame.
            root.SetActive(false);
            // Outside play mode Destroy is not allowed, so the immediate form is used there.
            if (Application.isPlaying)
            {
                Object.Destroy(root);
            }
            else
            {
                Object.DestroyImmediate(root);
            }
        }

        private Meteor MakeMeteor(Vec2 mark, int index)
        {
            // Index 0 to 5 give fall times of 0.62, 0.67, 0.80, 0.59, 0.71 and 0.75 seconds,
            // repeating every six.
            var meteor = new Meteor
            {
                // Not one fall time everywhere -- a shower that lands all at once reads as a curtain.
                Fall = FallSeconds + 0.09f * (index % 3) - 0.04f * (index % 2),
                Block = new MaterialPropertyBlock(),
            };
            // Fire's meteor prefab is the shape of the boulder.
            var shape = _fx != null ? _fx.ElementalView(Element.Fire, EffectLook.ElementView.Meteor) : null;
            // Without the prefab the meteor has no Root; falling and landing then do nothing for
            // it.
            if (shape == null)
            {
                return meteor;
            }

            // Placed on its mark just above the ground; the root stays there and only the rock
            // moves.
            var root = _visuals.Own(Inert(shape, SimSpace.ToWorld(mark, 0.04f), Quaternion.identity));
            root.name = "WardenMeteor";
            meteor.Root = root;
            var t = root.transform;
            meteor.Rock = t.Find("Rock");
            meteor.Stone = meteor.Rock != null ? meteor.Rock.Find("Stone") : null;
            meteor.Shadow = t.Find("Shadow")?.GetComponent<Renderer>();
            meteor.Blast = t.Find("Blast")?.GetComponent<ParticleSystem>();
            meteor.Light = root.GetComponent<Light>();
            // The prefab's own footprint is not used: the shadow is this meteor's telegraph.
            if (t.Find("Footprint") is { } stood)
            {
                stood.gameObject.SetActive(false);
            }

            // The meteor's blast is an IMPACT: its size scales RADIUS, never speed
            if (meteor.Blast != null)
            {
                // The whole blast is scaled first, then the listed children are scaled a second
                // time, so they end at 0.8 times 0.775, 0.62 of their size.
                ScaleParticles(meteor.Blast.gameObject, BlastScale);
                foreach (string child in new[] { "Shockwave", "Crater", "Soot", "Smoulder" })
                {
                    var part = meteor.Blast.transform.Find(child);
                    if (part != null)
                    {
                        ScaleParticles(part.gameObject, 0.775f);
                    }
                }
            }

            // Hidden until its fall begins.
            ShowRock(meteor, false);
            return meteor;
        }

        /// <summary>
        /// Shows or hides the rock's meshes, flames and shadow together; flames are cleared first,
        /// so showing restarts them without old particles.
        /// </summary>
        private static void ShowRock(Meteor meteor, bool shown)
        {
            if (meteor.Rock == null)
            {
                return;
            }

            foreach (var renderer in meteor.Rock.GetComponentsInChildren<MeshRenderer>(true))
            {
                renderer.enabled = shown;
            }

            foreach (var flame in meteor.Rock.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Children are handled by the loop itself, so each system is stopped without its
                // own children.
                flame.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (shown)
                {
                    flame.Play(false);
                }
            }

            if (meteor.Shadow != null)
            {
                meteor.Shadow.enabled = shown;
            }
        }

        private void FallMeteor(Meteor meteor, float secondsLeft)
        {
            if (meteor.Root == null)
            {
                return;
            }

            // through is 0 when the fall starts and 1 when the wind-up ends; a meteor with 0.62s
            // fall and 0.31s left is halfway.
            float through = 1f - secondsLeft / meteor.Fall;
            // Before its own fall begins the meteor is left hidden and untouched.
            if (through < 0f)
            {
                return;
            }

            through = Mathf.Clamp01(through);
            const float rockSize = 1.1520001f;
            var ground = meteor.Root.transform.position;
            // The boulder comes down from FallFrom, speeding up until it sits on its mark.
            var fallen = FallFrom * (1f - 0.5f * (through + through * through));
            // Lifts the rock by half its size so it rests on the ground instead of sinking into
            // it.
            var drop = Vector3.up * (rockSize * 0.5f);

            if (meteor.Rock != null)
            {
                meteor.Rock.position = ground + fallen + drop;
            }

            if (!meteor.Shown)
            {
                meteor.Shown = true;
                ShowRock(meteor, true);
            }

            if (meteor.Stone != null)
            {
                meteor.Stone.localScale = Vector3.one * rockSize;
                // Spin is scaled by frame time, so its rate is the same at any frame rate.
                meteor.Stone.rotation *= Quaternion.Euler(300f * Time.deltaTime, 180f * Time.deltaTime, 0f);
            }

            // The ground circle grows and darkens as the boulder comes down.
            if (meteor.Shadow != null)
            {
                // The diameter grows from 0.56 at the start of the fall to 2.06 on landing.
                float diameter = 1.872f * Mathf.Lerp(0.3f, 1.1f, through);
                meteor.Shadow.transform.localScale = new Vector3(diameter, diameter, 1f);
                // The existing block is read back first, so other properties set on the renderer
                // are kept.
                meteor.Shadow.GetPropertyBlock(meteor.Block);
                meteor.Block.SetColor(ColorId, new Color(0.03f, 0.01f, 0.01f, 0.85f * Mathf.Lerp(0.25f, 1f, through)));
                meteor.Block.SetVector(SizeId, new Vector4(diameter, diameter, 0f, 0f));
                meteor.Shadow.SetPropertyBlock(meteor.Block);
            }
        }

        /// <summary>
        /// The landed meteor is kept alive by its own effect for 6.4s, long enough for the blast to
        /// play out.
        /// </summary>
        private static void LandMeteor(Meteor meteor)
        {
            if (meteor.Root == null)
            {
                return;
            }

            if (meteor.Rock != null)
            {
                foreach (var renderer in meteor.Rock.GetComponentsInChildren<MeshRenderer>(true))
                {
                    renderer.enabled = false;
                }

                // And it must STOP EMITTING as it leaves, or the next frame paints a flame over it.
                foreach (var flame in meteor.Rock.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Stopped without clearing, so the flame already in the air fades out
                    // naturally.
                    flame.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            if (meteor.Shadow != null)
            {
                meteor.Shadow.enabled = false;
            }

            if (meteor.Blast != null)
            {
                meteor.Blast.Play(true);
            }

            var glow = meteor.Light;
            if (glow != null)
            {
                glow.enabled = true;
                glow.range = 7f;
            }

            WardenEffect.Run(meteor.Root, age =>
            {
                if (glow != null)
                {
                    // The light flares to 4.5 on impact and falls to 0 over 0.55s.
                    glow.intensity = 4.5f * Mathf.Clamp01(1f - age / 0.55f);
                }

                return age < 6.4f;
            });
        }

        /// <summary>
        /// Called each tick. Bolts are drawn as their landing ticks pass, not all on release.
        /// </summary>
        public void Thunder(WardenState s, int tick)
        {
            if (s.Attack != WardenAttack.ThunderCall)
            {
                // A thunder cast that ends after its last bolt's tick still lands its remaining bolts.
                if (_thunderStart >= 0 && tick >= _thunderEnd)
                {
                    FireThunder(tick, ended: true);
                }

                // Thunder state is dropped only once the cast has stopped, so a cast that never
                // fired leaves nothing behind.
                _thunderStart = -1;
                _thunderMarks.Clear();
                _thunderLand.Clear();
                return;
            }

            // A new wind-up start tick marks a new cast; the fired bits are reset only then, so no
            // bolt draws twice within one cast.
            if (_thunderStart != s.WindUpStartTick)
            {
                // A stale cast that is neither winding up nor running is ignored, and its start
                // tick is not adopted.
                if (!WardenLook.Winding(in s.Ai) && !WardenLook.Running(in s.Ai, WardenAttack.ThunderCall, tick))
                {
                    return;
                }

                _thunderStart = s.WindUpStartTick;
                _thunderFired = 0;
            }

            // The end tick is one past the last bolt's landing tick.
            _thunderEnd = WardenAttacks.ThunderLandTick(s, WardenRules.ThunderBolts(s.Encounter) - 1) + 1;
            _thunderMarks.Clear();
            _thunderLand.Clear();
            // Bolts beyond the encounter's bolt count or the marks given are not drawn.
            for (int i = 0; i < s.Marks.Count && i < WardenRules.ThunderBolts(s.Encounter); i++)
            {
                _thunderMarks.Add(s.Marks[i]);
                _thunderLand.Add(WardenAttacks.ThunderLandTick(s, i));
            }

            FireThunder(tick, ended: false);
        }

        /// <summary>Every bolt whose tick has PASSED is down, each exactly once.</summary>
        private void FireThunder(int tick, bool ended)
        {
            for (int i = 0; i < _thunderMarks.Count; i++)
            {
                // Normally a bolt fires once tick reaches its landing tick; after the cast ends,
                // only bolts whose tick is already behind are drawn.
                if ((_thunderFired & (1 << i)) != 0
                    || (ended ? _thunderLand[i] >= tick : tick < _thunderLand[i]))
                {
                    continue;
                }

                _thunderFired |= 1 << i;
                Shake?.Invoke(_thunderMarks[i], WardenLook.ShakeOf(WardenAttack.ThunderCall));
                SkyBolt(SimSpace.ToWorld(_thunderMarks[i], 0.04f));
            }
        }

        /// <summary>The spear: one bolt from the sky to the mark.</summary>
        private void SkyBolt(Vector3 foot)
        {
            // Without the arc material no bolt, flash or shake effect is made for this strike.
            if (_fx == null || _fx.ArcMaterial == null)
            {
                return;
            }

            var holder = _visuals.Own(new GameObject("WardenThunder"));
            holder.transform.position = foot;
            var bolt = new BoltLines(holder.transform, _fx.ArcMaterial, _fx.ArcHalo, 17, 3, 9);
            var glow = new BoltLines(holder.transform, _fx.ArcMaterial, null, 17, 0, 5);
            // The strike offset is horizontal ONLY: the top wanders, the foot stays on the mark.
            var strike = UnityEngine.Random.insideUnitCircle * 1.8f;
            var bottom = foot + Vector3.up * 0.05f;
            var top = bottom + new Vector3(strike.x, BoltHeight, strike.y);
            float nextJag = 0f;
            WardenEffect.Run(holder, age =>
            {
                float through = age / BoltSeconds;
                if (through >= 1f)
                {
                    return false;
                }

                // The jag is redrawn every 0.08s, not every frame, so the bolt flickers at a
                // steady rate.
                if (age >= nextJag)
                {
                    bolt.Jag(top, bottom, 1f, 3.6f, false, 0f);
                    glow.Jag(top, bottom, 1.3f, 0f, false);
                    nextJag += 0.08f;
                }

                // A brief dip just after the first flash, then the full arc.
                float step = age < 0.05f ? 1f : age < 0.09f ? 0.3f : 1f;
                var mint = Lightning.Fading(HazardLook.Crackle,
                    Mathf.InverseLerp(0.35f, 1f, through));
                mint.a *= step;
                // And every channel FADES toward the end of the strike.
                bolt.Show(BoltWidth * Mathf.Lerp(EmberLife, 0.6f, through), mint, true);
                var white = mint;
                white.a *= 0.55f;
                glow.Show(BoltWidth * 0.65f, white, false);
                return true;
            });
            Flash(_fx.Impact, foot + Vector3.up * 0.3f, 1.7f, HazardLook.Crackle);
        }

        /// <summary>
        /// Draws one storm lane with this class's lane and bolt widths, owned by this instance's
        /// visuals.
        /// </summary>
        private void ArcLane(Vec2 from, Vec2 to)
        {
            LanceLane(_fx, from, to, LaneWidth, LanceWidth, _visuals);
        }

        /// <summary>A storm lane: a bolt along the lane, a scorch as long and wide as it, and an
        /// impact at its middle.</summary>
        public static void LanceLane(
            EffectLibrary effects,
            Vec2 from,
            Vec2 to,
            float footprintWidth,
            float boltWidth = 0.42f,
            BossAttackVfx owner = null)
        {
            if (effects == null || effects.ArcMaterial == null)
            {
                return;
            }

            var start = SimSpace.ToWorld(from, LanceHeight);
            var end = SimSpace.ToWorld(to, LanceHeight);
            float length = Vector3.Distance(start, end);
            var holder = new GameObject("StormLanceDischarge");
            // Without an owner the holder is released only by its own running effect.
            owner?.Own(holder);
            holder.transform.position = (start + end) * 0.5f;
            var stormEffect = effects.ElementalView(Element.Storm, EffectLook.ElementView.Lance);
            if (stormEffect != null)
            {
                // The crack sits at the lane's middle, turned to lie along it.
                var crack = Inert(stormEffect,
                    SimSpace.ToWorld((from + to) * SimScalar.FromSingle(0.5f), 0.04f),
                    Quaternion.Euler(0f, EffectView.FootprintYaw(to - from), 0f));
                crack.transform.SetParent(holder.transform, true);
                // One impact, not a motion: stop every particle the prefab carries, then let
                // only the crack's own footprint run.
                foreach (var particle in crack.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                foreach (string child in new[] { "CrackScorch", "CrackGlow" })
                {
                    var ps = crack.transform.Find(child)?.GetComponent<ParticleSystem>();
                    if (ps == null)
                    {
                        continue;
                    }

                    // Length AND width are both set to the lane's.
                    var main = ps.main;
                    // Each footprint particle is stretched to this lane's exact length and width,
                    // whatever the prefab had.
                    main.startSizeX = (ParticleSystem.MinMaxCurve)length;
                    main.startSizeY = (ParticleSystem.MinMaxCurve)footprintWidth;
                    main.startSizeZ = (ParticleSystem.MinMaxCurve)1f;
                    ps.Play(true);
                }

                // Parts of the prefab that belong to the cast, not the strike, are switched off.
                foreach (string child in new[] { "Hand", "Release", "Footprint" })
                {
                    var part = crack.transform.Find(child);
                    if (part != null)
                    {
                        part.gameObject.SetActive(false);
                    }
                }
            }

            var spear = new BoltLines(holder.transform, effects.ArcMaterial, effects.ArcHalo, 17, 3, 9);
            var second = new BoltLines(holder.transform, effects.ArcMaterial, null, 17, 0, 5);
            float nextJag = 0f;
            WardenEffect.Run(holder, age =>
            {
                float through = age / LanceSeconds;
                // nextJag still advances after the bolt ends, so it does not redraw later frames.
                if (age >= nextJag)
                {
                    if (through < 1f)
                    {
                        spear.Jag(start, end, 0.45f, 2.2f, false, 0f);
                        second.Jag(start, end, 0.7f, 0f, false);
                    }

                    nextJag += 0.07f;
                }

                if (through < 1f)
                {
                    // A brief dip just after the first flash, then the steady arc fading out.
                    float step = age < 0.05f ? 1f : age < 0.08f ? 0.35f : 1f;
                    var mint = Lightning.Fading(Lightning.Glow, Mathf.InverseLerp(0.3f, 1f, through));
                    mint.a *= step;
                    // The bolt narrows from FlareScale times the width to SpikeWidth times it as
                    // the strike plays.
                    spear.Show(boltWidth * Mathf.Lerp(FlareScale, SpikeWidth, through), mint, true);
                    var white = mint;
                    white.a *= 0.6f;
                    second.Show(boltWidth * 0.5f, white, false);
                }
                else
                {
                    spear.Hide();
                    second.Hide();
                }

                // The holder lasts 1.3s, longer than the 0.42s bolt, so the scorch and impact
                // finish.
                return age < 1.3f;
            });
            if (effects.Impact != null)
            {
                var flash = UnityEngine.Object.Instantiate(effects.Impact,
                    Vector3.Lerp(start, end, 0.5f) + Vector3.down * (LanceHeight - 0.3f),
                    Quaternion.identity);
                flash.transform.SetParent(holder.transform, true);
                flash.Tint(HazardLook.Crackle);
                ScaleParticles(flash.gameObject, 1.2f);
            }
        }

        /// <summary>
        /// Band offsets for the given gap thickness; the gaps between them are the safe cells.
        /// </summary>
        public static IReadOnlyList<Vector2> LitBands(float gap) => WardenLook.FlameBands(gap);

        /// <summary>Every band gets its flames; the gaps ARE the safe cells. The bands light one
        /// after another rather than all at once.</summary>
        private void FlameSweep(Vec2 at, Vec2 facing)
        {
            // Without a fire flare prefab the sweep draws nothing.
            if (_fx == null || _fx.FireFlare == null)
            {
                return;
            }

            var holder = _visuals.Own(new GameObject("WardenFlameSweep"));
            // The bands IGNITE on a stagger -- the pattern the player dodges is a SEQUENCE.
            var bands = LitBands((float)WardenRules.FlameGapThickness(_encounter));
            int lit = 0;
            WardenEffect.Run(holder, age =>
            {
                // At 0.08s per band, the fourth band lights at 0.24s; a slow frame lights every
                // band it passed at once, in order.
                int reached = Mathf.Min(bands.Count, Mathf.FloorToInt(age / BandSeconds) + 1);
                while (lit < reached)
                {
                    LightBand(at, facing, bands[lit]);
                    lit++;
                }

                return lit < bands.Count;
            });
        }

        /// <summary>One band: flares along its whole arc, but kept <c>FlareInset</c> inside the
        /// line's angular edge.</summary>
        private void LightBand(Vec2 at, Vec2 facing, Vector2 band)
        {
            // Half the line's own angular span, brought in by the inset.
            float halfSpan = (float)(Tuning.FlameSweepDegrees * SimScalar.Half);
            float inner = WardenLook.FlareRadius(band);
            // The asin term is the angle an inset of FlareInset takes at this radius; it is
            // clamped so a small radius cannot make asin undefined.
            float maxDeg = halfSpan - Mathf.Asin(Mathf.Clamp01(FlareInset / inner)) * Mathf.Rad2Deg;
            // The flare count scales with the arc's length.
            float arcLength = inner * 2f * maxDeg * Mathf.Deg2Rad;
            // About one flare per 1.25 units of arc, never fewer than 2, so the division below
            // stays defined.
            int steps = Mathf.Max(2, Mathf.CeilToInt(arcLength / 1.25f) + 1);
            for (int i = 0; i < steps; i++)
            {
                float along = -maxDeg + 2f * maxDeg * i / (steps - 1f);
                var direction = Rotate(facing, along);
                var point = at + direction * SimScalar.FromSingle(inner);
                // Flares outside the arena wall are skipped, but still count toward the step
                // index.
                if (!InsideWall(point))
                {
                    continue;
                }

                var flame = Object.Instantiate(_fx.FireFlare, SimSpace.ToWorld(point, 0.04f), Quaternion.identity);
                _visuals.Own(flame.gameObject);
                ScaleParticles(flame.gameObject, FlareScale);
                FlaresLaid++;
                // One light per band: only the middle flare keeps its lights.
                if (i != steps / 2)
                {
                    foreach (var light in flame.GetComponentsInChildren<Light>())
                    {
                        light.enabled = false;
                    }
                }
            }
        }

        /// <summary>Ice gathering on the Warden as the charge climbs: little scraps puffing around it,
        /// faster as the charge nears full.</summary>
        public void FrostCharge(Vec2 at, float bodyRadius, float progress)
        {
            // A negative progress means no charge; nothing is puffed.
            if (progress < 0f || _fx == null)
            {
                return;
            }

            // Ice's own projectile impact is the scrap.
            var scrap = _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Projectile);
            if (scrap == null || Time.time < _puffAt)
            {
                return;
            }

            // Progress of 0 gives about 0.16s between puffs and 1 gives about 0.05s.
            _puffAt = Time.time + Mathf.Lerp(ChargePuffStart, ChargePuffEnd, progress) * UnityEngine.Random.Range(0.7f, 1.3f);
            var direction = Rotate(new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f)), UnityEngine.Random.Range(0f, 360f));
            Flash(scrap, SimSpace.ToWorld(at + direction * SimScalar.FromSingle(bodyRadius) * SimScalar.FromSingle(UnityEngine.Random.Range(0.8f, 1.15f)),
                0.3f), Mathf.Lerp(0.5f, 0.9f, progress));
        }

        /// <summary>The ring's first burst: frost blooming around the Warden. The same scrap the
        /// charge gathered from, laid out in a wide ring.</summary>
        public void RingBurst(Vec2 at, float bodyRadius, float scale)
        {
            if (_fx == null)
            {
                return;
            }

            var scrap = _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Projectile);
            if (scrap == null)
            {
                return;
            }

            // Scale 1 gives 10 scraps evenly around the Warden, each jittered up to 6 degrees.
            int count = Mathf.RoundToInt(10f * scale);
            for (int i = 0; i < count; i++)
            {
                var direction = Rotate(new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f)),
                    360f * i / count + UnityEngine.Random.Range(-6f, 6f));
                Flash(scrap, SimSpace.ToWorld(at + direction * SimScalar.FromSingle(bodyRadius + 0.6f), 0.4f), 1.5f * scale);
            }
        }

        // Random spear sizes, smallest to largest.
        private static readonly Vector2 SpikeSize = new Vector2(1.00f, 1.70f);

        /// <summary>Lay the glacial ring's spears row by row as its edge sweeps outward, up to
        /// <paramref name="to"/>. Once the ring stops, no new rows are laid and the standing spears
        /// are left to fade.</summary>
        public void Ring(bool running, Vec2 centre, float radius, float speed, float thickness, float to)
        {
            // Half the ring's thickness, added to its radius so rows are laid as the ring's outer
            // edge reaches them.
            float halfThickness = thickness * 0.5f;
            if (running)
            {
                // The first row is set on the first running frame of a ring.
                if (_nextRow < 0f)
                {
                    _nextRow = (float)GlacialRingFrom;
                }

                _ringEndedAt = -1f;
                _ringLast = radius;
            }
            else if (_spikes.Count == 0)
            {
                _nextRow = -1f;
                return;
            }
            else
            {
                // Keep receding at the ring's own speed from where it stopped.
                if (_ringEndedAt < 0f)
                {
                    _ringEndedAt = Time.time;
                }

                // Extrapolates the stopped ring's radius from when it stopped; with speed 4, one
                // second later it is 4 units further out.
                radius = _ringLast + speed * (Time.time - _ringEndedAt);
            }

            // Rows are laid only while running, up to the given limit, once the edge is within
            // 0.35 of the row; each row's laid age reflects how long the edge has already passed
            // it.
            while (running && _nextRow <= to && radius + halfThickness + 0.35f >= _nextRow)
            {
                LayRow(centre, _nextRow, WardenLook.SpikeLaidAge(radius, _nextRow, speed, thickness),
                    speed, thickness);
                _nextRow += WardenLook.SpikeRowStepOf(thickness);
            }

            // Forgets the next row once the ring stops, so a new ring lays from the start.
            if (!running && _nextRow >= 0f)
            {
                _nextRow = -1f;
            }
        }

        /// <summary>Draw every spear that has not yet faded, dropping those that have.</summary>
        public void DrawSpikes(float speed, float thickness)
        {
            // With no mesh or material nothing can be drawn, so any spears are dropped.
            if (_spikeMesh == null || _ice == null)
            {
                _spikes.Clear();
                return;
            }

            float totalSeconds = WardenLook.SpikeTotalSeconds(speed, thickness);
            // Walks from the end so removal by swapping with the last does not skip an entry;
            // order is not kept.
            for (int i = _spikes.Count - 1; i >= 0; i--)
            {
                var spike = _spikes[i];
                float age = Time.time - spike.Born;
                if (age >= totalSeconds)
                {
                    _spikes[i] = _spikes[_spikes.Count - 1];
                    _spikes.RemoveAt(_spikes.Count - 1);
                    continue;
                }

                float height = WardenLook.SpikeHeight(age, speed, thickness);
                // A spear with almost no height is kept but not drawn.
                if (height <= 0.001f)
                {
                    continue;
                }

                // Risen from its ground point and faded IN PLACE.
                float shrink = spike.Size * height;
                // Sunk into the ground and scaled down together: rise and fade are the same cue.
                // Width tapers with the height too.
                var sunken = spike.Base - Vector3.up * (SweepSeconds * (1f - height));
                var scale = new Vector3(SpikeWidth * spike.Size * Mathf.Lerp(0.25f, 1f, height),
                    SpikeWidth * spike.Size * Mathf.Lerp(0.25f, 1f, height), shrink);
                // Drawn each frame without a game object; shadows are neither cast nor received.
                Graphics.DrawMesh(_spikeMesh, Matrix4x4.TRS(sunken, spike.Rotation, scale), _ice, 0, null, 0, null, false, false);
            }
        }

        private void LayRow(Vec2 centre, float rho, float laidAge, float speed, float thickness)
        {
            if (_spikeMesh == null || _ice == null
                // Already gone by the time the sweep reaches it: nothing left to show.
                || laidAge >= WardenLook.SpikeTotalSeconds(speed, thickness))
            {
                return;
            }

            // About one spear per 0.5 units of circumference, and never fewer than 8.
            int count = Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * rho / SpikeSpacing));

            // The embers the ring throws up as it sweeps by are the ICE's own shards, so it reads
            // as ICE wherever the ring shows.
            var ember = _fx != null ? _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Projectile) : null;
            // Each row starts at a random angle, and each spear is jittered within its slot.
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < count; i++)
            {
                // Each spear takes the middle of its slot, shifted by up to 30 percent of a slot.
                float angle = start + 360f * (i + 0.5f) / count + UnityEngine.Random.Range(-0.3f, 0.3f) * 360f / count;
                var outward = Rotate(new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f)), angle);
                var point = centre + outward * SimScalar.FromSingle(rho);
                if (!InsideWall(point))
                {
                    continue;
                }

                var away = SimSpace.ToWorld(outward, 0f);
                var lean = UnityEngine.Random.insideUnitSphere * 0.15f;
                // The random lean may tip a spear inward, never outward.
                lean -= away * Mathf.Max(0f, Vector3.Dot(lean, away));
                var tilt = Vector3.up - away * SpikeLeanIn + lean;
                // The spear's length axis runs along the tilt, and its up faces outward.
                var rotation = Quaternion.LookRotation(tilt.normalized, away);

                _spikes.Add(new Spike
                {
                    Base = SimSpace.ToWorld(point, 0f),
                    Rotation = rotation,
                    Size = UnityEngine.Random.Range(SpikeSize.x, SpikeSize.y) * (i % 3 == 0 ? 1.15f : 1f),
                    Born = Time.time - laidAge,
                });

                // Few enough embers to read as embers rather than a second wall.
                if (ember != null && i % 24 == 0)
                {
                    Flash(ember, SimSpace.ToWorld(point, 0.4f), EmberLife);
                }
            }
        }

        /// <summary>The magic nova: a flash on the Warden, sparks thrown up around it, and a wave of
        /// embers spreading from <paramref name="centre"/> that leaves the marked spots clear.</summary>
        /// <param name="at">The Warden's own position: the centre the first sparks rise around.</param>
        /// <param name="marks">The safe spots the wave draws no embers near.</param>
        /// <param name="parent">When set, the ember holder is parented to it, keeping its world
        /// position.</param>
        public void NovaBurst(Vec2 at, Vec2 centre, float reach, IReadOnlyList<Vec2> marks, Material glow, Transform parent = null)
        {
            if (_fx != null && _fx.Impact != null)
            {
                Flash(_fx.Impact, SimSpace.ToWorld(at, 1.2f), 3.4f, WardenLook.NovaWhiteGold);
            }

            // The wave itself is drawn as embers riding the radius the sim runs
            // (`WardenLook.NovaWaveRadius`).
            if (glow == null)
            {
                return;
            }

            var holder = _visuals.Own(new GameObject("WardenNovaEmbers"));
            if (parent != null)
            {
                // The holder keeps its world position when parented, so the embers start where
                // placed.
                holder.transform.SetParent(parent, true);
            }

            var system = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, since some main settings cannot change while
            // the system is playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = EmberLife;
            main.gravityModifier = 0f;
            var emission = system.emission;
            // Emission and shape are off; every ember is placed by hand through Emit.
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0.15f)));
            var colour = system.colorOverLifetime;
            colour.enabled = true;
            // Each ember fades in quickly and out slowly over its lifetime.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;
            var render = holder.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = glow;
            // Stretched along their travel, so the embers read as streaks.
            render.renderMode = ParticleSystemRenderMode.Stretch;
            render.lengthScale = 7f;
            render.velocityScale = 0.2f;
            render.maxParticleSize = 4f;
            render.shadowCastingMode = ShadowCastingMode.Off;
            render.receiveShadows = false;
            system.Play();

            Color front = WardenLook.NovaFlashColour;
            var rim = SimSpace.ToWorld(at, 0.1f);
            const int sparks = 90;

            void emit(Vector3 position, Vector3 velocity, Color colour, float width)
            {
                var shot = new ParticleSystem.EmitParams
                {
                    position = position,
                    velocity = velocity,
                    startColor = colour,
                    startSize = width,
                    startLifetime = EmberLife * UnityEngine.Random.Range(0.8f, EmberLife),
                };
                system.Emit(shot, 1);
            }

            // The first flash: sparks thrown straight up around the Warden.
            for (int i = 0; i < sparks; i++)
            {
                var offset = UnityEngine.Random.insideUnitCircle * 1.4f;
                emit(rim + new Vector3(offset.x, 0f, offset.y),
                    new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(3.5f, 6.5f), UnityEngine.Random.Range(-0.4f, 0.4f)),
                    new Color(front.r, front.g, front.b, 1f),
                    UnityEngine.Random.Range(0.4f, 0.7f));
            }

            // Copied so the marks list can change after this call without affecting the running
            // wave.
            var kept = new List<Vec2>(marks);
            var elements = new[] { Element.Fire, Element.Frost, Element.Storm };
            int index = 0;
            float carry = 0f;
            float last = 0f;

            WardenEffect.Run(holder, age =>
            {
                if (age < 0.6f)
                {
                    // Embers are laid at a steady rate along the wave's current radius.
                    float radius = WardenLook.NovaWaveRadius(age, reach);
                    // 220 embers per second are spread over frames by carrying the fraction; a
                    // 0.016s frame adds 3.52, emitting 3.
                    carry += (age - last) * 220f;
                    last = age;
                    while (carry >= 1f)
                    {
                        var direction = UnityEngine.Random.value * Mathf.PI * 2f;
                        var point = centre + new Vec2(
                            SimScalar.FromSingle(Mathf.Cos(direction)),
                            SimScalar.FromSingle(Mathf.Sin(direction))) * SimScalar.FromSingle(radius);
                        bool marked = false;
                        foreach (var mark in kept)
                        {
                            // The raw value 1 shl 31 adds half a unit, so embers stop just outside
                            // each safe radius.
                            if (Vec2.Distance(point, mark) < Tuning.NovaSafeRadius + SimScalar.Half)
                            {
                                marked = true;
                                break;
                            }
                        }

                        // A rejected ember still uses up its slot, so safe spots show as gaps
                        // rather than moving embers elsewhere.
                        if (!marked)
                        {
                            // Each ember takes the next element's core colour in turn.
                            var element = elements[index++ % elements.Length];
                            var c = WardenLook.Core(element);
                            emit(SimSpace.ToWorld(point, 0.1f),
                                new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(2.3f, 3.6f), UnityEngine.Random.Range(-0.5f, 0.5f)),
                                new Color(c.r, c.g, c.b, 1f) * 0.85f,
                                UnityEngine.Random.Range(0.28f, 0.42f));
                        }

                        carry -= 1f;
                    }
                }

                // Runs past the 0.6s wave so the last embers live out their lifetime.
                return age < 1.865f;
            });
        }

        /// <summary>A lash's burst: a flash at <paramref name="centre"/>, then sparks rising along the
        /// rim, sweeping inward from the wall toward `Tuning.RimLashInner`.</summary>
        public void LashEmbers(Vec2 centre, Material glow, Color hot, Transform parent = null)
        {
            if (_fx != null && _fx.Impact != null)
            {
                Flash(_fx.Impact, SimSpace.ToWorld(centre, 0.6f), 3.2f, WardenLook.NovaWhiteGold);
            }

            if (glow == null)
            {
                return;
            }

            // When `parent` is given, the holder is parented to it, keeping its world position.
            var holder = _visuals.Own(new GameObject("WardenLashEmbers"));
            if (parent != null)
            {
                holder.transform.SetParent(parent, true);
            }

            var system = holder.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 1.25f;
            main.gravityModifier = 0f;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0.1f)));
            var colour = system.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.8f), 0f),
                    new GradientColorKey(hot, 0.35f),
                    new GradientColorKey(new Color(0.55f, 0.12f, 0.06f), 1f),
                },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.75f, 0.55f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;
            var render = holder.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = glow;
            render.renderMode = ParticleSystemRenderMode.Stretch;
            render.lengthScale = 2.5f;
            render.velocityScale = 0.15f;
            render.maxParticleSize = 3f;
            render.shadowCastingMode = ShadowCastingMode.Off;
            render.receiveShadows = false;
            system.Play();

            var emitted = 0;
            WardenEffect.Run(holder, age =>
            {
                // 300 sparks spread over the first 0.42s, sweeping from the wall inward.
                int target = Mathf.Min(300, Mathf.FloorToInt(age / 0.42f * 300f) + 1);
                while (emitted < target)
                {
                    var direction = UnityEngine.Random.value * Mathf.PI * 2f;
                    float pace = Mathf.Clamp01(age / 0.42f);
                    var outside = new Vec2(
                        SimScalar.FromSingle(Mathf.Cos(direction)),
                        SimScalar.FromSingle(Mathf.Sin(direction)));
                    // Where the direction leaves the wall; when it cannot be found, the arena
                    // radius is used.
                    float exit = WardenLook.RayExit(centre, outside, _wallCentre, _wallRadius);
                    if (float.IsNaN(exit))
                    {
                        exit = (float)BossArenaRadius;
                    }

                    float inner = (float)RimLashInner;
                    // Smoothstep of pace moves sparks from just inside the wall to just outside
                    // RimLashInner.
                    float first = Mathf.Lerp(exit - 1f, inner + 0.7f, pace * pace * (3f - 2f * pace));
                    first += UnityEngine.Random.Range(-0.7f, 0.7f);
                    // Clamped to stay 0.5 past the inner edge and 0.4 inside the wall; the max
                    // keeps a valid range when the wall is nearer.
                    first = Mathf.Clamp(first, inner + 0.5f, Mathf.Max(inner + 0.5f, exit - 0.4f));
                    var point = centre + outside * SimScalar.FromSingle(first);
                    var lift = UnityEngine.Random.Range(0.9f, 2.2f);
                    var shot = new ParticleSystem.EmitParams
                    {
                        position = SimSpace.ToWorld(point, 0.1f),
                        velocity = new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), lift, UnityEngine.Random.Range(-0.35f, 0.35f)),
                        startColor = (Color32)new Color(1f, 0.85f, 0.6f, 1f),
                        startSize = UnityEngine.Random.Range(0.55f, 1.1f),
                        startLifetime = 1.25f * UnityEngine.Random.Range(0.6f, 1f),
                    };
                    system.Emit(shot, 1);
                    emitted++;
                }

                return age < 1.67f;
            });
        }

        /// <summary>The slam sweep: slam dust laid in columns across the slam's arc in front of the
        /// Warden, each column puffing at every one of <c>SweepRings</c>.</summary>
        public void SlamSweep(Vec2 at, Vec2 facing, int encounter)
        {
            if (_fx == null || _fx.SlamDust == null)
            {
                return;
            }

            var holder = _visuals.Own(new GameObject("WardenSlamSweep"));
            // The columns span the whole arc, edge to edge, laid one after another over SweepSeconds.
            var coverage = WardenRules.SlamDegrees(encounter);
            // The raw value 1 shl 31 halves the slam's angle, so columns run from minus half to
            // plus half.
            float half = (float)(coverage * SimScalar.Half);
            int fired = 0;
            WardenEffect.Run(holder, age =>
            {
                // At 0.2s for 9 columns, a column is laid about every 0.022s; a slow frame lays
                // several at once.
                int reached = Mathf.Min(SweepColumns, Mathf.FloorToInt(age / SweepSeconds * SweepColumns) + 1);
                while (fired < reached)
                {
                    // The divisor is the column count minus one as a raw sim value, so the last
                    // column lands exactly on the far edge.
                    float angle = -half + (float)(coverage * (SimScalar)fired / SimScalar.FromRaw((long)(SweepColumns - 1) << 32));
                    var direction = Rotate(facing, angle);
                    foreach (float distance in SweepRings)
                    {
                        var slam = UnityEngine.Object.Instantiate(_fx.SlamDust,
                            SimSpace.ToWorld(at + direction * SimScalar.FromSingle(distance), 0.04f), Quaternion.identity);
                        _visuals.Own(slam.gameObject);
                        // Every puff is shrunk to 0.7 of the prefab's size.
                        ScaleParticles(slam.gameObject, 0.7f);
                    }

                    fired++;
                }

                return fired < SweepColumns;
            });
        }
    }
}
