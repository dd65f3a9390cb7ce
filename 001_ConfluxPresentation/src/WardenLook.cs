/*
 * Holds the Warden boss's presentation tuning (sizes, gains, timings, colours and two intro poses)
 * and stateless reads that turn sim state into render values: animation clip and clip time, fades
 * and eases, core and seam colours, lane and wave geometry. Most reads take a WardenState or
 * AiState plus a tick or render tick, and they branch on the clip that Clip picks for the current
 * AI stage. SeamGlow, IsLit, Stepping, StepOut, GoneUntilLanding and LandingSpot all hang off that
 * mapping, so a change to Clip moves all of them at once. Colour reads chain Core into LitBlend,
 * Seam and SeamGlow. The one value handed back for the caller to keep is the yaw velocity TurnStep
 * updates by ref, which must be carried from frame to frame.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;
using static Conflux.Presentation.BossTelegraphs;

namespace Conflux.Presentation
{
    /// <summary>The Warden's look: tuning for its domes, shell, tells, poses and clips, and the pure
    /// reads that turn sim state into colours, fades and clip times.</summary>
    public static class WardenLook
    {
        // -----------------------------------------------------------------
        // Look constants
        // -----------------------------------------------------------------

        public const float Height = 6.0f, Scale = 3.75f, AnchorHeight = 2.6f;

        public const float ShellRadius = 5.5f;
        public const float ShellGain = 1.15f;
        public const float ShellFlashGain = 3f;
        public const float ShellClosedAlpha = 0.5f;
        public const float ShellClosedBase = 0.2f;
        public const float ShellFresnel = 2.4f;
        public const float ShellSpec = 0.9f;
        public const float ShellCap = 0.25f;
        public const float ShellRiseSeconds = 0.3f;
        public const float ShellThinSeconds = 0.4f;
        public const float ShellFlashSeconds = 0.18f;
        public const float RiftDiscRiseSeconds = 0.4f;
        public const float RiftHeldSeconds = 0.15f;
        public const float CollapseFadeSeconds = 0.25f;
        public const float RiftEdgeWidth = 0.22f;
        public const float DomeGain = 1.7f;
        public const float DomeHeldGain = 0.25f;
        public const float DomeFlashGain = 2.6f;
        public const float DomeAlpha = 0.85f;
        public const float DomeBase = 0.05f;
        public const float DomeHeldBase = 0.2f;
        public const float DomeFresnel = 2.4f;
        public const float DomeSpec = 0.8f;
        public const float DomeCap = 0.25f;
        public const float DomeFallSeconds = 0.12f;
        public const float DomeFloorAlpha = 0.1f;
        public const float DomeFloorHeldAlpha = 0.26f;
        public const float DomeFloorGlow = 1.8f;
        public const float DomeEdgeGlow = 3.2f;
        public const float TetherGoldGain = 1.25f;
        public const float TetherSnapSeconds = 0.12f;
        public const float TetherHeight = 1.4f;
        public const float TetherWidth = 0.32f;
        public const float TetherFlashWidth = 0.6f;
        public const float TetherGain = 2.4f;
        public const float TetherJag = 0.28f;
        public const float CollapseKickSeconds = 0.2f;
        public const float CollapseCoreShare = 0.45f;
        public const float CollapseWallHeight = 2.8f;
        public const float CollapseWallGain = 2.6f;
        public const float DomeRattleReach = 0.14f;
        public const float DomeRattleRate = 31f;
        public const float DomeChargeGain = 2.2f;
        /// <summary>
        /// CollapseTellShape copies the layer count and front onto the telegraph shape it builds.
        /// </summary>
        public const int CollapseTellLayers = 3;
        public const float CollapseTellFront = 1f;
        public const float ArcMarkRadius = 1.25f;
        public const float ArcMarkWidth = 0.3f;
        public const float ArcMarkGain = 1.5f;
        public const float ArcLeadGain = 1.5f;
        public const float ArcLeadFlash = 0.3f;
        public const float ArcCatchUpSeconds = 0.2f;
        public const float OrbitRadius = 3.3f;
        public const float OrbitHeight = 3.7f;
        public const float OrbitDegreesPerSecond = 38f;
        public const float StrikeLeadSeconds = 0.56f;
        /// <summary>
        /// These three limits are TurnStep's defaults: peak yaw speed in degrees per second,
        /// acceleration in degrees per second squared, and the largest lag allowed behind the
        /// target, in degrees.
        /// </summary>
        public const float MaxTurnDegrees = 96f;
        public const float TurnAcceleration = 360f;
        public const float MaxLagDegrees = 20f;
        public const float TurnTiltDegrees = 4f;
        public const float CoreLagSeconds = 0.12f;
        public const float PivotMaxDegrees = 420f;
        public const float PivotAcceleration = 2400f;
        public const float PivotMaxLag = 8f;
        public const float TurnTorsoYaw = 22f;
        public const float TurnAbdomenYaw = 10f;
        public const float TurnLean = 8f;
        public const float TurnCrouch = 0.18f;
        public const float TearCloseSeconds = 0.3f;
        public const float ChangeRiftFrom = 0.4f;
        public const float StepSink = 1.6f;
        public const float EmergeDepth = 4.2f;
        public const float SlumpDrop = 0.95f;
        public const float SlumpPitch = 22f;
        public const float SlumpRate = 5f;
        public const float StunStarHeight = 5f;
        public const float StunStarScale = 0.6f;
        public const float ShatterSeconds = 2f;
        public const float KneelSeconds = 1f;
        public const float BurstSeconds = 2.4f;
        public const float BreakSeconds = 0.4f;
        public const float ShardSeconds = 1.8f;
        public const float CorpseSeconds = 4.35f;
        public const float KneelDepth = 0.2f;
        public const float KneelPitch = 16f;
        public const FeedbackRules.ShakeTier IntroRoarShake = FeedbackRules.ShakeTier.Heavy;
        public const float LashSmoulderSeconds = 1.4f;
        public const float InnerLineWidth = 0.12f;
        public const float SpikeRowStep = 0.4f;
        /// <summary>
        /// SpikeLead, SpikeFade and SpikeTail are distances along the spike front, not seconds,
        /// because SpikeHeight compares them with age times speed.
        /// </summary>
        public const float SpikeLead = 0.35f;
        public const float SpikeFade = 0.35f;
        public const float SpikeTail = 0.35f;
        public const float LashShockSeconds = 0.42f;
        public const float LashShockThickness = 3.6f;
        public const float LashFlashSeconds = 0.22f;
        public const float LashEchoDelay = 0.08f;
        public const float LashEmberSeconds = 1.25f;
        public const float LashEmberCount = 300f;
        public const int LashCracks = 9;
        public const float LashCrackSize = 2.4f;
        public const float GlowSwaySeconds = 3f;
        public const float GlowChaseSeconds = 4f;
        public const float ChaseHold = 0.35f;
        public const float UnlitGlow = 0f;
        public const float LitPulseDepth = 0.12f;
        public const float LitPulseHertz = 1.6f;
        public const float HaloSize = 2.1f;
        public const float HaloAlpha = 0.28f;
        public const float IntroGatherSeconds = 0.5f;
        /// <summary>
        /// IntroPose reads these as seconds into the pose: the roar lands at 0.75 and holds until
        /// 0.75 + 0.35 = 1.1, after which the ease back to rest begins.
        /// </summary>
        public const float IntroRoarAt = 0.75f;
        public const float IntroSnapSeconds = 0.12f;
        public const float IntroRoarHold = 0.35f;
        public const float TeleportSinkShare = 0.45f;
        public const float TeleportRiseSeconds = 0.4f;
        public const float FlareSpacing = 1.25f;
        public const float NovaBaseFill = 0.3f;
        public const float NovaBaseRimWidth = 0.1f;
        public const float NovaBaseRimLevel = 1.6f;
        public const float NovaDomeHeight = 1f;
        public const float NovaDomeBase = 0.03f;
        public const float NovaDomeFresnel = 2.4f;
        public const float NovaDomeGain = 1.7f;
        public const float NovaDomeFlareGain = 2.6f;
        public const float NovaDomeSpec = 0.8f;
        public const float NovaDomeCap = 0.25f;
        public const float NovaShadeWidth = 0.6f;
        public const float NovaShadeAlpha = 0.3f;
        public const float NovaDomeRiseSeconds = 0.3f;
        /// <summary>
        /// This is the default duration for the Nova wave's radius, its inverse age and the dome
        /// flare overloads.
        /// </summary>
        public const float NovaWaveSeconds = 0.6f;
        public const float NovaTotalSeconds = 1.3f;
        public const float NovaFlashSeconds = 0.25f;
        public const float NovaScorchSeconds = 2.2f;
        public const float NovaDomeHoldSeconds = 1.8f;
        public const float NovaDomeFadeSeconds = 0.6f;
        public const float NovaPulseWaveSeconds = 0.3f;
        public const float NovaSustainAlpha = 0.3f;
        public const float NovaPulseBoost = 0.25f;
        public const float NovaSustainSpin = 1.6f;
        public const float NovaAfterSeconds = 0.6f;
        public const float NovaScorchFadeSeconds = 1.4f;
        public const float NovaFrontGain = 1.35f;
        public const float NovaMidGain = 1f;
        public const float NovaTrailGain = 0.9f;
        public const float NovaWaveSaturation = 1.6f;

        public static readonly Color RiftTone = new Color(0.95f, 0.5f, 0.14f, 1f);
        public static readonly Color RiftGlow = new Color(2f, 1.1f, 0.32f, 1f);
        public static readonly Color CollapseEdge = new Color(4f, 3.4f, 2.8f, 1f);
        public static readonly Color DomeGold = new Color(0.62f, 0.36f, 0.08f, 1f);
        /// <summary>
        /// The arc marks reuse the boss tint from DoorView, so both always show the same red.
        /// </summary>
        public static readonly Color ArcMarkRed = DoorView.BossTint;
        /// <summary>
        /// Sim rates are converted to float once here, so render code never touches SimScalar
        /// maths.
        /// </summary>
        public static readonly float ArcFaceDegreesPerSecond = (float)Tuning.ArcLineTrackDegreesPerSecond;
        public static readonly Color NovaWhiteGold = new Color(1f, 0.88f, 0.5f, 1f);
        /// <summary>
        /// This is the default duration the two-argument Emerge overload divides by.
        /// </summary>
        public static readonly float EmergeSeconds = (float)Tuning.BossEmergeSeconds;
        public static readonly WardenStance.Pose IntroGather = new WardenStance.Pose
        {
            Crouch = 0.5f, TorsoPitch = 10f, AbdomenPitch = 5f, NeckPitch = -18f,
            Left = new WardenStance.Arm { Pitch = 25f, Roll = 8f },
            Right = new WardenStance.Arm { Pitch = 25f, Roll = 8f },
            Shudder = 0.9f
        };
        public static readonly WardenStance.Pose IntroRoar = new WardenStance.Pose
        {
            TorsoPitch = -8f, AbdomenPitch = -3f, NeckPitch = -16f,
            Left = new WardenStance.Arm { Pitch = -12f, Roll = 92f },
            Right = new WardenStance.Arm { Pitch = -12f, Roll = 92f },
            Swell = 0.08f, Shudder = 0.25f
        };
        /// <summary>
        /// This is the share of a rift step spent sinking. For example, a 0.5 s sink in a 1.25 s
        /// step gives 0.4. StepDissolve and SeamGlow use it as their turning point.
        /// </summary>
        public static readonly float SinkShare = (float)(Tuning.BossSinkSeconds / Tuning.BossRiftStepSeconds);
        public static readonly float UltimateSeconds = (float)Tuning.UltimateWindowSeconds;
        public static readonly Color NovaFlashColour = new Color(2.6f, 2.15f, 1.3f, 1f);

        /// <summary>
        /// Each clip is picked from an AI stage by Clip, and ClipTime decides which clips take a
        /// clamped progress.
        /// </summary>
        public enum WardenClip
        {
            Stand = 0,
            Wind = 1,
            Hold = 2,
            Shimmer = 3,
            Step = 4,
            Slump = 5,
            Hidden = 6,
            Emerge = 7,
            Sink = 8,
            Dead = 9,
            Teleport = 10,
        }

        // Pure presentation: no run-state writes, no sim randomness, nothing saved.

        public static Color DomeTone(Element element) => DomeGold;
        /// <summary>The tether's colour: the dome gold, brightened.</summary>
        public static Color TetherTone(Element element) => Scaled(DomeGold, TetherGoldGain, 1f);
        /// <summary>
        /// Domes, tether and shell ignore the element argument, so every element gets the same
        /// gold.
        /// </summary>
        public static Color ShellTone(Element element) => DomeGold;

        /// <summary>
        /// The collapse band is drawn as one ring centred midway between its edges and as wide as
        /// the gap. With inner 4 and outer 20, for example, that is radius 12 and width 16, walled
        /// by the arena circle given.
        /// </summary>
        public static BossTelegraphs.Shape CollapseTellShape(Vec2 dome, Vec2 wallCentre, float wallRadius)
        {
            CollapseTellBand(out float inner, out float outer);
            BossTelegraphs.Shape shape = BossTelegraphs.RingWalled(dome, (inner + outer) * 0.5f, outer - inner, wallCentre, wallRadius);
            shape.Layers = CollapseTellLayers;
            shape.Front = CollapseTellFront;
            return shape;
        }

        /// <summary>
        /// A null state reads as no shell, and the shell shows only while the Warden is in its
        /// hold.
        /// </summary>
        public static bool ShellUp(WardenState s) => s != null && s.InHold;

        /// <summary>
        /// DomesHeld is a bitmask with one bit per dome, so with three domes every dome is held
        /// only when it equals 0b111 = 7. With no domes the result is false.
        /// </summary>
        public static bool AllDomesHeld(WardenState s) =>
            s != null && s.HoldDomes.Count > 0 && s.DomesHeld == (1 << s.HoldDomes.Count) - 1;

        /// <summary>
        /// Each of these fades from its closed value at open 0 to nothing at open 1, with a
        /// smoothstep, so at open 0.5 it sits at half.
        /// </summary>
        public static float ShellAlpha(float open) => ShellClosedAlpha * (1f - Mathf.SmoothStep(0f, 1f, open));
        public static float ShellRingAlpha(float open) => 0.8f * (1f - Mathf.SmoothStep(0f, 1f, open));
        public static float ShellBase(float open) => ShellClosedBase * (1f - Mathf.SmoothStep(0f, 1f, open));
        /// <summary>
        /// The shell counts as open only when it is up and every dome is held.
        /// </summary>
        public static bool ShellOpen(WardenState s) => ShellUp(s) && AllDomesHeld(s);

        /// <summary>
        /// The dome falls off quadratically through its telegraph: share 0.5 leaves 1 - 0.25 =
        /// 0.75. A bursting dome is gone at once.
        /// </summary>
        public static float DomeStand(float telegraphShare, bool bursting)
        {
            if (bursting) return 0f;
            float t = Mathf.Clamp01(telegraphShare);
            return 1f - t * t;
        }

        /// <summary>
        /// The rattle grows with the square of the share, so it stays quiet early: share 0.5 gives
        /// 0.14 × 0.25 = 0.035, and share 1 gives the full 0.14.
        /// </summary>
        public static float DomeRattle(float telegraphShare)
        {
            float t = Mathf.Clamp01(telegraphShare);
            return DomeRattleReach * t * t;
        }

        /// <summary>
        /// The charge brightens from 1 to 1 + 2.2 = 3.2 as the share goes from 0 to 1, also
        /// quadratically.
        /// </summary>
        public static float DomeCharge(float telegraphShare)
        {
            float t = Mathf.Clamp01(telegraphShare);
            return 1f + DomeChargeGain * t * t;
        }

        /// <summary>
        /// The band runs from the dome's edge out past the farthest arena reach of a dome, which is
        /// the dome distance plus the arena radius.
        /// </summary>
        public static void CollapseTellBand(out float inner, out float outer)
        {
            inner = (float)Tuning.WardenDomeRadius;
            // The extra unit pushes the outer edge beyond the arena wall so the wall, not the
            // band, clips it.
            outer = (float)(Tuning.WardenDomeDistance + Tuning.BossArenaRadius) + 1f;
        }

        public static bool TetherShows(bool held) => !held;

        /// <summary>
        /// The flare is an exact compare against zero, so any nonzero amount, however small, does
        /// not flare.
        /// </summary>
        public static bool ShellFlares(WardenState s, SimScalar amount) => ShellUp(s) && amount == SimScalar.Zero;

        /// <summary>
        /// Both collapse colours start from the same saturated hue and differ only in gain, so the
        /// hot edge is 3.4 / 1.25 ≈ 2.7 times the band.
        /// </summary>
        public static Color CollapseBand(Element element) => Scaled(Saturated(element), 1.25f, 1f);
        public static Color CollapseHot(Element element) => Scaled(Saturated(element), 3.4f, 1f);

        /// <summary>A colour scaled by a gain, with the given alpha.</summary>
        private static Color Scaled(Color c, float gain, float alpha) => new Color(c.r * gain, c.g * gain, c.b * gain, alpha);

        /// <summary>An element's core colour stretched to full saturation for the collapse telegraph;
        /// anything but the three core elements gets a warm orange.</summary>
        private static Color Saturated(Element element)
        {
            if (element != Element.Fire && element != Element.Frost && element != Element.Storm) return new Color(1.0f, 0.55f, 0.16f, 1f);
            Color c = Core(element);
            // Subtracting 80% of the smallest channel and dividing by what is left pushes the
            // largest channel to exactly 1. For example, (0.2, 0.5, 1.0) gives low 0.16 and top
            // 0.84, which yields about (0.048, 0.405, 1).
            float low = Mathf.Min(c.r, Mathf.Min(c.g, c.b)) * 0.8f;
            float top = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - low;
            return new Color((c.r - low) / top, (c.g - low) / top, (c.b - low) / top, 1f);
        }

        /// <summary>
        /// The fine step interpolates between whole collapse steps. At 2.25, for example, the front
        /// is a quarter of the way from step 2's radius to step 3's.
        /// </summary>
        public static float CollapseFront(WardenState s, float fine)
        {
            int step = Mathf.FloorToInt(fine);
            return Mathf.Lerp((float)WardenDomes.CollapseRadius(s, step), (float)WardenDomes.CollapseRadius(s, step + 1), fine - step);
        }

        /// <summary>
        /// Lead and non-lead lanes get the same half width: half the sim's arc line width.
        /// </summary>
        public static float ArcLaneHalfWidth(bool lead) => (float)(Tuning.ArcLineWidth * SimScalar.Half);

        /// <summary>
        /// The lane is cut at whichever comes first along the direction, the circle exit or the sim
        /// end projected onto the direction, and floored at zero. If the ray misses the circle, the
        /// sim end is used as it is. Direction must be unit length for these distances to be in
        /// world units.
        /// </summary>
        public static Vec2 ArcLaneEnd(Vec2 from, Vec2 direction, Vec2 simEnd, Vec2 centre, float radius)
        {
            float exit = RayExit(from, direction, centre, radius);
            if (float.IsNaN(exit)) return simEnd;
            Vec2 toEnd = simEnd - from;
            float along = (float)(direction.X * toEnd.X + direction.Y * toEnd.Y);
            return from + direction * SimScalar.FromSingle(Mathf.Max(0f, Mathf.Min(exit, along)));
        }

        /// <summary>
        /// This solves |offset + t·direction|² = radius² for a unit direction and keeps the far
        /// root, clamped at 0. For example, starting at the centre with radius 5 gives b = 0 and a
        /// discriminant of 25, so the exit is 5. A miss returns NaN.
        /// </summary>
        public static float RayExit(Vec2 from, Vec2 direction, Vec2 centre, float radius)
        {
            Vec2 offset = from - centre;
            float b = (float)(direction.X * offset.X + direction.Y * offset.Y);
            float discriminant = b * b - ((float)(offset.X * offset.X + offset.Y * offset.Y) - radius * radius);
            if (discriminant < 0f) return float.NaN;
            return Mathf.Max(0f, -b + Mathf.Sqrt(discriminant));
        }

        /// <summary>
        /// Lanes are spaced evenly from the aim angle. With aim 10 and 4 lanes, for example, they
        /// sit at 10, 100, 190 and 280, so bearing 100 picks lane 1. Near ties within 0.0001
        /// degrees keep the lower index, and with zero lanes the result is 0.
        /// </summary>
        public static int NearestLane(float aimDegrees, int lanes, float bearingDegrees)
        {
            int nearest = 0;
            float best = float.MaxValue;
            for (int lane = 0; lane < lanes; lane++)
            {
                float delta = Mathf.Abs(Mathf.DeltaAngle(aimDegrees + lane * (360f / lanes), bearingDegrees));
                if (delta < best - 0.0001f)
                {
                    best = delta;
                    nearest = lane;
                }
            }
            return nearest;
        }

        /// <summary>
        /// This is the world bearing of the nearest lane. In the example above it is 10 + 1 × 90 =
        /// 100.
        /// </summary>
        public static float LeadLaneDegrees(float aimDegrees, int lanes, float bearingDegrees) =>
            aimDegrees + NearestLane(aimDegrees, lanes, bearingDegrees) * (360f / lanes);

        /// <summary>
        /// Any stage not listed here, such as Intro, shows the Stand clip.
        /// </summary>
        public static WardenClip Clip(StateId state)
        {
            switch (state.Stage)
            {
                case AiStage.WindUp: return WardenClip.Wind;
                case AiStage.Active: return WardenClip.Hold;
                case AiStage.ElementTelegraph: return WardenClip.Shimmer;
                case AiStage.RiftStep: return WardenClip.Step;
                case AiStage.Teleport: return WardenClip.Teleport;
                case AiStage.Staggered: return WardenClip.Slump;
                case AiStage.Sunk: return WardenClip.Hidden;
                case AiStage.Emerging: return WardenClip.Emerge;
                case AiStage.RiftOpening: return WardenClip.Sink;
                case AiStage.Dead: return WardenClip.Dead;
                default: return WardenClip.Stand;
            }
        }

        /// <summary>
        /// A result of -1 means "no clip time". That is returned for a negative phase and for the
        /// Stand, Sink and Dead clips. Every other clip gets its phase clamped to 0..1.
        /// </summary>
        public static float ClipTime(WardenClip clip, float phase)
        {
            if (phase < 0f) return -1f;
            if (clip == WardenClip.Stand || clip == WardenClip.Sink || clip == WardenClip.Dead) return -1f;
            return Mathf.Clamp01(phase);
        }

        /// <summary>
        /// The clip time is turned into time remaining in the wind before it is passed to At. For
        /// example, clip time 0.25 over 2 seconds passes 1.5.
        /// </summary>
        public static WardenStance.Pose WindPose(WardenStance.Kind kind, float clipTime, float seconds) =>
            WardenStance.At(kind, (1f - Mathf.Clamp01(clipTime)) * seconds, seconds);

        /// <summary>
        /// The blend into the sky wind pose lasts 45% of the wind, capped at 0.4 s. A 0.6 s wind,
        /// for example, blends over 0.27 s, so it is halfway at 0.135 s. The 0.01 floor keeps a
        /// zero-length wind from dividing by zero.
        /// </summary>
        public static WardenStance.Pose ThunderPose(bool winding, float since, float windSeconds)
        {
            WardenStance.Pose wound = WardenStance.Wind(WardenStance.Kind.Sky);
            if (!winding) return wound;
            float blend = Mathf.Min(0.4f, windSeconds * 0.45f);
            return WardenStance.Pose.Lerp(WardenStance.Pose.Rest, wound, Mathf.SmoothStep(0f, 1f, since / Mathf.Max(0.01f, blend)));
        }

        public static bool Winding(in AiState ai) => ai.State.Stage == AiStage.WindUp;

        /// <summary>
        /// This is true only while the Active stage belongs to this attack and the end tick has not
        /// yet been reached.
        /// </summary>
        public static bool Running(in AiState ai, WardenAttack attack, int tick) =>
            ai.State.Stage == AiStage.Active && ai.State.Attack == AiAttacks.Of(attack) && tick < ai.StateEndTick;

        /// <summary>
        /// A hit counts as struck unless it left the Warden staggered, opening a rift, or dead.
        /// </summary>
        public static bool Struck(StateId after) =>
            after.Stage != AiStage.Staggered && after.Stage != AiStage.RiftOpening && after.Stage != AiStage.Dead;

        /// <summary>
        /// A hit that leaves the Warden in its Nova state counts only when the wound came from the
        /// Nova itself.
        /// </summary>
        public static bool Struck(StateId after, WardenAttack wound) =>
            Struck(after) && (after.Attack != AiAttack.ConfluxNova || wound == WardenAttack.ConfluxNova);

        /// <summary>
        /// An end tick of 0 means no end is set, which gives 0. Otherwise the result goes negative
        /// once the render tick passes the end.
        /// </summary>
        public static float SecondsLeft(in AiState ai, float renderTick)
        {
            if (ai.StateEndTick != 0) return (ai.StateEndTick - renderTick) * (float)Tuning.TickSeconds;
            return 0f;
        }

        /// <summary>
        /// The fallback covers states that are not winding up and windows that are empty or
        /// inverted.
        /// </summary>
        public static int WindTicks(WardenState s, int fallback)
        {
            if (!Winding(s.Ai) || s.Ai.StateEndTick <= s.Ai.StateStartTick) return fallback;
            return s.Ai.StateEndTick - s.Ai.StateStartTick;
        }

        /// <summary>
        /// The starting yaw offset decays with the square of the time left. For example, at 0.1 s
        /// of a 0.2 s catch-up only a quarter of the offset remains.
        /// </summary>
        public static float ArcLockedYaw(float leadYaw, float offsetAtStart, float elapsed)
        {
            float remaining = 1f - Mathf.Clamp01(elapsed / ArcCatchUpSeconds);
            return leadYaw + offsetAtStart * remaining * remaining;
        }

        /// <summary>
        /// The tilt opposes the direction of the turn and peaks at 4 degrees once yaw speed reaches
        /// the turn limit.
        /// </summary>
        public static float TurnTilt(float yawVelocity) => -TurnTiltDegrees * Mathf.Clamp(yawVelocity / MaxTurnDegrees, -1f, 1f);

        public static float TurnStep(float yaw, float target, ref float velocity, float dt) =>
            TurnStep(yaw, target, ref velocity, dt, MaxTurnDegrees, TurnAcceleration, MaxLagDegrees);

        /// <summary>
        /// The desired speed is the highest one that can still brake to a stop at the target,
        /// sqrt(2·a·|delta|), capped at maxSpeed. For example, 5 degrees away at 360 °/s² gives 60
        /// °/s. Velocity eases toward that value at the acceleration limit.
        /// </summary>
        public static float TurnStep(float yaw, float target, ref float velocity, float dt, float maxSpeed, float acceleration, float maxLag)
        {
            float delta = Mathf.DeltaAngle(yaw, target);
            float desired = Mathf.Sign(delta) * Mathf.Min(maxSpeed, Mathf.Sqrt(2f * acceleration * Mathf.Abs(delta)));
            velocity = Mathf.MoveTowards(velocity, desired, acceleration * dt);
            float step = velocity * dt;
            // If the step would overshoot, the yaw lands on the target and the velocity resets, so
            // the next frame starts from rest.
            if (Mathf.Abs(step) > Mathf.Abs(delta))
            {
                step = delta;
                velocity = 0f;
            }
            float next = yaw + step;
            float lag = Mathf.DeltaAngle(next, target);
            // The lag clamp runs last and can move the yaw by more than the speed limit allows, so
            // the yaw is never left more than maxLag degrees behind.
            if (Mathf.Abs(lag) > maxLag) next = target - Mathf.Sign(lag) * maxLag;
            return next;
        }

        /// <summary>
        /// Easing applies only during the blend window of a wind that carries over from the
        /// previous pose.
        /// </summary>
        public static bool ChainEases(bool winding, bool carry, float since, float blendSeconds) =>
            winding && carry && since < blendSeconds;

        /// <summary>
        /// The pivot's size scales the twist, lean and crouch, and its sign sets the direction of
        /// the twist. Crouch takes the larger of the two values instead of adding, so a pose that
        /// is already deep is not pushed further.
        /// </summary>
        public static WardenStance.Pose AddTurn(WardenStance.Pose pose, float signedPivot)
        {
            float amount = Mathf.Abs(signedPivot);
            float sign = Mathf.Sign(signedPivot);
            pose.TorsoYaw += sign * TurnTorsoYaw * amount;
            pose.AbdomenYaw += sign * TurnAbdomenYaw * amount;
            pose.TorsoPitch += TurnLean * amount;
            pose.Crouch = Mathf.Max(pose.Crouch, TurnCrouch * amount);
            return pose;
        }

        /// <summary>
        /// Any attack not listed gives no shake.
        /// </summary>
        public static FeedbackRules.ShakeTier ShakeOf(WardenAttack attack)
        {
            switch (attack)
            {
                case WardenAttack.ShardVolley:
                case WardenAttack.ArcLines:
                case WardenAttack.ThunderCall:
                case WardenAttack.GlacialRing:
                    return FeedbackRules.ShakeTier.Small;
                case WardenAttack.FlameSweep:
                case WardenAttack.RimLash:
                case WardenAttack.RiftSlam:
                case WardenAttack.EmberRain:
                    return FeedbackRules.ShakeTier.Medium;
                case WardenAttack.ConfluxNova:
                    return FeedbackRules.ShakeTier.Heavy;
                default:
                    return FeedbackRules.ShakeTier.None;
            }
        }

        /// <summary>
        /// A ring of tier-0 thickness gives scale 1, and thicker tiers scale up in proportion.
        /// </summary>
        public static float SpikeScale(float thickness) => thickness / (float)Tuning.GlacialRingThicknessTier[0];

        public static float SpikeRowStepOf(float thickness) => thickness * 0.25f;

        /// <summary>
        /// The whole run covers the lead, the thickness and the tail at the given speed.
        /// </summary>
        public static float SpikeTotalSeconds(float speed, float thickness) => (SpikeLead + thickness + SpikeTail) / speed;

        /// <summary>
        /// The front moves at age × speed, offset by the lead. The height rises over the lead,
        /// holds at 1, then falls over the last SpikeFade + SpikeTail = 0.7 units, reaching 0 just
        /// as the outer cutoff hits. For example, at speed 10 and age 0.02, the front is -0.15 and
        /// the height is about 0.61.
        /// </summary>
        public static float SpikeHeight(float age, float speed, float thickness)
        {
            float front = age * speed - SpikeLead;
            if (front <= -SpikeLead || front >= thickness + SpikeTail) return 0f;
            if (front < 0f) return Smooth((front + SpikeLead) / SpikeLead);
            float fadeFrom = thickness - SpikeFade;
            if (front <= fadeFrom) return 1f;
            return Smooth(1f - (front - fadeFrom) / 0.7f);
        }

        /// <summary>
        /// This is a cubic smoothstep on x clamped to 0..1.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// The radii are the innermost and outermost points the spike front reaches, padded by half
        /// the ring thickness on each side.
        /// </summary>
        public static (float, float) SpikeFrontRadii(float row, float thickness) =>
            (row - SpikeLead - thickness * 0.5f, row + SpikeTail + thickness * 0.5f);

        /// <summary>
        /// This is how long ago the inner front passed this radius, or 0 if it has not reached it
        /// yet.
        /// </summary>
        public static float SpikeLaidAge(float radius, float row, float speed, float thickness) =>
            Mathf.Max(0f, (radius - SpikeFrontRadii(row, thickness).Item1) / speed);

        public static float RingInnerEdge(float radius, float thickness) => radius - thickness * 0.5f;
        public static float RingOuterEdge(float radius, float thickness) => radius + thickness * 0.5f;

        /// <summary>
        /// Both crack bounds are pulled inward by the same fixed sim amount, one from the inner
        /// lash edge and one from the arena wall.
        /// </summary>
        public static float LashCrackInner => (float)(Tuning.RimLashInner + SimScalar.FromRaw(7730941440L));
        public static float LashCrackOuter => (float)(Tuning.BossArenaRadius - SimScalar.FromRaw(7730941440L));

        /// <summary>
        /// Fire is shifted 55% toward a deep red-orange. Any element other than the three cores
        /// shows white.
        /// </summary>
        public static Color Core(Element element)
        {
            switch (element)
            {
                case Element.Fire: return Color.Lerp(ElementPalette.Fire, new Color(1f, 0.2f, 0.06f, 1f), 0.55f);
                case Element.Frost: return ElementPalette.Frost;
                case Element.Storm: return ElementPalette.Storm;
                default: return Color.white;
            }
        }

        /// <summary>
        /// The index is cast straight to Element, so core indices must match Element's integer
        /// values, as LitElement's modulo 3 also assumes.
        /// </summary>
        public static Element CoreElement(int index) => (Element)index;

        /// <summary>
        /// The alpha argument is added to the tick as a fractional render offset. Rising shows only
        /// the current core at 35% alpha, while later phases blend the lit cores and dim them
        /// through SeamGlow.
        /// </summary>
        public static Color Crack(WardenState s, int tick, WardenPhase? shown = null, float alpha = 0f)
        {
            if (s == null) return Color.black;
            WardenPhase phase = shown ?? s.Phase;
            if (phase == WardenPhase.Rising) return WithAlpha(Core(s.Current), 0.35f);
            return Seam(LitBlend(s.Current, GlowCount(s, phase), tick + alpha, 0f), phase, SeamGlow(s, tick));
        }

        /// <summary>
        /// The return value is how many colours to chase. It is 1, with black outputs, unless all
        /// three cores glow, and then it is 3 with a chase fraction that repeats every 4 seconds.
        /// For example, 6 seconds in gives 0.5.
        /// </summary>
        public static int CrackChase(WardenState s, int tick, WardenPhase? shown, float alpha, out Color first, out Color second, out Color third, out float chase)
        {
            first = second = third = Color.black;
            chase = 0f;
            if (s == null) return 1;
            WardenPhase phase = shown ?? s.Phase;
            if (phase == WardenPhase.Rising || GlowCount(s, phase) < 3) return 1;
            float glow = SeamGlow(s, tick);
            first = Seam(Core(LitElement(s.Current, 0)), phase, glow);
            second = Seam(Core(LitElement(s.Current, 1)), phase, glow);
            third = Seam(Core(LitElement(s.Current, 2)), phase, glow);
            chase = Mathf.Repeat((tick + alpha) * (float)Tuning.TickSeconds / GlowChaseSeconds, 1f);
            return 3;
        }

        /// <summary>
        /// Rising lights nothing. Other phases take the element count that the encounter's rules
        /// give for that phase.
        /// </summary>
        public static int GlowCount(WardenState s, WardenPhase phase)
        {
            if (s != null && phase != WardenPhase.Rising) return WardenRules.ElementCount(s.Encounter, WardenRules.PhaseIndex(phase));
            return 0;
        }

        /// <summary>
        /// This cycles through the three core elements from the current one. For example, current 2
        /// with k 1 wraps to 0.
        /// </summary>
        public static Element LitElement(Element current, int k) => (Element)(((int)current + k) % 3);

        /// <summary>
        /// Each facet takes a lit element by facet modulo count. With three lit, all facets share
        /// one chase instead, and Edge(0.75, 1) holds each colour for the first three quarters of
        /// its third before it blends to the next.
        /// </summary>
        public static Color HeartFacet(WardenState s, int tick, WardenPhase shown, int facet)
        {
            int count = Mathf.Max(1, GlowCount(s, shown));
            Color colour = Core(LitElement(s.Current, facet % count));
            if (count == 3)
            {
                float chase = 3f * Mathf.Repeat(tick * (float)Tuning.TickSeconds / GlowChaseSeconds, 1f);
                int step = Mathf.Min(2, Mathf.FloorToInt(chase));
                colour = Color.Lerp(Core(LitElement(s.Current, step)), Core(LitElement(s.Current, step + 1)), Edge(0.75f, 1f, chase - step));
            }
            // In every phase except Rising, the facet dims with the seam glow.
            if (shown != WardenPhase.Rising) return Color.Lerp(Color.black, colour, SeamGlow(s, tick));
            return colour;
        }

        /// <summary>
        /// With two lit, a cosine sways from the current core to the next over 3 s, reaching the
        /// next core fully at 1.5 s. With three, step + 1 can reach 3, and LitElement wraps that
        /// back to the first core. The around argument shifts the chase phase.
        /// </summary>
        public static Color LitBlend(Element current, int count, float fine, float around = 0f)
        {
            if (count <= 1) return Core(current);
            float seconds = fine * (float)Tuning.TickSeconds;
            if (count == 2)
            {
                float sway = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * seconds / GlowSwaySeconds);
                return Color.Lerp(Core(current), Core(LitElement(current, 1)), sway);
            }
            float chase = 3f * Mathf.Repeat(seconds / GlowChaseSeconds + around, 1f);
            int step = Mathf.Min(2, Mathf.FloorToInt(chase));
            return Color.Lerp(Core(LitElement(current, step)), Core(LitElement(current, step + 1)), Edge(ChaseHold, 1f, chase - step));
        }

        /// <summary>
        /// Confluence pulls the colour 35% toward white-gold before the glow scales it up from
        /// black. The alpha is forced to 1.
        /// </summary>
        private static Color Seam(Color colour, WardenPhase phase, float glow)
        {
            if (phase == WardenPhase.Confluence) colour = Color.Lerp(colour, NovaWhiteGold, 0.35f);
            return WithAlpha(Color.Lerp(Color.black, colour, glow), 1f);
        }

        /// <summary>
        /// The glow fades out through the Shimmer clip. Through the Step clip it stays dark until
        /// SinkShare and then fades back in by the end, which matches StepDissolve's turning point.
        /// </summary>
        private static float SeamGlow(WardenState s, int tick)
        {
            WardenClip clip = Clip(s.Ai.State);
            if (clip == WardenClip.Shimmer) return 1f - Edge(0f, 1f, Mathf.Max(0f, StateClock.Phase(s.Ai, tick)));
            if (clip == WardenClip.Step) return Edge(SinkShare, 1f, Mathf.Max(0f, StateClock.Phase(s.Ai, tick)));
            return 1f;
        }

        public static bool[] LitCores(WardenState s, int tick)
        {
            bool[] lit = new bool[3];
            for (int i = 0; i < 3; i++) lit[i] = IsLit(s, tick, i, null);
            return lit;
        }

        /// <summary>
        /// Cores are lit from the current element onward. For example, with current 1 and count 2,
        /// indices 1 and 2 are lit and 0 is not, because (0 - 1 + 3) % 3 = 2. All cores go dark
        /// during Shimmer and Step.
        /// </summary>
        public static bool IsLit(WardenState s, int tick, int index, WardenPhase? shown = null)
        {
            WardenPhase phase = shown ?? (s != null ? s.Phase : WardenPhase.Rising);
            if (s == null || phase == WardenPhase.Rising) return false;
            WardenClip clip = Clip(s.Ai.State);
            if (clip == WardenClip.Shimmer || clip == WardenClip.Step) return false;
            int count = WardenRules.ElementCount(s.Encounter, WardenRules.PhaseIndex(phase));
            return (index - (int)s.Current + 3) % 3 < count;
        }

        public static float CoreGlow(WardenState s, int tick, int index, WardenPhase? shown = null) =>
            IsLit(s, tick, index, shown) ? 1f : 0f;

        /// <summary>
        /// An unlit core is dark grey with 8% of its element colour mixed in.
        /// </summary>
        public static Color UnlitCore(Element element) => Color.Lerp(new Color(0.11f, 0.11f, 0.13f, 1f), Core(element), 0.08f);

        /// <summary>
        /// The pulse swings ±12% at 1.6 Hz, and each core is a third of a cycle behind the one
        /// before it.
        /// </summary>
        public static float LitPulse(float time, int index) =>
            1f + LitPulseDepth * Mathf.Sin(2f * Mathf.PI * (LitPulseHertz * time + index / 3f));

        /// <summary>
        /// This is the same smoothstep as Smooth, mapped onto the range a..b.
        /// </summary>
        public static float Edge(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Both grow as health drops. At health 0.5, for example, the strength is 1.55 and the
        /// width is 1.4.
        /// </summary>
        public static float SeamStrength(float health01) => Mathf.Lerp(1f, 2.1f, 1f - Mathf.Clamp01(health01));
        public static float SeamWidth(float health01) => Mathf.Lerp(1f, 1.8f, 1f - Mathf.Clamp01(health01));

        /// <summary>
        /// Later phases beat faster, at 1.4 Hz when Fractured and 1.9 Hz in Confluence, and
        /// Confluence also beats deeper. A flare adds up to 0.35 on top.
        /// </summary>
        public static float HeartPulse(WardenPhase phase, float time, float flare)
        {
            float hertz = phase == WardenPhase.Confluence ? 1.9f : phase == WardenPhase.Fractured ? 1.4f : 1f;
            float depth = phase == WardenPhase.Confluence ? 0.14f : 0.09f;
            return 1f + depth * Mathf.Sin(2f * Mathf.PI * hertz * time) + 0.35f * Mathf.Clamp01(flare);
        }

        public static float Kneel(float secondsSince) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(secondsSince / KneelSeconds));

        /// <summary>
        /// This is the tick at which the sink finishes, counted from the start of the state.
        /// </summary>
        public static int SinkLandTick(in AiState ai) => ai.StateStartTick + Tuning.Ticks(Tuning.BossSinkSeconds);

        public static bool Stepping(in AiState ai, int tick)
        {
            WardenClip clip = Clip(ai.State);
            if (clip == WardenClip.Step || clip == WardenClip.Teleport) return true;
            return clip == WardenClip.Sink && tick < SinkLandTick(ai);
        }

        /// <summary>
        /// During a sink the result ramps from 0 at the state's start to 1 at the land tick, then
        /// drops to 0. Step and Teleport use the state's phase, floored at 0.
        /// </summary>
        public static float StepOut(in AiState ai, float tick)
        {
            WardenClip clip = Clip(ai.State);
            if (clip == WardenClip.Sink)
            {
                if (tick >= SinkLandTick(ai)) return 0f;
                return Mathf.Clamp01(1f - (SinkLandTick(ai) - tick) / Tuning.Ticks(Tuning.BossSinkSeconds));
            }
            if (clip == WardenClip.Step || clip == WardenClip.Teleport) return Mathf.Max(0f, StateClock.Phase(ai, tick));
            return 0f;
        }

        /// <summary>
        /// States the Warden machine does not know about are never untouchable. Emerging stops
        /// counting as untouchable once its end tick is reached, and any other state counts as
        /// untouchable when its row is not targeted.
        /// </summary>
        public static bool Untouchable(in AiState ai, int tick)
        {
            AiMachine machine = AiMachines.For(EnemyKind.Warden);
            if (!machine.Has(ai.State)) return false;
            if (ai.State.Stage == AiStage.Emerging && tick >= ai.StateEndTick) return false;
            return !machine.Row(ai.State).Targeted;
        }

        public static float Emerge(int emergeTick, float tick) => Emerge(emergeTick, tick, EmergeSeconds);

        /// <summary>
        /// int.MinValue marks "never emerged" and gives -1. Otherwise the progress is not clamped
        /// and keeps growing past 1.
        /// </summary>
        public static float Emerge(int emergeTick, float tick, float seconds)
        {
            if (emergeTick == int.MinValue) return -1f;
            return (tick - emergeTick) * (float)Tuning.TickSeconds / Mathf.Max(0.01f, seconds);
        }

        /// <summary>
        /// The zoom-in time is subtracted, so poseSince stays negative while the camera zooms, and
        /// IntroPose holds the rest pose until it reaches 0.
        /// </summary>
        public static bool InIntro(WardenState s, float renderTick, out float poseSince)
        {
            poseSince = 0f;
            if (s == null || !s.InOpening() || s.Ai.State.Stage != AiStage.Intro) return false;
            poseSince = StateClock.Since(s.Ai, renderTick) - (float)Tuning.BossZoomInSeconds;
            return true;
        }

        /// <summary>
        /// The timeline runs like this: gather eases in over 0.5 s and holds until 0.63, a squared
        /// snap reaches the roar by 0.75, the roar holds to 1.1, and then it eases back to rest by
        /// the end of the pose time. Outside the pose window the rest pose is returned.
        /// </summary>
        public static WardenStance.Pose IntroPose(float poseSince)
        {
            float t = poseSince;
            float poseSeconds = (float)Tuning.BossIntroPoseSeconds;
            if (t <= 0f || t >= poseSeconds) return WardenStance.Pose.Rest;
            float gatherEnd = 0.63f;
            if (t < gatherEnd) return WardenStance.Pose.Lerp(WardenStance.Pose.Rest, IntroGather, Edge(0f, IntroGatherSeconds, t));
            if (t < IntroRoarAt)
            {
                float snap = Edge(gatherEnd, IntroRoarAt, t);
                return WardenStance.Pose.Lerp(IntroGather, IntroRoar, snap * snap);
            }
            if (t - IntroRoarAt <= IntroRoarHold) return IntroRoar;
            return WardenStance.Pose.Lerp(IntroRoar, WardenStance.Pose.Rest, Edge(1.1f, poseSeconds, t));
        }

        /// <summary>
        /// The dissolve rises to full at SinkShare and then falls back to 0 by the end of the step.
        /// </summary>
        public static float StepDissolve(float progress)
        {
            if (progress <= 0f) return 0f;
            if (progress < SinkShare) return Edge(0f, SinkShare, progress);
            return 1f - Edge(SinkShare, 1f, progress);
        }

        public static float TeleportDissolve(float progress) => Edge(0f, TeleportSinkShare, progress);

        /// <summary>
        /// A teleport is always hidden. A step is hidden only while the Warden is not yet standing
        /// on the rift.
        /// </summary>
        public static bool GoneUntilLanding(StateId state, Vec2 position, Vec2 rift) =>
            Clip(state) == WardenClip.Teleport || (Clip(state) == WardenClip.Step && position != rift);

        /// <summary>
        /// Step clips land on the rift, and every other clip lands on the teleport target.
        /// </summary>
        public static Vec2 LandingSpot(WardenState s) => Clip(s.Ai.State) != WardenClip.Step ? s.TeleportTo : s.Rift;

        /// <summary>
        /// The departure rift opens over the first 15% of progress and closes between 60% and 95%.
        /// </summary>
        public static float TeleportDepartRift(float progress) => Edge(0f, 0.15f, progress) * (1f - Edge(0.6f, 0.95f, progress));
        public static float TeleportLandingRift(float progress) => Edge(0.1f, 1f, progress);
        public static float TeleportLandingClose(float rise) => 1f - Edge(0.35f, 1f, rise);
        public static float SinkDissolve(float progress) => Edge(0f, 1f, progress);
        public static float ChangeRift(float progress) => Edge(ChangeRiftFrom, 1f, progress);

        /// <summary>
        /// The three cores sit 120 degrees apart on the orbit and bob ±0.35 at twice the orbit
        /// rate.
        /// </summary>
        public static Vector3 CoreOffset(int index, float degrees)
        {
            float angle = (degrees + index * 120f) * Mathf.Deg2Rad;
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * OrbitRadius;
            offset.y = OrbitHeight + 0.35f * Mathf.Sin(angle * 2f);
            return offset;
        }

        public static float OrbitAngle(float time) => time * OrbitDegreesPerSecond;

        /// <summary>
        /// Bands are laid from the start radius outward, and the last one is cut at the reach.
        /// Thickness plus gap must be positive for the loop to advance.
        /// </summary>
        public static IReadOnlyList<Vector2> FlameBands(float gap)
        {
            List<Vector2> bands = new List<Vector2>();
            float reach = (float)Tuning.FlameSweepReach;
            float thickness = (float)Tuning.FlameSweepBandThickness;
            float start = (float)Tuning.FlameSweepBandStart;
            while (start < reach)
            {
                bands.Add(new Vector2(start, Mathf.Min(start + thickness, reach)));
                start += thickness + gap;
            }
            return bands;
        }

        public static float FlareRadius(Vector2 band) => (band.x + band.y) * 0.5f;

        public static Color NovaDomeTone => RiftTone;

        public static float NovaWaveRadius(float age, float reach) => NovaWaveRadius(age, reach, NovaWaveSeconds);

        /// <summary>
        /// The wave uses an ease-out cubic. At half time it has covered 1 - 0.5³ = 87.5% of its
        /// reach.
        /// </summary>
        public static float NovaWaveRadius(float age, float reach, float seconds)
        {
            float t = Mathf.Clamp01(age / Mathf.Max(0.001f, seconds));
            float left = 1f - t;
            return reach * (1f - left * left * left);
        }

        public static float NovaWaveAge(float radius, float reach) => NovaWaveAge(radius, reach, NovaWaveSeconds);

        /// <summary>
        /// This inverts NovaWaveRadius: 87.5% of the reach gives 1 - cbrt(0.125) = 0.5 of the
        /// seconds. A zero or negative reach gives 0.
        /// </summary>
        public static float NovaWaveAge(float radius, float reach, float seconds)
        {
            if (reach <= 0f) return 0f;
            return seconds * (1f - Mathf.Pow(Mathf.Clamp01(1f - radius / reach), 1f / 3f));
        }

        public static float NovaDomeFlare(float age, float distance, float radius, float reach) =>
            NovaDomeFlare(age, distance, radius, reach, NovaWaveSeconds);

        /// <summary>
        /// The flare is 0 until the wave meets the dome's near edge and 1 while the wave crosses
        /// the dome. After that it decays by e^-5 per second, halving about every 0.14 s.
        /// </summary>
        public static float NovaDomeFlare(float age, float distance, float radius, float reach, float seconds)
        {
            float enter = NovaWaveAge(distance - radius, reach, seconds);
            float leave = NovaWaveAge(distance + radius, reach, seconds);
            if (age < enter) return 0f;
            if (age <= leave) return 1f;
            return Mathf.Exp(-(age - leave) * 5f);
        }

        /// <summary>
        /// The dome stays fully opaque for 1.8 s, then fades to nothing by 2.4 s.
        /// </summary>
        public static float NovaDomeAlpha(float age) => 1f - Edge(NovaDomeHoldSeconds, NovaDomeHoldSeconds + NovaDomeFadeSeconds, age);

        /// <summary>
        /// The pulse stays between 0.12 and 0.32, and its rate climbs from 1.5 to 6 Hz with the
        /// square of the progress.
        /// </summary>
        public static float NovaPulse(float progress, float time)
        {
            float hertz = Mathf.Lerp(1.5f, 6f, progress * progress);
            return 0.12f + 0.2f * (0.5f + 0.5f * Mathf.Sin(time * hertz * 2f * Mathf.PI));
        }

        /// <summary>
        /// Each channel is pushed 1.6 times farther from the luma grey. Only negative values are
        /// clamped, so channels can exceed 1 for HDR glow.
        /// </summary>
        public static Color NovaWaveTint(Element element)
        {
            Color c = Core(element);
            float grey = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            return new Color(
                Mathf.Max(0f, grey + (c.r - grey) * NovaWaveSaturation),
                Mathf.Max(0f, grey + (c.g - grey) * NovaWaveSaturation),
                Mathf.Max(0f, grey + (c.b - grey) * NovaWaveSaturation),
                1f);
        }

        /// <summary>
        /// Only the alpha is replaced, and the colour channels pass through unchanged.
        /// </summary>
        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
    }
}
