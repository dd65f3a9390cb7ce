using System;
using System.Collections.Generic;
using System.Linq;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>
    /// The Cabinet, as pure state: which idea of a slot is on show, and what an
    /// idea costs to have. No widgets, so the mirror's arithmetic can be tested
    /// apart from the mirror that draws it.
    /// </summary>
    public static class WardrobeModel
    {
        /// <summary>
        /// Every idea of this slot on offer, starting from the plain one, which
        /// always stays available.
        /// </summary>
        public static IReadOnlyList<string> Choices(ClassId cls, CosmeticSlot slot)
        {
            // Slot 0 is always the plain idea, so a slot with nothing in its catalog still offers
            // one choice and the count is never zero.
            var choices = new List<string> { "" };   // the cabinet's empty hook
            choices.AddRange(CosmeticCatalog.For(cls, slot).Select(item => item.Id));
            return choices;
        }

        /// <summary>The next idea, wrapping either way.</summary>
        public static string Next(ClassId cls, CosmeticSlot slot, string displayed, int step)
        {
            var choices = Choices(cls, slot);
            int i = Index(choices, displayed);
            int n = choices.Count;
            // Adding n before the second modulo keeps a negative step in range: with 4 choices,
            // index 0 and step -1 give ((-1 % 4) + 4) % 4 = 3.
            return choices[((i + step) % n + n) % n];
        }

        /// <summary>
        /// How to win this idea, in the ledger's own words: the first
        /// achievement that rewards the idea is quoted, since that is what the
        /// player can act on. An idea no achievement rewards has no requirement.
        /// </summary>
        public static string Requirement(CosmeticDef item) =>
            AchievementCatalog.All.FirstOrDefault(a => a.Items.Contains(item.Id)) is { } achievement
                ? AchievementCatalog.Requirement(achievement)
                : "";

        /// <summary>
        /// An id not on offer, such as one no longer in the catalog, counts as the plain idea, so
        /// stepping from it starts at index 0.
        /// </summary>
        static int Index(IReadOnlyList<string> choices, string id)
        {
            for (int i = 0; i < choices.Count; i++)
                if (choices[i] == id) return i;
            return 0;
        }
    }
}
