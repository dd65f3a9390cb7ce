using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Plays the burst a cast can end on: sparks counted by the cast's weight, and a short
    /// flash sized by it.
    /// </summary>
    public sealed class CastBursts : MonoBehaviour
    {
        [SerializeField]
        private ParticleSystem _sparks;

        [SerializeField]
        private ParticleSystem _flash;

        /// <param name="at">World position.</param>
        public void Play(Vector3 at, Color colour, CastWeight weight, float alpha)
        {
            // Alpha is clamped to 0..1, so out-of-range inputs cannot brighten or invert the
            // burst.
            colour.a *= Mathf.Clamp01(alpha);
            if (_sparks != null)
            {
                _sparks.Emit(
                    new ParticleSystem.EmitParams { position = at, startColor = colour, applyShapeToPosition = true },
                    FeedbackRules.CastSparks(weight));
            }
            if (_flash != null)
            {
                _flash.Emit(
                    new ParticleSystem.EmitParams { position = at, startColor = colour, startSize = FeedbackRules.CastFlashSize(weight), startLifetime = 0.12f },
                    1);
            }
        }
    }
}
