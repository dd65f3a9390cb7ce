using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Impact feedback at a point: a burst of coloured sparks, plus an elemental ring when asked for.</summary>
    public sealed class HitSparks : MonoBehaviour
    {
        /// <summary>
        /// Same value as the default count in Play and the lowest tier.
        /// </summary>
        public const int SparkCount = 10;

        /// <summary>Particle count per impact, by tier.</summary>
        public static readonly int[] CountByTier = { 10, 13, 16, 20 };

        /// <summary>
        /// Out-of-range tiers clamp to the ends: -1 gives 10 and 9 gives 20.
        /// </summary>
        public static int CountFor(int tier) => CountByTier[tier < 0 ? 0 : tier >= CountByTier.Length ? CountByTier.Length - 1 : tier];

        [SerializeField] ParticleSystem _sparks;
        [SerializeField] ParticleSystem _ring;

        /// <param name="ring">Whether the elemental ring is shown as well.</param>
        /// <param name="count">Sparks for this impact, usually from <see cref="CountFor"/>.</param>
        public void Play(Vector3 at, Color colour, bool ring, Color ringColour, int count = 10)
        {
            if (_sparks != null)
            {
                // applyShapeToPosition offsets each spark by the system's shape around the point,
                // rather than stacking them all on it.
                var emit = new ParticleSystem.EmitParams { position = at, startColor = colour, applyShapeToPosition = true };
                _sparks.Emit(emit, count);
            }
            // The ring is emitted as a single particle and only when asked for.
            if (ring && _ring != null)
            {
                var emit = new ParticleSystem.EmitParams { position = at, startColor = ringColour };
                _ring.Emit(emit, 1);
            }
        }
    }
}
