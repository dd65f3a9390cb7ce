using System;
using System.Collections.Generic;
using Conflux.Presentation;
using UnityEngine;
using Conflux.Sim;

namespace Conflux.UI
{
    // When the ultimate fires, the name goes out letter by letter through the
    // element's palette: 55 ms a letter, a 120 ms
    // fade, then holding a further 1.2 s.
    public sealed class UltimateNameTiming
    {
        /// <summary>
        /// With n letters, the last starts fading in at (n-1)·0.055 s, fade-out starts at n·0.055 +
        /// 1.2 s, and the last letter is gone by 2n·0.055 + 1.2 + 0.12 - 0.055 s.
        /// </summary>
        public const float StepSeconds = 0.055f;
        public const float FadeSeconds = 0.12f;
        public const float HoldSeconds = 1.2f;

        /// <summary>
        /// Starts at negative infinity, so no moment counts as within a showing before the first
        /// Cast.
        /// </summary>
        float _start = float.NegativeInfinity;
        AbilityId _ability;
        string[] _letters = Array.Empty<string>();

        /// <summary>
        /// Shared by every instance and never cleared, with at most one entry per ability.
        /// </summary>
        static readonly Dictionary<AbilityId, string[]> LetterCache = new();

        public void Cast(AbilityId ultimate, float now)
        {
            _ability = ultimate;
            _start = now;
            _letters = LettersFor(ultimate);
        }

        public static float Duration(int letters) =>
            letters <= 0 ? 0f : letters * StepSeconds + HoldSeconds + (letters - 1) * StepSeconds + FadeSeconds;

        public bool Visible(float now)
        {
            var age = now - _start;
            return _letters.Length > 0 && age >= 0 && age < Duration(_letters.Length);
        }

        public IReadOnlyList<string> Letters => _letters;

        // One letter's presence, 0..1: the letters settle in order, the whole
        // lettering holds once the last is in, and fades letter by letter at the end.
        public float LetterAlpha(int index, float now)
        {
            var count = _letters.Length;
            if (index < 0 || index >= count) return 0f;
            var age = now - _start;
            // Letter i fades in over 0.12 s from i·0.055 s, so neighbouring letters overlap. The
            // fade-out is delayed by the same per-letter step, so every letter holds for the same
            // time.
            var on = Mathf.Clamp01((age - index * StepSeconds) / FadeSeconds);
            var off = Mathf.Clamp01((age - (count * StepSeconds + HoldSeconds + index * StepSeconds)) / FadeSeconds);
            return Mathf.Min(on, 1f - off);
        }

        // Its element's tone.
        public Color Colour => _ability == AbilityId.None
            ? UiPalette.Bone
            : ElementPalette.TextTone(AbilityCatalog.Get(_ability).Element, ReactedState.None);

        static string[] LettersFor(AbilityId ability)
        {
            // None has no letters, so Visible stays false for it.
            if (ability == AbilityId.None) return Array.Empty<string>();
            if (LetterCache.TryGetValue(ability, out var cached)) return cached;
            // The letters are the enum member's name in upper case, one string per character.
            var name = ability.ToString().ToUpperInvariant();
            var letters = new string[name.Length];
            for (var i = 0; i < name.Length; i++) letters[i] = name.Substring(i, 1);
            LetterCache[ability] = letters;
            return letters;
        }
    }
}
