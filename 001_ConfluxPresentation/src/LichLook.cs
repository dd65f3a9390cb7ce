/*
 * Turns the boss sim's state and tick clocks into what the Frost Lich rig shows: fixed sizes, HDR
 * colours and timings, beat pulses and spiral angles read off the sim's own tick schedule, the
 * shadow rectangle's fade, and limb poses. Pose work flows through For, which asks Core for the
 * stage's own pose and may lay the conducting pose over it. Every pose mix goes through Blend,
 * which slerps normalized limb directions and lerps the trunk values. The intro functions take
 * seconds since the intro began instead of a StateId. No member keeps mutable state; the readonly
 * fields are computed once from Tuning when the class is first used.
 */
using System;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // The Frost Lich's look: sizes, colours, timings and the limb poses the
    // rig is driven by, all built from the sim's state and its clocks.
    public static class LichLook
    {
        /// <summary>
        /// A property rather than a const, so it is read as a call each time and cannot be used in
        /// constant expressions or attribute arguments.
        /// </summary>
        public static float Scale => 3f;
        public const float Height = 4.8f;
        public const float Hover = 0.55f;
        public const float Bob = 0.14f;
        public const float BobSeconds = 3.1f;
        public const float OrbitDegrees = 38f;
        public const float HeadHeight = 5.3f;
        public const float SpiralTurnInSeconds = 0.35f;

        public static readonly Color FrostGlow = new Color(0.45f, 0.95f, 2.2f, 1f);
        public static readonly Color EyeGlow = new Color(1.1f, 2.1f, 3.4f, 1f);
        public const float DomeBase = 0.14f;
        public const float DomeFresnel = 2.4f;
        public const float DomeSpec = 0.9f;
        /// <summary>
        /// DomeCap is also reused outside the dome: CastRelease caps its release band at this
        /// share, and IntroBurst uses it as the exponential decay time.
        /// </summary>
        public const float DomeCap = 0.25f;
        public const float DomeFlashGain = 3f;
        public const float DomeRiseSeconds = 0.3f;
        /// <summary>
        /// CastRelease aims to give the release this many seconds at the end of a cast window.
        /// </summary>
        public const float DomeFlashSeconds = 0.18f;
        /// <summary>
        /// Time the RimeStand intro stage takes to ease fully from rest into Kneel.
        /// </summary>
        public const float KneelSeconds = 0.35f;

        // Hero palette for the frost raiment, emission in linear HDR.
        public static readonly Color LiveIce = new Color(0.75f, 1.25f, 1.9f, 0.85f);
        public static readonly Color WinterShadow = new Color(0.03f, 0.06f, 0.17f, 0.78f);
        public static readonly Color TraceSpikeMid = new Color(0.22f, 0.5f, 0.95f);
        public static readonly Color TraceSpikeDeep = new Color(0.04f, 0.13f, 0.5f);

        // The orb, its halo and trail, and the strike's flare.
        public const float OrbHeight = 1.2f;
        public const float OrbCoreSize = 2f;
        public const float OrbHaloSize = 4f;
        public const float OrbTrailSize = 2.1f;
        public const float OrbTrailSpacing = 0.14f;
        public const float OrbTrailSeconds = 0.85f;
        /// <summary>
        /// StrikeFlash cools from StrikeHot over this time, and CastEntry aims its entry blend at
        /// this length of the window.
        /// </summary>
        public const float ChainHitFlareSeconds = 0.22f;
        public const float ChainHitFlareSize = 6f;
        public static readonly Color OrbCore = new Color(2.4f, 2.8f, 3.2f, 1f);
        public static readonly Color OrbHalo = new Color(0.4f, 0.7f, 1.2f, 0.6f);
        public static readonly Color StrikeHot = new Color(2.1f, 0.3f, 0.42f, 1f);
        public static readonly Color ChainTrail = new Color(1f, 1f, 1f, 0.17f);
        public static readonly Color Guide = new Color(0.7f, 1.05f, 1.5f, 0.62f);
        public static readonly Color Footprint = new Color(0.82f, 0.95f, 1.15f, 0.8f);
        public static readonly Color Swirl = new Color(0.55f, 0.9f, 1.45f, 0.38f);
        public static readonly Color DomeFrost = new Color(0.4f, 0.85f, 1.7f, 0.4f);
        public static readonly Color DomeRing = new Color(0.75f, 1.2f, 1.9f, 0.8f);

        // The shadow's shading, track-space rectangle coordinates.
        public const float ShadowFeather = 0.2f;
        /// <summary>
        /// ShadowFoot and ShadowWhole are distances along the shadow from its root. ShadowAlpha
        /// reaches 0.6 at the first and 1 at the second, and divides by their difference, so the
        /// two must differ.
        /// </summary>
        public static readonly float ShadowFoot = (float)Tuning.GravePillarHalf;
        public static readonly float ShadowWhole = (float)(Tuning.GravePillarHalf + SimScalar.FromRaw(2791728640L));

        // Pose timing: how long a release pose holds, and how long it takes
        // to ease back to rest afterwards.
        public const float HoldSeconds = 0.45f;
        /// <summary>
        /// Hold keeps the release pose for HoldSeconds, then eases to rest over BackSeconds, so an
        /// Active pose is fully back at rest 1.0 s into the stage.
        /// </summary>
        public const float BackSeconds = 0.55f;
        public const float WindInShare = 0.45f;
        public const float ReformSeconds = 0.45f;

        /// <summary>
        /// elapsedTicks is measured in sim ticks from the window's start. The fade length is
        /// converted from seconds with Tuning.TickSeconds.
        /// </summary>
        public static float WinterPulse(float elapsedTicks)
        {
            // The ultimate window's pulse: full at each beat of the window,
            // easing out over 0.2 s after it, zero outside the window.
            int window = UltimateWindow.WindowTicks(Tuning.UltimateWindowSeconds);
            // Before the window or at or after its last tick, the pulse is off.
            if (elapsedTicks < 0f || elapsedTicks >= window)
                return 0f;
            int beats = UltimateWindow.Count(Tuning.UltimateWindowSeconds,
                Tuning.UltimateTickSeconds);
            // The loop walks down from the last beat until it finds the latest beat whose offset
            // is at or before elapsedTicks. Beat 0 is the floor.
            int beat = beats - 1;
            while (beat > 0 &&
                elapsedTicks < UltimateWindow.OffsetOf(beat, window, beats))
                beat--;
            float tick = elapsedTicks - UltimateWindow.OffsetOf(beat, window, beats);
            // Ticks since the beat become seconds, then a fraction of 0.2 s. For example, 0.1 s
            // after a beat gives SmoothStep(0.5) = 0.5, so the pulse is 0.5. If elapsedTicks falls
            // before beat 0's offset, tick is negative, SmoothStep clamps it, and the pulse reads
            // full.
            return 1f - Mathf.SmoothStep(0f, 1f, tick * (float)Tuning.TickSeconds / 0.2f);
        }

        // Degrees the spiral has turned by the fine tick, line by line off
        // the sim's own line ticks.
        public static float SpiralTurn(int activeStart, int tier, float fine)
        {
            float step = (float)Tuning.LichSpiralStepDegrees;
            int lines = LichSpinMoves.SpiralLines(tier);
            // With no lines, or at or before the start tick, there is no turn yet.
            if (lines <= 0 || fine <= activeStart)
                return 0f;
            // Past the final line's tick, the spiral stays at its full turn of step times lines.
            int last = LichSpinMoves.SpiralLineTick(activeStart, tier, lines);
            if (fine >= last)
                return step * lines;
            // k ends as the highest line index whose tick is at or before fine. The early return
            // above keeps fine below the last tick, so k + 1 never passes lines.
            int k = 0;
            while (k + 1 <= lines &&
                LichSpinMoves.SpiralLineTick(activeStart, tier, k + 1) <= fine)
                k++;
            int before = LichSpinMoves.SpiralLineTick(activeStart, tier, k);
            int after = LichSpinMoves.SpiralLineTick(activeStart, tier, k + 1);
            // The fraction between line k's tick and line k+1's tick is added to k. For example,
            // with step 30 and fine halfway between ticks 2 and 3, the result is 30 × 2.5 = 75
            // degrees. Max(1, …) keeps two lines on the same tick from dividing by zero.
            return step * (k + (fine - before) / Mathf.Max(1, after - before));
        }

        // Angle of launcher i around the spiral, and its reform ease since
        // the last line it fired.
        public static float SpiralLauncher(int activeStart, int tier, float fine,
            int crystals, int i, out float reform)
        {
            // 1 means fully reformed. This value is kept on the early return and when launcher i
            // has not fired any line yet.
            reform = 1f;
            float step = (float)Tuning.LichSpiralStepDegrees;
            int lines = LichSpinMoves.SpiralLines(tier);
            if (lines <= 0 || crystals <= 0)
                return 0f;
            // seconds is the spiral's length in ticks, so per is the number of ticks between
            // lines.
            float seconds = Tuning.Ticks(Tuning.LichSpiralSeconds);
            float perOrb = 360f / crystals;
            float per = seconds / lines;
            // turn is in lines, not degrees. Before the start it goes negative, (fine −
            // activeStart) / per, so the ring is still winding toward position. For example, one
            // line's spacing before the start gives turn −1.
            float turn = fine <= activeStart ? (fine - activeStart) / per
                : SpiralTurn(activeStart, tier, fine) / step;
            int line = -1;
            // Line k belongs to launcher k mod crystals. This finds the latest of launcher i's
            // lines (i, i + crystals, …) whose tick has passed.
            for (int k = i; k < lines; k += crystals)
            {
                if (LichSpinMoves.SpiralLineTick(activeStart, tier, k) <= fine)
                    line = k;
            }
            if (line >= 0)
            {
                float rideSeconds =
                    (fine - LichSpinMoves.SpiralLineTick(activeStart, tier, line)) *
                    (float)Tuning.TickSeconds;
                const float origin = 0.12f;
                // The reform runs for 75% of the time between two fires of the same launcher,
                // which is crystals × per ticks converted to seconds, but never less than 0.12 s.
                // It starts 0.05 s after the fire and follows a smoothstep curve.
                float window = Mathf.Max(origin,
                    0.75f * crystals * per * (float)Tuning.TickSeconds);
                float e = Mathf.Clamp01((rideSeconds - 0.05f) / window);
                reform = e * e * (3f - 2f * e);
            }
            // Each line moves every launcher on by step + perOrb. With turn = k, launcher k sits
            // at (step + perOrb)k − perOrb·k = step·k. That is SpiralTurn's angle at line k, so
            // the launcher that fires line k is the one at the spiral's head. For example, with 4
            // crystals, launcher 1 starts at −90 degrees.
            return (step + perOrb) * turn - perOrb * i;
        }

        /// <summary>
        /// t uses the same units as ChainHitFlareSeconds. The outer mix leaves StrikeHot completely
        /// at t = 0.22. The inner core reaches LiveIce at t = 2/3.
        /// </summary>
        public static Color StrikeFlash(float t)
        {
            // Red at the strike, cooling to the blast's white and on to live
            // ice.
            Color core = Color.Lerp(LichFrostView.BlastFlash, LiveIce,
                Mathf.SmoothStep(0f, 1f, t * 1.5f));
            // For example, at t = 0.11 the outer weight is 0.5 and the core is about 7% of the way
            // to LiveIce. So the result is half StrikeHot and half almost pure BlastFlash.
            return Color.Lerp(StrikeHot, core,
                Mathf.SmoothStep(0f, 1f, t / ChainHitFlareSeconds));
        }

        public static float ShadowAlpha(float along, float across)
        {
            // Rectangle coordinates, root at (0,0), direction (0,1): feathered
            // flanks and tip, fainter at the foot, full past the grave.
            float half = (float)(Tuning.WinterShadowWidth * SimScalar.Half);
            float reach = (float)Tuning.WinterShadowLength;
            // Anything outside the length × width rectangle is fully clear.
            if (along < 0f || along > reach || Mathf.Abs(across) > half)
                return 0f;
            // a fades the flanks to zero within ShadowFeather of each side. b does the same at the
            // tip. The three factors multiply together.
            float a = Mathf.Clamp01((half - Mathf.Abs(across)) / ShadowFeather);
            float b = Mathf.Clamp01((reach - along) / ShadowFeather);
            // c rises linearly from 0.35 at the root to 0.6 at ShadowFoot, then to 1 at
            // ShadowWhole, and stays at 1 after that. For example, halfway to the foot, c = 0.475.
            float c = along < LichLook.ShadowFoot
                ? Mathf.Lerp(0.35f, 0.6f, along / LichLook.ShadowFoot)
                : Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(
                    (along - LichLook.ShadowFoot) / (LichLook.ShadowWhole - LichLook.ShadowFoot)));
            return a * b * c;
        }

        // Stations the shadow's mesh samples at, track-space coordinates
        // across the grave (-half .. +half) and along it (0 .. length).
        public static readonly float[] ShadowAcrossStations = new float[]
        {
            (float)(-Tuning.WinterShadowWidth * SimScalar.Half),
            (float)(-Tuning.WinterShadowWidth * SimScalar.Half + SimScalar.FromRaw(858993472L)),
            (float)(Tuning.WinterShadowWidth * SimScalar.Half - SimScalar.FromRaw(858993472L)),
            (float)(Tuning.WinterShadowWidth * SimScalar.Half)
        };

        /// <summary>
        /// The samples sit at the root, where ShadowAlpha's along-curve changes slope (ShadowFoot
        /// and ShadowWhole), just short of the tip, and at the tip. This lets a linearly shaded
        /// mesh follow the curve. Static initializers run in textual order, so ShadowFoot and
        /// ShadowWhole are already set when this array is built.
        /// </summary>
        public static readonly float[] ShadowAlongStations = new float[]
        {
            0f,
            ShadowFoot,
            ShadowWhole,
            (float)(Tuning.WinterShadowLength - SimScalar.FromRaw(858993472L)),
            (float)Tuning.WinterShadowLength
        };

        /// <summary>
        /// Gives the shadow's rectangle in the frame ShadowAlpha expects. from is the root, to lies
        /// along the light-to-pillar direction, and halfWidth matches ShadowAlpha's half-width.
        /// </summary>
        public static void ShadowRect(Vec2 pillar, Vec2 light, out Vec2 from,
            out Vec2 to, out float halfWidth)
        {
            Vec2 dir = (pillar - light).Normalized();
            from = pillar;
            to = pillar + dir * Tuning.WinterShadowLength;
            halfWidth = (float)(Tuning.WinterShadowWidth * SimScalar.Half);
        }

        // Seconds past the intro's start at which the intro pose begins:
        // after the emerge, the rift's close and the zoom in.
        public static readonly float IntroPoseSince =
            (float)(Tuning.BossEmergeSeconds + Tuning.BossRiftCloseSeconds +
                Tuning.BossZoomInSeconds);

        /// <summary>
        /// Equals IntroPoseSince plus IntroCastAt, so IntroBurst starts at the same moment
        /// IntroPose snaps to the flung pose. The two 0.9 literals must stay equal.
        /// </summary>
        public static readonly float IntroCastSince = IntroPoseSince + 0.9f;
        public const float IntroDepth = 6f;
        public const float IntroRisePower = 1.8f;
        public const FeedbackRules.ShakeTier WallRaiseShake = FeedbackRules.ShakeTier.Small;
        public const FeedbackRules.ShakeTier IntroPoseShake = FeedbackRules.ShakeTier.Heavy;
        /// <summary>
        /// The offsets below are seconds after IntroPoseSince. The raise runs from IntroRaiseAt to
        /// 0.7, the swing from 0.7 to IntroCastAt, and then the hold and return follow.
        /// </summary>
        public const float IntroRaiseAt = 0.1f;
        public const float IntroCastAt = 0.9f;
        public const float IntroSwingSeconds = 0.2f;
        public const float IntroCastHold = 0.35f;
        public const float IntroBackSeconds = 0.45f;
        /// <summary>
        /// Core reads the fields this way. Phase is the stage's progress and is clamped to 0..1
        /// where it is used. Since is seconds into the stage and is compared with KneelSeconds and
        /// HoldSeconds. Seconds is the stage's length. Glide weights the idle glide pose. Time is a
        /// running clock that drives every oscillation.
        /// </summary>
        public struct Inputs
        {
            public StateId State;
            public float Phase;
            public float Since;
            public float Seconds;
            public float Glide;
            public float Time;

            // Weight of the conducting pose over the stage's own pose.
            public float Conduct;
        }

        // Four limb directions and the trunk's lean, sink, frost glow and
        // head tilt.
        public struct Pose
        {
            /// <summary>
            /// These are directions only. Blend normalizes them before slerping, so the literals
            /// below need not be unit length.
            /// </summary>
            public Vector3 RightUpper, RightFore, LeftUpper, LeftFore;
            public float Lean;
            public float Sink;
            public float Frost;
            public float HeadTilt;
        }

        public static Pose Rest(float time)
        {
            // The upper arms sway forward and back in opposite directions by up to 0.08, about
            // once every 4.8 s.
            float reach = Mathf.Sin(time * 1.3f) * 0.08f;
            return new Pose
            {
                RightUpper = new Vector3(0.75f, -0.5f, 0.35f + reach),
                RightFore = new Vector3(0.45f, 0.3f, 1f),
                LeftUpper = new Vector3(-0.75f, -0.5f, 0.35f - reach),
                LeftFore = new Vector3(-0.45f, 0.3f, 1f),
                Lean = 8f, Sink = 0f, Frost = 1f, HeadTilt = -6f
            };
        }

        public static Pose GlidePose(float time)
        {
            // Gliding: both arms swept back behind the frame.
            float reach = Mathf.Sin(time * 4.3f) * 0.06f;
            return new Pose
            {
                RightUpper = new Vector3(0.5f, -0.75f, -0.55f + reach),
                RightFore = new Vector3(0.25f, -0.45f, -1f),
                LeftUpper = new Vector3(-0.5f, -0.75f, -0.55f - reach),
                LeftFore = new Vector3(-0.25f, -0.45f, -1f),
                Lean = 26f, Sink = 0.12f, Frost = 1.15f, HeadTilt = -16f
            };
        }

        /// <summary>
        /// SlumpShare blends this pose in for the staggered stage. Its frost glow flickers between
        /// 0.15 and 0.45.
        /// </summary>
        public static Pose SlumpPose(float time)
        {
            // The frame folds forward: arms dangle, head nods.
            return new Pose
            {
                RightUpper = new Vector3(0.22f, -1f, 0.2f),
                RightFore = new Vector3(0.05f, -1f, 0.3f),
                LeftUpper = new Vector3(-0.22f, -1f, 0.2f),
                LeftFore = new Vector3(-0.05f, -1f, 0.3f),
                Lean = 34f, Sink = 0.95f, Frost = 0.3f + 0.15f * Mathf.Sin(time * 9f),
                HeadTilt = 26f
            };
        }

        /// <summary>
        /// The sines use unrelated rates, so the tremble never settles into a visible repeat.
        /// </summary>
        public static Pose Kneel(float time)
        {
            // Kneeling: the frame folded forward, arms dangling, trembling.
            return new Pose
            {
                RightUpper = new Vector3(0.55f, -0.75f, 0.35f),
                RightFore = new Vector3(0.2f, -1f, 0.25f),
                LeftUpper = new Vector3(-0.55f, -0.75f, 0.35f),
                LeftFore = new Vector3(-0.2f, -1f, 0.25f),
                Lean = 30f + 2.5f * Mathf.Sin(time * 31f), Sink = 0.8f + 0.03f * Mathf.Sin(time * 37f), Frost = 1.7f + 0.5f * Mathf.Sin(time * 13f),
                HeadTilt = 22f + 3f * Mathf.Sin(time * 23f)
            };
        }

        public static Pose Crossed()
        {
            return new Pose
            {
                RightUpper = new Vector3(0.25f, -0.35f, 0.9f),
                RightFore = new Vector3(-0.85f, 0.35f, 0.3f),
                LeftUpper = new Vector3(-0.25f, -0.35f, 0.9f),
                LeftFore = new Vector3(0.85f, 0.35f, 0.3f),
                Lean = 18f, Sink = 0.1f, Frost = 2f, HeadTilt = 10f
            };
        }

        /// <summary>
        /// A negative Sink lifts the rig above its rest height. Frost pulses between 2.2 and 3.0.
        /// </summary>
        public static Pose Raised(float time)
        {
            return new Pose
            {
                RightUpper = new Vector3(0.45f, 1f, 0.15f),
                RightFore = new Vector3(0.12f, 1f, 0f),
                LeftUpper = new Vector3(-0.45f, 1f, 0.15f),
                LeftFore = new Vector3(-0.12f, 1f, 0f),
                Lean = -12f, Frost = 2.6f + 0.4f * Mathf.Sin(time * 11f),
                HeadTilt = -30f, Sink = -0.35f
            };
        }

        /// <summary>
        /// Sink is left at its default of 0. Callers that need a different value, such as
        /// IntroPose, set it afterwards.
        /// </summary>
        public static Pose Flung(float lean)
        {
            // Both arms flung out wide, the frame leaning by the given lean.
            return new Pose
            {
                RightUpper = new Vector3(1f, -0.25f, 0.05f),
                RightFore = new Vector3(1f, -0.35f, -0.1f),
                LeftUpper = new Vector3(-1f, -0.25f, 0.05f),
                LeftFore = new Vector3(-1f, -0.35f, -0.1f),
                Lean = lean, Frost = 1.7f, HeadTilt = 0f
            };
        }

        // The full pose: the stage's own pose, with the conducting pose
        // blended over it while idle or in a FrostTornado active stage.
        public static Pose For(in Inputs i)
        {
            // The stage's pose comes first; the overlay below is only ever mixed on top of it.
            Pose core = Core(in i);
            StateId id = i.State;
            // The conducting overlay applies only while awake and either idle or in FrostTornado's
            // active stage. Every other attack keeps its stage pose untouched.
            bool conducts = id.Stage != AiStage.Staggered && (id.Attack == AiAttack.None ||
                (id.Attack == AiAttack.FrostTornado && id.Stage == AiStage.Active));
            // A near-zero weight returns the stage's pose untouched and skips the blend.
            if (!conducts || i.Conduct <= 0.001f)
                return core;
            Pose
            conduct = Conducting(i.Time);
            // In FrostTornado's Active stage, the core pose is already Conducting but eases to
            // rest after HoldSeconds. This overlay keeps conducting at the Conduct weight while
            // that happens.
            return Blend(in core, in conduct, Mathf.Clamp01(i.Conduct));
        }

        // Conducting: the right hand raised and beating time, the left low.
        public static Pose Conducting(float time)
        {
            // The right forearm beats side to side by ±0.25 at 3 radians per second.
            return new Pose
            {
                RightUpper = new Vector3(0.45f, 0.55f, 0.7f),
                RightFore = new Vector3(0.1f + 0.25f * Mathf.Sin(time * 3f), 0.9f, 0.5f),
                LeftUpper = new Vector3(-0.6f, -0.7f, 0.2f),
                LeftFore = new Vector3(-0.2f, -0.8f, 0.4f),
                Lean = 6f, Frost = 1.9f, HeadTilt = -6f
            };
        }
        /// <summary>
        /// Checks run in this order: staggered, idle, RimeStand's own stages, the three shared
        /// stages, then each attack's extra stages. The last fallback is Active(attack).
        /// </summary>
        static Pose Core(in Inputs i)
        {
            Pose rest = Rest(i.Time);
            StateId id = i.State;
            // Staggered is checked first, so the attack id has no effect while staggered.
            if (id.Stage == AiStage.Staggered)
            {
                // The slump weight eases in at the stage's start and out before its end, so the
                // pose leaves and returns to rest smoothly.
                float also = SlumpShare(i.Since, i.Seconds);
                Pose slump = SlumpPose(i.Time);
                return Blend(in rest, in slump, also);
            }
            // When idle, Glide moves the pose from rest toward the swept-back glide pose.
            if (id.Attack == AiAttack.None)
            {
                Pose glide = GlidePose(i.Time);
                return Blend(in rest, in glide, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(i.Glide)));
            }
            // RimeStand's Intro and WindUp stages have their own poses. Its other stages fall
            // through to the shared handling below.
            if (id.Attack == AiAttack.RimeStand)
            {
                if (id.Stage == AiStage.Intro)
                {
                    Pose kneel = Kneel(i.Time);
                    return Blend(in rest, in kneel,
                        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(i.Since / KneelSeconds)));
                }
                if (id.Stage == AiStage.WindUp)
                {
                    Pose kneel = Kneel(i.Time);
                    Pose raised = Raised(i.Time);
                    return Blend(in kneel, in raised,
                        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(i.Phase)));
                }
            }
            // share reaches 1 once Phase reaches HoldSeconds (0.45). For example, Phase 0.2 gives
            // SmoothStep(0.444) ≈ 0.42 of the wind pose. Only the WindUp case uses share.
            float share = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(i.Phase / HoldSeconds));
            switch (id.Stage)
            {
                case AiStage.WindUp:
                {
                    Pose wind = WindPose(id.Attack, i.Phase, i.Time);
                    Pose windBlend = Blend(in rest, in wind, share);
                    switch (id.Attack)
                    {
                        case AiAttack.IceSpearVolley:
                        case AiAttack.Shatter:
                        case AiAttack.FrostTornado:
                        case AiAttack.RimeTrace:
                        case AiAttack.RimeSpiral:
                        {
                            // For these five attacks, the wind-up ends in the release pose.
                            // CastRelease keeps the release at 0 until the last band of the
                            // window.
                            Pose release = Release(id.Attack, i.Time);
                            return Blend(in windBlend, in release,
                                CastRelease(i.Phase, i.Seconds));
                        }
                        default:
                            return windBlend;
                    }
                }
                case AiStage.Active:
                    // Active shows the attack's release pose, held and then eased back to rest by
                    // Hold.
                    return Hold(Release(id.Attack, i.Time), rest, i.Since);
                case AiStage.Recovery:
                    return rest;
            }
            // Only stages other than WindUp, Active and Recovery reach here, so these cases handle
            // each attack's extra stages.
            switch (id.Attack)
            {
                // Vanish moves from rest into Crossed, and Appear moves from Crossed into Raised.
                case AiAttack.AbsoluteWinter:
                    if (id.Stage == AiStage.Vanish)
                    {
                        Pose crossed = Crossed();
                        return Blend(in rest, in crossed, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(i.Phase)));
                    }
                    if (id.Stage == AiStage.Appear)
                    {
                        Pose crossed = Crossed();
                        Pose raised = Raised(i.Time);
                        return Blend(in crossed, in raised, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(i.Phase)));
                    }
                    // Gathering plays the gather by phase. Any other stage not named above shows the
                    // gather complete.
                    return WinterGather(id.Stage == AiStage.Gathering ? i.Phase : 1f, i.Time);
                // Fuse starts from the fully wound pose and moves into Clenched over 0.2 s. The
                // strike's fling then arrives in the window's tail.
                case AiAttack.RimeWall:
                    if (id.Stage == AiStage.Fuse)
                    {
                        Pose wind = WindPose(id.Attack, 1f, i.Time);
                        Pose clenched = Clenched(Mathf.Clamp01(i.Phase), i.Time);
                        Pose windBlend = Blend(in wind, in clenched,
                            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(i.Since / 0.2f)));
                        Pose release = Release(id.Attack, i.Time);
                        return Blend(in windBlend, in release,
                            CastRelease(i.Phase, i.Seconds));
                    }
                    // RimeWall's other extra stages hold the flung release pose.
                    return Release(id.Attack, i.Time);
            }
            return Active(id.Attack, i.Time);
        }

        // Release share for a cast pose: only the tail of the window, at
        // most a quarter of it, so the release lands at the window's end.
        static float CastRelease(float phase, float seconds)
        {
            // The band is the share of the window that lasts 0.18 s, capped at a quarter. For
            // example, a 1.2 s window gives a band of 0.15, so the release runs from phase 0.85 to
            // 1. Any window of 0.72 s or less uses the 0.25 cap. Max keeps a zero length from
            // dividing by zero.
            float band = Mathf.Min(DomeCap,
                DomeFlashSeconds / Mathf.Max(DomeFlashSeconds, seconds));
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((phase - (1f - band)) / band));
        }

        // The entry into a cast: the carried pose blends into the target over
        // the first part of the window, at most its first 35%.
        public static Pose CastEntry(in Pose carried, in Pose target, float phase, float seconds)
        {
            // For example, a 1 s window gives a band of 0.22, so phase 0.11 is halfway into the
            // target pose. Windows of about 0.63 s or shorter use the 0.35 cap.
            float band = Mathf.Min(0.35f, ChainHitFlareSeconds / Mathf.Max(0.001f, seconds));
            float share = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase / band));
            return Blend(in carried, in target, share);
        }
        static Pose WinterGather(float phase, float time)
        {
            Pose ice = Raised(time);
            // Pose is a struct, so this assignment copies it. Editing cupped leaves ice as Raised.
            Pose cupped = ice;
            cupped.RightFore = new Vector3(0.35f, 1f, -0.1f);
            cupped.LeftFore = new Vector3(-0.35f, 1f, -0.1f);
            cupped.Lean = -18f;
            cupped.HeadTilt = -38f;
            cupped.Sink = -0.55f;
            cupped.Frost += 0.8f;
            return Blend(in ice, in cupped, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase)));
        }

        // The sleep pose's weight: eases in over the stage's first 0.35 s
        // and out over its last 0.6 s.
        public static float SlumpShare(float since, float seconds)
        {
            // For example, with a 2 s stage and since 1.7, eased is 1 and closing is
            // SmoothStep(0.5) = 0.5, giving a weight of 0.5. In stages shorter than 0.95 s the two
            // ramps overlap and the weight never reaches 1. A non-positive length skips the
            // closing ramp.
            float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / 0.35f));
            float closing = seconds > 0f
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(
                    (since - (seconds - 0.6f)) / 0.6f))
                : 0f;
            return eased * (1f - closing);
        }
        static Pose WindPose(AiAttack attack, float phase, float time)
        {
            // Only PillarWeb, FrostTornado, RimeSpiral and Shatter scale with weight. The other
            // poses are fixed apart from their time-based motion.
            float weight = Mathf.Clamp01(phase);
            switch (attack)
            {
                case AiAttack.IceSpearVolley:
                    // One arm reaches across, the other sweeps up behind.
                    return new Pose
                    {
                        RightUpper = new Vector3(0.75f, 0.35f, -0.35f),
                        RightFore = new Vector3(0.1f, 1f, 0.35f),
                        LeftUpper = new Vector3(-0.45f, -0.3f, 0.85f),
                        LeftFore = new Vector3(0.2f, 0.1f, 1f),
                        Lean = 2f, Frost = 2.2f, HeadTilt = -10f
                    };
                case AiAttack.PillarWeb:
                {
                    // Both arms out wide and open.
                    return new Pose
                    {
                        RightUpper = new Vector3(1f, 0.1f, 0.1f),
                        RightFore = new Vector3(1f, 0.2f, -0.05f),
                        LeftUpper = new Vector3(-1f, 0.1f, 0.1f),
                        LeftFore = new Vector3(-1f, 0.2f, -0.05f),
                        Lean = -4f, Sink = -0.2f * weight,
                        Frost = 1.8f + 0.6f * weight, HeadTilt = -14f
                    };
                }
                case AiAttack.FrostTornado:
                {
                    // Both arms thrown forward, the palms circling together.
                    float pulse = time * 7f;
                    // Both forearms get the same cos/sin offset of radius 0.25 at 7 radians per
                    // second. That makes the palms circle together rather than in mirror.
                    float flare = Mathf.Cos(pulse) * 0.25f;
                    float flareRight = Mathf.Sin(pulse) * 0.25f;
                    return new Pose
                    {
                        RightUpper = new Vector3(0.4f, -0.5f, 0.8f),
                        RightFore = new Vector3(-0.2f + flare, 0.1f + flareRight, 1f),
                        LeftUpper = new Vector3(-0.4f, -0.5f, 0.8f),
                        LeftFore = new Vector3(0.2f + flare, 0.1f + flareRight, 1f),
                        Lean = 16f, Frost = 1.8f + 0.4f * weight, HeadTilt = 4f
                    };
                }
                case AiAttack.RimeTrace:
                    // Arms low before the body, leaning in.
                    return new Pose
                    {
                        RightUpper = new Vector3(0.5f, -0.85f, 0.45f),
                        RightFore = new Vector3(0.2f, -0.9f, 0.5f),
                        LeftUpper = new Vector3(-0.5f, -0.85f, 0.45f),
                        LeftFore = new Vector3(-0.2f, -0.9f, 0.5f),
                        Lean = 20f, Sink = 0.15f, Frost = 1.7f + 0.3f * Mathf.Sin(time * 5f),
                        HeadTilt = 26f
                    };
                case AiAttack.RimeSpiral:
                    // Both arms raised and scooping.
                    float scoop = 0.06f * weight * Mathf.Sin(time * 31f);
                    // scoop moves the forearms up and down in opposite directions. It grows with
                    // the wind-up's progress.
                    return new Pose
                    {
                        RightUpper = new Vector3(0.85f, 0.55f, 0.15f),
                        RightFore = new Vector3(0.8f, 0.6f + scoop, 0.1f),
                        LeftUpper = new Vector3(-0.85f, 0.55f, 0.15f),
                        LeftFore = new Vector3(-0.8f, 0.6f - scoop, 0.1f),
                        Lean = -8f, Sink = -0.25f * weight, Frost = 1.6f + 1f * weight,
                        HeadTilt = -20f
                    };
                case AiAttack.RimeWall:
                    return new Pose
                    {
                        RightUpper = new Vector3(0.35f, -0.3f, 0.9f),
                        RightFore = new Vector3(0.1f, -0.55f, 0.85f),
                        LeftUpper = new Vector3(-0.35f, -0.3f, 0.9f),
                        LeftFore = new Vector3(-0.1f, -0.55f, 0.85f),
                        Lean = 18f, Frost = 2f, HeadTilt = 6f
                    };
                case AiAttack.Shatter:
                    return new Pose
                    {
                        RightUpper = new Vector3(0.95f, 0.5f, 0.25f),
                        RightFore = new Vector3(0.2f, 1f, 0.15f),
                        LeftUpper = new Vector3(-0.95f, 0.5f, 0.25f),
                        LeftFore = new Vector3(-0.2f, 1f, 0.15f),
                        Lean = -6f, Frost = 2.2f + 0.6f * weight, HeadTilt = -18f
                    };
                default:
                    return Rest(time);
            }
        }
        static Pose Active(AiAttack attack, float time)
        {
            switch (attack)
            {
                case AiAttack.PillarWeb:
                    // The wind-up held, its glow flickering.
                    Pose held = WindPose(attack, 1f, time);
                    // This replaces the wind pose's glow with a faster flicker between 2.0 and
                    // 2.6.
                    held.Frost = 2.3f + 0.3f * Mathf.Sin(time * 14f);
                    return held;
                case AiAttack.FrostTornado:
                    return Conducting(time);
                case AiAttack.RimeTrace:
                    // The right arm thrust forward, the left drawn back.
                    return new Pose
                    {
                        RightUpper = new Vector3(0.25f, -0.3f, 1f),
                        RightFore = new Vector3(0.05f, -0.25f, 1f),
                        LeftUpper = new Vector3(-0.6f, -0.5f, -0.4f),
                        LeftFore = new Vector3(-0.3f, -0.6f, -0.3f),
                        Lean = 18f, Frost = 1.8f, HeadTilt = 8f
                    };
                default:
                    return Release(attack, time);
            }
        }
        static Pose Release(AiAttack attack, float time)
        {
            switch (attack)
            {
                case AiAttack.IceSpearVolley:
                    return new Pose
                    {
                        RightUpper = new Vector3(0.2f, 0.1f, 1f),
                        RightFore = new Vector3(0f, 0.05f, 1f),
                        LeftUpper = new Vector3(-0.7f, -0.35f, -0.35f),
                        LeftFore = new Vector3(-0.3f, -0.4f, 0.4f),
                        Lean = 14f, Frost = 1.6f, HeadTilt = -4f
                    };
                // These three call Active, and Active's default calls back into Release. Each
                // attack sent here must keep an explicit case in Active, or the two methods
                // recurse without end.
                case AiAttack.PillarWeb:
                case AiAttack.FrostTornado:
                case AiAttack.RimeTrace:
                    // The release is the attack's active pose.
                    return Active(attack, time);
                case AiAttack.RimeSpiral:
                    // Arms pushed forward and down, crossing before the body.
                    return new Pose
                    {
                        RightUpper = new Vector3(0.3f, -0.6f, 0.8f),
                        RightFore = new Vector3(-0.6f, -0.3f, 0.75f),
                        LeftUpper = new Vector3(-0.3f, -0.6f, 0.8f),
                        LeftFore = new Vector3(0.6f, -0.3f, 0.75f),
                        Lean = 20f, Frost = 2.2f, HeadTilt = 10f
                    };
                case AiAttack.RimeWall:
                    return Flung(6f);
                case AiAttack.Shatter:
                    return Flung(18f);
                case AiAttack.AbsoluteWinter:
                    // The gather's end.
                    return WinterGather(1f, time);
                default:
                    return Rest(time);
            }
        }

        // Charging before the strike: both palms raised, trembling with the
        // fuse.
        static Pose Clenched(float fuse, float time)
        {
            // fuse sets both the size of the forearm tremble (up to 0.04) and the frost glow, from
            // 2 to 2.6.
            return new Pose
            {
                RightUpper = new Vector3(0.6f, 0.45f, 0.6f),
                RightFore = new Vector3(0.1f, 1f, 0.2f + 0.04f * fuse * Mathf.Sin(time * 29f)),
                LeftUpper = new Vector3(-0.6f, 0.45f, 0.6f),
                LeftFore = new Vector3(-0.1f, 1f, 0.2f - 0.04f * fuse * Mathf.Sin(time * 29f)),
                Lean = -2f, Frost = 2f + 0.6f * fuse, HeadTilt = -10f
            };
        }
        static Pose Hold(Pose end, Pose rest, float since)
        {
            // For example, at since = 0.725 the value is (0.725 − 0.45) / 0.55 = 0.5, so the pose
            // is halfway back to rest. Before 0.45 s the end pose is returned without blending.
            float share = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((since - HoldSeconds) / BackSeconds));
            return share <= 0f ? end : Blend(in end, in rest, share);
        }
        public static Pose Blend(in Pose a, in Pose b, float t)
        {
            // Vector3.Slerp and Mathf.Lerp clamp t to 0..1, so out-of-range weights give one pose
            // or the other. Limbs turn along the arc between directions rather than cutting
            // through it.
            return new Pose
            {
                RightUpper = Vector3.Slerp(a.RightUpper.normalized, b.RightUpper.normalized, t),
                RightFore = Vector3.Slerp(a.RightFore.normalized, b.RightFore.normalized, t),
                LeftUpper = Vector3.Slerp(a.LeftUpper.normalized, b.LeftUpper.normalized, t),
                LeftFore = Vector3.Slerp(a.LeftFore.normalized, b.LeftFore.normalized, t),
                Lean = Mathf.Lerp(a.Lean, b.Lean, t),
                Sink = Mathf.Lerp(a.Sink, b.Sink, t),
                Frost = Mathf.Lerp(a.Frost, b.Frost, t),
                HeadTilt = Mathf.Lerp(a.HeadTilt, b.HeadTilt, t)
            };
        }

        // Presence: none while spread, out across the pillars' drop and back
        // in across their rest, full otherwise.
        public static float Presence(in AiState ai, float renderTick)
        {
            StateId id = ai.State;
            // The Sunk stage hides the rig for any attack.
            if (id.Stage == AiStage.Sunk)
                return 0f;
            // Presence for AbsoluteWinter's Vanish and Appear follows the stage's own clock at the
            // render tick. Every other stage is fully present.
            float phase = Mathf.Clamp01(StateClock.Phase(in ai, renderTick));
            if (id.Attack == AiAttack.AbsoluteWinter)
            {
                if (id.Stage == AiStage.Vanish)
                    return 1f - Mathf.SmoothStep(0f, 1f, phase);
                if (id.Stage == AiStage.Appear)
                    return Mathf.SmoothStep(0f, 1f, phase);
            }
            return 1f;
        }

        /// <summary>
        /// Attacks not listed, including AiAttack.None, produce no shake.
        /// </summary>
        public static FeedbackRules.ShakeTier ShakeOf(AiAttack attack)
        {
            switch (attack)
            {
                case AiAttack.IceSpearVolley:
                case AiAttack.PillarWeb:
                case AiAttack.FrostTornado:
                case AiAttack.RimeTrace:
                    return FeedbackRules.ShakeTier.Small;
                case AiAttack.Shatter:
                case AiAttack.RimeSpiral:
                case AiAttack.RimeWall:
                case AiAttack.RimeStand:
                    return FeedbackRules.ShakeTier.Medium;
                case AiAttack.AbsoluteWinter:
                    return FeedbackRules.ShakeTier.Heavy;
                default:
                    return FeedbackRules.ShakeTier.None;
            }
        }
        /// <summary>
        /// now != was relies on StateId's equality. A transition from a WindUp to the same WindUp
        /// does not count.
        /// </summary>
        public static bool ReleasesVolley(StateId was, StateId now)
        {
            // An IceSpearVolley wind-up counts as released when the state changes to IceSpearVolley's
            // strike. It also counts when the state changes to any other attack's WindUp or Active
            // stage. Idle and all other changes do not count.
            return was.Attack == AiAttack.IceSpearVolley && was.Stage == AiStage.WindUp &&
                now != was && (now.Attack == AiAttack.IceSpearVolley
                    ? now.Stage == AiStage.Active
                    : now.Attack != AiAttack.None &&
                    (now.Stage == AiStage.WindUp || now.Stage == AiStage.Active));
        }
        /// <summary>
        /// Uses ForgeLook's intro clock unchanged, so both looks time their intros the same way.
        /// </summary>
        public static float IntroSince(in AiState ai, bool opening, float renderTick)
        {
            return ForgeLook.IntroSince(in ai, opening, renderTick);
        }

        // How far down the rig sits during the intro: full depth at the
        // start, rising out over the emerge.
        public static float IntroSunk(float since)
        {
            // For example, halfway through the emerge, (1 − 0.5)^1.8 ≈ 0.29 of the full depth
            // remains. The power makes the rise fast at first and slow as it ends.
            float clock = Mathf.Clamp01(since / (float)Tuning.BossEmergeSeconds);
            return Mathf.Pow(1f - clock, IntroRisePower);
        }

        // The intro cast's burst: nothing before the cast, then decaying
        // from full.
        public static float IntroBurst(float since)
        {
            float elapsed = since - IntroCastSince;
            // The burst falls to about 37% after DomeCap (0.25 s) and to about 14% after 0.5 s.
            return elapsed < 0f ? 0f : Mathf.Exp(-elapsed / DomeCap);
        }

        public static Pose IntroPose(float since, float time)
        {
            Pose rest = Rest(time);
            float emerge = (float)Tuning.BossEmergeSeconds;
            // During the emerge, the rig moves from a slump to rest. Sink is zeroed because
            // IntroSunk handles the depth separately.
            if (since < emerge)
            {
                // Out of the slump into rest over the emerge.
                float share = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / emerge));
                Pose slump = SlumpPose(time);
                slump.Sink = 0f;
                slump.Frost = 0.35f;
                return Blend(in slump, in rest, share);
            }
            // Between the emerge's end and IntroPoseSince, the rig stays at rest.
            float elapsed = since - IntroPoseSince;
            if (elapsed < 0f)
                return rest;
            const float raiseEnd = 0.7f;
            float raise = Mathf.Clamp01((elapsed - IntroRaiseAt) / (raiseEnd - IntroRaiseAt));
            Pose raised = Raised(time);
            float shiver = 0.05f * raise * Mathf.Sin(time * 33f);
            // The forearms shiver in opposite directions, growing with the raise. For example,
            // halfway through the raise the shiver is ±0.025 and Frost is 2.1.
            raised.RightFore.x += shiver;
            raised.LeftFore.x -= shiver;
            raised.Frost = 1.2f + 1.8f * raise;
            Pose rising = Blend(in rest, in raised, Mathf.SmoothStep(0f, 1f, raise));
            Pose flung = Flung(14f);
            flung.Frost = 3f;
            flung.Sink = 0.15f;
            flung.HeadTilt = 4f;
            // The swing runs from 0.7 to 0.9, so IntroSwingSeconds must equal IntroCastAt − 0.7.
            // The x² curve starts slowly and hits the flung pose hard at the cast.
            if (elapsed < IntroCastAt)
            {
                float x = Mathf.Clamp01((elapsed - raiseEnd) / IntroSwingSeconds);
                return Blend(in rising, in flung, x * x);
            }
            float sinceCast = elapsed - IntroCastAt;
            // The flung pose holds until 1.25 s after IntroPoseSince. It then returns to rest,
            // which it reaches fully at 1.7 s.
            if (sinceCast <= IntroCastHold)
                return flung;
            return Blend(in flung, in rest,
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((sinceCast - IntroCastHold) / IntroBackSeconds)));
        }
    }
}
