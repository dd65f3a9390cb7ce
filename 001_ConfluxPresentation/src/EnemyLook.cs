using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The single source of truth for how an enemy's fight reads on screen: the body clip
    /// it plays in each state, its snapped look tint and rim, which status and control
    /// effects its read carries, the sizes its silhouette takes, and what a materialise, a
    /// death and the rest of its one-shots look and sound like.
    /// </summary>
    /// <remarks>
    /// Presentation only. Every rule here derives from <c>Sim</c> state the body already
    /// carries, never from a Unity <c>Time</c> value or a per-frame count, so any client
    /// viewing the same tick draws the same read.
    /// </remarks>
    public static class EnemyLook
    {
        /// <summary>
        /// The window a look eases toward its track velocity over: a small fraction of a
        /// second, so a look reads as arriving a moment late and letting go a moment early.
        /// </summary>
        public const float LookVelocitySeconds = 0.1f;

        /// <summary>The ward's read: a light chest hex.</summary>
        public static readonly Color WardColour = new(0.55f, 0.85f, 1f, 0.8f);

        /// <summary>The shield's read: a stone-grey wedge before its arc.</summary>
        public static readonly Color ShieldColour = new(0.62f, 0.62f, 0.56f, 0.9f);

        /// <summary>The charger's read: a red chevron across its path.</summary>
        public static readonly Color TelegraphColour = new(0.82f, 0.03f, 0.16f, 1f);

        /// <summary>The windup-cancel ring.</summary>
        public static readonly Color CancelColour = new(0.6f, 0.9f, 1f, 0.9f);

        /// <summary>
        /// The height the cylinder stands-in draw at: the old coloured block's height, so
        /// a body reads at the size the gameplay silhouette already has.
        /// </summary>
        public const float ModelHeight = 1.6f;

        /// <summary>The small runner's scale.</summary>
        public const float SmallRunnerScale = 0.7f;

        /// <summary>The bruiser's scale.</summary>
        public const float BruiserScale = 1.6f;

        /// <summary>The leaper's scale.</summary>
        public const float LeaperScale = 1.0f;

        /// <summary>The charger's scale.</summary>
        public const float ChargerScale = 1.6f;

        /// <summary>The shell a leap is measured on: body, ground shadow and marker along one line.</summary>
        public static readonly Vector2 LeapShadowSize = new(1.1f, 1.1f);

        /// <summary>The leap's arc peak, in simulation metres.</summary>
        public const float LeapApex = 1.8f;

        /// <summary>The high mortar shooter's arc peak, well above a body.</summary>
        public const float MortarApex = 4f;

        /// <summary>
        /// The charger's crouch Animator playback speed, well above natural, so the
        /// charge's gather plays against read rather than held.
        /// </summary>
        public const float RushPlayback = 1.6f;

        /// <summary>
        /// The charger's lean into the charge: blended in over the first
        /// <see cref="LeanDegreesPerSecond"/> worth of degrees and out the same way
        /// over the last, so the lean never pops with the scripted attack.
        /// </summary>
        public const float RushLeanDegrees = 15f;

        /// <summary>How fast the charger's lean ramps in degrees per second.</summary>
        public const float LeanDegreesPerSecond = 150f;

        /// <summary>The charger's short recoil when its charge lands.</summary>
        public const float CrashRecoilSeconds = 0.3f;

        /// <summary>How far the charger's body jolts back before settling during the recoil.</summary>
        public const float CrashHopBack = 0.4f;

        /// <summary>How high the charger's body jolts up before settling during the recoil.</summary>
        public const float CrashHopUp = 0.2f;

        /// <summary>How long the bruiser's ground-crack ward reads after its shatter.</summary>
        public const float DuckHold = 0.5f;

        /// <summary>How far the shielder's body tilts back as its shield pops, in degrees.</summary>
        public const float SlideTiltDegrees = 10f;

        /// <summary>How long the shielder's pop tilt takes to recover.</summary>
        public const float SlideSeconds = 0.25f;

        /// <summary>The shielder's vertical squash while crouched to brace a frontal block.</summary>
        public const float CrouchSquashY = 0.9f;

        /// <summary>The shielder's horizontal squash while crouched to brace a frontal block.</summary>
        public const float CrouchSquashXZ = 1.05f;

        /// <summary>How long the leaper's jump-off crouch reads before it breaks for the arc.</summary>
        public const float LeapJumpSeconds = 0.12f;

        /// <summary>How far down the leaper dips on its jump-off crouch, as a fraction of its height.</summary>
        public const float LeapJumpOffset = 0.4f;

        /// <summary>How long the leaper lands-squashed on touchdown before standing normally.</summary>
        public const float LandPoseSeconds = 0.4f;

        /// <summary>The pale-gold colour every stunned body's orbit stars take.</summary>
        public static readonly Color StunStarColour = new(1f, 0.85f, 0.3f);

        /// <summary>How fast the retained star half's whole orbit circles about the body, in turns a second.</summary>
        public const float StunStarTurnsPerSecond = 0.0f;

        /// <summary>The stars per stun.</summary>
        public const int StunStarCount = 5;

        /// <summary>How far out from the body centre each star sits, in metres.</summary>
        public const float StunOrbitRadius = 0.5f;

        /// <summary>How far each star's plane is tilted off the horizontal, in degrees.</summary>
        public const float StunOrbitTilt = 10f;

        /// <summary>How fast each star spins around its own tilted axis, in turns a second.</summary>
        public const float StunPlaneTurnsPerSecond = 1.0f;

        /// <summary>Each orbit star's diameter, in metres.</summary>
        public const float StunStarSize = 0.16f;

        /// <summary>The snare ground marker's colour: a pale sickly green, deliberately unlike anything a hazard draws.</summary>
        public static readonly Color MarkSigilColour = new(0.78f, 1f, 0.38f, 0.85f);

        /// <summary>
        /// How far the snare ground marker lifts off the ROOT RING, so a rooted body's
        /// sigil and its ring never draw in one plane.
        /// </summary>
        public const float MarkGroundRise = 0.035f;

        /// <summary>How far the snare sigil's scale swells and eases about a unit step.</summary>
        public const float MarkSigilPulse = 0.04f;

        /// <summary>How fast the snare sigil's eased swell cycles, in pulses a second.</summary>
        public const float MarkSigilPulseHz = 1.4f;

        /// <summary>The branding ground marker's colour: a pale hot orange, deliberately unlike the snare's green.</summary>
        public static readonly Color BrandSigilColour = new(1f, 0.46f, 0.14f, 0.85f);

        /// <summary>
        /// How much of the body radius the branding marker rings: deliberately smaller and
        /// tucked in tighter than the snare's, so the pair of sigils never over-draw.
        /// </summary>
        public const float BrandSigilShare = 0.8f;

        /// <summary>How fast the branding sigil steps its heat-flicker rotation, in degrees a second.</summary>
        public const float BrandSigilTurnDegreesPerSecond = 40f;

        /// <summary>How high a stunned body's overhead stars bob up and down, in metres.</summary>
        public const float StunBobHeight = 0.06f;

        /// <summary>How many bob cycles the overhead stars make a second, phase-offset one star to the next.</summary>
        public const float StunBobHz = 1.5f;

        /// <summary>How strong the whole-body stun ring's additive alpha runs.</summary>
        public const float StunRingAlpha = 0.3f;

        /// <summary>The leap's ground shadow colour: a deliberately soft dark ellipse that stays close under the body.</summary>
        public static readonly Color LeapShadowColour = new(0f, 0f, 0f, 0.45f);

        /// <summary>How far the chilled tint replaces a body's look tint.</summary>
        public const float ChillTintStrength = 0.45f;

        /// <summary>
        /// The outline colours an "Enemy outline" setting can pick, so the mark reads as
        /// silhouette rather than a per-kind marking.
        /// </summary>
        public static readonly Color OutlineCream  = new(0.93f, 0.9f, 0.82f, 1f);
        public static readonly Color OutlineWhite  = new(1f, 1f, 1f, 1f);
        public static readonly Color OutlineYellow = new(1f, 0.95f, 0.25f, 1f);
        public static readonly Color OutlineCyan   = new(0.2f, 0.9f, 1f, 1f);

        /// <summary>The silhouette mark's width over any body that is not special.</summary>
        public const float OutlineWidth = 0.03f;

        /// <summary>The wider mark an elite body carries.</summary>
        public const float EliteOutlineWidth = 0.05f;

        /// <summary>The widest mark, over a boss.</summary>
        public const float WardenOutlineWidth = 0.1f;

        /// <summary>The chestheight the group ward's centre sits at.</summary>
        public const float WardCentreHeight = 0.8f;

        /// <summary>How far the body's silhouette overshoots the ward's slab footprint, so the read holds when tilted.</summary>
        public const float WardMargin = 1.15f;

        /// <summary>
        /// The least the ward's vertical measure runs against the body's own height,
        /// so a body whose recorded bounds are flat can never spawn a ward collapsed to paper.
        /// </summary>
        public const float WardMinShare = 0.75f;

        /// <summary>How far the ward's top inset clears the head, so it reads just above rather than cutting through hair or a raised weapon.</summary>
        public const float WardHeadClearance = 0.04f;

        /// <summary>Each plain body's silhouette extents at its preview pose, measured on the model's own root frame.</summary>
        private static readonly System.Collections.Generic.Dictionary<EnemyKind, (Vector3 Min, Vector3 Max)> BodyBounds = new()
        {
            { EnemyKind.Runner, (new Vector3(-0.796f, 0.016f, -0.409f), new Vector3(0.834f, 1.627f, 0.531f)) },
            { EnemyKind.SmallRunner, (new Vector3(-0.796f, 0.016f, -0.409f), new Vector3(0.834f, 1.627f, 0.531f)) },
            { EnemyKind.Leaper, (new Vector3(-0.99f, 0.000f, -0.352f), new Vector3(0.99f, 1.631f, 0.683f)) },
            { EnemyKind.Spitter, (new Vector3(-0.826f, 0.000f, -0.437f), new Vector3(0.856f, 1.614f, 1.091f)) },
            { EnemyKind.Bruiser, (new Vector3(-0.941f, 0.000f, -0.351f), new Vector3(0.941f, 1.628f, 0.560f)) },
            { EnemyKind.Shielder, (new Vector3(-0.864f, 0.000f, -0.319f), new Vector3(0.864f, 2.067f, 0.440f)) },
            { EnemyKind.Charger, (new Vector3(-0.821f, 0.000f, -0.420f), new Vector3(0.821f, 1.631f, 0.599f)) },
        };

        /// <summary>The ward's Unity-unit mesh diameter, matching the model the asset actually instantiates.</summary>
        public const float WardMeshDiameter = 2f;

        /// <summary>Half the default ward diameter a kind without body bounds gets.</summary>
        public const float WardHalfHeight = 0.85f;

        /// <summary>The scale an enraged boss grows to.</summary>
        public const float EnrageGrowth = 1.12f;

        /// <summary>How long the boss's enrage growth takes to reach its steady scale, seconds.</summary>
        public const float EnrageGrowSeconds = 0.2f;

        /// <summary>The shell-shell's peak scale, on its floor tick.</summary>
        public const float SwellPeak = 1.35f;

        /// <summary>How far the shell-shell's transform turns back and forth as it tightens, degrees.</summary>
        public const float SwellWobbleDegrees = 9f;

        /// <summary>The share of a swell from which its glow and cracks open.</summary>
        public const float CrackFrom = 0.6f;

        /// <summary>How strongly the shell-shell's emissive shell brightens at its floor tick.</summary>
        public const float SwellGlowPeak = 0.9f;

        /// <summary>The colour every swelling shell and crack emissive keys bright.</summary>
        public static readonly Color SwellGlowColour = new(1f, 0.85f, 0.55f);

        /// <summary>The separate brighter glow the shell-shell's actual cracks carry, well above the body's own emissive so they read against a glowing shell rather than blending into it.</summary>
        public static readonly Color SwellCrackColour = new(2.4f, 2.0f, 1.1f);

        /// <summary>The share of the shell's own glow the body shell gets while it swells.</summary>
        public const float SwellBodyGlowShare = 0.35f;

        /// <summary>The ground-burst's dust colour.</summary>
        public static readonly Color BurstDust = new(0.45f, 0.62f, 0.32f, 1f);

        /// <summary>The ground-burst's fire core.</summary>
        public static readonly Color BurstFlash = new(1f, 0.97f, 0.88f, 1f);

        /// <summary>
        /// The shielder's shield radius: the sim's shield surface radius, in the
        /// shielder's own scaled units.
        /// </summary>
        public static readonly float ShieldRadius = (float)(Tuning.ShieldSurfaceRadius / SimScalar.FromRaw(6227702784L));

        /// <summary>The shielder's shield's height above its ground circle, in metres.</summary>
        public const float ShieldHeight = 1.3f;

        /// <summary>The root ring's ground size.</summary>
        public static readonly Vector2 RootRingSize = new(1.6f, 1.6f);

        /// <summary>The tint a rooted body's shin ice block drapes across its legs.</summary>
        public static readonly Color IceColour = new(0.6f, 0.9f, 1f, 0.55f);

        /// <summary>How long the ward touch-off's body pop and shatter read plays, seconds.</summary>
        public const float WardPopSeconds = 0.25f;

        /// <summary>
        /// How long the shielder's spawn-in shield pulse plays alone before the body
        /// starts growing into <see cref="ShielderScale"/>.
        /// </summary>
        public const float ShieldPulseSeconds = 0.2f;

        /// <summary>The shielder's scale.</summary>
        public const float ShielderScale = 1.45f;

        /// <summary>
        /// The shielder's model scale; divided by <see cref="ShielderScale"/> it gives the
        /// shielder's body scale.
        /// </summary>
        public const float ShielderBodyScale = 1.85f;

        /// <summary>The bruiser's ice block's width over its height.</summary>
        public const float BruiserIceWidth = 1.3f;

        /// <summary>The charger's ice block's width over its height.</summary>
        public const float ChargerIceWidth = 1.3f;

        /// <summary>The tome caster's head height above its feet.</summary>
        public const float TomeTop = 3.12f;

        /// <summary>How far up its frame the chest displays.</summary>
        public const float ChestShare = 0.55f;

        /// <summary>
        /// A brittle body's own colouring: a pale cream wash, deliberately not the
        /// frozen-blue cast a chilled body reads as, over a hotter rim than any other
        /// status uses.
        /// </summary>
        public static readonly Color BrittleTint = new(0.86f, 0.97f, 1f);

        /// <summary>How much the <see cref="BrittleTint"/> replaces a body's look tint.</summary>
        public const float BrittleTintStrength = 0.6f;

        /// <summary>The brittle rim's own hot cream.</summary>
        public static readonly Color BrittleRim = new(0.75f, 1f, 1f);

        /// <summary>How bright the brittle rim reads, well above every other status's rim strength.</summary>
        public const float BrittleRimStrength = 1.6f;

        /// <summary>The brittle body glow's signature: a sharp cream line.</summary>
        public const float BrittleCrack = 1f;

        /// <summary>A chilled body's rim: a cool blue.</summary>
        public static readonly Color ChillRim = new(0.55f, 0.88f, 1f);

        /// <summary>How firmly a chilled body's rim reads.</summary>
        public const float ChillRimStrength = 1.3f;

        /// <summary>A burning body's rim: a fierce orange.</summary>
        public static readonly Color BurnRim = new(1f, 0.56f, 0.14f);

        /// <summary>How firmly a burning body's rim reads.</summary>
        public const float BurnRimStrength = 0.8f;

        /// <summary>
        /// An enraged boss's own wash: red, read apart from the brittle and burn
        /// rims' colours.
        /// </summary>
        public static readonly Color EnrageTint = new(1f, 0.2f, 0.1f);

        /// <summary>
        /// How fast an enraged body's rim breathes: a deliberately hot beat, so the
        /// alarm reads immediately.
        /// </summary>
        public const float EnragePulseHz = 2.6f;

        /// <summary>
        /// How fast a body's own <see cref="BodyClip.StrikeWindUp"/> Animator clip plays
        /// next to its flat telegraph.
        /// </summary>
        public const float WindUpAnimatorSpeed = 0.3f;

        /// <summary>Every control effect's pose priority, first match wins: stun, then freeze, then snare.</summary>
        public static readonly ControlEffect[] BodyPosePriority = { ControlEffect.Stun, ControlEffect.Freeze, ControlEffect.Carried };

        /// <summary>One full strike clip, in seconds: the span a body's <see cref="BodyClip.Strike"/> read covers.</summary>
        public const float AttackClipSeconds = 0.8666667004394531f;

        /// <summary>A body's own strike-clip playback ceiling, so a short strike window still reads as a swing.</summary>
        public const float MaxAttackSpeed = 9f;

        /// <summary>
        /// A leap's progress, 0 at its launch and 1 at its landing, measured from its
        /// flight state's own clock. The read lands on the body's shell, the ground
        /// shadow and the landing marker together, so the three stay on one line.
        /// </summary>
        public static float LeapProgress(in AiState flight, int tick, float alpha)
        {
            // The int overload maps a render alpha between ticks onto a fractional motion tick:
            // tick 10 at alpha 0.5 gives 9.5, so alpha 1 lands exactly on the current tick and
            // alpha 0 on the one before.
            return LeapProgress(in flight, tick - 1 + alpha);
        }

        public static float LeapProgress(in AiState flight, float motionTick)
        {
            // Negative phases from before the flight state began are floored to 0, so the body
            // never reads as rising before launch; the upper end is left as the clock returns it.
            return Mathf.Max(0f, StateClock.Phase(in flight, motionTick));
        }

        /// <summary>The body's rise off its feet at progress 0 to 1, a plain arc.</summary>
        public static float LeapHeight(float progress)
        {
            // A parabola through 0 at both ends and LeapApex at progress 0.5: 4 * 0.5 * 0.5 = 1,
            // so the peak is 1.8 m; progress past 1 goes negative, so callers keep it within 0 to
            // 1.
            return LeapApex * 4f * progress * (1f - progress);
        }

        /// <summary>
        /// The leap's forward lean, in degrees, eased in at the launch and settling
        /// at the landing: the body tips into its jump rather than holding a pose
        /// throughout.
        /// </summary>
        public static float LeapLean(float progress)
        {
            // Smoothstep eases both ends, so the lean starts at -12 degrees (a slight lean back at
            // launch), passes 7 at mid-leap and reaches 26 at landing.
            return Mathf.Lerp(-12f, 26f, Mathf.SmoothStep(0f, 1f, progress));
        }

        /// <summary>
        /// The body's own squash-and-stretch over its landing: a squash through the first
        /// fifth of the landing window, a spring back past rest, then a settle.
        /// Volume-preserving, so the read confirms the touchdown rather than the body
        /// shrinking or ballooning.
        /// </summary>
        public static Vector3 LeapLandingSquash(float phase)
        {
            // Clamping keeps each Lerp segment within its own key values, so a late or early phase
            // holds the rest or end pose instead of overshooting.
            phase = Mathf.Clamp01(phase);
            // Three keyed segments: 1 to 0.78 over phase 0 to 0.2, 0.78 to 1.06 over 0.2 to 0.6,
            // then 1.06 back to 1 by phase 1, so the body ends at exactly unit scale.
            float sy = phase < 0.2f
                ? Mathf.Lerp(1f, 0.78f, Mathf.SmoothStep(0f, 1f, phase / 0.2f))
                : phase < 0.6f
                    ? Mathf.Lerp(0.78f, 1.06f, Mathf.SmoothStep(0f, 1f, (phase - 0.2f) / 0.4f))
                    : Mathf.Lerp(1.06f, 1f, Mathf.SmoothStep(0f, 1f, (phase - 0.6f) / 0.4f));
            // Scaling both horizontal axes by 1 / sqrt(sy) keeps sx * sy * sz at 1; at the 0.78
            // squash each horizontal axis widens to about 1.13.
            float sxz = 1f / Mathf.Sqrt(sy);
            return new Vector3(sxz, sy, sxz);
        }

        /// <summary>A half-sine's 0-to-1 read of one hop's arc over its own lifetime, never negative.</summary>
        public static float Hop(float t, float seconds)
        {
            // A zero or negative lifetime would divide by zero or invert the arc, so it reads as
            // no hop at all.
            if (seconds <= 0f)
            {
                return 0f;
            }
            // The clamp keeps the sine within 0 to pi, so the result stays between 0 and 1 and
            // returns to 0 once t passes seconds.
            return Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / seconds));
        }

        /// <summary>One orbit star's rotation at a given time: its own tilted axis, spun about the body's up axis.</summary>
        public static Quaternion StunOrbitRotation(float time)
        {
            // The tilt is applied first and the spin about up after it, so the tilted plane itself
            // turns a full circle each unit of time.
            return Quaternion.AngleAxis(360f * time, Vector3.up)
                 * Quaternion.AngleAxis(StunOrbitTilt, Vector3.right);
        }

        /// <summary>The snare's ground marker's lateral size, from the body's radius plus the ring margin, floored at the ring's own unit scale so a small body's sigil never shrinks past it.</summary>
        public static float MarkGroundSize(float bodyRadius)
        {
            // Diameter plus a 0.8 margin: a 0.5 radius body gives 1.8, while a 0.3 radius gives
            // 1.4 and is floored to the ring's 1.6.
            return Mathf.Max(RootRingSize.x, bodyRadius * 2f + 0.8f);
        }

        /// <summary>One stun star's resting position relative to the body's own root: five stars spaced evenly around a horizontal circle, bobbing on a shared wave phase-offset one star to the next.</summary>
        public static Vector3 StunStarPosition(int index, float time)
        {
            // Five stars split the circle into 72-degree steps, starting on the +X axis at index
            // 0.
            float angle = index * 2f * Mathf.PI / StunStarCount;
            // The 1.3 radian offset per index staggers each star's bob so the five never rise and
            // fall together.
            float bob = StunBobHeight * Mathf.Sin(2f * Mathf.PI * StunBobHz * time + index * 1.3f);
            return new Vector3(Mathf.Cos(angle) * StunOrbitRadius, bob, Mathf.Sin(angle) * StunOrbitRadius);
        }

        /// <summary>Whether a body is an elite, per the enemy catalogue.</summary>
        public static bool IsElite(EnemyKind kind)
        {
            return EnemyCatalog.IsElite(kind);
        }

        /// <summary>Whether a body is a boss, per the sim's boss rules.</summary>
        public static bool IsBoss(this EnemyKind kind)
        {
            return BossRules.Is(kind);
        }

        /// <summary>How wide a body's silhouette mark reads: the spawnling's thicker mark, a boss's widest, an elite's heavier, else the plain mark's width.</summary>
        public static float OutlineWidthOf(EnemyKind kind)
        {
            // The spawnling is checked first, so its 0.035 width wins over any elite or boss rule
            // that might also cover it.
            if (kind == EnemyKind.SmallRunner)
            {
                return 0.035f;
            }
            // Boss is matched directly as well as through the boss rules, so it always takes the
            // widest mark.
            if (kind == EnemyKind.Warden || IsBoss(kind))
            {
                return WardenOutlineWidth;
            }
            return IsElite(kind) ? EliteOutlineWidth : OutlineWidth;
        }

        /// <summary>Resolves an outline colour choice; false when the choice turns the outline off.</summary>
        public static bool TryOutlineColour(EnemyOutlineColour choice, out Color colour)
        {
            switch (choice)
            {
                case EnemyOutlineColour.White:
                    colour = OutlineWhite;
                    return true;
                case EnemyOutlineColour.Yellow:
                    colour = OutlineYellow;
                    return true;
                case EnemyOutlineColour.Cyan:
                    colour = OutlineCyan;
                    return true;
                case EnemyOutlineColour.Off:
                    // The out value is still assigned on the off path, as C# requires, but callers
                    // ignore it when false comes back.
                    colour = default;
                    return false;
                // Any choice not listed, including values added to the enum later, falls back to
                // the cream outline and keeps the outline on.
                default:
                    colour = OutlineCream;
                    return true;
            }
        }

        /// <summary>
        /// The ward fitted to one body's own pose bounds: its diameter, and the hex's
        /// centre above the body's root transform origin (the model's own feet), kept a
        /// fixed clearance under the head. A kind without body bounds keeps the 0.8 m
        /// chest-centred read.
        /// </summary>
        private static (Vector3 Centre, float Diameter) WardFit(EnemyKind kind)
        {
            // Kinds outside the bounds table get a fixed 0.8 m centre and 1.7 m diameter, both
            // scaled by the body scale.
            if (!BodyBounds.TryGetValue(kind, out var bounds))
            {
                return (new Vector3(0f, 0.8f * BodyScale(kind), 0f), 1.7f * BodyScale(kind));
            }
            var extents = bounds.Max - bounds.Min;
            var centre = (bounds.Min + bounds.Max) * 0.5f;
            // The widest horizontal extent with a 1.15 margin, floored at 0.75 of the height: the
            // bruiser's 1.882 m width gives about 2.16 m, above its 1.22 m height floor.
            float diameter = Mathf.Max(Mathf.Max(extents.x, extents.z) * WardMargin, WardMinShare * extents.y);
            // The top of the ward sits 0.04 m above the highest bound, and the centre hangs half a
            // diameter below that top, so a taller ward grows downward from the head.
            return (new Vector3(centre.x, bounds.Max.y + WardHeadClearance - diameter * 0.5f, centre.z), diameter);
        }

        public static Vector3 WardScale(EnemyKind kind)
        {
            // The mesh is 2 units across, so a 2.16 m fit becomes a uniform scale of about 1.08.
            return Vector3.one * (WardFit(kind).Diameter / WardMeshDiameter);
        }

        public static Vector3 WardCentre(EnemyKind kind)
        {
            return WardFit(kind).Centre;
        }

        /// <summary>
        /// The shell-shell's scale at a swell's 0-to-1 share: ease-in, so it stays close
        /// to its birth scale early and only pulls away near the end, peaking at
        /// <see cref="SwellPeak"/>.
        /// </summary>
        public static float SwellScale(float t)
        {
            t = Mathf.Clamp01(t);
            // Quadratic ease-in: at t = 0.5 the scale is 1 + 0.35 * 0.25, about 1.09, and it
            // reaches 1.35 only at t = 1.
            return 1f + (SwellPeak - 1f) * t * t;
        }

        /// <summary>
        /// How far the shell-shell's transform turns back and forth about its Y axis at a
        /// swell's share and frame-continuous age (degrees): quiet early, then growing
        /// larger and faster, a rising tremor rather than a single stop.
        /// </summary>
        public static float SwellWobble(float t, float age)
        {
            t = Mathf.Clamp01(t);
            // Amplitude and frequency both rise with t: zero wobble at t = 0, and 9 degrees at 16
            // Hz at t = 1.
            return SwellWobbleDegrees * t * Mathf.Sin(2f * Mathf.PI * age * (6f + 10f * t));
        }

        /// <summary>
        /// The shell-shell's emissive strength at a swell's share and age: dark before
        /// <see cref="CrackFrom"/>, then a heat flicker climbing to the end. The flicker is
        /// age-driven, so it never steps with the sim, and never drops back to zero once it
        /// has brightened.
        /// </summary>
        public static float SwellGlow(float t, float age)
        {
            t = Mathf.Clamp01(t);
            // Below the CrackFrom share no glow shows; the ramp then runs 0 to 1 across the last
            // 40 percent of the swell.
            if (t < CrackFrom)
            {
                return 0f;
            }
            float ramp = (t - CrackFrom) / (1f - CrackFrom);
            // The flicker stays between 0.75 and 1, so past the crack share the glow never dips to
            // zero; at t = 1 it swings between 0.675 and 0.9.
            float flicker = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * age * 18f);
            return SwellGlowPeak * ramp * flicker;
        }

        /// <summary>
        /// The leaper scale is applied to the ranged skirmisher; kinds without a case here take
        /// their scale from BossLook.
        /// </summary>
        public static float Scale(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.SmallRunner:
                    return SmallRunnerScale;
                case EnemyKind.Bruiser:
                    return BruiserScale;
                case EnemyKind.Shielder:
                    return ShielderScale;
                case EnemyKind.Spitter:
                    // This case maps the Spitter onto LeaperScale, so changing LeaperScale
                    // also resizes the spitter.
                    return LeaperScale;
                case EnemyKind.Charger:
                    return ChargerScale;
                case EnemyKind.Anvil:
                    return 1.3f;
                case EnemyKind.Warden:
                    return 3.75f;
                default:
                    // Every kind not listed falls through to BossLook, so a new plain kind needs
                    // its own case here.
                    return BossLook.Scale(kind);
            }
        }

        /// <summary>A kind's body scale on top of its <see cref="Scale"/>: the shielder's model scale over its scale, 1 for every other kind.</summary>
        public static float BodyScale(EnemyKind kind)
        {
            // 1.85 / 1.45 is about 1.28, so the shielder's model draws at 1.85 overall once
            // multiplied by its 1.45 scale.
            return kind == EnemyKind.Shielder ? ShielderBodyScale / ShielderScale : 1f;
        }

        /// <summary>The shin-block's width over its height, per kind: wider for the charger and the bruiser, 1 otherwise.</summary>
        public static float IceWidth(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Charger:
                    return ChargerIceWidth;
                case EnemyKind.Bruiser:
                    return BruiserIceWidth;
                default:
                    return 1f;
            }
        }

        public static Vector3 IceBlockScale(EnemyKind kind)
        {
            float h = BodyScale(kind);
            // The block's height follows the body scale and its width follows that height times
            // the per-kind ratio, so it stays square in plan view.
            float w = h * IceWidth(kind);
            return new Vector3(w, h, w);
        }

        /// <summary>The descender always runs downward, so it faces straight down; every other body's facing follows its tracked step.</summary>
        public static Vec2? FixedFacing(EnemyKind kind)
        {
            // Only the descender has a fixed facing of -1 on the second axis; null tells the
            // caller to use the tracked step.
            return kind == EnemyKind.Anvil ? new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f)) : null;
        }

        /// <summary>The height above a body's feet its head reads at, so a display above the head holds clear of it.</summary>
        public static float HeadHeight(EnemyKind kind)
        {
            if (kind == EnemyKind.Tome)
            {
                return TomeTop;
            }
            if (kind == EnemyKind.Warden)
            {
                return 2.6f;
            }
            // Plain kinds scale the 1.6 m model height by both their scale and body scale: the
            // bruiser's head reads at 2.56 m.
            return IsBoss(kind) ? BossLook.HeadHeight(kind) : ModelHeight * Scale(kind) * BodyScale(kind);
        }

        /// <summary>
        /// A body's tint and rim read, derived entirely from the same sim-tick-driven
        /// values the rest of the view already reads: a brittle body takes the warm
        /// cream treatment over plain frost, every other status its own elemental tint
        /// and rim strength.
        /// </summary>
        public static BodyLook Body(StatusVisual statuses)
        {
            bool brittle = (statuses & StatusVisual.Brittle) != 0;
            bool chilled = (statuses & StatusVisual.Chilled) != 0;
            bool burning = (statuses & StatusVisual.Burning) != 0;
            // Brittle is checked before chill, so a body that is both takes the cream tint and
            // never the frost one.
            Color tint = brittle ? BrittleTint : chilled ? ElementPalette.Frost : Color.white;
            float tintStrength = brittle ? BrittleTintStrength : chilled ? ChillTintStrength : 0f;
            // For the rim, burning outranks chilled but yields to brittle; with no status the
            // strength is 0, so the white rim is not drawn.
            Color rim = brittle ? BrittleRim : burning ? BurnRim : chilled ? ChillRim : Color.white;
            float rimStrength = brittle ? BrittleRimStrength : burning ? BurnRimStrength : chilled ? ChillRimStrength : 0f;
            return new BodyLook(tint, tintStrength, rim, rimStrength, crack: brittle ? BrittleCrack : 0f);
        }

        /// <summary>
        /// An enraged body's alarm read over its already-resolved status look: a
        /// faster, fiercer rim beat and stronger tint wash, driven by the given time,
        /// so a replay reads identically.
        /// </summary>
        /// <param name="brittle">Whether <see cref="Body"/>'s already-resolved <paramref name="look"/> carries the brittle read this tick: a brittle body keeps its own pale cream rim, this read only floods the tint into the enrage wash.</param>
        public static BodyLook Enraged(BodyLook look, bool brittle, float time)
        {
            // A 0-to-1 raised cosine that starts at 0 when time is 0 and peaks every 1 / 2.6
            // seconds.
            var beat = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * EnragePulseHz * time);
            var tint = Color.Lerp(look.Tint, EnrageTint, 0.8f);
            // The tint never drops below the status look's own strength, so a brittle wash at 0.6
            // is not weakened by the beat's 0.35 floor.
            float tintStrength = Mathf.Max(look.TintStrength, Mathf.Lerp(0.35f, 0.65f, beat));
            // A brittle body keeps its own rim; every other body swaps its rim for the enrage red,
            // beating between 0.4 and the brittle strength.
            return brittle
                ? new BodyLook(tint, tintStrength, look.Rim, look.RimStrength, look.Crack)
                : new BodyLook(tint, tintStrength, EnrageTint, Mathf.Lerp(0.4f, BrittleRimStrength, beat), look.Crack);
        }

        /// <summary>
        /// Which body pose clip a kind plays in one simulation state. The descender
        /// always plays its locomotion; any stage with no clip of its own plays
        /// locomotion too.
        /// </summary>
        public static BodyClip Clip(EnemyKind kind, StateId state)
        {
            // The descender is checked before the state switch, so none of its attack stages ever
            // change its clip.
            if (kind == EnemyKind.Anvil)
            {
                return BodyClip.Locomotion;
            }
            switch (state.Stage)
            {
                case AiStage.WindUp:
                    // Only the anvil attack crouches during its wind-up; every other attack plays
                    // the strike wind-up clip.
                    return state.Attack == AiAttack.Leap
                        ? BodyClip.Crouch
                        : BodyClip.StrikeWindUp;
                case AiStage.Active:
                    return BodyClip.Strike;
                case AiStage.Airborne:
                    return BodyClip.Flight;
                case AiStage.Rush:
                    return BodyClip.Rush;
                case AiStage.Dead:
                    return BodyClip.Dead;
                default:
                    return BodyClip.Locomotion;
            }
        }

        /// <summary>
        /// Whether a body pose clip is a held read rather than an action played through.
        /// </summary>
        public static bool IsHeldPose(BodyClip clip)
        {
            return clip == BodyClip.Crouch || clip == BodyClip.Flight || clip == BodyClip.Rush;
        }

        /// <summary>The one body pose a control effect wins this read, in <see cref="BodyPosePriority"/> order, null when none is on.</summary>
        public static ControlEffect? BodyPose(EnemyState enemy, int tick, bool carried = false)
        {
            // The array's order sets which effect wins, so reordering BodyPosePriority changes
            // which pose shows when several effects are on.
            foreach (var effect in BodyPosePriority)
            {
                if (ControlEffects.IsOn(enemy, effect, tick, carried))
                {
                    return effect;
                }
            }
            return null;
        }

        /// <summary>The floating overlay an effect claims: an ice block over the legs, a stars orbit over the body, or neither.</summary>
        public static ControlOverlay Overlay(ControlEffect effect)
        {
            return effect switch
            {
                ControlEffect.Stun => ControlOverlay.StunIcon,
                ControlEffect.Freeze => ControlOverlay.IceBlock,
                _ => ControlOverlay.None,
            };
        }

        /// <summary>Every floating overlay a body currently wears, one flag per effect that is on, so a simultaneous pair shows at once.</summary>
        public static ControlOverlay Overlays(EnemyState enemy, int tick, bool carried = false)
        {
            var result = ControlOverlay.None;
            // Every control row is visited rather than stopping at the first match, so a stun and
            // a freeze at once raise both flags.
            for (int i = 0; i < ControlEffects.Rows.Count; i++)
            {
                var effect = ControlEffects.Rows[i].Effect;
                if (ControlEffects.IsOn(enemy, effect, tick, carried))
                {
                    result |= Overlay(effect);
                }
            }
            return result;
        }

        /// <summary>Whether a denial mask holds both the move and the act gates at once: the one reading a body is under severe control.</summary>
        public static bool Controlled(Can denied)
        {
            // Both gates must be denied; only one of Move or Act does not count as control.
            return (denied & (Can.Move | Can.Attack)) == (Can.Move | Can.Attack);
        }

        /// <summary>
        /// A pose clip's own Animator speed multiplier: 0 under a freeze, the slowed
        /// <see cref="WindUpAnimatorSpeed"/> for the strike wind-up, the faster
        /// <see cref="RushPlayback"/> for the charger's rush, 1 for everything else.
        /// </summary>
        public static float Playback(BodyClip clip, ControlEffect? pose)
        {
            // A freeze outranks every clip, so even the rush and the wind-up stop dead.
            if (pose == ControlEffect.Freeze)
            {
                return 0f;
            }
            switch (clip)
            {
                case BodyClip.StrikeWindUp:
                    return WindUpAnimatorSpeed;
                case BodyClip.Rush:
                    return RushPlayback;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// The share of a kind's wind-up that plays the strike clip's forward swing:
        /// the whole wind-up for the outlier kinds, otherwise the impact time over the
        /// catalogue's wind-up, clamped to 0 to 1.
        /// </summary>
        public static float StrikeShare(EnemyKind kind)
        {
            // These kinds play the swing across the whole wind-up, never the catalogue's impact
            // ratio.
            if (kind == EnemyKind.Bruiser
                || kind == EnemyKind.Leaper
                || kind == EnemyKind.Bombardier
                || kind == EnemyKind.Anvil
                || kind == EnemyKind.Shielder
                || kind == EnemyKind.Charger)
            {
                return 1f;
            }
            float windUp = (float)EnemyCatalog.Get(kind).WindUp;
            // A zero or negative catalogue wind-up would divide by zero, so it falls back to the
            // whole wind-up.
            return windUp > 0f ? Mathf.Clamp01(AttackImpactSeconds(kind) / windUp) : 1f;
        }

        /// <summary>
        /// One state's own strike-clip normalised time: minus one where no clip time
        /// applies (holding the clip's first pose), the phase itself for the crouch and
        /// flight clips, and over the wind-up state's own tail share the forward swing
        /// up to the impact. A share of zero holds the swing at its impact.
        /// </summary>
        public static float ClipTime(EnemyKind kind, BodyClip clip, float phase)
        {
            // A negative phase means no clip time applies, and returns -1 before any clip is
            // looked at.
            if (phase < 0f)
            {
                return -1f;
            }
            switch (clip)
            {
                case BodyClip.StrikeWindUp:
                {
                    float share = StrikeShare(kind);
                    // With a share of 0.4, phases under 0.6 hold the first pose and 0.6 to 1
                    // sweeps the swing forward to its impact.
                    float split = 1f - share;
                    if (phase < split)
                    {
                        return -1f;
                    }
                    // 0.4333 / 0.8667 is exactly 0.5, so the wind-up swing stops halfway through
                    // the strike clip, at its impact.
                    float postImpact = AttackImpactSeconds(kind) / AttackClipSeconds;
                    return share > 0f
                        ? postImpact * Mathf.Clamp01((phase - split) / share)
                        : postImpact;
                }
                case BodyClip.Crouch:
                case BodyClip.Flight:
                    return phase;
                default:
                    return -1f;
            }
        }

        /// <summary>
        /// The batter's strike-clip playback speed across one strike window of a given
        /// length: the sim's own window, clamped to a ceiling, so a shorter attack
        /// shortens the swing with it, and a window too short to read still plays at
        /// the ceiling.
        /// </summary>
        public static float StrikeSpeed(EnemyKind kind, float secondsLeft)
        {
            // Playing the impact span within the time left: 0.2 s left gives about 2.17x, and 0.01
            // s would give 43x, so it is capped at 9.
            return secondsLeft > 0f
                ? Mathf.Min(AttackImpactSeconds(kind) / secondsLeft, MaxAttackSpeed)
                : MaxAttackSpeed;
        }

        /// <summary>When within a body's own strike clip its commit lands, in seconds: the same point for every kind.</summary>
        public static float AttackImpactSeconds(EnemyKind kind)
        {
            // Half of the 0.8667 s strike clip, the same for every kind, since the kind argument
            // is never read.
            return 0.43333334f;
        }

        /// <summary>Which body pose clip a kind plays this tick.</summary>
        public enum BodyClip
        {
            Locomotion,
            StrikeWindUp,
            Strike,
            Crouch,
            Flight,
            Rush,
            Dead,
        }

        /// <summary>One effect's floating overlay, as flags a body accumulates: a simultaneous pair (ice over the legs, stars over the body) may show both.</summary>
        [System.Flags]
        public enum ControlOverlay
        {
            None = 0,
            IceBlock = 1 << 0,
            StunIcon = 1 << 1,
        }

        /// <summary>
        /// Every colour and rim value one body's already-resolved look read picks,
        /// pure data so a test compares values directly.
        /// </summary>
        public readonly struct BodyLook : System.IEquatable<BodyLook>
        {
            public readonly Color Tint;
            public readonly float TintStrength;
            public readonly Color Rim;
            public readonly float RimStrength;

            /// <summary>
            /// The brittle read's crack-line glow: <see cref="BrittleCrack"/> while the
            /// body reads brittle, `0` otherwise.
            /// </summary>
            public readonly float Crack;

            public BodyLook(Color tint, float tintStrength, Color rim, float rimStrength, float crack = 0f)
            {
                Tint = tint;
                TintStrength = tintStrength;
                Rim = rim;
                RimStrength = rimStrength;
                Crack = crack;
            }

            public bool Equals(BodyLook other)
            {
                // Exact float and colour comparison, so looks built from the same inputs match
                // while rounded-near values do not.
                return Tint == other.Tint
                    && TintStrength == other.TintStrength
                    && Rim == other.Rim
                    && RimStrength == other.RimStrength
                    && Crack == other.Crack;
            }

            /// <summary>
            /// Matches only a boxed BodyLook; GetHashCode is not overridden alongside Equals.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is BodyLook other && Equals(other);
            }

            public override string ToString()
            {
                return $"tint {Tint} x{TintStrength}, rim {Rim} x{RimStrength}, crack {Crack}";
            }
        }
    }
}
