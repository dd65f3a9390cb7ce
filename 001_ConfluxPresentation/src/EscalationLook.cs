using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Escalation-ceremony visual rules. Flame orange and white-hot bound the only hues used:
    /// a ramp from the one to the other.
    /// </summary>
    public static class EscalationLook
    {
        public static readonly Color Flame = new Color(1f, 0.541f, 0.122f, 1f);
        public static readonly Color WhiteHot = new Color(1f, 0.984f, 0.91f, 1f);

        /// <summary>The six-step meter ramp from deep flame to white-hot.</summary>
        static readonly Color[] MeterRamp = {
            Flame,
            new Color(0.992f, 0.651f, 0.298f, 1f),
            new Color(0.980f, 0.749f, 0.451f, 1f),
            new Color(0.976f, 0.839f, 0.604f, 1f),
            new Color(0.980f, 0.918f, 0.757f, 1f),
            WhiteHot,
        };

        /// <summary>The meter's reading colour for a tier, clamped to the ramp.</summary>
        public static Color Meter(int tier) =>
            MeterRamp[Mathf.Clamp(tier, 0, MeterRamp.Length - 1)];

        /// <summary>What the ceremony draws to carry a tier: the meter's own colour. Tier 0 is
        /// <see cref="Flame"/> exactly; tier 5 and above is <see cref="WhiteHot"/> exactly.</summary>
        public static Color Glow(int tier) => Meter(tier);

        /// <summary>An element's own colour brought toward the tier's glow, keeping its alpha:
        /// tier 1 by 30%, tier 2 by 55%, higher tiers by 70%. Tier 0 returns the element untouched.</summary>
        public static Color Tint(Color element, int tier)
        {
            // This early return keeps tier 0, and any negative tier, exactly equal to the input,
            // alpha included.
            if (tier <= 0) return element;
            float alpha = element.a;
            var flame = Glow(tier);
            // Tier 1 blends 30%, tier 2 blends 55%, and tiers 3 and above blend 70%. Glow clamps
            // at the top of the ramp, so tier 9 uses WhiteHot at 70%.
            var c = Color.Lerp(element, flame, tier == 2 ? 0.55f : (tier == 1 ? 0.30f : 0.70f));
            // Lerp also blends alpha, so the element's own alpha is written back after it.
            c.a = alpha;
            return c;
        }
    }
}
