/*
 * Turns the Warden's current attack and its countdown to the strike into a procedural body pose
 * built from fixed joint offsets. Of picks a stance Kind from an attack or AI state. At then
 * blends from rest into that Kind's Wind pose, snaps toward its Strike pose in the last fraction
 * of a second, and after release eases back to rest, through either a two-leg follow-through or a
 * brief hold on the strike. All blending goes through Pose.Lerp and the clamped Ease, so a time
 * outside a phase pins to that phase's end. Nothing mutable is stored: every call computes only
 * from its arguments and the constants.
 */
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The rigidity a Warden is frozen into while it is something else. A beast visibly telegraphs
    /// with a back-legs squat, a coordinated whole-body lunge, or its consuming thrash; a Warden
    /// that fails to look crouched, kneeling, and hand-seized is the same Sim fact rendered
    /// dishonestly. Each tracked Kind forms while the Warden's own shared pressure stages are
    /// counting down and resolves through a brief public recovery, so the manifestation never pulls
    /// away at the instant the charge completes.
    /// </summary>
    public static class WardenStance
    {
        /// <summary>
        /// Stance families that Wind, Strike, RecoveryDuration and At switch on; None, or any value
        /// those switches do not list, falls to Rest or the default recovery time.
        /// </summary>
        public enum Kind
        {
            None,
            Coil,
            Overhead,
            Channel,
            Sky,
            Crouch,
            Gather,
            Collapse,
        }

        /// <summary>An arm, expressed as a motion of its pauldron: swing forward (+down), spread outward, then bank about the shaft.</summary>
        public struct Arm
        {
            /// <summary>
            /// Blends each angle separately; Mathf.Lerp clamps t to 0..1, so an out-of-range t
            /// returns an endpoint.
            /// </summary>
            public static Arm Lerp(Arm a, Arm b, float t)
            {
                return new Arm
                {
                    Pitch = Mathf.Lerp(a.Pitch, b.Pitch, t),
                    Yaw = Mathf.Lerp(a.Yaw, b.Yaw, t),
                    Roll = Mathf.Lerp(a.Roll, b.Roll, t),
                };
            }

            public float Pitch;
            public float Yaw;
            public float Roll;
        }

        /// <summary>
        /// Fields left out of an initializer stay 0, so the Wind and Strike poses name only the
        /// joints they move, and every value is an offset from Rest.
        /// </summary>
        public struct Pose
        {
            /// <summary>
            /// The default struct: every angle, Crouch, Swell and Shudder is 0, i.e. standing still
            /// and rigid.
            /// </summary>
            public static readonly Pose Rest = new Pose();

            /// <summary>
            /// Crouch, Swell and Shudder are blended along with the angles, so easing toward a pose
            /// that leaves Shudder at 0 also fades the tremor.
            /// </summary>
            public static Pose Lerp(in Pose a, in Pose b, float t)
            {
                return new Pose
                {
                    AbdomenPitch = Mathf.Lerp(a.AbdomenPitch, b.AbdomenPitch, t),
                    AbdomenYaw = Mathf.Lerp(a.AbdomenYaw, b.AbdomenYaw, t),
                    TorsoPitch = Mathf.Lerp(a.TorsoPitch, b.TorsoPitch, t),
                    TorsoYaw = Mathf.Lerp(a.TorsoYaw, b.TorsoYaw, t),
                    NeckPitch = Mathf.Lerp(a.NeckPitch, b.NeckPitch, t),
                    Left = Arm.Lerp(a.Left, b.Left, t),
                    Right = Arm.Lerp(a.Right, b.Right, t),
                    Crouch = Mathf.Lerp(a.Crouch, b.Crouch, t),
                    Swell = Mathf.Lerp(a.Swell, b.Swell, t),
                    Shudder = Mathf.Lerp(a.Shudder, b.Shudder, t),
                };
            }

            public float AbdomenPitch;
            public float AbdomenYaw;
            public float TorsoPitch;
            public float TorsoYaw;
            public float NeckPitch;
            public Arm Left;
            public Arm Right;

            /// <summary>0 standing, 1 knees on the ground. Closes Pelvis height and tilts the body forward.</summary>
            public float Crouch;

            /// <summary>What it is gathering, in radii of its own body.</summary>
            public float Swell;

            /// <summary>0 held rigid, 1 shuddering hands and all. The strike itself is high-contrast.</summary>
            public float Shudder;
        }

        /// <summary>
        /// InSeconds and SnapSeconds are upper bounds that At caps at 45% and 20% of the wind time.
        /// RecoverSeconds is the default recovery length and Release's full duration, and its value
        /// is reused inside Wind and Tremor.
        /// </summary>
        public const float InSeconds = 0.4f;
        public const float SnapSeconds = 0.16f;
        public const float RecoverSeconds = 0.6f;
        /// <summary>
        /// Seconds after release. The two plant values hold the strike pose unchanged (Overhead and
        /// Crouch use SlamPlant, Gather uses NovaPlant); the other three time the first leg, from
        /// strike to a follow-through pose, in the Coil, Channel and Sky recoveries.
        /// </summary>
        private const float SlamPlantSeconds = 0.12f;
        private const float SweepFollowThroughSeconds = 0.14f;
        private const float CastRecoilSeconds = 0.12f;
        private const float SkyFollowThroughSeconds = 0.14f;
        private const float NovaPlantSeconds = 0.18f;

        /// <summary>
        /// Several attacks share a stance. Any attack not listed maps to None, which At renders as
        /// Rest.
        /// </summary>
        public static Kind Of(WardenAttack attack)
        {
            switch (attack)
            {
                case WardenAttack.FlameSweep:
                    return Kind.Coil;
                case WardenAttack.RiftSlam:
                    return Kind.Overhead;
                case WardenAttack.ShardVolley:
                case WardenAttack.EmberRain:
                    return Kind.Channel;
                case WardenAttack.ThunderCall:
                case WardenAttack.ArcLines:
                    return Kind.Sky;
                case WardenAttack.GlacialRing:
                case WardenAttack.RimLash:
                    return Kind.Crouch;
                case WardenAttack.ConfluxNova:
                    return Kind.Gather;
                default:
                    return Kind.None;
            }
        }

        public static Kind Of(in StateId state, WardenAttack attack)
        {
            // The RiftHold wind-up alone shows Collapse. Every other RiftHold stage is None, whatever
            // attack is passed.
            if (state == new StateId(AiAttack.RiftHold, AiStage.WindUp))
            {
                return Kind.Collapse;
            }

            // Outside RiftHold the state's stage is not read, so the stance follows the attack
            // argument alone.
            return state.Attack == AiAttack.RiftHold ? Kind.None : Of(attack);
        }

        /// <summary>
        /// Every tracked Kind is pure procedural motion: hand-tuned, explicit live poses, with no
        /// keyframe authored anywhere. Raze's reverent cast posture is one of them.
        /// </summary>
        public static bool UsesClip(Kind kind)
        {
            // The argument is not read; the result is false for every Kind.
            return false;
        }

        /// <summary>
        /// Total seconds from release back to rest, including the plant or follow-through leg; None
        /// gets RecoverSeconds, 0.6. At's generic path and the three recovery helpers size their
        /// final leg from this.
        /// </summary>
        public static float RecoveryDuration(Kind kind)
        {
            switch (kind)
            {
                case Kind.Coil:
                case Kind.Sky:
                    return 0.8f;
                case Kind.Channel:
                    return 0.7f;
                case Kind.Gather:
                    return 0.95f;
                case Kind.Overhead:
                case Kind.Crouch:
                case Kind.Collapse:
                    return 0.9f;
                default:
                    return RecoverSeconds;
            }
        }

        /// <summary>
        /// Two legs: 0.14 s from strike to settling, then 0.66 s to rest. Settling starts from the
        /// strike and sets torso 18 to 26, abdomen 8 to 12, neck 10 to 0, crouch 0.12, arm pitch
        /// -48 to -20 and roll 18 to 8. Example: since 0.47 gives (0.47 - 0.14) / 0.66 = 0.5,
        /// halfway from settling to rest.
        /// </summary>
        private static Pose SkyRecovery(float since)
        {
            var strike = Strike(Kind.Sky);
            var settling = strike;
            settling.TorsoPitch += 8f;
            settling.AbdomenPitch += 4f;
            settling.NeckPitch = 0f;
            settling.Crouch = 0.12f;
            settling.Left.Pitch = settling.Right.Pitch = -20f;
            settling.Left.Roll = settling.Right.Roll = 8f;
            // At since 0 this returns the strike pose, matching At's last wind frame, and at 0.14
            // the second leg starts at t 0, i.e. settling, so neither boundary jumps.
            if (since < SkyFollowThroughSeconds)
            {
                return Pose.Lerp(strike, settling, Ease(since / SkyFollowThroughSeconds));
            }

            return Pose.Lerp(settling, Pose.Rest,
                Ease((since - SkyFollowThroughSeconds) / (RecoveryDuration(Kind.Sky) - SkyFollowThroughSeconds)));
        }

        /// <summary>
        /// A 0.12 s recoil into a follow pose whose torso, neck and arm pitch are set to absolute
        /// values rather than offsets, then 0.58 s back to rest with the arms lagging behind the
        /// body.
        /// </summary>
        private static Pose CastRecovery(float since)
        {
            var strike = Strike(Kind.Channel);
            var follow = strike;
            follow.TorsoPitch = -4f;
            follow.AbdomenPitch = -3f;
            follow.NeckPitch = -6f;
            follow.Left.Pitch = follow.Right.Pitch = -88f;
            if (since < CastRecoilSeconds)
            {
                return Pose.Lerp(strike, follow, Ease(since / CastRecoilSeconds));
            }

            float normalized = (since - CastRecoilSeconds) /
                (RecoveryDuration(Kind.Channel) - CastRecoilSeconds);
            var standing = Pose.Lerp(follow, Pose.Rest, Ease(normalized));
            // The arms stay at the follow pose until 8% of the return leg and then ease over the
            // remaining 92%. Example: since 0.4332 gives normalized 0.54, so the body is at
            // Ease(0.54) ≈ 0.56 while armRise is Ease(0.5) = 0.5.
            float armRise = Ease(Mathf.Clamp01((normalized - 0.08f) / 0.92f));
            // Overwrites only the arms of the whole-pose blend; every other field keeps the body's
            // timing.
            standing.Left = Arm.Lerp(follow.Left, Pose.Rest.Left, armRise);
            standing.Right = Arm.Lerp(follow.Right, Pose.Rest.Right, armRise);
            return standing;
        }

        /// <summary>
        /// The follow-through carries the swing further before returning: torso yaw -42 to -54,
        /// abdomen -20 to -24, right arm yaw 95 to 110, pitch -55 to -35, roll 70 to 42. It is
        /// reached in 0.14 s, then eased to rest over 0.66 s.
        /// </summary>
        private static Pose SweepRecovery(float since)
        {
            var strike = Strike(Kind.Coil);
            var settling = strike;
            settling.TorsoYaw -= 12f;
            settling.AbdomenYaw -= 4f;
            settling.Right.Yaw += 15f;
            settling.Right.Pitch += 20f;
            settling.Right.Roll -= 28f;
            if (since < SweepFollowThroughSeconds)
            {
                return Pose.Lerp(strike, settling, Ease(since / SweepFollowThroughSeconds));
            }

            return Pose.Lerp(settling, Pose.Rest,
                Ease((since - SweepFollowThroughSeconds) / (RecoveryDuration(Kind.Coil) - SweepFollowThroughSeconds)));
        }

        /// <summary>
        /// The held wound targets At blends into from rest. Every listed Kind sets Shudder between
        /// 0.5 and 1. Overhead and Sky take theirs from RecoverSeconds, so changing that constant
        /// also changes their tremor.
        /// </summary>
        public static Pose Wind(Kind kind)
        {
            switch (kind)
            {
                case Kind.Coil:
                    return new Pose
                    {
                        TorsoYaw = 38f, AbdomenYaw = 18f, TorsoPitch = -10f, NeckPitch = -4f,
                        Right = new Arm { Pitch = 20f, Yaw = -80f, Roll = 105f },
                        Left = new Arm { Pitch = -45f, Yaw = 25f, Roll = 20f },
                        Shudder = 0.5f,
                    };
                case Kind.Overhead:
                    return new Pose
                    {
                        TorsoPitch = -24f, AbdomenPitch = -10f, NeckPitch = -14f,
                        Left = new Arm { Pitch = -165f, Roll = 12f },
                        Right = new Arm { Pitch = -165f, Roll = 12f },
                        Shudder = RecoverSeconds,
                    };
                case Kind.Channel:
                    return new Pose
                    {
                        TorsoPitch = -8f, NeckPitch = -10f,
                        Left = new Arm { Pitch = -25f, Roll = 88f },
                        Right = new Arm { Pitch = -25f, Roll = 88f },
                        Swell = 0.02f, Shudder = 0.7f,
                    };
                case Kind.Sky:
                    return new Pose
                    {
                        TorsoPitch = -16f, AbdomenPitch = -6f, NeckPitch = -34f,
                        Left = new Arm { Pitch = -15f, Roll = 160f },
                        Right = new Arm { Pitch = -15f, Roll = 160f },
                        Shudder = RecoverSeconds,
                    };
                case Kind.Crouch:
                    return new Pose
                    {
                        Crouch = 0.65f, TorsoPitch = 22f, AbdomenPitch = 12f, NeckPitch = -24f,
                        Left = new Arm { Pitch = 28f, Roll = 18f },
                        Right = new Arm { Pitch = 28f, Roll = 18f },
                        Shudder = 1f,
                    };
                case Kind.Gather:
                    return new Pose
                    {
                        TorsoPitch = -22f, AbdomenPitch = -8f, NeckPitch = -30f,
                        Left = new Arm { Pitch = -20f, Roll = 128f },
                        Right = new Arm { Pitch = -20f, Roll = 128f },
                        Swell = 0.07f, Shudder = 1f,
                    };
                case Kind.Collapse:
                    return new Pose
                    {
                        Crouch = 0.45f, TorsoPitch = 20f, AbdomenPitch = 10f, NeckPitch = -22f,
                        Left = new Arm { Pitch = -55f, Roll = -8f },
                        Right = new Arm { Pitch = -55f, Roll = -8f },
                        Shudder = 1f,
                    };
                default:
                    return Pose.Rest;
            }
        }

        /// <summary>
        /// The instantaneous settled position at the moment of release, which is what follows until
        /// the recovery overtakes it.
        /// </summary>
        public static Pose Strike(Kind kind)
        {
            // No pose here sets Shudder, so it reaches 0 at release and every recovery starts
            // rigid.
            switch (kind)
            {
                case Kind.Coil:
                    return new Pose
                    {
                        TorsoYaw = -42f, AbdomenYaw = -20f, TorsoPitch = 12f,
                        Right = new Arm { Pitch = -55f, Yaw = 95f, Roll = 70f },
                        Left = new Arm { Pitch = 10f, Yaw = -10f, Roll = 8f },
                    };
                case Kind.Overhead:
                    return new Pose
                    {
                        TorsoPitch = 34f, AbdomenPitch = 14f, NeckPitch = 6f,
                        Left = new Arm { Pitch = -62f, Roll = 14f },
                        Right = new Arm { Pitch = -62f, Roll = 14f },
                        Crouch = 0.25f,
                    };
                case Kind.Channel:
                    return new Pose
                    {
                        TorsoPitch = 12f,
                        Left = new Arm { Pitch = -78f, Roll = 28f },
                        Right = new Arm { Pitch = -78f, Roll = 28f },
                    };
                case Kind.Sky:
                    return new Pose
                    {
                        TorsoPitch = 18f, AbdomenPitch = 8f, NeckPitch = 10f,
                        Left = new Arm { Pitch = -48f, Roll = 18f },
                        Right = new Arm { Pitch = -48f, Roll = 18f },
                    };
                case Kind.Crouch:
                    return new Pose
                    {
                        Crouch = 1f, TorsoPitch = 34f, AbdomenPitch = 16f, NeckPitch = -6f,
                        Left = new Arm { Pitch = -48f, Roll = 14f },
                        Right = new Arm { Pitch = -48f, Roll = 14f },
                    };
                case Kind.Gather:
                    return new Pose
                    {
                        TorsoPitch = 30f, AbdomenPitch = 12f, NeckPitch = 4f,
                        Left = new Arm { Pitch = -44f, Roll = 26f },
                        Right = new Arm { Pitch = -44f, Roll = 26f },
                    };
                case Kind.Collapse:
                    return new Pose
                    {
                        TorsoPitch = -16f, AbdomenPitch = -6f, NeckPitch = -24f,
                        Left = new Arm { Pitch = -10f, Roll = 150f },
                        Right = new Arm { Pitch = -10f, Roll = 150f },
                        Swell = 0.05f,
                    };
                default:
                    return Pose.Rest;
            }
        }

        /// <summary>
        /// Smoothstep 3t² - 2t³ on a clamped t, flat at both ends. Ease(0.25) = 0.15625 and
        /// Ease(0.5) = 0.5. The clamp is what pins negative or overshooting phase times to 0 or 1.
        /// </summary>
        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>The stance the Warden holds while winding, approaching its strike, then recovering.</summary>
        public static Pose At(Kind kind, float secondsToStrike, float windSeconds)
        {
            // Returns before any timing math, so None ignores both time arguments.
            if (kind == Kind.None)
            {
                return Pose.Rest;
            }

            var wound = Wind(kind);
            // Zero or negative means the strike has fired, and -secondsToStrike is the time since.
            // Coil, Channel and Sky take their own two-leg recoveries; the other Kinds ease
            // straight from strike to rest.
            if (secondsToStrike <= 0f)
            {
                if (kind == Kind.Coil)
                {
                    return SweepRecovery(-secondsToStrike);
                }

                if (kind == Kind.Channel)
                {
                    return CastRecovery(-secondsToStrike);
                }

                if (kind == Kind.Sky)
                {
                    return SkyRecovery(-secondsToStrike);
                }
                // Overhead and Crouch hold for 0.12 s, Gather for 0.18 s and Collapse not at all.
                // During the hold normalized is negative, so Ease gives 0 and the strike pose
                // stays. Example: Overhead at since 0.51 gives (0.51 - 0.12) / (0.9 - 0.12) = 0.5,
                // halfway to rest; from 0.9 on it is Rest.
                float holdSeconds =
                    kind == Kind.Overhead || kind == Kind.Crouch ? SlamPlantSeconds
                    : kind == Kind.Gather ? NovaPlantSeconds
                    : 0f;
                float since = -secondsToStrike;
                float normalized = (since - holdSeconds) / (RecoveryDuration(kind) - holdSeconds);
                var struck = Strike(kind);
                return Pose.Lerp(struck, Pose.Rest, Ease(normalized));
            }

            // An infinite countdown counts as a fully elapsed wind with no snap, holding the wound
            // pose indefinitely. Otherwise elapsed is the time since the wind began.
            float elapsed = float.IsPositiveInfinity(secondsToStrike)
                ? windSeconds
                : windSeconds - secondsToStrike;
            // Blend-in length. For most Kinds: wind 1 gives min(0.4, 0.45) = 0.4, and wind 0.5
            // gives 0.225; after that the wound pose is held. Collapse spreads its blend across
            // the whole wind minus the snap: wind 1 gives 0.84.
            float inSeconds = kind == Kind.Collapse
                ? windSeconds - Mathf.Min(SnapSeconds, windSeconds * 0.2f)
                : Mathf.Min(InSeconds, windSeconds * 0.45f);
            // Gather also grows its target, from a milder start (torso -14, neck -18, roll 108,
            // swell 0.015, shudder 0.35) to the full Wind values by the time the snap begins. This
            // keeps it building after the shorter blend-in ends. Both arm rolls come from Right's
            // value, which equals Left's in the Wind pose.
            if (kind == Kind.Gather)
            {
                // The 0.01 floor keeps the divisor positive when windSeconds is 0.
                float normalized = Ease(elapsed / Mathf.Max(0.01f,
                    windSeconds - Mathf.Min(SnapSeconds, windSeconds * 0.2f)));
                wound.TorsoPitch = Mathf.Lerp(-14f, wound.TorsoPitch, normalized);
                wound.AbdomenPitch = Mathf.Lerp(-5f, wound.AbdomenPitch, normalized);
                wound.NeckPitch = Mathf.Lerp(-18f, wound.NeckPitch, normalized);
                wound.Left.Roll = wound.Right.Roll =
                    Mathf.Lerp(108f, wound.Right.Roll, normalized);
                wound.Swell = Mathf.Lerp(0.015f, wound.Swell, normalized);
                wound.Shudder = Mathf.Lerp(0.35f, wound.Shudder, normalized);
            }
            // When windSeconds is 0, inSeconds is 0 and the floor prevents a division by zero.
            var pose = Pose.Lerp(Pose.Rest, wound, Ease(elapsed / Mathf.Max(0.01f, inSeconds)));
            // Nothing is snapped on an infinite countdown, so Strike is never reached.
            if (float.IsPositiveInfinity(secondsToStrike))
            {
                return pose;
            }

            // The snap is the final min(0.16, 20% of wind) seconds. Burst is 0 while
            // secondsToStrike is at least the snap, because the clamp absorbs the negative input,
            // and it is 1 at release. Example: wind 1 and 0.08 s left give Ease(0.5) = 0.5.
            float snapSeconds = Mathf.Min(SnapSeconds, windSeconds * 0.2f);
            float burst = Ease(1f - secondsToStrike / Mathf.Max(0.01f, snapSeconds));
            var strike = Strike(kind);
            // Squaring burst makes most of the body lag, only 25% of the way at burst 0.5, then
            // catch up in the final frames. The channels overwritten below use the linear burst,
            // so they lead: Coil's yaws, Channel's torso pitch and Sky's arms.
            var manifested = Pose.Lerp(pose, strike, burst * burst);
            if (kind == Kind.Coil)
            {
                manifested.TorsoYaw = Mathf.Lerp(pose.TorsoYaw, strike.TorsoYaw, burst);
                manifested.AbdomenYaw = Mathf.Lerp(pose.AbdomenYaw, strike.AbdomenYaw, burst);
            }
            else if (kind == Kind.Channel)
            {
                manifested.TorsoPitch = Mathf.Lerp(pose.TorsoPitch, strike.TorsoPitch, burst);
            }
            else if (kind == Kind.Sky)
            {
                manifested.Left = Arm.Lerp(pose.Left, strike.Left, burst);
                manifested.Right = Arm.Lerp(pose.Right, strike.Right, burst);
            }

            // As secondsToStrike nears 0, burst reaches 1 and this equals Strike(kind), which is
            // where every recovery starts, so release does not jump.
            return manifested;
        }

        /// <summary>The rigid hold as it lets go, and settles back toward standing.</summary>
        public static Pose Release(in Pose from, float since)
        {
            // Kind-independent and always 0.6 s long: since 0.3 gives halfway, since 0.6 or more
            // gives Rest, and a negative since returns from unchanged.
            return Pose.Lerp(from, Pose.Rest, Ease(since / RecoverSeconds));
        }

        /// <summary>
        /// Hand-rate vibration riding the whole wound body. Reads as a rage tremor for a beast and
        /// as a Warden barely holding something back, never as a reaction to a hit.
        /// </summary>
        public static float Tremor(float shudder, float closeness, float time)
        {
            // The amplitude is shudder × (0.6 + 1.4 × closeness) × 0.9, with closeness clamped to
            // 0..1, i.e. 0.54 × shudder when far and 1.8 × shudder at full closeness. The two
            // sines are weighted 0.6 and 0.4 (the RecoverSeconds and InSeconds values), so their
            // sum stays within ±1 and the result never exceeds 1.8 × shudder. Their unrelated
            // frequencies keep the pattern from visibly repeating.
            return shudder * (RecoverSeconds + 1.4f * Mathf.Clamp01(closeness)) * 0.9f *
                (Mathf.Sin(time * 47f) * RecoverSeconds + Mathf.Sin(time * 31.7f + 1.3f) * InSeconds);
        }
    }
}
