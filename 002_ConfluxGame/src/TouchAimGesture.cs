using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>
    /// One touch's grip on the aim stick, for as long as it lasts.
    /// Pure decisions, so the states are testable without a GameObject.
    /// </summary>
    public sealed class TouchAimGesture
    {
        Vec2 _direction;
        bool _anchored;
        Vec2 _placedAnchor;

        /// <summary>Whether the thumb has taken the aim off the target yet.</summary>
        public bool Manual { get; private set; }

        /// <summary>
        /// What this frame aims at. <paramref name="offset"/> is the thumb's
        /// movement since the gesture began.
        /// </summary>
        public Vec2 Update(
            Vec2 assisted, Vec2 offset, bool dragged, Vec2 caster,
            AbilityDef ability, float deltaSeconds = 0f)
        {
            // Where the crosshair first rested, kept relative to the caster.
            if (!_anchored)
            {
                // Stored relative to the caster so the anchor follows the caster as it moves
                // during the gesture.
                _placedAnchor = assisted - caster;
                _anchored = true;
            }

            // Non-short-circuit & is equivalent here; manual mode begins on the first drag and
            // never returns to assisted for this gesture.
            if (!Manual & dragged)
            {
                // Seeding the direction from the assisted point keeps the first manual frame aimed
                // where the assist was until the thumb's offset takes over.
                _direction = (assisted - caster).Normalized();
                Manual = true;
            }

            if (!Manual) return assisted;

            // A self burst is centred, not aimed, so there is nothing to steer.
            if (TouchTargeting.SelfCentred(ability)) return caster;

            // A zero offset keeps the previous heading instead of resetting it.
            if (offset != Vec2.Zero) _direction = offset.Normalized();
            if (TouchTargeting.Directional(ability))
                return TouchTargeting.Along(caster, _direction, ability);

            // Otherwise the thumb moves the crosshair from where it first
            // rested, kept within reach.
            return TouchTargeting.ClampAim(
                caster, ability, caster + _placedAnchor + offset);
        }
    }
}
