using System.Text;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.UI
{
    /// <summary>
    /// The reaction label's fixed rules, kept apart from the layer so the
    /// numbers can be checked on their own.
    ///
    /// Sizes: a callout lives 0.8 seconds; a Conflux callout lives 1.2 seconds
    /// at 1.2x. All start small, pop and settle.
    ///
    /// Colour: a reaction's name is split between the colours of the two
    /// elements it consumed; a Conflux callout cycles through the three
    /// elements. A callout starting within three metres of a recent one takes
    /// the next slot, so coinciding callouts do not stack.
    /// </summary>
    public static class ReactionLabelLook
    {
        public const float Lifetime = 0.8f;
        public const float ConfluxLifetime = 1.2f;
        public const float ConfluxScale = 1.2f;
        public const float PopSeconds = 0.07f;
        public const float SettleSeconds = 0.25f;
        public const float StartScale = 0.4f;

        public const float MaxTiltDegrees = 6f;
        public const float MaxDriftPixels = 28f;
        public const float SlotStepY = 38f;
        public const float SlotStepX = 46f;
        public const float SlotWindowSeconds = 0.3f;
        public const float SlotRadiusMetres = 3f;
        public const float CycleStepSeconds = 0.15f;

        public static float LifetimeOf(ReactedState state)
            => state == ReactedState.Conflux ? ConfluxLifetime : Lifetime;

        public static float SizeScaleOf(ReactedState state)
            => state == ReactedState.Conflux ? ConfluxScale : 1f;

        /// <summary>
        /// The two elements a settled reaction consumed, in recipe order.
        /// </summary>
        public static void Parents(ReactedState state, out Element first, out Element second)
        {
            switch (state)
            {
                case ReactedState.Plasma: first = Element.Fire; second = Element.Storm; break;
                case ReactedState.Steam: first = Element.Fire; second = Element.Frost; break;
                case ReactedState.Blizzard: first = Element.Frost; second = Element.Storm; break;
                default: first = Element.None; second = Element.None; break;
            }
        }

        public static Color ElementColour(Element element) => ElementPalette.ToneOf(element).Text;

        /// <summary>
        /// The colour of one source character when the state's parents are
        /// known: the first parent's colour covers the first half of its
        /// letters, the second parent's the rest.
        /// </summary>
        public static Color SplitColour(ReactedState state, int index, int count)
        {
            Parents(state, out var first, out var second);
            // Conflux and any state without a recipe use the single HUD colour instead of a split.
            if (first == Element.None) return HudModel.ReactionLabelColour(state);
            // (count + 1) / 2 gives the first parent the larger half. With 5 characters,
            // characters 0–2 take the first parent and 3–4 take the second.
            return ElementColour(index < (count + 1) / 2 ? first : second);
        }

        /// <summary>
        /// The Conflux callout's cadence: each source character takes the
        /// next element in turn, stepping CycleStepSeconds — a colour cycle
        /// over the fading word.
        /// </summary>
        public static Color ConfluxColour(int index, float age)
        {
            int step = Mathf.FloorToInt(age / CycleStepSeconds);
            // C# % can return a negative result, so 3 is added before the second modulo to keep
            // the index in 0..2. For example, index 0 at step 1 gives 2, which is Storm. Each step
            // shifts the colours one character along.
            return ElementColour(Cycle[((index - step) % 3 + 3) % 3]);
        }

        /// <summary>
        /// The callout as rich text: the existing source wording only, each
        /// character in its colour. Nothing is added in front of or behind
        /// the name.
        /// </summary>
        public static string Markup(ReactedState state, float age)
        {
            string text = HudModel.ReactionText(state);
            // The capacity allows for a colour tag of about 24 characters per source character.
            var markup = new StringBuilder(text.Length * 24);
            for (int i = 0; i < text.Length; i++)
            {
                var colour = state == ReactedState.Conflux
                    ? ConfluxColour(i, age) : SplitColour(state, i, text.Length);
                markup.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(colour))
                      .Append('>').Append(text[i]).Append("</color>");
            }
            return markup.ToString();
        }

        public static float Pop(float age)
        {
            // The pop rises with an ease-out toward the peak, then settles back to 1 with a
            // smoothstep between PopSeconds and SettleSeconds.
            float peak = Mathf.Min(1.5f, 1.2941177f);
            // Zero or negative ages return the start scale, so a fresh callout begins at 0.4.
            if (age <= 0f) return StartScale;
            if (age < PopSeconds)
            {
                float t = age / PopSeconds;
                return Mathf.Lerp(StartScale, peak, 1 - (1 - t) * (1 - t));
            }
            if (age < SettleSeconds)
            {
                float t = (age - PopSeconds) / (SettleSeconds - PopSeconds);
                return Mathf.Lerp(peak, 1f, t * t * (3 - 2 * t));
            }
            return 1f;
        }

        public static int Hash(Vec2 position, int subject, int other, int salt)
        {
            unchecked
            {
                // The offset basis and prime are the standard 32-bit FNV-1a constants. The two
                // shift-multiply rounds after them spread the low bits.
                uint h = 2166136261u;
                void Mix(uint value) { h ^= value; h *= 16777619u; }
                Mix((uint)Mathf.RoundToInt((float)(position.X * SimScalar.FromRaw(429496729600L))));
                Mix((uint)Mathf.RoundToInt((float)(position.Y * SimScalar.FromRaw(429496729600L))));
                Mix((uint)subject);
                Mix((uint)other);
                Mix((uint)salt);
                h ^= h >> 15;
                h *= 0x85ebca77u;
                h ^= h >> 13;
                // The sign bit is masked off, so the result is never negative.
                return (int)(h & 0x7fffffff);
            }
        }

        public static float Signed(int hash, int channel)
        {
            unchecked
            {
                uint h = (uint)hash * 0x9e3779b1u + (uint)channel * 40503u;
                h ^= h >> 16;
                h *= 0x85ebca77u;
                h ^= h >> 13;
                // The low 16 bits (0..65535) map onto -1..1. For example, 0 gives -1 and 65535
                // gives 1.
                return (h & 0xffff) / 32767.5f - 1f;
            }
        }

        public static float TiltDegrees(int hash) => Signed(hash, 1) * MaxTiltDegrees;

        public static float DriftPixels(int hash) => Signed(hash, 2) * MaxDriftPixels;

        /// <summary>
        /// Screen-pixel offset for a simultaneous-callout slot. Slot 0 is
        /// exact centre, so a lone callout is untouched. Later slots alternate
        /// right and left, each a step higher than the one before.
        /// </summary>
        public static Vector2 SlotOffset(int slot)
        {
            // Odd slots go right and even slots go left, and each slot rises by one more step.
            // Slot 1 gives (46, -38) and slot 2 gives (-46, -76).
            if (slot <= 0) return Vector2.zero;
            var side = slot % 2 == 1 ? SlotStepX : -SlotStepX;
            return new Vector2(side, -SlotStepY * slot);
        }

        static readonly Element[] Cycle = { Element.Fire, Element.Frost, Element.Storm };
    }
}
