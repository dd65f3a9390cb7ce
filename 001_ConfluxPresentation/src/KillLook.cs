using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // How a felled enemy breaks up, and how the killing element flavours the burst itself.
    public static class KillLook
    {
        public const float SquashSeconds = 0.2f;
        public const float CorpseSeconds = 1f;
        public const float EliteFallSeconds = 0.77f;
        public const float EliteBreakStartShare = 0.7f;
        public const float EliteBreakSeconds = 0.35f;
        public const int PiecesPerFrame = 60;
        public const int MinPieces = 3;
        // The body the same instant: a squash into the ground, with the life each piece flies for.
        public const float SquashHeight = 0.6f;
        public const float SquashWidth = 1.1f;
        public const float PieceLifeMin = 0.55f;
        public const float PieceLifeMax = 0.85f;
        public const float ShrinkShare = 0.4f;

        // A reaction wins over the element; without either the kill is neutral.
        public static KillFlavour Flavour(Element element, ReactedState reaction)
        {
            // The reaction is checked first so that it overrides the element.
            switch (reaction)
            {
                case ReactedState.Plasma: return KillFlavour.Plasma;
                case ReactedState.Steam: return KillFlavour.Steam;
                case ReactedState.Blizzard: return KillFlavour.Blizzard;
                case ReactedState.Conflux: return KillFlavour.Conflux;
            }
            switch (element)
            {
                case Element.Fire: return KillFlavour.Ash;
                case Element.Frost: return KillFlavour.Shatter;
                case Element.Storm: return KillFlavour.Sparks;
            }
            return KillFlavour.Neutral;
        }

        // The death layer cue by the killing element; other elements draw nothing.
        public static string DeathLayerCue(Element element, ReactedState reaction)
        {
            // Only the element is consulted here. The reaction does not change the cue, unlike in
            // Flavour.
            switch (element)
            {
                case Element.Fire: return "death.ash";
                case Element.Frost: return "death.shatter";
                case Element.Storm: return "death.sparks";
                default: return null;
            }
        }

        // How many pieces come out of a body, by the enemy's kind.
        public static int PiecesFor(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Runner: return 10;
                case EnemyKind.Shielder: return 6;
                case EnemyKind.Bruiser:
                case EnemyKind.Charger: return 12;
                case EnemyKind.Bombardier:
                case EnemyKind.SmallRunner:
                case EnemyKind.Mender:
                    return 20;
            }
            // Kinds not listed fall back to the Normal count.
            return 10;
        }

        // Scaled fairly down the line once a frame's deaths exceed the budget, but never below MinPieces.
        public static void PiecesFor(System.Collections.Generic.IReadOnlyList<EnemyKind> deaths, int[] into)
        {
            var total = 0;
            // The budget test needs the whole frame's total before any single share can be set.
            for (var i = 0; i < deaths.Count; i++) total += PiecesFor(deaths[i]);
            for (var i = 0; i < deaths.Count; i++)
            {
                var full = PiecesFor(deaths[i]);
                // Example: three Swarm deaths at 20 each give a total of 60, within budget, so
                // each keeps 20. Four give 80, so each gets 20 * 60 / 80 = 15. Integer division
                // rounds down, and the MinPieces floor can push the sum slightly over
                // PiecesPerFrame.
                into[i] = total <= PiecesPerFrame ? full : Mathf.Max(MinPieces, full * PiecesPerFrame / total);
            }
        }
    }

    // A brief ground light at a kill, tinted by the killed element and sized by the streak's tier. Lights come from a
    // small pool, are raised at least 'GapSeconds' apart, and each fades over 'DecaySeconds'.
    public sealed class KillPulse : MonoBehaviour
    {
        public const int PoolSize = 2;
        // The light's whole life.
        public const float DecaySeconds = 0.15f;
        // The minimum between two lights' ignition. A pulse inside the gap is refused, not waited for.
        public const float GapSeconds = 0.08f;
        private const float Height = 0.1f;
        // Full strength's peak intensity — the tier's intensity times this.
        public const float Gain = 5f;
        // The peak light by tier (and 0 draws nothing).
        private static readonly float[] Intensity = { 0f, 1.2f, 1.7f, 2.2f };
        /// <summary>
        /// Index 0 is never read, because tiers below 1 return early.
        /// </summary>
        private static readonly float[] Range = { 0, 1.5f, 1.5f, 1.5f };

        private readonly Light[] _lights = new Light[PoolSize];
        private readonly float[] _start = new float[PoolSize]; // the clock reading each light was raised at
        private readonly float[] _peak = new float[PoolSize]; // each light's peak, with the preference folded in
        private float _lastStart = float.NegativeInfinity;

        // The clock the pool runs by, settable for tests.
        public System.Func<float> Clock = () => Time.time;

        // The flash-intensity preference, scaling the light and only the light.
        public System.Func<float> FlashScale = () => Preferences.FlashScale;

        // 'tier' is the streak's own tier, capped to the table here.
        public void Pulse(Vector3 at, Color element, int tier, float alpha = 1f)
        {
            if (tier < 1) return;
            tier = Mathf.Min(tier, Intensity.Length - 1);
            var scale = FlashScale() * alpha;
            var now = Clock();
            // The gap is measured from the last ignition in the whole pool, not per light. A zero
            // preference or alpha draws nothing and leaves the gap unused.
            if (scale <= 0f || now - _lastStart < GapSeconds) return;

            // A free light first, else the longest-lit one.
            var pick = 0;
            // Lights are created lazily on first use. The loop stops at the first disabled light,
            // so later slots may still be null until needed.
            for (var i = 0; i < PoolSize; i++)
            {
                if (_lights[i] == null) _lights[i] = NewLight(i);
                if (!_lights[i].enabled) { pick = i; break; }
                // With every light lit, the oldest start is reused.
                if (_start[i] < _start[pick]) pick = i;
            }
            // _lastStart is set only after a pulse actually lights, so refused pulses never push
            // the gap back.
            _lastStart = now;
            _start[pick] = now;
            // The peak is stored so that Advance fades from it, rather than from the light's
            // current intensity.
            _peak[pick] = Intensity[tier] * Gain * scale;

            var light = _lights[pick];
            light.transform.position = at + Vector3.up * Height;
            light.color = EscalationLook.Tint(element, tier);
            light.range = Range[tier];
            light.intensity = _peak[pick];
            light.enabled = true;
        }

        private Light NewLight(int index)
        {
            var lightObject = new GameObject("KillPulseLight" + index);
            lightObject.transform.SetParent(transform, false);
            var made = lightObject.AddComponent<Light>();
            made.type = LightType.Point;
            made.shadows = LightShadows.None;
            made.enabled = false;
            return made;
        }

        // Every light, every frame: their lives run together, so each fades on its own.
        private void Update()
        {
            Advance(Clock());
        }

        // Split out of 'Update' so a test can step time through the edges.
        public void Advance(float now)
        {
            for (var i = 0; i < PoolSize; i++)
            {
                var light = _lights[i];
                if (light == null || !light.enabled) continue;

                // Life falls linearly from 1 to 0 over DecaySeconds. Example: 0.075 s after
                // ignition, life is 0.5.
                var life = 1f - (now - _start[i]) / DecaySeconds;
                // At or after the end the light is switched off, which also marks it free for
                // Pulse.
                if (life <= 0f) { light.enabled = false; continue; }
                light.intensity = _peak[i] * life;
            }
        }
    }
}
