using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>The effigy's acts, read off the tick's events as they finish.</summary>
    public static class EffigyLook
    {
        /// <summary>
        /// The ways an effigy ends: a shatter records the damage that broke
        /// it in the event's Amount (one or more); a timeout, replacement
        /// or walk-out melts; anything else vanishes.
        /// </summary>
        public enum Ending { Shatter, Melt, Vanish }

        /// <summary>
        /// The shape of a taunt ring's opening, 0 at summon to 1 grown:
        /// ease-out, so it arrives at the placed line quickly and only
        /// eases into it.
        /// </summary>
        public static float SummonRingReach(float age)
        {
            // Example: at 0.25s, t is 0.5 and reach is 0.75, so three quarters of the ring shows
            // in half the window.
            var t = Mathf.Clamp01(age / SummonRingSeconds);
            return 1f - Mathf.Pow(1f - t, 2f);
        }

        /// <summary>
        /// The taunt ring's alpha over its opening: full at summon, eased
        /// out to nothing by the window's end. 0 outside the window.
        /// </summary>
        public static float SummonRingAlpha(float age)
        {
            // The upper bound is exclusive, so the last frame of the window already reads 0 and
            // the caller closes the ring.
            if (age < 0f || age >= SummonRingSeconds) return 0f;
            var t = age / SummonRingSeconds;
            return 1f - Mathf.SmoothStep(0f, 1f, t);
        }

        /// <summary>How long the summon's taunt ring takes to arrive.</summary>
        public const float SummonRingSeconds = 0.5f;

        /// <summary>How thick the arriving ring draws.</summary>
        public const float SummonRingWidth = 0.3f;

        public static Ending EndingOf(in SimEvent ended)
        {
            // Raw 1L << 32 is read as one whole unit, so any breaking damage of at least one makes
            // a shatter, whatever the end reason.
            if (ended.Amount >= SimScalar.One) return Ending.Shatter;
            return ended.Other switch
            {
                (byte)EndReason.Expired or (byte)EndReason.OwnerGone
                    or (byte)EndReason.Released =>
                    Ending.Melt,
                _ => Ending.Vanish,
            };
        }

        /// <summary>The cue an ended effigy speaks with, null where nothing should ring.</summary>
        public static string EndCue(in SimEvent ended) => EndingOf(ended) switch
        {
            Ending.Shatter => "effigy.shatter",
            Ending.Melt => "effigy.melt",
            _ => null,
        };

        /// <summary>Health as a 0..1 fill, tolerating a half-built state.</summary>
        public static float HealthFill(EffigyState? effigy) =>
            effigy == null || effigy.MaxHealth <= SimScalar.Zero
                ? 0f
                : Mathf.Clamp01((float)(effigy.Health / effigy.MaxHealth));

        /// <summary>How many pips a health fill lights (a 1% health still shows its first).</summary>
        public static int PipsLit(float fill, int pips) =>
            fill <= 0f ? 0 : Mathf.Clamp(Mathf.CeilToInt((fill * pips) - 0.0001f), 1, pips);

        /// <summary>
        /// The effigy a summon pulse came from: the one of the pulse's
        /// owner standing at its position. Null where none does.
        /// </summary>
        public static EffigyState? PulseSource(SimWorld? world, EffectState? pulse)
        {
            if (world == null || pulse == null) return null;
            // The first match wins; position equality is exact, so a pulse only matches an effigy
            // standing at the very same point.
            foreach (var effigy in world.Effigies)
                if (effigy.OwnerId == pulse.OwnerId && effigy.Position.Equals(pulse.Position))
                    return effigy;
            return null;
        }

        /// <summary>
        /// Height over the melt: an eased fall from full height to the
        /// ground over <see cref="MeltSeconds"/>, then held there.
        /// </summary>
        public static float MeltHeight(float age)
        {
            var t = Mathf.Clamp01(age / MeltSeconds);
            // Ends at 0.04 rather than zero so the figure stays a visible puddle.
            return Mathf.Lerp(1f, 0.04f, Mathf.SmoothStep(0f, 1f, t));
        }

        /// <summary>How long the figure sinks to the ground.</summary>
        public const float MeltSeconds = 0.9f;

        /// <summary>How long a turn takes to arrive: quick, off a tap.</summary>
        public const float FaceSeconds = 0.15f;

        /// <summary>
        /// How long a just-fired yaw holds before the figure turns toward
        /// its target again.
        /// </summary>
        public const float ShotHoldSeconds = 0.2f;

        /// <summary>
        /// Whether the effigy orients its figure, gated on the same facet
        /// that lets it aim at all.
        /// </summary>
        public static bool Turns(SimWorld? world, EffigyState effigy) =>
            world != null && effigy != null
            && CastingSystem.Facet(world, effigy.OwnerId, FacetId.Sentinel)
                > SimScalar.Zero;

        /// <summary>
        /// The effigy's newest shot of the last tick: one of its owner's,
        /// spawned near it and not forked. null where it fired nothing.
        /// </summary>
        public static EffectState? FreshShot(SimWorld? world, EffigyState effigy)
        {
            if (world == null || effigy == null) return null;
            EffectState? found = null;
            // Compares squared distances, so the reach is squared once here.
            var reach = (float)Tuning.EffigyRadius + 1f;
            reach *= reach;
            for (var i = 0; i < world.Effects.Count; i++)
            {
                var e = world.Effects[i];
                if (!EffectLook.GrowsFromSpawn(e) || e.Forked || e.OwnerId != effigy.OwnerId)
                    continue;
                // Only shots started this tick or the one before count, so an older shot cannot
                // turn the figure again.
                if (world.Tick - e.StartTick > 1) continue;
                // Only a shot that was or is near the effigy counts.
                if ((float)(e.PreviousPosition - effigy.Position).LengthSquared > reach
                    && (float)(e.Position - effigy.Position).LengthSquared > reach)
                    continue;
                // The highest id wins, taken as the newest shot.
                if (found == null || e.Id > found.Id) found = e;
            }
            return found;
        }

        /// <summary>
        /// The angle of a direction's XZ part, in degrees around the up
        /// axis. fallback where the direction is flat.
        /// </summary>
        public static float YawOf(Vector3 direction, float fallback)
        {
            // Vertical motion is dropped so only turning around the up axis is measured.
            direction.y = 0f;
            return direction.sqrMagnitude < 1e-6f
                ? fallback
                : Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The yaw eased toward target at <see cref="FaceSeconds"/>' rate,
        /// the short way across the circle's seam.
        /// </summary>
        public static float TurnToward(float yaw, float target, float dt) =>
            Mathf.LerpAngle(yaw, target, 1f - Mathf.Exp(-Mathf.Max(0f, dt) / FaceSeconds));
    }
}
