using UnityEngine;

namespace Conflux.Characters
{
    /// Impact trauma that decays on its own clock.
    public sealed class CameraShake
    {
        /// <summary>
        /// Full trauma of 1 decays to zero in 0.625 seconds.
        /// </summary>
        public const float DecayPerSecond = 1.6f;
        /// Shake is camera local, so this is world units perpendicular to the view.
        public const float MaxOffset = 0.4f;
        /// Roll about the view axis only.
        public const float MaxRollDegrees = 1.2f;
        public const float Frequency = 18f;

        public float Trauma { get; private set; }

        /// Squared so a 0.3 impact is felt but never wrecks aim.
        public float Intensity => Trauma * Trauma;

        public void Add(float amount)
        {
            // Non-positive amounts are ignored, and trauma is capped at 1.
            if (amount > 0f) Trauma = Mathf.Min(1f, Trauma + amount);
        }

        public void Step(float deltaTime)
        {
            Trauma = Mathf.Max(0f, Trauma - DecayPerSecond * deltaTime);
        }

        public Vector2 Offset(float time)
        {
            // At trauma 0.5, intensity is 0.25 and offset peaks at 0.1 units.
            var amplitude = Intensity * MaxOffset;
            if (amplitude <= 0f) return Vector2.zero;
            return new Vector2(Noise(time, 0), Noise(time, 1)) * amplitude;
        }

        public float Roll(float time)
        {
            var amplitude = Intensity * MaxRollDegrees;
            if (amplitude <= 0f) return 0f;
            return Noise(time, 2) * amplitude;
        }

        static float Noise(float time, int channel)
        {
            // Each channel samples its own Perlin row, so x, y and roll move independently;
            // remapped from 0..1 to -1..1.
            return Mathf.Clamp(Mathf.PerlinNoise(channel * 31.7f + 0.5f, time * Frequency) * 2f - 1f, -1f, 1f);
        }
    }
}
