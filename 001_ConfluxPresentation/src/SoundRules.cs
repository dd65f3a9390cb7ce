using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The arithmetic every cue voice shares, for the game and the card preview alike: decibels to
    /// linear gain, where a placed sound sits in the mix, which of a frame's calls on one key is
    /// heard, the countdown's counts, the revive loop's rise and the variant picked per play.
    /// </summary>
    public static class SoundRules
    {
        /// <summary>At or below this a level is silence.</summary>
        public const float SilenceDb = -80f;

        /// <summary>Ground distance, in metres, up to which a placed sound keeps its full level.</summary>
        public const float FadeStart = 6f;

        /// <summary>Ground distance at which a placed sound reaches <see cref="FadeFloorDb"/>.</summary>
        public const float FadeEnd = 30f;

        public const float FadeFloorDb = -18f;

        /// <summary>A shared room sound pans this share of a spell's width.</summary>
        public const float SharedWidth = 0.6f;

        /// <summary>Another player's spell sits this far under the local player's own.</summary>
        public const float OthersSpellDb = -4f;

        public static float ToLinear(float db) => db <= SilenceDb ? 0f : Mathf.Pow(10f, db / 20f);

        /// <summary>
        /// The mix of a sound placed at a viewport x (0 left edge, 1 right edge) and a ground
        /// distance from the listener. Centred sounds take neither.
        /// </summary>
        public static Mix For(CueMix mix, int ownerId, int localPlayerId, float screenX, float distance)
        {
            if (mix == CueMix.Centred) return new Mix(0f, 0f);
            float pan = Mathf.Clamp((screenX - 0.5f) * 2f, -1f, 1f);
            float gain = FadeFloorDb * Mathf.Clamp01((distance - FadeStart) / (FadeEnd - FadeStart));
            if (mix == CueMix.Shared) return new Mix(gain, pan * SharedWidth);
            // Enemies and the room own no player id; only another player's spell steps back.
            if (ownerId != 0 && ownerId != localPlayerId) gain += OthersSpellDb;
            return new Mix(gain, pan);
        }

        /// <summary>
        /// Thins a frame to one call per key and start: of the calls that would start the same
        /// key at the same moment, the local player's own is kept, else the nearest. The kept call
        /// takes the place of the first one, so the frame's order holds.
        /// </summary>
        public static void OnePerKey(List<CueCall> calls, Func<CueCall, float> distance, int localPlayerId)
        {
            for (int i = 0; i < calls.Count; i++)
            {
                var kept = calls[i];
                for (int j = calls.Count - 1; j > i; j--)
                {
                    var other = calls[j];
                    if (other.Key != kept.Key || other.Delay != kept.Delay || other.AlignEnd != kept.AlignEnd) continue;
                    if (Better(other, kept, distance, localPlayerId)) kept = other;
                    calls.RemoveAt(j);
                }
                calls[i] = kept;
            }
        }

        private static bool Better(CueCall call, CueCall than, Func<CueCall, float> distance, int localPlayerId)
        {
            bool mine = localPlayerId != 0 && call.Owner == localPlayerId;
            bool theirs = localPlayerId != 0 && than.Owner == localPlayerId;
            if (mine != theirs) return mine;
            return distance(call) < distance(than);
        }

        /// <summary>
        /// Whether a new whole second of a countdown to <paramref name="endTick"/> has begun since
        /// <paramref name="shown"/>, which it then holds; no countdown resets it to -1.
        /// </summary>
        public static bool CountdownTicks(int endTick, int tick, ref int shown)
        {
            if (endTick <= 0 || tick >= endTick)
            {
                shown = -1;
                return false;
            }
            int count = (endTick - tick + Tuning.TicksPerSecond - 1) / Tuning.TicksPerSecond;
            if (count == shown) return false;
            shown = count;
            return true;
        }

        /// <summary>The revive loop climbs in pitch as the revive fills (progress 0 to 1).</summary>
        public static float ReviveLoopPitch(float progress) => Mathf.Lerp(0.9f, 1.2f, Mathf.Clamp01(progress));

        /// <summary>The revive loop swells from a murmur to full level as the revive fills.</summary>
        public static float ReviveLoopGainDb(float progress) => Mathf.Lerp(-9f, 0f, Mathf.Clamp01(progress));

        /// <summary>Picks a key's variant at random, never the one it picked last for that key.</summary>
        public sealed class VariantPicker
        {
            private readonly Dictionary<string, int> _last = new Dictionary<string, int>();
            private readonly System.Random _random = new System.Random();

            public int Pick(string key, int count)
            {
                if (count <= 1) return 0;
                bool had = _last.TryGetValue(key, out int last) && last < count;
                int pick = _random.Next(had ? count - 1 : count);
                if (had && pick >= last) pick++;
                _last[key] = pick;
                return pick;
            }
        }
    }
}
