/*
 * Computes the hound boss's body pose procedurally from its AI stage, current attack and stage
 * progress. Evaluate is the single entry point: it picks a stage builder, and each builder starts
 * from Rest and eases between keyframe poses. The keyframes come from Load, Contact, Howl, Summon,
 * LaunchFlip and ChargeDrive, and transitions use smoothstep Ease. After the stage pose is chosen,
 * a strike reaction can overlay the previous attack's recovery for 0.42 s. Every function is a
 * pure calculation over HoundPose values, with no shared state.
 */
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // The complete cub silhouette transform.
    internal struct HoundPose
    {
        /// <summary>
        /// Angles, Head and Tail are Euler degrees blended with LerpAngle; Body and LeftPaw are
        /// blended linearly.
        /// </summary>
        public Vector3 Body, Angles, Head, Tail, LeftPaw;
        public float Jaw, Tuck, Airborne, Energy, Drive, FootTurn;
        /// <summary>
        /// Everything is zero except Jaw 4, so poses built from Rest keep a slightly open jaw
        /// unless overwritten.
        /// </summary>
        public static HoundPose Rest => new HoundPose { Jaw = 4 };
        public static HoundPose Blend(HoundPose a, HoundPose b, float t)
        {
            t = Mathf.Clamp01(t);
            return new HoundPose {
                Body = Vector3.Lerp(a.Body, b.Body, t), Angles = MixAngles(a.Angles, b.Angles, t),
                Head = MixAngles(a.Head, b.Head, t), Tail = MixAngles(a.Tail, b.Tail, t),
                LeftPaw = Vector3.Lerp(a.LeftPaw, b.LeftPaw, t),
                Jaw = Mathf.Lerp(a.Jaw, b.Jaw, t), Tuck = Mathf.Lerp(a.Tuck, b.Tuck, t),
                Airborne = Mathf.Lerp(a.Airborne, b.Airborne, t), Energy = Mathf.Lerp(a.Energy, b.Energy, t),
                Drive = Mathf.Lerp(a.Drive, b.Drive, t), FootTurn = Mathf.Lerp(a.FootTurn, b.FootTurn, t)
            };
        }

        /// <summary>
        /// LerpAngle takes the shortest way round. LerpAngle(60, 300, 0.5) gives 0, not 180, so
        /// builders that need the long sweep overwrite the angle after blending.
        /// </summary>
        static Vector3 MixAngles(Vector3 a, Vector3 b, float t) =>
            new Vector3(Mathf.LerpAngle(a.x, b.x, t), Mathf.LerpAngle(a.y, b.y, t), Mathf.LerpAngle(a.z, b.z, t));
    }

    internal static class HoundPoseMotion
    {
        /// <summary>
        /// Smoothstep on a clamped input: Ease(0.25) = 0.15625 and Ease(0.5) = 0.5. Out-of-range
        /// ratios such as (p - .72)/.28 early in a stage simply return 0 or 1.
        /// </summary>
        static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }

        /// <summary>
        /// Held wind-up pose per attack. Attacks with no case, such as StormCircuit, fall through
        /// to Rest.
        /// </summary>
        static HoundPose Load(BossAttack attack)
        {
            var hold = HoundPose.Rest;
            switch (attack)
            {
                case BossAttack.HoundBite:
                    hold.Body = new Vector3(0, -.32f, -.14f); hold.Angles.x = 9; hold.Head.x = -12; hold.Jaw = 26; break;
                case BossAttack.ThunderCharge: return ChargeLoad();
                case BossAttack.DoubleBack:
                    hold.Body.y = -.18f; hold.Angles = new Vector3(-4, 10, 0);
                    hold.Head = new Vector3(-18, 20, 0); hold.Jaw = 18; hold.Energy = 1; break;
                case BossAttack.Cutoff:
                    hold.Body = new Vector3(0, -.38f, -.12f); hold.Angles.x = 8; hold.Head.x = -10;
                    hold.Tail.x = 15; hold.Energy = .5f; break;
                case BossAttack.ChargedSwipe:
                    hold.Body = new Vector3(0, -.3f, -.08f); hold.Angles.x = -8; hold.Head.x = 9;
                    hold.Tail.x = 12; hold.Energy = .5f; break;
                case BossAttack.BoltLines:
                    hold.Body.y = -.24f; hold.Angles = new Vector3(3, -18, -4); hold.Head.y = 12;
                    hold.LeftPaw = new Vector3(-.55f, .82f, -.3f); break;
                case BossAttack.ChainLash:
                    hold.Body.y = -.2f; hold.Angles = new Vector3(2, 60, -2); hold.Head.y = -35;
                    hold.Tail = new Vector3(25, -18, 0); hold.Energy = .7f; hold.FootTurn = 1; break;
                case BossAttack.ThunderHowl:
                    hold.Body.y = -.18f; hold.Angles.x = -6; hold.Head.x = -16; hold.Jaw = 18; hold.Energy = 1; break;
                case BossAttack.PageStorm:
                    hold.Body.y = -.12f; hold.Angles.x = -4; hold.Head.x = -18;
                    hold.LeftPaw = new Vector3(0, .28f, .2f); hold.Energy = .6f; break;
            }
            return hold;
        }

        static HoundPose ChargeLoad()
        {
            var hold = HoundPose.Rest;
            hold.Body.y = -.22f; hold.Angles.x = 5; hold.Head.x = -8; hold.Energy = .75f;
            return hold;
        }

        /// <summary>
        /// remaining is seconds left in the stage. The pose holds high (Drive 1) until the last
        /// 0.05 s, then eases to low (Drive 0). For example, remaining 0.025 gives Ease(0.5),
        /// halfway.
        /// </summary>
        static HoundPose ChargeDrive(float remaining)
        {
            var high = HoundPose.Rest; high.Body.y = -.18f; high.Angles.x = 4; high.Head.x = -7;
            high.Energy = .9f; high.Drive = 1;
            var low = high; low.Body.y = -.25f; low.Angles.x = -2; low.Drive = 0;
            return HoundPose.Blend(high, low, Ease(1 - remaining / .05f));
        }

        internal static HoundPose Evaluate(AiStage stage, BossAttack attack, float progress,
            float duration, float strikeSeconds, BossAttack struck, float burstPhase)
        {
            // Progress is clamped to 0–1, and duration floored at 0.001 s, before both are turned
            // into local seconds via progress*duration.
            progress = Mathf.Clamp01(progress); duration = Mathf.Max(0.001f, duration);
            var pose = HoundPose.Rest;

            // Stages with no branch here, such as Idle, Chase and Turn, keep Rest before the
            // strike reaction.
            if (stage == AiStage.Intro) pose = Intro(progress);
            else if (stage == AiStage.WindUp) pose = Wind(attack, progress, duration);
            else if (stage == AiStage.Active) pose = attack == BossAttack.ThunderCharge
                ? ChargeDrive((1 - progress) * duration) : Active(attack, progress);
            else if (stage == AiStage.Recovery)
            {
                if (attack == BossAttack.ThunderCharge || attack == BossAttack.StormCircuit)
                {
                    // ChargeDrive(0) is the low pose. Over 0.06 s it sinks 0.06 further with the
                    // head 3° lower, then takes 0.24 s back to Rest. Local 0.18 s gives Ease(0.5),
                    // halfway from lift to Rest.
                    var crouch = ChargeDrive(0); float local = progress * duration;
                    var lift = crouch; lift.Body.y -= .06f; lift.Head.x -= 3;
                    pose = local < .06f ? HoundPose.Blend(crouch, lift, Ease(local / .06f))
                        : HoundPose.Blend(lift, HoundPose.Rest, Ease((local - .06f) / .24f));
                }
                else pose = Recovery(attack, progress * duration);
            }
            else if (stage == AiStage.Gathering)
            {
                // PageStorm reaches Summon at 70% progress and holds it; other attacks ease into
                // ChargeLoad across the whole stage.
                if (attack == BossAttack.PageStorm) pose = HoundPose.Blend(HoundPose.Rest, Summon(), Ease(progress / .7f));
                else { var load = ChargeLoad(); pose = HoundPose.Blend(HoundPose.Rest, load, Ease(progress)); }
            }
            else if (stage == AiStage.Dash || stage == AiStage.Bursting || stage == AiStage.Reform)
            {
                // Shared crouch base for Dash, Bursting and Reform.
                var crouch = HoundPose.Rest; crouch.Body.y = -.18f; crouch.Angles.x = 4; crouch.Head.x = -7;
                crouch.Tuck = .8f; crouch.Energy = .9f;
                if (stage == AiStage.Dash && attack == BossAttack.DoubleBack)
                {
                    // DoubleBack dash is a jump. One sine arc peaking at progress 0.5 raises
                    // Body.y by 2.5, and Tuck, Airborne and Tail follow the same arc.
                    crouch.Body.y = Mathf.Lerp(-.22f, -.18f, Ease(progress))
                        + Mathf.Sin(progress * Mathf.PI) * 2.5f;
                    crouch.Angles.x = Mathf.Lerp(5, 9, Ease(progress));
                    crouch.Tuck = Mathf.Sin(progress * Mathf.PI) * .9f;
                    crouch.Airborne = Mathf.Sin(progress * Mathf.PI);
                    crouch.Tail.x = 25 * crouch.Airborne;
                    pose = crouch;
                }
                else if (stage == AiStage.Reform) pose = HoundPose.Blend(crouch, HoundPose.Rest, Ease(progress));
                else if (stage == AiStage.Bursting)
                {
                    crouch.Drive = 1; crouch.Tuck = 0;
                    var low = crouch; low.Body.y = -.25f; low.Angles.x = -2; low.Drive = 0;
                    // A negative burstPhase eases from low back up to high as it runs from -1 to
                    // 0, so -0.5 gives the midpoint. Otherwise the pose follows ChargeDrive's
                    // remaining time.
                    if (burstPhase < 0)
                    { var high = low; high.Body.y = -.22f; high.Angles.x = 5; high.Head.x = -8;
                        pose = HoundPose.Blend(low, high, Ease(1 + burstPhase)); }
                    else pose = ChargeDrive((1 - progress) * duration);
                }
                else pose = crouch;
            }
            else if (stage == AiStage.Dazed || stage == AiStage.Staggered)
            {
                // Fixed slumped pose that doesn't vary with progress.
                pose.Body.y = -.52f; pose.Angles = new Vector3(3, 0, 6); pose.Head.x = 24; pose.Jaw = 13;
            }

            // When the hound has moved on to another attack, the struck attack's Recovery pose is
            // blended back into the current pose over 0.42 s. ChargedSwipe delays this by 0.3 s
            // and DoubleBack by StormStepSweepSeconds. Until that delay passes, reaction is
            // negative and nothing is overlaid.
            if ((stage == AiStage.Turn || stage == AiStage.WindUp || stage == AiStage.Idle
                    || stage == AiStage.Chase) && struck != BossAttack.None
                && attack != struck && strikeSeconds >= 0)
            {
                // Example: a ChargedSwipe strike at 0.51 s gives reaction 0.21 and Ease(0.5), an
                // even mix of recovery and current pose.
                float reaction = strikeSeconds;
                if (struck == BossAttack.ChargedSwipe) reaction -= .3f;
                if (struck == BossAttack.DoubleBack) reaction -= (float)HoundRules.StormStepSweepSeconds;
                if (reaction >= 0 && reaction < .42f)
                    pose = HoundPose.Blend(Recovery(struck, reaction), pose, Ease(reaction / .42f));
            }
            return pose;
        }

        /// <summary>
        /// Most attacks ease into Load across the whole wind-up. ThunderHowl reaches Load by 55%
        /// and then turns into Howl from 72%.
        /// </summary>
        static HoundPose Wind(BossAttack attack, float p, float duration)
        {
            if (attack == BossAttack.ThunderHowl)
                return HoundPose.Blend(HoundPose.Blend(HoundPose.Rest, Load(attack), Ease(p / .55f)),
                    Howl(), Ease((p - .72f) / .28f));
            if (attack == BossAttack.PageStorm)
                return HoundPose.Blend(Summon(), Load(attack), Ease(p));
            if (attack == BossAttack.DoubleBack)
            {
                var start = HoundPose.Rest; start.Body.y = -.18f; start.Angles.x = 9;
                start.Head.x = -7; start.Energy = .9f;
                return HoundPose.Blend(start, Load(attack), Ease(p / .55f));
            }
            if (attack == BossAttack.ChargedSwipe)
            {
                // Climb covers only the last 0.15 s of the wind-up. With duration 0.5 and p 0.9,
                // local 0.45 minus 0.35 gives 0.667. If duration is under 0.15, climb starts from
                // the beginning.
                float climb = Mathf.Max(0, p * duration - Mathf.Max(0, duration - .150f)) / .150f;
                return HoundPose.Blend(HoundPose.Blend(HoundPose.Rest, Load(attack), Ease(p / .6f)),
                    LaunchFlip(), Ease(climb));
            }
            if (attack == BossAttack.ChainLash)
            {
                var low = HoundPose.Blend(HoundPose.Rest, Load(attack), Ease(p / .55f));
                float charge = Ease((p - .55f) / .45f);
                var turned = HoundPose.Blend(low, Contact(attack), charge);
                // Blend would turn yaw from 60 toward 300 the short way through 0. Plain Lerp
                // sweeps 60 to 300 through 180, the long turn.
                turned.Angles.y = Mathf.Lerp(low.Angles.y, 300, charge);
                return turned;
            }
            if (attack == BossAttack.BoltLines)
            {
                var turned = HoundPose.Blend(HoundPose.Rest, Load(attack), Ease(p / .55f));
                float run = Ease((p - .7f) / .3f); var away = Contact(attack);
                var pose = HoundPose.Blend(turned, away, run);
                // run*run makes the paw lag the body, moving slowly at first and catching up at
                // the end.
                pose.LeftPaw = Vector3.Lerp(turned.LeftPaw, away.LeftPaw, run * run);
                return pose;
            }
            return HoundPose.Blend(HoundPose.Rest, Load(attack), Ease(p));
        }

        /// <summary>
        /// Strike poses for BoltLines and ChainLash; every other attack returns its Load pose
        /// unchanged.
        /// </summary>
        static HoundPose Contact(BossAttack attack)
        {
            var p = Load(attack);
            if (attack == BossAttack.BoltLines)
            {
                p.Body.y = -.2f; p.Angles = new Vector3(5, 20, 3); p.Head.y = -8;
                p.LeftPaw = new Vector3(-.75f, .48f, .55f);
            }
            else if (attack == BossAttack.ChainLash)
            {
                p.Angles = new Vector3(4, 300, 2);
                p.Head.y = 35; p.Tail = new Vector3(5, 22, 0);
            }
            return p;
        }

        /// <summary>
        /// Airborne peak of the ChargedSwipe wind-up, and the starting pose of its Active flip.
        /// </summary>
        static HoundPose LaunchFlip()
        {
            var p = Load(BossAttack.ChargedSwipe); p.Body.y = .55f; p.Angles.x = -28;
            p.Tuck = .88f; p.Airborne = 1; p.Tail.x = 65; return p;
        }

        static HoundPose Active(BossAttack attack, float p)
        {
            if (attack == BossAttack.ThunderHowl) return Howl();

            var pose = Load(attack);
            if (attack == BossAttack.HoundBite || attack == BossAttack.ThunderCharge)
            {
                var dash = pose; dash.Body = new Vector3(0, attack == BossAttack.HoundBite ? -.18f : -.28f, .08f);
                dash.Angles.x = 5; dash.Head.x = attack == BossAttack.HoundBite ? 6 : -7;
                dash.Jaw = attack == BossAttack.HoundBite ? 6 : 13; if (attack == BossAttack.ThunderCharge) dash.Drive = 1;
                // HoundBite reaches the dash pose at 80% progress and ThunderCharge at 18%.
                // Evaluate routes ThunderCharge's Active stage to ChargeDrive, so that branch is
                // reached only through Recovery.
                var wind = HoundPose.Blend(pose, dash, Ease(p / (attack == BossAttack.HoundBite ? .8f : .18f)));
                if (attack == BossAttack.HoundBite)
                {
                    // The hop arc peaks at p 0.5, adding 0.4 to Body.y.
                    float arc = Mathf.Sin(p * Mathf.PI); wind.Body.y += arc * .4f;
                    wind.Tuck = arc * .6f; wind.Airborne = arc * .45f;
                }
                return wind;
            }
            else if (attack == BossAttack.Cutoff)
            {
                pose.Body = Vector3.Lerp(pose.Body, new Vector3(0, -.3f, 0), Ease(p));
                // Leap arc adds up to 2.05 to Body.y at mid-stage, with Tuck and Airborne
                // following the same sine.
                pose.Body.y += Mathf.Sin(p * Mathf.PI) * 2.05f;
                pose.Angles.x = Mathf.Lerp(8, 14, Ease(p));
                pose.Head.x = Mathf.Lerp(-10, -16, Ease(p));
                pose.Tuck = Mathf.Sin(p * Mathf.PI) * .85f;
                pose.Airborne = Mathf.Sin(p * Mathf.PI);
                pose.Tail.x = 15 + pose.Tuck * 35;
            }
            else if (attack == BossAttack.ChargedSwipe)
            {
                pose = LaunchFlip();
                pose.Body.y = Mathf.Lerp(.55f, .3f, Ease(p)) + Mathf.Sin(p * Mathf.PI) * 2.05f;
                // Set directly rather than blended, so pitch turns a full 304°, from -28 to -332,
                // without wrapping.
                pose.Angles.x = -28 - 304 * Ease(p);
                pose.Tuck = .88f + Mathf.Sin(p * Mathf.PI) * .12f;
                pose.Head.x = 7; pose.Tail.x = 65;
            }
            else if (attack == BossAttack.PageStorm)
            { pose.Angles.x += Mathf.Sin(p * Mathf.PI * 2) * 1.5f; pose.Head.x -= Mathf.Sin(p * Mathf.PI * 2) * 3; }
            else if (attack == BossAttack.DoubleBack)
            {
                // phase sweeps from +StormStepHalfArc to -StormStepHalfArc over the stage. Body
                // yaw takes a third of it and the head two-thirds.
                float phase = (float)HoundRules.StormStepHalfArc * (1 - 2 * Mathf.Clamp01(p));
                pose.Body.z = -.12f; pose.Angles = new Vector3(-7, phase / 3, 0);
                pose.Head = new Vector3(-16, phase * 2 / 3, 0); pose.Jaw = 24;
            }
            return pose;
        }

        static HoundPose Recovery(BossAttack attack, float seconds)
        {
            seconds = Mathf.Max(0, seconds);
            if (attack == BossAttack.ChargedSwipe)
            {
                var air = Active(attack, 1); var level = HoundPose.Rest;
                // A pitch of -360 lets LerpAngle continue 28° forward from -332 instead of
                // unwinding the flip; it looks the same as Rest's 0.
                level.Body.y = -.24f; level.Angles.x = -360; level.Head.x = -9;
                if (seconds < .140f) return HoundPose.Blend(air, level, Ease(seconds / .140f));
                var run = HoundPose.Rest; run.Angles.x = -360;
                return HoundPose.Blend(level, run, Ease((seconds - .140f) / .280f));
            }
            // Starting pose for recovery: the contact pose for BoltLines and ChainLash, Howl for
            // ThunderHowl, otherwise the end of Active.
            var hold = (attack == BossAttack.BoltLines || attack == BossAttack.ChainLash) ? Contact(attack)
                : attack == BossAttack.ThunderHowl ? Howl() : Active(attack, 1);
            if (attack == BossAttack.ChainLash)
            {
                var turned = hold; turned.Angles.y = 325; turned.Tail = new Vector3(-4, 32, 0);
                if (seconds < .1f) return HoundPose.Blend(hold, turned, Ease(seconds / .1f));
                var run = HoundPose.Blend(turned, HoundPose.Rest, Ease((seconds - .1f) / .32f));
                // Yaw runs 325 to 360 over 0.32 s, finishing the turn begun in the ChainLash
                // wind-up.
                run.Angles.y = Mathf.Lerp(325, 360, Ease((seconds - .1f) / .32f));
                return run;
            }
            if (attack == BossAttack.BoltLines)
            {
                var turned = hold; turned.Angles.y += 7; turned.LeftPaw = new Vector3(-.45f, .12f, .3f);
                if (seconds < .1f) return HoundPose.Blend(hold, turned, Ease(seconds / .1f));
                return HoundPose.Blend(turned, HoundPose.Rest, Ease((seconds - .1f) / .32f));
            }
            if (attack == BossAttack.Cutoff || attack == BossAttack.HoundBite)
            {
                // Landing settle dips 0.14 for Cutoff or 0.1 for HoundBite over 0.07 s, then
                // returns to Rest over 0.33 s.
                var settle = hold; settle.Body.y -= attack == BossAttack.Cutoff ? .14f : .1f; settle.Angles.x += 3; settle.Head.x -= 4;
                if (seconds < .07f) return HoundPose.Blend(hold, settle, Ease(seconds / .07f));
                return HoundPose.Blend(settle, HoundPose.Rest, Ease((seconds - .07f) / .33f));
            }
            // Remaining attacks ease straight to Rest over 0.4 s.
            var blend = HoundPose.Blend(hold, HoundPose.Rest, Ease(seconds / .4f));
            if (attack == BossAttack.ThunderHowl)
            {
                // A single sine bump over the first 0.18 s, peaking at +7° pitch and head at 0.09
                // s.
                float shudder = Mathf.Sin(Mathf.Clamp01(seconds / .18f) * Mathf.PI);
                blend.Angles.x += shudder * 7; blend.Head.x += shudder * 7;
            }
            return blend;
        }

        static HoundPose Summon()
        {
            var p = HoundPose.Rest; p.Body = new Vector3(0, -.18f, -.08f); p.Angles.x = -7;
            p.Head.x = -27; p.Jaw = 18; p.Tail.x = 10;
            p.LeftPaw = new Vector3(-.08f, .68f, .2f); p.Energy = 1; return p;
        }

        static HoundPose Howl()
        {
            var p = Load(BossAttack.ThunderHowl); p.Body.y = -.1f; p.Angles.x = -10; p.Head.x = -30; p.Jaw = 42; return p;
        }

        static HoundPose Intro(float progress)
        {
            // Timeline in seconds: 0–0.45 crouch, to 1.0 angry, to 1.36 into howl, hold until
            // 1.95, then 0.55 s back to Rest. Phases past BossIntroSeconds never show.
            float t = progress * (float)Tuning.BossIntroSeconds;
            var crouch = HoundPose.Rest; crouch.Body = new Vector3(-.08f, -.26f, -.08f);
            crouch.Angles = new Vector3(5, 0, -2); crouch.Head = new Vector3(8, -6, 0);
            crouch.Jaw = 12; crouch.Tail.x = 10; crouch.Energy = .45f;
            if (t < .45f) return HoundPose.Blend(HoundPose.Rest, crouch, Ease(t / .45f));
            var angry = crouch; angry.Body.x = .08f; angry.Head.y = 6; angry.Angles.z = 2; angry.Jaw = 20;
            if (t < 1f) return HoundPose.Blend(crouch, angry, Ease((t - .45f) / .55f));
            var howl = HoundPose.Rest; howl.Body.y = -.1f; howl.Angles.x = -5; howl.Head.x = -30;
            howl.Jaw = 44; howl.Tail.x = -8; howl.Energy = .85f;
            if (t < 1.36f) return HoundPose.Blend(angry, howl, Ease((t - 1f) / .36f));   // the 360ms growl
            if (t < 1.95f) return howl;
            return HoundPose.Blend(howl, HoundPose.Rest, Ease((t - 1.95f) / .55f));
        }
    }
}
