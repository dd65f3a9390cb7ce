using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Presentation-only spell moments: impacts, arcs, bursts and ground marks played from
    /// simulation state and events. Nothing here changes the simulation.
    /// </summary>
    public static class EffectMoments
    {
        static Color WithAlpha(Color colour, float alpha)
        {
            colour.a *= alpha;
            return colour;
        }

        /// <summary>
        /// More than one Explosive Volley shell can land in the same frame. Later impacts in that
        /// frame are dimmed to this so their bursts do not stack; the projectiles remain
        /// independent in the simulation.
        /// </summary>
        public const float ExplosiveVolleyDim = 0.6f;
        /// <summary>
        /// This starts at -1 so the very first call always counts as a new frame, since frame
        /// counts are not negative.
        /// </summary>
        static int _volleyFrame = -1;
        static int _volleyCount;
        static OneShotEffect _volleyFirstRing;
        static OneShotEffect _volleyFirstFlash;

        /// <summary>
        /// Scale of the Frost Imbue puffs left at each end of the swept segment.
        /// </summary>
        public const float FrostStepPuff = 1.4f;

        /// <summary>
        /// Scale of the restrained puff a Firing Line carrier leaves where it passes through.
        /// </summary>
        public const float FiringLineFlare = 0.6f;

        /// <summary>
        /// Discharge strikes between six and nine bolts, plus a fixed number of thinner inner arcs.
        /// </summary>
        public const int DischargeBoltsMin = 6;
        public const int DischargeBoltsMax = 9;
        public const int DischargeInnerArcs = 4;

        /// <summary>
        /// Number of bolts a detonation strikes.
        /// </summary>
        public const int DetonationBolts = 11;

        /// <summary>
        /// Scales how far out from the raised eye each detonation bolt starts.
        /// </summary>
        public const float StormBurstRingSeconds = 0.4f;

        public static readonly ParticleSizes.PulseTimeline DischargePulse =
            new ParticleSizes.PulseTimeline(0.15f, 0.21f, 0.42f);

        public static readonly ParticleSizes.PulseTimeline DetonationPulse =
            new ParticleSizes.PulseTimeline(0.2f, 0.3f, 0.8f);

        public static readonly ParticleSizes.PulseTimeline DetonationShockPulse =
            new ParticleSizes.PulseTimeline(0.26f, 0.34f, 0.85f);

        /// <summary>
        /// Plays an effect's landing: the freeze flash when it flash-freezes, the element impact
        /// sized to its splash and tinted when asked, and Firing Line's extra flare. Returns
        /// whether the look was the empowered one.
        /// </summary>
        public static bool Impact(EffectLibrary library, EffectState state, SimWorld world, EffectView shown,
            float alpha = 1f, Transform parent = null)
        {
            // The freeze flash is decided apart from the impact, so it still plays when the
            // library is missing or the state leaves no impact.
            if (EffectLook.FlashFreezes(world, state))
                FreezeBurst(library, state.Position, (float)state.Radius, alpha, parent);
            // Detonations play an impact even when the feedback rules say the state leaves none.
            if (library == null || (!FeedbackRules.LeavesImpact(state) && !EffectLook.Detonates(state)))
                return false;
            // The shown view's look wins over state; without a shown view, state is read.
            var look = ImpactLook(state, world, shown);
            bool empowered = look == EffectLook.ElementView.Empowered;
            var impact = library.ImpactFor(state, look, out bool tinted);
            // The empowered result is still returned when there is no impact prefab, so callers
            // get the look even with no burst drawn.
            if (impact == null)
                return empowered;
            var burst = Object.Instantiate(impact, SimSpace.ToWorld(state.Position, 1f), Quaternion.identity, parent);
            burst.SizeToSplash((float)state.SplashRadius);
            if (tinted)
                burst.Tint(FeedbackRules.ImpactColour(state));
            burst.Fade(alpha);
            // Firing Line adds a flare at the hit on top of the element's own impact.
            var flare = state.FiringLine && state.Element != Element.Fire
                ? library.ImpactOf(Element.Fire, EffectLook.ElementView.Projectile)
                : null;
            if (flare != null)
            {
                var aim = Object.Instantiate(flare, SimSpace.ToWorld(state.Position, 1f), Quaternion.identity, parent);
                aim.SizeToSplash((float)state.SplashRadius);
                aim.Fade(alpha);
            }
            return empowered;
        }

        /// <summary>
        /// A body passing through at <paramref name="at"/>: its impact, small and tinted when asked.
        /// </summary>
        public static void PassThrough(EffectLibrary library, EffectState source, SimWorld world, EffectView shown,
            Vector3 at, float alpha = 1f)
        {
            if (library == null || source == null)
                return;
            var puff = library.ImpactFor(source, ImpactLook(source, world, shown), out var tinted);
            if (puff == null)
                return;
            var step = Object.Instantiate(puff, at, Quaternion.identity);
            step.transform.localScale = Vector3.one * FiringLineFlare;
            if (tinted)
                step.Tint(FeedbackRules.ImpactColour(source));
            step.Fade(alpha);
        }

        /// <summary>
        /// The shown view's look if there is one, else the elemental reading of the state.
        /// </summary>
        public static EffectLook.ElementView ImpactLook(EffectState state, SimWorld world, EffectView shown) =>
            shown != null ? shown.Look : EffectLook.Elemental(state, world);

        /// <summary>
        /// Places the ground mark a finished body leaves, if its ending leaves one, aged by the
        /// time already elapsed since it ended.
        /// </summary>
        public static void EndMark(GroundMarks marks, EffectState state, float alpha = 1f,
            float elapsed = 0f)
        {
            if (marks == null || state == null)
                return;
            // Projectiles leave a mark only when their ending leaves an impact and was not blocked
            // by a blast. Bursts leave one only when they fire. Every other
            // body leaves none. GroundMark then decides the frame and footprint.
            if (!(state.Body == Body.Projectile
                    ? FeedbackRules.LeavesImpact(state) && state.EndReason != EndReason.Separated
                    : state.Body == Body.Burst && state.EndReason == EndReason.Fired) ||
                !EffectLook.GroundMark(state, out var frame, out var footprint))
                return;
            // A mark lives two seconds from the end. If more time than that has already passed,
            // nothing is placed. For example, elapsed 0.5 leaves 1.5 seconds.
            var remaining = 2f - elapsed;
            if (remaining > 0f)
                marks.Place(SimSpace.ToWorld(state.Position, 0f), frame, footprint, alpha, remaining);
        }

        /// <summary>
        /// True when the dead enemy holds stored burn from a player whose build has the
        /// Firing Line flare rule.
        /// </summary>
        public static bool Flares(SimWorld world, EnemyView dead)
        {
            if (world == null || dead == null)
                return false;
            // This checks the four player slots. Burn storage is indexed from 0, while build
            // sheets are looked up by player number from 1.
            for (var l = 0; l < 4; l++)
            {
                if (dead.LastBurnStored(l) <= 0f || !Builds.SheetFor(world, l + 1).Has(Conflux.Sim.RuleId.FiringLine))
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A struck enemy's hand-off: an arc from the struck body to the next enemy, or to the
        /// given point when there is none.
        /// </summary>
        public static void ArcStruck(EffectLibrary library, EnemyView from, EnemyView to, Vec2 at,
            Element element, float alpha = 1f)
        {
            if (library == null || from == null)
                return;
            // With no next enemy, the arc ends at the given point, raised to about chest height.
            var toPoint = to != null ? to.Chest : SimSpace.ToWorld(at, 0.88000005f);
            ArcHopView.Play(library.ArcMaterial, library.ArcHalo, from.Chest, toPoint, WithAlpha(ElementPalette.For(element), alpha));
        }

        /// <summary>A thin storm arc between two enemies; the target crackles when asked.</summary>
        public static ArcHopView ShockSpread(EffectLibrary library, EnemyView source, EnemyView target,
            bool crackle = true, bool halo = true, float alpha = 1f)
        {
            // A non-positive alpha skips everything, including the target's crackle.
            if (alpha <= 0f)
                return null;
            // The crackle runs before the library and source checks, so a target can crackle even
            // when no arc is drawn.
            if (crackle && target != null)
                target.Crackle();
            if (library == null || source == null || target == null)
                return null;
            return ArcHopView.Thin(library.ArcMaterial, halo ? library.ArcHalo : null,
                source.Chest, target.Chest, WithAlpha(ElementPalette.Storm, alpha));
        }

        /// <summary>The player's own chain half: there is no player EnemyView, so
        /// the shown player's arc point stands in for the body.</summary>
        public static void PlayerShockSpread(EffectLibrary library, PlayerView source, PlayerView target)
        {
            if (library == null || source == null || target == null)
                return;
            ArcHopView.Thin(library.ArcMaterial, library.ArcHalo, source.ArcPoint, target.ArcPoint, ElementPalette.Storm);
        }

        /// <summary>
        /// True when the event is a reaction whose subject is one of the world's hazards.
        /// </summary>
        public static bool IsHazardPair(SimWorld world, in SimEvent e)
        {
            if (e.Type != SimEventType.Reaction)
                return false;
            // This is a linear scan over the world's hazards, run on every reaction event passed
            // in.
            foreach (var h in world.Hazards)
            {
                if (h.Id == e.Subject)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An area shell struck an enemy: its storm orb arcs out to the struck body.
        /// </summary>
        public static void AreaStruck(EffectView source, EnemyView struck)
        {
            if (source == null || struck == null || !source.TryGetComponent<StormOrb>(out var orb))
                return;
            orb.ArcTo(struck.Chest);
        }

        /// <summary>
        /// Explosive volley shells landing in the same frame: the first impact plays at full
        /// strength, later ones are dimmed, and the first is dimmed once a second one arrives.
        /// </summary>
        public static float ExplosiveVolley(int frame, out bool dimFirst)
        {
            // Volley state is keyed on the frame number, so the first call in a new frame clears
            // the count and forgets the previous frame's first ring and flash. Impacts from
            // different frames never dim each other.
            if (frame != _volleyFrame)
            {
                _volleyFrame = frame;
                _volleyCount = 0;
                _volleyFirstFlash = null;
                _volleyFirstRing = null;
            }

            // The first impact is dimmed only once, when the second arrives and the count is 1
            // here. For a third or later impact the first is already dimmed. Three shells in one
            // frame give scales 1, 0.6 and 0.6, with dimFirst true only on the second call.
            dimFirst = _volleyCount == 1;
            // The post-increment makes the first call in a frame return full strength and every
            // later call return the dim value.
            if (_volleyCount++ != 0)
                return ExplosiveVolleyDim;
            return 1f;
        }

        /// <summary>
        /// Plays the presentation of a facet moment event.
        /// </summary>
        public static void FacetMoment(EffectLibrary library, SimWorld world, in SimEvent e,
            PlayerView caster, System.Collections.Generic.IReadOnlyDictionary<int, EnemyView> enemies,
            float alpha = 1f)
        {
            if (library == null || e.Type != SimEventType.FacetMoment)
                return;
            switch ((FacetId)e.Other)
            {
                case FacetId.Explosive:
                    var volleyScale = ExplosiveVolley(Time.frameCount, out var dimFirst);
                    if (dimFirst)
                    {
                        // The first ring or flash may be null when the library has no prefab for
                        // it, so each is checked before fading.
                        if (_volleyFirstRing != null)
                            _volleyFirstRing.Fade(ExplosiveVolleyDim);
                        if (_volleyFirstFlash != null)
                            _volleyFirstFlash.Fade(ExplosiveVolleyDim);
                    }

                    OneShotEffect ring = null;
                    if (library.ExplosiveRing != null)
                    {
                        ring = Object.Instantiate(library.ExplosiveRing,
                            SimSpace.ToWorld(e.Position, 0.04f), Quaternion.identity);
                        var ringColour = ElementPalette.For(e.Element);
                        ring.Tint(ringColour);
                        ring.SizeToSplash((float)e.Amount);
                        ring.Fade(alpha * volleyScale);
                    }

                    var ambient = library.ImpactOf(e.Element, EffectLook.ElementView.Projectile);
                    var flash = ambient != null
                        ? Object.Instantiate(ambient, SimSpace.ToWorld(e.Position, 1f), Quaternion.identity)
                        : null;
                    if (flash != null)
                        flash.Fade(alpha * volleyScale);
                    // Only the full-strength impact is remembered, so a later dimmed shell can
                    // fade it back to the dim value. A dimmed impact never replaces it.
                    if (volleyScale >= 1f)
                    {
                        _volleyFirstRing = ring;
                        _volleyFirstFlash = flash;
                    }
                    return;
                case FacetId.FiringLine:
                    if (library.FireFlare == null)
                        return;
                    var trail = Object.Instantiate(library.FireFlare,
                        SimSpace.ToWorld(e.Position, 1f), Quaternion.identity);
                    // The 0.6 scale matches FiringLineFlare but is written separately, so changing
                    // the constant leaves this trail at 0.6.
                    trail.transform.localScale = Vector3.one * 0.6f;
                    trail.Fade(alpha);
                    return;
                case FacetId.ImbueFrost:
                    return;
                case FacetId.Homing:
                    return;
                case FacetId.UndyingFlame:
                    CooldownReadout.PlayDuration(SimSpace.ToWorld(e.Position, 0f), (float)e.Amount, alpha);
                    return;
                case FacetId.SharpEdge:
                    SharpEdge(SimSpace.ToWorld(e.Position, 0f), alpha);
                    return;
                case FacetId.EyeOfTheStorm:
                    var stormFlash = library.ElementalView(Element.Storm, EffectLook.ElementView.Thunderclap)
                        ?.GetComponent<SkyBolt>();
                    StormEye(
                        SimSpace.ToWorld(e.Position, 0.1f),
                        (float)e.Amount,
                        alpha,
                        stormFlash != null ? stormFlash.FlashLifetime : 0.36f);
                    return;
                case FacetId.FireDance:
                    var elementImpact = library.ImpactOf(e.Element, EffectLook.ElementView.Projectile);
                    if (elementImpact == null)
                        return;
                    var elementBurst = Object.Instantiate(elementImpact,
                        SimSpace.ToWorld(e.Position, 1f), Quaternion.identity);
                    elementBurst.transform.localScale = Vector3.one * 1.55f;
                    elementBurst.Fade(alpha);
                    return;
                case FacetId.FrostStep:
                    var frostWake = library.ImpactOf(Element.Frost, EffectLook.ElementView.Projectile);
                    if (frostWake == null)
                        return;
                    // A puff is left at both ends of the swept segment, the far end first.
                    foreach (var stationPosition in new[] { e.SegmentEnd, e.Position })
                    {
                        var station = Object.Instantiate(frostWake,
                            SimSpace.ToWorld(stationPosition, 0.04f), Quaternion.identity);
                        station.transform.localScale = Vector3.one * FrostStepPuff;
                        station.Fade(alpha);
                    }
                    return;
                case FacetId.Feedback:
                    CooldownReadout.Play(SimSpace.ToWorld(e.Position, 0f), (float)e.ReactionAmount, alpha);
                    // Each shown enemy still inside the field arcs back to the caster.
                    if (caster == null || enemies == null || world == null)
                        return;
                    // An enemy counts as inside when its circle touches the field. The check
                    // compares squared distances, so no square root is needed. With radius 3 and
                    // an enemy radius of 0.5, the limit is 3.5, checked as 12.25.
                    var radius = e.Amount;
                    foreach (var enemy in world.Enemies)
                    {
                        // Enemies with no shown view are skipped, so only drawn enemies arc back.
                        if (!enemies.TryGetValue(enemy.Id, out var face) || face == null)
                            continue;
                        var maximum = radius + enemy.Radius;
                        if ((enemy.Position - e.Position).LengthSquared > maximum * maximum)
                            continue;
                        ArcHopView.Thin(library.ArcMaterial, library.ArcHalo,
                            face.Chest, caster.ArcPoint, ElementPalette.Storm);
                    }
                    return;
            }
        }

        /// <summary>
        /// A Frost-imbued bolt's icy wake, trailing behind the bolt for as long as that same
        /// body stays alive and shown.
        /// </summary>
        internal static void FrostImbueTrail(EffectView bolt)
        {
            // The id is captured so the trail stops if the view is reused for another body.
            var id = bolt.State.Id;
            var pool = ChainEffectPool.At(bolt.transform.position);
            var wake = pool.TakeRibbon("Imbue Frost bolt wake", 9, 7);
            var ice = new Color(0.08f, 0.66f, 1.35f);
            var core = new Color(0.85f, 1.12f, 1.25f);
            wake.Play(pool, age =>
            {
                // Returning false ends the ribbon once the bolt is destroyed, disabled, cleared,
                // swapped to another body or dead.
                if (bolt == null || !bolt.isActiveAndEnabled || bolt.State == null ||
                    bolt.State.Id != id || bolt.State.Dead)
                    return false;
                var origin = bolt.transform.position + Vector3.up * 0.12f;
                var forward = bolt.transform.forward;
                var side = Vector3.Cross(Vector3.up, forward);
                // The wake grows from 0.55 to 1.85 over its first 0.07 seconds. Lerp clamps, so it
                // stays at 1.85 after that.
                var length = Mathf.Lerp(0.55f, 1.85f, age / 0.07f);
                for (var i = 0; i < 9; i++)
                {
                    var n = i / 8f;
                    var center = origin + (0.22f - n * length) * forward;
                    // Width is zero at the head, widest just behind it and narrow at the tail. The
                    // exponent pulls the widest row forward.
                    var width = Mathf.Sin(Mathf.PI * Mathf.Pow(n, 0.65f)) * Mathf.Lerp(0.48f, 0.26f, n);
                    // The head fades in over the first 19% of the length and then tapers to zero
                    // at the tail.
                    var fade = Mathf.SmoothStep(0f, 1f, n / 0.19f) * (1f - n) * bolt.OwnerAlpha;
                    for (var j = 0; j < 7; j++)
                    {
                        // This maps the 7 columns evenly from -1 to 1, with column 3 at the centre
                        // line.
                        var across01 = 2f * j / 6f - 1f;
                        var centre = 1f - Mathf.Abs(across01);
                        var colour = Color.Lerp(ice, core, centre * centre);
                        colour.a = fade * centre;
                        wake.Set(i, j, center + side * (across01 * width), colour);
                    }
                }
                wake.Draw();
                return true;
            });
        }

        /// <summary>
        /// <see cref="FacetId.SharpEdge"/>'s visual: after a short delay an ice pillar rises at
        /// the placement and melts away within a second.
        /// </summary>
        static void SharpEdge(Vector3 ground, float opacity)
        {
            var pool = ChainEffectPool.At(ground);
            var pillar = pool.TakeRibbon("Sharp Edge ice pillar", 16, 13);
            pillar.transform.position = ground;
            var across = Camera.main != null ? Camera.main.transform.right : Vector3.right;
            const float startDelay = 0.12f;
            var ice = new Color(0.2f, 0.61f, 1f);
            var white = new Color(0.81f, 0.97f, 1f);
            pillar.Play(pool, age =>
            {
                // During the start delay nothing is drawn, but the ribbon stays alive.
                if (age < startDelay)
                    return true;
                age -= startDelay;
                // The pillar lasts one second after the delay, so about 1.12 seconds in total.
                if (age >= 1f)
                    return false;
                var rise = Mathf.SmoothStep(0f, 1f, age / 0.085f);
                // Full opacity is held until 0.28 seconds, then it fades out over the remaining
                // 0.72 seconds.
                var fade = opacity * (1f - Mathf.SmoothStep(0f, 1f, (age - 0.28f) / 0.72f));
                for (var i = 0; i < 16; i++)
                {
                    var n = i / 15f;
                    // A wide instant base thins into a restrained icicle instead of a tall tube.
                    var width = Mathf.Lerp(0.83f, 0.015f, Mathf.Pow(n, 0.68f));
                    // The tip fades out over the top quarter.
                    var edge = 1f - Mathf.SmoothStep(0f, 1f, (n - 0.76f) / 0.24f);
                    // The pillar reaches its full 5.45 height within about 0.085 seconds. It leans
                    // slightly toward the camera's right as it rises.
                    var center = ground + Vector3.up * (0.16f + n * 5.45f * rise) +
                                 across * (0.065f * n * n);
                    for (var j = 0; j < 13; j++)
                    {
                        var across01 = j / 12f * 2f - 1f;
                        var core = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Abs(across01));
                        // The noise scrolls upward over time, so the alpha varies between 66% and
                        // 100% in moving bands.
                        var break_ = Mathf.PerlinNoise(across01 * 3.6f + 7f, n * 5f - age * 16f);
                        var colour = Color.Lerp(ice, white, core * core);
                        colour.a = fade * core * edge * Mathf.Lerp(0.66f, 1f, break_);
                        pillar.Set(i, j, center + across * (across01 * width), colour);
                    }
                }
                pillar.Draw();
                return true;
            });
        }

        /// <summary>
        /// <see cref="FacetId.EyeOfTheStorm"/>'s ground charge: a violet-to-white glow spread over
        /// the field radius, rising and breathing for the given seconds.
        /// </summary>
        static void StormEye(Vector3 ground, float radius, float opacity, float seconds)
        {
            // A zero radius or zero opacity would draw nothing, so no ribbon is taken.
            if (radius <= 0f || opacity <= 0f)
                return;
            var pool = ChainEffectPool.At(ground);
            const int latitudeRings = 33;
            var glow = pool.TakeRibbon("Eye of the Storm ground charge", 12, latitudeRings);
            var violet = new Color(0.29f, 0.08f, 0.93f);
            var white = new Color(1.22f, 0.83f, 1.50f);
            glow.Play(pool, age =>
            {
                if (age >= seconds) return false;
                var intensity = opacity * SkyBolt.FlashStrength(age, seconds, 0.1f);
                // The glow starts at 60% of the radius and reaches the full radius over 0.16
                // seconds.
                var rise = Mathf.Lerp(0.6f, 1f, Mathf.SmoothStep(0f, 1f, age / 0.16f));
                for (var i = 0; i < latitudeRings; i++)
                {
                    // Dividing by 32 rather than 33 makes the last ring land back on angle 0,
                    // closing the circle without a seam.
                    var angle = Mathf.PI * 2f * i / (latitudeRings - 1);
                    var out_ = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    for (var j = 0; j < 12; j++)
                    {
                        var height = j / 11f;
                        var lift = 1f - height;
                        var upper = lift * lift * lift;
                        // The fifth power sharpens the cosine into 7 narrow spiral arms that twist
                        // outward and turn over time.
                        var swirl = Mathf.Pow(
                            0.5f + 0.5f * Mathf.Cos(angle * 7f + height * height * 26f + age * 9f),
                            5f);
                        var colour = Color.Lerp(violet, white, upper);
                        colour.a = intensity * lift * (0.55f + 0.35f * upper + 0.26f * swirl * height);
                        // The mesh is addressed as column j, row i, the reverse of the width and
                        // height order given when the ribbon was taken.
                        glow.Set(j, i, ground + out_ * (radius * rise * height), colour);
                    }
                }
                glow.Draw();
                return true;
            });
        }

        /// <summary>
        /// Discharge's burst: bright bolts strike from above the centre down to the field's edge,
        /// thinner arcs run to fixed stations inside it, and a storm flash marks the crossing.
        /// Offsets scale with the field, and the burst id seeds the arrangement.
        /// </summary>
        public static void Discharge(EffectLibrary library, EffectState burst, float alpha = 1f)
        {
            if (library == null || burst == null)
                return;
            // This is the field size relative to the tuned Discharge radius; at the tuned radius
            // it is 1. The 0.01 floor stops a zero tuning value from dividing by zero.
            var scale = (float)burst.Radius / Mathf.Max(0.01f, (float)Tuning.DischargeRadius);
            var radius = (float)burst.Radius;
            var circle = 0.7f * scale;
            var ground = SimSpace.ToWorld(burst.Position, 0.04f);
            var crossing = ground + Vector3.up * (1f * scale);
            var nova = Lightning.Glow;
            nova.a *= alpha;
            // The burst id seeds the arrangement so every owner draws it the same way.
            var random = new System.Random(burst.Id * 7919 + 17);
            var front = new ArcHopView.Front(ground, radius, DischargePulse);
            // Next takes an exclusive upper bound, so the +1 lets the count reach the maximum.
            // With 6 and 9 it picks 6, 7, 8 or 9 bolts.
            var inner = DischargeBoltsMin + random.Next(DischargeBoltsMax - DischargeBoltsMin + 1);
            var ang = (float)random.NextDouble() * 360f;
            for (var i = 0; i < inner; i++)
            {
                // Each bolt sits in its own equal sector, jittered by up to ±0.4 of a sector. With
                // 8 bolts that is a 45° step moved by at most 18°, so neighbours cannot swap
                // order.
                var a = (ang + 360f * (i + ((float)random.NextDouble() - 0.5f) * 0.8f) / inner) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var top = crossing + dir * circle;
                var bottom = ground + dir * (radius * Mathf.Lerp(0.9f, 1f, (float)random.NextDouble()));
                var horizontal = ((float)random.NextDouble() < 0.5f ? -1f : 1f) *
                                 Mathf.Lerp(0.25f, 0.6f, (float)random.NextDouble()) * scale;
                ArcHopView.Strike(library.ArcMaterial, library.ArcHalo, top, bottom, nova, horizontal,
                    0.26f, front);
            }
            // Thinner arcs run from the crossing down to fixed stations inside the field.
            for (var i = 0; i < DischargeInnerArcs; i++)
            {
                // Inner arcs use evenly spaced sectors with no jitter, turned 17° from the bolts,
                // and alternate between 55% and 75% of the radius. With 4 arcs they sit at 45°,
                // 135°, 225° and 315° from the start angle plus 17°.
                var a = (ang + 360f * (i + 0.5f) / DischargeInnerArcs + 17f) * Mathf.Deg2Rad;
                var station = ground + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) *
                              (radius * (i % 2 == 0 ? 0.55f : 0.75f));
                ArcHopView.Thin(library.ArcMaterial, library.ArcHalo, crossing, station, nova, front);
            }
            var flash = library.ImpactOf(Element.Storm, EffectLook.ElementView.Projectile);
            if (flash == null)
                return;
            var spark = Object.Instantiate(flash, crossing, Quaternion.identity);
            spark.SizeToSplash(radius * 0.6f);
            spark.Fade(alpha);
        }

        /// <summary>
        /// A detonation: bolts strike from around a raised eye down to stations on the field's
        /// edge, paced by the detonation wavefront. Offsets scale with the field, and the burst
        /// id seeds the arrangement.
        /// </summary>
        public static void Detonation(EffectLibrary library, EffectState burst, float alpha = 1f)
        {
            if (library == null || burst == null)
                return;
            var radius = (float)burst.Radius;
            // At the tuned Detonation radius this is 1, and it raises the eye and widens the
            // sideways bends in proportion to the field.
            var scale = radius / Mathf.Max(0.01f, (float)Tuning.DetonationRadius);
            var ground = SimSpace.ToWorld(burst.Position, 0.04f);
            var eye = ground + Vector3.up * (1f * scale);
            var nova = Lightning.Glow;
            nova.a *= alpha;
            // The seed uses different constants from Discharge, so a detonation and a discharge
            // with the same burst id are laid out differently.
            var random = new System.Random(burst.Id * 104729 + 3);
            var front = new ArcHopView.Front(ground, radius, DetonationPulse);
            var stagger = (float)random.NextDouble() * 360f;
            for (var i = 0; i < 11; i++)
            {
                // This uses the same sector layout as Discharge with ±0.35 of a sector of jitter.
                // With 11 bolts each sector is about 32.7°.
                var a = (stagger + 360f * (i + ((float)random.NextDouble() - 0.5f) * 0.7f) / 11) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var station = ground + dir * (radius * Mathf.Lerp(0.92f, 1f, (float)random.NextDouble()));
                var x = ((float)random.NextDouble() < 0.5f ? -1f : 1f) *
                        Mathf.Lerp(0.3f, 0.8f, (float)random.NextDouble()) * scale;
                ArcHopView.Strike(library.ArcMaterial, library.ArcHalo, eye + dir * (StormBurstRingSeconds * scale),
                    station, nova, x, 0.33799997f, front);
            }
        }

        /// <summary>
        /// A freeze burst on the ground at <paramref name="at"/>, sized to the given radius and
        /// faded by <paramref name="alpha"/>.
        /// </summary>
        public static void FreezeBurst(EffectLibrary library, Vec2 at, float radius, float alpha = 1f,
            Transform parent = null)
        {
            if (library == null || library.FreezeBurst == null || radius <= 0f)
                return;
            var burst = Object.Instantiate(library.FreezeBurst,
                SimSpace.ToWorld(at, 0.04f), Quaternion.identity, parent);
            burst.SizeToSplash(radius);
            burst.Fade(alpha);
        }

        /// <summary>
        /// An effigy ended: when its ending entombs, a freeze burst covers its shatter radius.
        /// </summary>
        public static bool EffigyEnded(EffectLibrary library, SimWorld world, in SimEvent e, EffigyView view,
            float alpha = 1f)
        {
            // A missing view passes null state down to the state-level check.
            return EffigyEnded(library, world, in e, view != null ? view.State : null, alpha);
        }

        /// <summary>
        /// The state-level check behind <see cref="EffigyEnded(EffectLibrary, SimWorld, in SimEvent, EffigyView, float)"/>.
        /// </summary>
        internal static bool EffigyEnded(EffectLibrary library, SimWorld world, in SimEvent e,
            EffigyState effigy, float alpha, Transform parent = null)
        {
            // Entombs decides from the world, the effigy and the end reason. The shatter radius is
            // read only after it passes.
            if (!EffectLook.Entombs(world, effigy, (EndReason)e.Other))
                return false;
            FreezeBurst(library, e.Position, (float)effigy.ShatterRadius, alpha, parent);
            return true;
        }

        /// <summary>A burning enemy that dies under the Firing Line flare rule bursts into
        /// a fire flare.</summary>
        public static void Died(EffectLibrary library, SimWorld world, EnemyView dead)
        {
            // Flares handles a null world or a null dead enemy, so dead is not null when it is
            // used below.
            if (library == null || library.FireFlare == null || !Flares(world, dead))
                return;
            Object.Instantiate(library.FireFlare,
                dead.transform.position + Vector3.up * 0.04f, Quaternion.identity);
        }
    }
}
