using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // The presentation side of 'LEVEL_UP': the burst's look and how its events are counted.
    public static class LevelUpLook
    {
        // 'LevelUpBurst''s clip, in seconds.
        public const float Seconds = 1.1f;
        public const float RingSeconds = 0.75f;
        // Metres.
        public const float RingReach = 2.6f;
        public static Color Colour => UiPalette.Ember;
        public const float RingWidth = 0.5f;
        /// <summary>
        /// RingCoreWidth must stay a const expression, so it is written as a division.
        /// </summary>
        public const float RingCoreWidth = RingWidth / 3.125f; // 0.16
        public const float FlashSeconds = 0.45f;

        // Bigger for each level gained in the same simulation step, up to this many.
        public const int MaxLevels = 3;

        /// <summary>
        /// Example: 1 level gives 1.0, 2 give 1.3, and 3 or more give 1.6. Zero or negative counts
        /// are treated as 1.
        /// </summary>
        public static float Intensity(int levels) => 1f + 0.3f * (Mathf.Clamp(levels, 1, MaxLevels) - 1);

        // How many levels each player gained this step, counted from the events. The map is cleared each call.
        public static void Collect(IReadOnlyList<SimEvent> events, Dictionary<int, int> levels)
        {
            levels.Clear();
            for (var i = 0; i < events.Count; i++)
            {
                if (events[i].Type != SimEventType.LevelUp) continue;
                var player = events[i].Subject;
                // Several LevelUp events for one player in a step add up, and Intensity caps the
                // total.
                levels[player] = levels.TryGetValue(player, out var current) ? current + 1 : 1;
            }
        }
    }
}
