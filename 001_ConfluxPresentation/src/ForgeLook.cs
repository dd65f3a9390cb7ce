using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// How the Forge of Overthrow looks.
    /// </summary>
    public static class ForgeLook
    {
        // The forge's scale.
        public static float Scale => 3.375f;
        // The head's height over its footing.
        public const float Height = 5.4f;
        /// <summary>
        /// Derived once at type load from the sim's walk speed and a fixed-point factor.
        /// </summary>
        public static readonly float StrideLength
            = (float)(Tuning.ForgeWalkSpeed * SimScalar.FromRaw(0xF3333300L));

        // The held hammer's picture.
        public static readonly Color Ember = new Color(1f, 0.42f, 0.08f);
        public static readonly Color Shock = new Color(1.5f, 0.5f, 0.1f, 0.9f);
        public static readonly Color Flare = new Color(1.6f, 0.42f, 0.06f, 0.85f);
        public static readonly Color StuckGold = new Color(1.7f, 1.15f, 0.25f, 0.9f);

        public const float HeadDistance = 2.6f;
        public const float LeftGrip = 0.85f;
        public const float FlareSeconds = 0.45f;
        public static readonly Color PulseHot = new Color(2.1f, 0.62f, 0.12f);
        public static readonly Color PulseEdge = new Color(2.6f, 1.9f, 1.1f);
        public static readonly Color PulseAfterglow = new Color(0.6f, 0.16f, 0.03f);
        public const int PulseFirePerBurst = 1;
        public const float PulseRise = 0.9f;
        public const float PulseSize = 0.9f;
        public const int PulseSeed = 0xF07;
        public const int CrackFireMax = 4000;

        public const float PulseSeconds = 1f / 3f;
        public const FeedbackRules.ShakeTier VentWindupShake = FeedbackRules.ShakeTier.Small;
        public static readonly Color ShudderMark = new Color(2.2f, 0.9f, 0.3f);
        public static readonly Color ShieldEmber = new Color(1.6f, 0.6f, 0.12f, 0.55f);
        public static readonly Color ShieldEdge = new Color(3.2f, 1.4f, 0.35f, 1f);
        public static readonly Color ShudderCore = new Color(1.2f, 0.4f, 0.06f, 1f);
        public const float PulseEdgeWidth = 0.22f;
        public const float ShieldRadius = 6.5f;
        public const float ShieldHeight = 1f;
        public const float ShieldBase = 0.2f;
        public const float ShieldFresnel = 2.4f;
        public const float ShieldSpec = 0.9f;
        public const float ShieldCap = 0.25f;
        public const float ShieldRiseSeconds = 0.2f;
        public const float ShieldFlashSeconds = 0.18f;
        public const float ShieldFlashGain = 3f;
        public const float ShieldEdgeDegrees = 2.5f;
        public const float ShieldBandDegrees = 2.5f;
        public const int ShudderMarks = 3;
        public const float ShudderMarkFrom = 13f;
        public const float ShudderMarkWidth = 0.24f;
        // Each shockwave ring's life, in seconds measured from its own emit.
        public const float PulseFlameSeconds = 0.3f;
        // Light cadence: flames per metre along the ring.
        public const float PulseFlamesPerMetre = 7f;
        public const float PulseWake = 3f;
        // The afterglow's dwell.
        public const float AfterSeconds = 1f;
        // The landed hammer's height.
        public const float FaceFirstHeight = 1.8f;
        public const float IntroSlamHold = 0.35f;
        // A swing is a share of the wind-up: everything before it is the
        // raise; the swing is a blur, never a freeze.
        public const float SwingShare = 0.2f;
        public const float SwingSeconds = 0.25f;
        // How long an end pose holds before the 0.5 s blend back to rest.
        public const float HoldSeconds = 0.4f;
        // A pivot's turn: twist into the sweep, lean, a squat and a chest
        // expansion.
        public const float TurnTwist = 24f;
        public const float TurnLean = 7f;
        public const float TurnCrouch = 0.2f;
        public const float TurnChest = 0.2f;
        // How far the chest turns into a sweep, per degree of it.
        public const float TurnStepPerRadian = 0.75f;
        public const float CarrySeconds = 0.3f;
        // The sink and the rise's ease power.
        public const float IntroDepth = 6.8f;
        public const float IntroRisePower = 2.2f;
        public const float IntroRaiseAt = 0.1f;
        public const float IntroSlamAt = 0.9f;
        public const float IntroSwingSeconds = 0.2f;

        // The blend back to rest after the intro slam's hold.
        public const float IntroBackSeconds = 0.45f;

        // The anvil: a bigger floor target and a struck flare.
        public const float AnvilScale = 1.38f;
        public const float AnvilRestHeight = 0.67f;
        public const float AnvilHitFlare = 1.4f;

        // The anvil hand's scoop, back and thrown poses.
        public static readonly Vector3 AnvilScoop = new Vector3(-2.2f, 0.9f, 1.4f);
        public static readonly Vector3 AnvilBack = new Vector3(-1.9f, 6.4f, -1.5f);
        public static readonly Vector3 AnvilThrown = new Vector3(-1.1f, 5f, 3.3f);

        // The cracking anvil's glow.
        public static readonly Color AnvilCrackCore = new Color(2.6f, 0.36f, 0.05f);
        public static readonly Color AnvilCrackEdge = new Color(0.95f, 0.03f, 0.01f);
        // How long a circle takes to arrive.
        public const float CircleAppearSeconds = 0.14f;
        public const float CircleAppearFrom = 0.55f;
        // When the intro's slam wind-up begins: after the emerge, the rift
        // closing and the zoom-in.
        public static readonly float IntroPoseSince = (float)(Tuning.BossEmergeSeconds
            + Tuning.BossRiftCloseSeconds + Tuning.BossZoomInSeconds);

        // The intro slam, 0.9 s after its wind-up begins.
        public static readonly float IntroSlamSince = IntroPoseSince + 0.9f;
        // When the whole intro is over.
        public static readonly float IntroHoldSeconds = (float)(Tuning.BossEmergeSeconds
            + Tuning.BossRiftCloseSeconds + Tuning.BossIntroSeconds);

        /// <summary>A wind-up in the sim's mind.</summary>
        public static bool Winding(StateId state)
        {
            // The exhaust pulse is excluded because its wind-up has a tell of its own
            // (ExhaustPulseTell) rather than a hammer pose.
            return state.Stage == AiStage.WindUp && state.Attack != AiAttack.None
                && state.Attack != AiAttack.Overheat;
        }

        /// <summary>
        /// The shake an attack lands with: the plain swings mid, the forge's
        /// big slam a step above.
        /// </summary>
        public static FeedbackRules.ShakeTier ShakeOf(AiAttack attack)
        {
            switch (attack)
            {
                case AiAttack.HammerSlam:
                case AiAttack.Stomp:
                case AiAttack.ForgeSweep:
                case AiAttack.AnvilToss:
                case AiAttack.FurnaceVent:
                case AiAttack.Overheat:
                    return FeedbackRules.ShakeTier.Medium;
                case AiAttack.GreatForging:
                    return FeedbackRules.ShakeTier.Heavy;
                default:
                    return FeedbackRules.ShakeTier.None;
            }
        }

        /// <summary>The exhaust pulse's tell: its wind-up.</summary>
        public static bool ExhaustPulseTell(StateId state)
        {
            return state.Attack == AiAttack.Overheat
                && state.Stage == AiStage.WindUp;
        }

        /// <summary>The release: the shockwave leaving the wall.</summary>
        public static bool ExhaustPulsing(StateId state)
        {
            return state.Attack == AiAttack.Overheat
                && state.Stage == AiStage.Bursting;
        }

        /// <summary>
        /// The floor wake's level: the charge's ramp during the tell, the
        /// fade over the last 0.3 s during the release.
        /// </summary>
        public static float ExhaustPulseLevel(StateId state, float phase, float left)
        {
            if (ExhaustPulseTell(state))
            {
                return Mathf.SmoothStep(0f, 1f, phase);
            }
            if (ExhaustPulsing(state))
            {
                // The fade covers the last 0.3 s of the release. For example, 0.15 s left gives
                // 0.5, and more than 0.3 s gives full level.
                return Mathf.Clamp01(left / 0.3f);
            }
            return 0f;
        }

        /// <summary>The ring's radius at render time — its emission's own.</summary>
        public static float PulseRadius(BossState state, float time)
        {
            // The ring is never evaluated before its state began, so it cannot be drawn with a
            // radius from before its own emission.
            time = Mathf.Max(time, state.Ai.StateStartTick);
            // The whole tick picks the sim's radius at that tick. The fraction carries the ring on
            // at the sim's speed, so time 10.4 gives tick 10's radius plus 0.4 of one tick's
            // travel.
            int firing = Mathf.FloorToInt(time);
            return (float)ForgeAttacks.ExhaustPulseRadius(state, firing)
                + (float)ForgeAttacks.ExhaustPulseSpeed(state)
                * (time - firing) * (float)Tuning.TickSeconds;
        }

        /// <summary>
        /// One of <see cref="ShudderMarks"/>' rim cuts: born a quarter of the
        /// phase apart, each lives half of it, shrinking from
        /// <see cref="ShudderMarkFrom"/> onto the body's band.
        /// </summary>
        public static bool ShudderMarkAt(int k, float phase, out float radius,
            out float alpha)
        {
            // Marks k = 0, 1, 2 are born at phase 0, 0.25 and 0.5. Each lives half the phase, so
            // the last one dies exactly at phase 1.
            float birth = k * 0.25f;
            const float burn = 0.5f;
            const float alphaBirth = 0.2f;
            float since = (phase - birth) / burn;
            radius = 0f;
            alpha = 0f;
            if (since < 0f || since >= 1f)
            {
                return false;
            }
            // Squaring makes the shrink start slowly and speed up onto the band.
            float t = since * since;
            radius = Mathf.Lerp(ShudderMarkFrom,
                (float)(Tuning.ForgeBodyRadius + Tuning.ExhaustPulseBand * SimScalar.Half), t);
            // Alpha ramps in over the first fifth of the life, then climbs from 0.35 to 1.0 by the
            // mark's death.
            alpha = Mathf.Clamp01(since / alphaBirth) * (IntroSlamHold + 0.65f * since);
            return true;
        }

        /// <summary>
        /// The jolt as each rim cut lands: an exponential decay from the
        /// latest one.
        /// </summary>
        public static float ShudderJolt(float phase, float tellSeconds)
        {
            float jolt = 0f;
            for (int k = 0; k < ShudderMarks; k++)
            {
                // Each jolt lands when its mark dies, at phase 0.5, 0.75 and 1.0. The phase is
                // turned into seconds so the 0.1 s decay does not depend on the tell's length.
                float ago = (phase - (0.5f + 0.25f * k)) * tellSeconds;
                if (ago >= 0f)
                {
                    // The maximum, not a sum, lets the latest cut dominate without earlier ones
                    // stacking.
                    jolt = Mathf.Max(jolt, Mathf.Exp(-ago / IntroRaiseAt));
                }
            }
            return jolt;
        }

        /// <summary>
        /// One frame's shudder: two sines per axis, scaled by the level and
        /// the jolt.
        /// </summary>
        public static Vector2 ShudderOffset(float level, float jolt, float time)
        {
            // Gain runs from 0.025 at rest to 0.255 at full level with a fresh jolt. The level
            // term is squared so low levels barely shake.
            float gain = 0.025f + 0.11f * level * level + 0.12f * jolt;
            return new Vector2(
                Mathf.Sin(time * 2f * Mathf.PI * 19f)
                + 0.5f * Mathf.Sin(time * 2f * Mathf.PI * 31f + 1.3f),
                Mathf.Sin(time * 2f * Mathf.PI * 23f + 0.7f)
                + 0.5f * Mathf.Sin(time * 2f * Mathf.PI * 37f)
            ) * (gain / 1.5f);
        }

        /// <summary>
        /// The kick at circle birth, decaying on the circle's appear time.
        /// </summary>
        public static float ReleaseKick(float since)
        {
            // Zero before birth. At one appear time (0.14 s) the kick has fallen to about 0.37.
            return since < 0f ? 0f : Mathf.Exp(-since / CircleAppearSeconds);
        }

        /// <summary>
        /// The hammer is down where the sim put it on the release.
        /// </summary>
        public static bool HammerDown(StateId state)
        {
            switch (state.Attack)
            {
                case AiAttack.HammerSlam:
                    return state.Stage == AiStage.Active;
                case AiAttack.Stomp:
                    return state.Stage == AiStage.Recovery;
                case AiAttack.GreatForging:
                    return state.Stage == AiStage.Growing
                        || state.Stage == AiStage.Fuse
                        || state.Stage == AiStage.Bursting
                        || state.Stage == AiStage.Recovery;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Seconds since the strike: negative before the release window
        /// opens, ticking from its first frame.
        /// </summary>
        public static float SinceStrike(in Inputs i)
        {
            StateId state = i.State;
            // -1 marks "no strike yet". Pose code passes it to Hold, where any value up to 0.4
            // shows the end pose.
            if (state.Attack == AiAttack.None || state.Attack == AiAttack.Overheat
                || state.Stage == AiStage.WindUp)
            {
                return -1f;
            }
            switch (state.Stage)
            {
                case AiStage.Active:
                case AiStage.Growing:
                case AiStage.Stomping:
                case AiStage.Flight:
                    return i.Since;
                case AiStage.Recovery:
                    if (state.Attack == AiAttack.AnvilToss)
                    {
                        // The anvil's Released stage starts after its flight, so the flight's
                        // ticks on this floor are added back. The clock then counts from the
                        // throw.
                        return i.Since + (float)((SimScalar)BossLadder.Ticks(
                            Tuning.AnvilFlightSeconds, i.Floor)
                            * Tuning.TickSeconds);
                    }
                    if (state.Attack == AiAttack.Stomp)
                    {
                        // In the same way, the stomp's own duration is added so its clock counts
                        // from the stomp's start.
                        return i.Since + (float)((SimScalar)Tuning.Ticks(
                            Tuning.StompSeconds) * Tuning.TickSeconds);
                    }
                    // The forging slam's release holds the hammer down by its own pose in Pose, so
                    // it reports no strike here.
                    return state.Attack == AiAttack.GreatForging ? -1f : i.Since;
                default:
                    return -1f;
            }
        }

        /// <summary>
        /// The state's own presentation attack: what its wind-up wields and
        /// what its release holds — none where nothing is held.
        /// </summary>
        public static BossAttack PoseAttack(in Inputs i)
        {
            StateId state = i.State;
            if (state.Attack == AiAttack.None || state.Attack == AiAttack.Overheat)
            {
                return BossAttack.None;
            }
            if (Winding(state)
                || (state.Attack == AiAttack.Stomp && state.Stage == AiStage.Stomping))
            {
                return AiAttacks.ToBoss(state.Attack);
            }
            float since = SinceStrike(in i);
            // An attack pose lasts one second after the strike. Hold is back at rest by 0.9 s, so
            // dropping to None causes no visible jump.
            if (since < 0f || since >= 1f)
            {
                return BossAttack.None;
            }
            return AiAttacks.ToBoss(state.Attack);
        }

        /// <summary>
        /// Whether the state's readback is the sim's own frame: the wind-ups,
        /// the hammer down (bar the stomp's release) and the stomp itself.
        /// </summary>
        public static bool IsExact(in Inputs i)
        {
            StateId state = i.State;
            return Winding(state)
                || (HammerDown(state) && state.Attack != AiAttack.Stomp)
                || (state.Attack == AiAttack.Stomp && state.Stage == AiStage.Stomping);
        }

        /// <summary>
        /// The introduction's clock: seconds since the boss was shown, or
        /// negative once the sequence is over or the battle is not opening.
        /// </summary>
        public static float IntroSince(in AiState ai, bool opening, float renderTick)
        {
            if (!opening)
            {
                return -1f;
            }
            // The intro spans three stages in the order shown, emerging, chant. Each later stage
            // adds the ticks of the ones before it, so the clock runs on without resetting.
            float since = StateClock.Since(in ai, renderTick);
            int showTicks = BossSequence.OpeningTicks(AiStage.Emerging);
            int emergeTicks = BossSequence.OpeningTicks(AiStage.RiftClosing);
            switch (ai.State.Stage)
            {
                case AiStage.Emerging:
                    break;
                case AiStage.Intro:
                    since += (float)((SimScalar)(showTicks + emergeTicks) * Tuning.TickSeconds);
                    break;
                case AiStage.RiftClosing:
                    since += (float)((SimScalar)showTicks * Tuning.TickSeconds);
                    break;
                default:
                    return -1f;
            }
            // Once past IntroHoldSeconds the intro is over and -1 is reported.
            return since < IntroHoldSeconds ? since : -1f;
        }

        /// <summary>
        /// A pose from the head's position and the haft's direction.
        /// </summary>
        private static HammerPose Held(
            Vector3 head, Vector3 dir, float glow, float lean = 0f,
            float crouch = 0f, float twist = 0f, float chest = 0.9f, float across = 0f)
        {
            // The direction is normalised so the grip sits exactly HeadDistance (2.6) behind the
            // head along the haft.
            dir = dir.normalized;
            return new HammerPose
            {
                Grip = head - dir * HeadDistance, Dir = dir, Glow = glow,
                Chest = chest, Swell = 1f, Lean = lean, Crouch = crouch,
                Twist = twist, Across = across,
            };
        }


        /// <summary>The base at rest: the hammer low, the slow aura.</summary>
        private static HammerPose RestPose(float time)
        {
            return Held(new Vector3(2.7f, 0.95f, 2f),
                        new Vector3(0.33f, -0.72f, 0.6f),
                        LeftGrip + 0.12f * Mathf.Sin(time * 1.7f), lean: 6f,
                        chest: 0.95f + 0.25f * Mathf.Sin(time * ShieldFresnel));
        }

        /// <summary>The slam's wind-up: the hammer raised
        /// (<paramref name="lift"/> raises it further).</summary>
        private static HammerPose RaisedPose(float glow, float lift = 0f)
        {
            return Held(new Vector3(0.48f, 7f + lift, -2.6f + lift * 0.3f),
                        new Vector3(0.05f, 0.5f, -0.86f),
                        glow, lean: -12f, crouch: 0.2f, twist: 0f,
                        chest: 1.1f, across: 1f);
        }

        private static HammerPose Landed(float ahead, float glow,
            float lean, float crouch, float chest)
        {
            return Held(new Vector3(0f, FaceFirstHeight, ahead),
                        new Vector3(0.02f, 0f, 1f), glow,
                        lean: lean, crouch: crouch, twist: 0f, chest: chest,
                        across: 1f);
        }

        private static HammerPose SlamPose()
        {
            return Landed((float)Tuning.HammerCircleAhead[0],
                glow: 1.6f, lean: 24f, crouch: 0.5f, chest: 1.1f);
        }

        /// <summary>The whole pose, by state.</summary>
        public static HammerPose Pose(in Inputs i)
        {
            // Rest is built first because every attack pose blends out of it and back into it.
            HammerPose pose = RestPose(i.Time);
            StateId state = i.State;
            // A stagger overrides any attack that was in progress.
            if (state.Stage == AiStage.Staggered)
            {
                return StaggeredPose();
            }
            // The landed slam flickers its glow at 11 rad/s around 1.8 for as long as the hammer
            // stays down.
            if (HammerDown(state) && state.Attack == AiAttack.HammerSlam)
            {
                HammerPose slam = SlamPose();
                slam.Glow = 1.8f + 0.25f * Mathf.Sin(i.Time * 11f);
                slam.Chest = 1f;
                return slam;
            }
            if (HammerDown(state) && state.Attack == AiAttack.GreatForging)
            {
                HammerPose chanting = ForgingSlam();
                chanting.Glow = state.Stage == AiStage.Recovery ? 1.3f : 2f;
                // The chest swells hardest while pulsing (2.1 plus or minus 0.3) and eases to 1.2
                // on release.
                chanting.Chest = state.Stage == AiStage.Fuse ? 2f
                    : state.Stage == AiStage.Bursting ? 2.1f + 0.3f * Mathf.Sin(i.Time * 19f)
                    : state.Stage == AiStage.Recovery ? 1.2f : 1.6f;
                return chanting;
            }
            // While the forge settles, the pose is plain rest, with no hold or blend.
            if (state.Attack == AiAttack.GreatForging && state.Stage == AiStage.Chase)
            {
                return pose;
            }
            switch (PoseAttack(in i))
            {
                case BossAttack.HammerSlam:
                    return Winding(state)
                        ? SlamWind(in i, pose)
                        : Hold(pose, SlamPose(), SinceStrike(in i));
                case BossAttack.ForgeSweep:
                    return SweepPose(in i, pose);
                case BossAttack.Stomp:
                    return StompPose(in i, pose);
                case BossAttack.SlagPour:
                    return SlagPose(in i, pose);
                case BossAttack.AnvilToss:
                    return AnvilPose(in i, pose);
                case BossAttack.FurnaceVent:
                    return VentPose(in i, pose);
                case BossAttack.GreatForging:
                    return ForgingPose(in i, pose);
                default:
                    return pose;
            }
        }

        // The stagger: the hammer dropped toward the floor, the body
        // hunched.
        private static HammerPose StaggeredPose()
        {
            return Held(new Vector3(0.2f, 0.75f, 2.5f),
                new Vector3(0f, -1f, 0.14f), 0.35f, lean: 16f, crouch: 0.95f,
                twist: 0f, chest: 0.3f, across: 0f);
        }

        // The slam's wind-up: the raise, then the swing to the landed pose.
        private static HammerPose SlamWind(in Inputs i, HammerPose rest)
        {
            float glowFrom = 0.9f;
            float glowRange = 0.8f;
            // The raise finishes at phase 0.65. The swing only starts at 0.8, so the hammer hangs
            // raised, trembling, in between.
            float t = Mathf.Clamp01(i.Phase / (0.65f));
            float release = Swing(i.Phase);
            HammerPose raised = RaisedPose(glowFrom + glowRange * t);
            // The tremble grows with the raise and dies out as the swing begins.
            raised.Grip += Tremble(i.Time, 0.05f * t * (1f - release));
            HammerPose toRaise = Blend(rest, raised, Ease(t));
            HammerPose end = SlamPose();
            float s = Ease(release);
            // The hammer's path uses s squared, but lean and crouch follow s. The body commits
            // ahead of the hammer, which then whips down late.
            HammerPose pose = Blend(toRaise, end, s * s);
            pose.Lean = Mathf.Lerp(toRaise.Lean, end.Lean, s);
            pose.Crouch = Mathf.Lerp(toRaise.Crouch, end.Crouch, s);
            return pose;
        }

        /// <summary>Wind fraction of the raise, where the swing begins.</summary>
        private static float Raise(float wind)
        {
            // With SwingShare 0.2, the raise spans wind 0 to 0.8. For example, wind 0.4 gives 0.5.
            return Mathf.Clamp01(wind / (1f - SwingShare));
        }

        /// <summary>Release fraction over the swing: 0, ramping, 1.</summary>
        private static float Swing(float wind)
        {
            // The swing spans wind 0.8 to 1. For example, wind 0.9 gives 0.5, and anything below
            // 0.8 gives 0.
            return Mathf.Clamp01((wind - (1f - SwingShare)) / SwingShare);
        }


        private static HammerPose ForgingSlam()
        {
            return Landed((float)Tuning.HammerSlamAhead,
                glow: 2f, lean: 30f, crouch: 0.65f, chest: 1.6f);
        }

        // The forging slam: the eased lift and glow, then the swing over the
        // last stretch of the wind-up.
        private static HammerPose ForgingPose(in Inputs i, HammerPose rest)
        {
            if (!Winding(i.State))
            {
                return Hold(rest, ForgingSlam(), SinceStrike(in i));
            }
            // Since divided by Phase estimates the wind-up's full length in seconds. The phase-0
            // guard avoids dividing by zero on the first frame.
            float committed = i.Phase > 0f ? i.Since / i.Phase : 0f;
            float t = Mathf.Clamp01(i.Phase / (0.6f));
            float s = committed > 0f
                ? Mathf.Clamp01(1f - (committed - i.Since) / SwingSeconds)
                : 0f;
            HammerPose raised = RaisedPose(0.9f + 1.1f * t, lift: 0.4f);
            raised.Grip += Tremble(i.Time, 0.08f * t);
            raised.Chest = 0.9f + 0.9f * t;
            raised.Swell = 1f + 0.05f * t;
            // A back pitch: the head tops over the shoulders through the wind.
            raised.Lean = -16f;
            HammerPose wind = Blend(rest, raised, Ease(t));
            HammerPose end = ForgingSlam();
            // Squared on the path, linear on lean and crouch, like the slam: the body leads the
            // hammer.
            HammerPose pose = Blend(wind, end, Ease(s) * Ease(s));
            pose.Lean = Mathf.Lerp(wind.Lean, end.Lean, Ease(s));
            pose.Crouch = Mathf.Lerp(wind.Crouch, end.Crouch, Ease(s));
            return pose;
        }

        /// <summary>
        /// The turn itself: the twist into the sweep, the lean and the squat,
        /// the chest's own expansion, scaled by the pivot.
        /// </summary>
        public static void TurnPose(ref HammerPose pose, float side, float pivot)
        {
            // No pivot leaves the pose untouched. Otherwise each term is added on top of the
            // pose's own values.
            if (pivot <= 0f)
            {
                return;
            }
            pose.Twist += side * 24f * pivot;
            pose.Lean += 7f * pivot;
            pose.Crouch += TurnCrouch * pivot;
            pose.Chest += TurnChest * pivot;
        }

        /// <summary>
        /// The carry from one pose to the next over <see cref="CarrySeconds"/>.
        /// </summary>
        public static HammerPose Carry(HammerPose from, HammerPose to, float since)
        {
            const float over = CarrySeconds;
            // Past CarrySeconds the target is returned as it is, so a finished carry costs nothing
            // and never overshoots.
            return since < over
                ? Blend(from, to, Ease(Mathf.Clamp01(since / over)))
                : to;
        }


        // The sweep's hammer at an angle, the chest turning with it.
        private static HammerPose SweepAt(float degrees, float glow)
        {
            float rad = degrees * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
            return Held(dir * 4.2f + Vector3.up * 1.7f,
                        dir * 0.97f - Vector3.up * 0.24f, glow,
                        lean: 14f, crouch: 0.45f,
                        twist: Mathf.Clamp(degrees * TurnStepPerRadian, -100f, 100f));
        }

        private static HammerPose SweepPose(in Inputs i, HammerPose rest)
        {
            // The sweep's half-angle comes from the tier table. Tiers outside 1 to 3 are clamped
            // onto it.
            float sweep = (float)(SimScalar.Half * Tuning.Tier(Tuning.ForgeSweepDegreesTier, Mathf.Clamp(i.Tier, 1, 3)));
            if (!Winding(i.State))
            {
                // After the strike the pose holds on the far side (-sweep), where the swing ended.
                return Hold(rest, SweepAt(-sweep, 1.2f), SinceStrike(in i));
            }
            HammerPose raised = SweepAt(sweep, 1f);
            // The hammer reaches the raised side by phase 0.5.
            float sweeping = Mathf.Clamp01(i.Phase / (0.5f));
            // The swing runs from phase 0.65 over 0.35 of phase, so it ends exactly at phase 1.
            float release = Mathf.Clamp01((i.Phase - (0.65f)) / IntroSlamHold);
            HammerPose pose = Blend(rest, raised, Ease(sweeping));
            pose.Grip += Tremble(i.Time, 0.03f * sweeping);
            if (release <= 0f)
            {
                return pose;
            }
            float angle = Mathf.Lerp(sweep, -sweep, Ease(release));
            const float bow = 12f;
            HammerPose landing = SweepAt(angle, 1.5f);
            // The passage from the released side to the landed one bows
            // out a little, then back.
            landing.Twist = Mathf.Clamp((angle - bow
                * Mathf.Sin(release * Mathf.PI)) * TurnStepPerRadian, -100f, 100f);
            return landing;
        }

        private static HammerPose StompPose(in Inputs i, HammerPose rest)
        {
            const float bob = 1.15f;
            const float lift = 0.22f;
            HammerPose raised = Held(
                new Vector3(1.6f, 6.6f, 0.4f),
                new Vector3(0.12f, 1f, -0.1f),
                glow: 1.2f, lean: 10f, crouch: 0.3f, twist: 0f,
                chest: 1.2f, across: 0f);
            if (Winding(i.State))
            {
                HammerPose toRaise = Blend(rest, raised, Ease(Raise(i.Phase)));
                toRaise.Crouch = Mathf.Lerp(0f, 0.75f, Ease(i.Phase));
                toRaise.Lean = Mathf.Lerp(rest.Lean, 18f, Ease(i.Phase));
                toRaise.Glow = Mathf.Lerp(rest.Glow, 1.7f, Ease(i.Phase));
                return toRaise;
            }
            if (i.State.Stage != AiStage.Stomping)
            {
                return Hold(rest, raised, SinceStrike(in i));
            }
            HammerPose pose = raised;
            // A missing beat (negative) is read as 1, the end of the beat, where up is 0 and the
            // stance is planted.
            float beat = i.StompBeat < 0f ? 1f : i.StompBeat;
            // The beat is planted from 0 to 0.12, rises eased from 0.12 to 0.72, then drops
            // quadratically to 0 at 1. Both pieces give 1 at 0.72, so there is no jump.
            float up = beat < 0.12f ? 0f : beat < 0.72f
                ? Ease((beat - 0.12f) / 0.6f)
                : 1f - Mathf.Pow((beat - 0.72f) / 0.28f, 2f);
            pose.Lift = bob * up;
            pose.Hop = lift * up;
            pose.Crouch = 0.3f + 0.45f * (1f - up);
            pose.Lean = 10f + 8f * (1f - up);
            pose.Glow = 1.2f + 0.5f * (1f - up);
            return pose;
        }

        // The slag's pose: raised high, then swung forward and down over the
        // last stretch of the wind-up.
        private static HammerPose SlagPose(in Inputs i, HammerPose rest)
        {
            const float glow = 2f;
            HammerPose raised = Held(
                new Vector3(0.6f, 5.3f, 3f),
                new Vector3(0f, 0.55f, 0.84f),
                glow: 1.9f, lean: 4f, crouch: 0f, twist: 0f,
                chest: 1.3f, across: 0f);
            HammerPose end = Held(
                new Vector3(0.6f, 3f, 3.8f),
                new Vector3(0f, -0.35f, 0.94f),
                glow: glow, lean: 14f, crouch: 0.3f, twist: 0f,
                chest: 1.3f, across: 0f);
            if (Winding(i.State))
            {
                float raising = Mathf.Clamp01(i.Phase / (0.6f));
                // The swing runs from phase 0.7 to 1.0, after the raise has ended at 0.6.
                float swinging = Mathf.Clamp01((i.Phase - (0.7f)) / 0.3f);
                HammerPose hold = Blend(rest, raised, Ease(raising));
                // Glow follows the raise linearly rather than eased, so it brightens from the very
                // start.
                hold.Glow = Mathf.Lerp(LeftGrip, 1.9f, raising);
                HammerPose swung = Blend(hold, end, Ease(swinging) * Ease(swinging));
                swung.Lean = Mathf.Lerp(hold.Lean, end.Lean, Ease(swinging));
                swung.Crouch = Mathf.Lerp(hold.Crouch, end.Crouch, Ease(swinging));
                return swung;
            }
            return Hold(rest, end, SinceStrike(in i));
        }

        // The anvil's pose: the free hand scoops, swings back and throws;
        // after the strike it settles back to rest.
        private static HammerPose AnvilPose(in Inputs i, HammerPose rest)
        {
            HammerPose pose = rest;
            pose.LeftOn = 1f;
            if (Winding(i.State))
            {
                // The scoop spans phase 0 to 0.22 and the swing back spans 0.22 to 0.65. The
                // launch spans 0.78 to 1.0, with a pause in between.
                float scoop = Ease(Mathf.Clamp01(i.Phase / 0.22f));
                float settled = Ease(Mathf.Clamp01((i.Phase - 0.22f) / 0.43f));
                float launch = Ease(Mathf.Clamp01((i.Phase - 0.78f) / 0.22f));
                pose.Left = Vector3.Lerp(AnvilScoop, AnvilBack, settled);
                pose.LeftOn = scoop;
                pose.Twist = -24f * settled;
                pose.Lean = Mathf.Lerp(18f * scoop, -10f, settled);
                pose.Crouch = 0.4f * scoop * (1f - settled);
                pose.Chest = Mathf.Lerp(1f, 1.5f, i.Phase);
                pose.Grip += Tremble(i.Time, 0.02f * settled);
                // The launch is squared so the throw starts slow and snaps at the end.
                pose.Left = Vector3.Lerp(pose.Left, AnvilThrown, launch * launch);
                pose.Twist = Mathf.Lerp(pose.Twist, 14f, launch);
                pose.Lean = Mathf.Lerp(pose.Lean, 16f, launch);
                return pose;
            }
            // The hit is a sine bump over 0.22 s, peaking at 0.11 s and back to 0 after. It stays
            // 0 while SinceStrike is negative.
            float hit = Mathf.Sin(Mathf.PI
                * Mathf.Clamp01(SinceStrike(in i) / 0.22f));
            pose.Left = AnvilThrown + new Vector3(0f, -0.35f, 0.3f) * hit;
            pose.Twist = 14f + 8f * hit;
            pose.Lean = 16f + 5f * hit;
            pose.Chest = AnvilHitFlare;
            // After 0.4 s the free hand fades out and the body unwinds to rest over 0.5 s.
            if (SinceStrike(in i) > 0.4f)
            {
                float held = Ease(Mathf.Clamp01((SinceStrike(in i) - 0.4f) / 0.5f));
                pose.LeftOn = Mathf.Lerp(1f, 0f, held);
                pose.Twist = Mathf.Lerp(pose.Twist, 0f, held);
                pose.Lean = Mathf.Lerp(16f, rest.Lean, held);
            }
            return pose;
        }

        // The vent's pose: the hammer low at the side, leaning back.
        private static HammerPose VentPose(in Inputs i, HammerPose rest)
        {
            HammerPose settled = Held(
                new Vector3(2.9f, 0.95f, 0.9f),
                new Vector3(0.45f, -0.85f, 0.15f),
                glow: 0.8f, lean: -8f, crouch: 0f, twist: 0f,
                chest: 1f, across: 0f);
            if (!Winding(i.State))
            {
                HammerPose pose = settled;
                // The chest flares at 2.4 at the strike and falls to 0.8 over 0.4 s.
                pose.Chest = Mathf.Lerp(0.8f, ShieldFresnel,
                    Mathf.Clamp01(1f - SinceStrike(in i) / 0.4f));
                float ago = SinceStrike(in i);
                // The flash's ring shrinks onto its centre while swell climbs.
                pose.Swell = ago < CircleAppearSeconds
                    ? Mathf.Lerp(1.1f, 0.95f, Ease(ago / CircleAppearSeconds))
                    : Mathf.Lerp(0.95f, 1f, Ease(Mathf.Clamp01((ago - CircleAppearSeconds) / 0.36f)));
                // The head snaps back to -20 degrees within 0.1 s, then rocks forward to 6 degrees
                // over 0.4 s.
                pose.Lean = ago < 0.1f
                    ? Mathf.Lerp(-10f, -20f, Ease(ago / 0.1f))
                    : Mathf.Lerp(-20f, 6f, Ease(Mathf.Clamp01((ago - 0.1f) / 0.4f)));
                return Hold(rest, pose, SinceStrike(in i));
            }
            HammerPose raised = Blend(rest, settled, Ease(Raise(i.Phase)));
            raised.Chest = Mathf.Lerp(0.9f, 2.2f, i.Phase);
            raised.Swell = 1f + 0.1f * Ease(i.Phase)
                + 0.012f * Mathf.Sin(i.Time * 18f) * i.Phase;
            // The head cocks back as the beat builds.
            raised.Lean = Mathf.Lerp(0f, -10f, Ease(i.Phase));
            return raised;
        }

        /// <summary>
        /// How far under the floor the boss is during its emerge: 1 at the
        /// start, 0 once the emerge is over, eased by
        /// <see cref="IntroRisePower"/>.
        /// </summary>
        public static float IntroSunk(float since)
        {
            float rise = Mathf.Clamp01(since / (float)Tuning.BossEmergeSeconds);
            // The rise is eased by a power. Halfway through the emerge, 0.5 to the 2.2 leaves
            // about 0.22 still sunk.
            return Mathf.Pow(1f - rise, IntroRisePower);
        }

        /// <summary>
        /// The introduction's hammer, by the seconds since its own first
        /// frame: the hunched rise through the emerge, then the raise and
        /// the slam, its hold, and the 0.45 s blend back to rest.
        /// </summary>
        public static HammerPose IntroPose(float since, float time)
        {
            HammerPose rest = RestPose(time);
            float emerge = (float)Tuning.BossEmergeSeconds;
            if (since < emerge)
            {
                float rise = Ease(Mathf.Clamp01(since / emerge));
                HammerPose deep = rest;
                deep.Lean = Mathf.Lerp(26f, rest.Lean, rise);
                deep.Crouch = Mathf.Lerp(0.7f, 0f, rise);
                deep.Chest = Mathf.Lerp(0.25f, rest.Chest, rise);
                deep.Glow = Mathf.Lerp(0.3f, rest.Glow, rise);
                return deep;
            }
            // The wind-up is timed from IntroPoseSince. The gap after the emerge (rift close and
            // zoom-in) shows plain rest.
            float local = since - IntroPoseSince;
            if (local < 0f)
            {
                return rest;
            }
            const float raiseFrom = 0.1f;
            const float raised = 0.7f;
            // The raise spans local 0.1 to 0.7. The swing spans 0.7 to 0.9, the slam lands at 0.9
            // and holds 0.35 s, then blends back over 0.45 s.
            float wind = Mathf.Clamp01((local - raiseFrom) / (raised - raiseFrom));
            HammerPose tall = RaisedPose(0.9f + 1.1f * wind, lift: 0.5f);
            tall.Grip += Tremble(time, 0.08f * wind);
            tall.Chest = 1f + 1.2f * wind;
            tall.Swell = 1f + 0.06f * wind;
            tall.Lean = -18f;
            HammerPose toRaise = Blend(rest, tall, Ease(wind));
            HammerPose advancing = ForgingSlam();
            advancing.Chest = 2.3f;
            if (local < IntroSlamAt)
            {
                float swing = Mathf.Clamp01((local - raised) / IntroSwingSeconds);
                // With swing squared, the hammer lingers high before it falls.
                return Blend(toRaise, advancing, Ease(swing) * Ease(swing));
            }
            float release = local - IntroSlamAt;
            if (release <= IntroSlamHold)
            {
                return advancing;
            }
            return Blend(advancing, rest,
                Ease(Mathf.Clamp01((release - IntroSlamHold) / 0.45f)));
        }

        // Held at the end, then back to rest over 0.5 s.
        private static HammerPose Hold(
            HammerPose rest, HammerPose end, float since)
        {
            // A strike clock up to 0.4 s (HoldSeconds), or a negative one, shows the end pose.
            // After that it blends to rest over 0.5 s, so rest is reached 0.9 s after the strike.
            return since <= 0.4f
                ? end
                : Blend(end, rest, Ease(Mathf.Clamp01((since - 0.4f) / 0.5f)));
        }
        public static HammerPose DeathPose()
        {
            return Held(new Vector3(2.4f, 0.95f, 3f), new Vector3(0.35f, -0.3f, 0.89f), 0f, lean: 22f,
                crouch: 1.2f, twist: 0f, chest: 0.9f, across: 0f);
        }

        // The fall into the death pose; a hammer raised behind the body goes
        // over the top rather than through it.
        public static HammerPose DeathFall(HammerPose from, float t)
        {
            HammerPose destination = DeathPose();
            t = Mathf.Clamp01(t);
            // A zero-length direction cannot be normalised, so the fall aims straight at the death
            // pose instead.
            Vector3 fromDir = from.Dir.sqrMagnitude > 1e-8f
                ? from.Dir.normalized : destination.Dir;
            float apexA = 0.2f;
            Vector3 dir;
            // A hammer pointing backward and not far below level would swing through the body. It
            // is routed through straight up instead.
            if (fromDir.z < 0f && fromDir.y > -apexA)
            {
                float up = Vector3.Angle(fromDir, Vector3.up);
                float down = Vector3.Angle(Vector3.up, destination.Dir);
                // The fall's time is split by angle. For example, 60 degrees up and 110 degrees
                // down puts the apex at t of about 0.35.
                float apex = up / Mathf.Max(0.001f, up + down);
                dir = t < apex
                    ? Vector3.Slerp(fromDir, Vector3.up, t / Mathf.Max(0.001f, apex))
                    : Vector3.Slerp(Vector3.up, destination.Dir,
                        (t - apex) / Mathf.Max(0.001f, 1f - apex));
            }
            else
            {
                dir = Vector3.Slerp(fromDir, destination.Dir, t);
            }
            HammerPose pose = from;
            pose.Grip = Vector3.Lerp(from.Grip, destination.Grip, t);
            pose.Dir = dir.normalized;
            // The crossed grip and the free hand both fade out as the body falls.
            pose.Across = Mathf.Lerp(from.Across, 0f, t);
            pose.LeftOn = Mathf.Lerp(from.LeftOn, 0f, t);
            return pose;
        }

        /// <summary>Componentwise blend for every part of the pose.</summary>
        public static HammerPose Blend(HammerPose a, HammerPose b, float t)
        {
            // Direction uses Slerp so a blended haft keeps unit length. Unity's Lerp and Slerp
            // clamp t to 0 to 1.
            return new HammerPose
            {
                Grip = Vector3.Lerp(a.Grip, b.Grip, t),
                Dir = Vector3.Slerp(a.Dir, b.Dir, t),
                Glow = Mathf.Lerp(a.Glow, b.Glow, t),
                Hop = Mathf.Lerp(a.Hop, b.Hop, t),
                Chest = Mathf.Lerp(a.Chest, b.Chest, t),
                Swell = Mathf.Lerp(a.Swell, b.Swell, t),
                Lean = Mathf.Lerp(a.Lean, b.Lean, t),
                Twist = Mathf.Lerp(a.Twist, b.Twist, t),
                Crouch = Mathf.Lerp(a.Crouch, b.Crouch, t),
                Lift = Mathf.Lerp(a.Lift, b.Lift, t),
                Across = Mathf.Lerp(a.Across, b.Across, t),
                Left = Vector3.Lerp(a.Left, b.Left, t),
                LeftOn = Mathf.Lerp(a.LeftOn, b.LeftOn, t),
            };
        }

        private static float Ease(float t)
        {
            // Smoothstep, with zero slope at 0 and 1. It does not clamp, so callers clamp t first.
            return t * t * (3f - 2f * t);
        }

        // The held hammer trembles: one sine per axis.
        private static Vector3 Tremble(float time, float amount)
        {
            return new Vector3(
                Mathf.Sin(time * 47f),
                Mathf.Sin(time * 53f + 1f),
                Mathf.Sin(time * 41f + 2f)) * amount;
        }

        /// <summary>
        /// The slam's striking circle's mark on the floor: the fixed ahead
        /// along the body's own facing.
        /// </summary>
        public static Vec2 Impact(Vec2 body, Vec2 facing)
        {
            return body + facing * Tuning.HammerSlamAhead;
        }

        /// <summary>
        /// The hammer circle's mark: the circle's own ahead along the body's
        /// facing.
        /// </summary>
        public static Vec2 HammerImpact(Vec2 body, Vec2 facing)
        {
            return body + facing * Tuning.HammerCircleAhead[0];
        }

        /// <summary>
        /// The yaw toward the anvil, in degrees; 0 where it sits on the boss.
        /// </summary>
        public static float AnvilYaw(Vec2 boss, Vec2 anvil)
        {
            Vector3 delta = SimSpace.ToWorld(anvil - boss, 0f);
            // Atan2 of x over z makes yaw 0 along +z. Near-zero offsets return 0 rather than an
            // arbitrary angle.
            return delta.sqrMagnitude > 1e-6f
                ? Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg : 0f;
        }

        /// <summary>
        /// The anvil's fracture on its health share.
        /// </summary>
        public static float AnvilCrack(float healthShare)
        {
            // Full health means no crack. For example, a share of 0.25 gives 0.75, and
            // out-of-range shares are clamped.
            return 1f - Mathf.Clamp01(healthShare);
        }

        /// <summary>The anvil's crack glow, flare taken.</summary>
        public static float AnvilCrackGlow(float flash)
        {
            // The crack glow runs from 1 with no flash to 2.4 at a full flash.
            return 1f + AnvilHitFlare * Mathf.Clamp01(flash);
        }

        /// <summary>
        /// A placed circle: it grows in from <see cref="CircleAppearFrom"/>
        /// over <see cref="CircleAppearSeconds"/>, its progress runs to the
        /// live tick, then it pops over <paramref name="popSeconds"/>.
        /// </summary>
        public static bool ChainCircle(int placedTick, int liveTick, float fine,
            float popSeconds, out float size, out float progress,
            out float secondsLeft, out float pop)
        {
            size = 1f;
            progress = 0f;
            secondsLeft = 0f;
            pop = 0f;
            // The fine tick is fractional, so circles move smoothly between sim ticks. Before
            // placement the circle is hidden.
            float since = (fine - placedTick) * (float)Tuning.TickSeconds;
            if (since < 0f)
            {
                return false;
            }
            if (fine >= liveTick)
            {
                // Once live, only the pop runs. A floor of 0.001 s on popSeconds keeps zero from
                // dividing, and the circle goes once the pop reaches 1.
                pop = (fine - liveTick) * (float)Tuning.TickSeconds
                    / Mathf.Max(0.001f, popSeconds);
                progress = 1f;
                return pop < 1f;
            }
            float t = Mathf.Clamp01(since / CircleAppearSeconds);
            // An ease-out: t of 0.5 gives 0.75, so the size is 0.55 + 0.45 × 0.75, about 0.89.
            float ease = 1f - (1f - t) * (1f - t);
            size = Mathf.Lerp(CircleAppearFrom, 1f, ease);
            // A floor of 1 tick keeps a circle placed and live on the same tick from dividing by
            // zero.
            progress = Mathf.Clamp01((fine - placedTick) / Mathf.Max(1f, (liveTick - placedTick)));
            secondsLeft = (liveTick - fine) * (float)Tuning.TickSeconds;
            return true;
        }

        /// <summary>
        /// A full body and hammer pose. Every field is blended by Blend, so any field added here
        /// must be added there too.
        /// </summary>
        public struct HammerPose
        {
            public Vector3 Grip;
            public Vector3 Dir;
            public float Glow;
            public float Hop;
            public float Chest;
            public float Swell;
            public float Lean;
            public float Twist;
            public float Crouch;
            public float Lift;
            public float Across;
            public Vector3 Left;
            public float LeftOn;
        }

        /// <summary>
        /// One frame's inputs. Phase is the stage's 0 to 1 progress, Since is seconds in the stage,
        /// and Time is the render clock used for the idle sines.
        /// </summary>
        public struct Inputs
        {
            public StateId State;
            public float Phase;
            public float Since;
            public float StompBeat;
            public int Tier;
            public int Floor;
            public float Time;
        }
    }
}
