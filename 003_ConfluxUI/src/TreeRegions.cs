/*
 * Turns a skill node's tree area into a display region, then into colours and a style class name.
 * Of maps area to region one-to-one. PaletteOf redirects the six payoff regions to the region they
 * pay off. Ink resolves a region to its colour, and ClassOf names it for styling.
 */
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.UI
{
    public static class TreeRegions
    {
        /// <summary>The region a node belongs to, from its tree area.</summary>
        public static TreeRegion Of(SkillNode node)
        {
            // Goes through the area overload, so a node and its bare area always land in the same
            // region.
            return Of(node.Area);
        }

        public static TreeRegion Of(TreeArea area)
        {
            switch (area)
            {
                case TreeArea.Fire: return TreeRegion.Fire;
                case TreeArea.Frost: return TreeRegion.Frost;
                case TreeArea.Storm: return TreeRegion.Storm;
                case TreeArea.Projectile: return TreeRegion.Projectile;
                case TreeArea.Zone: return TreeRegion.Zone;
                case TreeArea.Burst: return TreeRegion.Burst;
                case TreeArea.Sustained: return TreeRegion.Sustained;
                case TreeArea.Survival: return TreeRegion.Survival;
                case TreeArea.Mobility: return TreeRegion.Mobility;
                case TreeArea.Steam: return TreeRegion.Steam;
                case TreeArea.Blizzard: return TreeRegion.Blizzard;
                case TreeArea.Plasma: return TreeRegion.Plasma;
                case TreeArea.Burn: return TreeRegion.Burn;
                case TreeArea.Chill: return TreeRegion.Chill;
                case TreeArea.Shock: return TreeRegion.Shock;
                case TreeArea.Blind: return TreeRegion.Blind;
                case TreeArea.Brittle: return TreeRegion.Brittle;
                case TreeArea.Volatile: return TreeRegion.Volatile;
                // Any area not listed above, including any added to TreeArea later, falls back to
                // Arcane rather than throwing.
                default: return TreeRegion.Arcane;
            }
        }

        /// <summary>
        /// The region a node's colours come from. A payoff node takes the colours of the region it
        /// pays off, while every other region colours as itself.
        /// </summary>
        internal static TreeRegion PaletteOf(SkillNode node)
        {
            // Takes the node's own region, then swaps each payoff region for its source. For
            // example, a Burn node colours as Fire, so Ink(PaletteOf(node)) gives Fire's element
            // ink, not BurnInk. Only Ink(Of(node)) reaches the payoff inks further down.
            switch (Of(node))
            {
                case TreeRegion.Burn: return TreeRegion.Fire;
                case TreeRegion.Chill: return TreeRegion.Frost;
                case TreeRegion.Shock: return TreeRegion.Storm;
                case TreeRegion.Blind: return TreeRegion.Steam;
                case TreeRegion.Brittle: return TreeRegion.Blizzard;
                case TreeRegion.Volatile: return TreeRegion.Plasma;
                default: return Of(node);
            }
        }

        public static Color Ink(TreeRegion region)
        {
            switch (region)
            {
                // Element and reaction regions take their colours from ElementPalette, so the tree
                // matches in-world element colours. The other regions use fixed UiPalette inks.
                case TreeRegion.Fire: return ElementPalette.Ink(Element.Fire);
                case TreeRegion.Frost: return ElementPalette.Ink(Element.Frost);
                case TreeRegion.Storm: return ElementPalette.Ink(Element.Storm);
                case TreeRegion.Blizzard: return ElementPalette.Ink(ReactedState.Blizzard);
                case TreeRegion.Plasma: return ElementPalette.Ink(ReactedState.Plasma);
                case TreeRegion.Steam: return ElementPalette.Ink(ReactedState.Steam);
                case TreeRegion.Projectile: return UiPalette.ProjectileInk;
                case TreeRegion.Zone: return UiPalette.ZoneInk;
                case TreeRegion.Burst: return UiPalette.BurstInk;
                case TreeRegion.Sustained: return UiPalette.SustainedInk;
                case TreeRegion.Survival: return UiPalette.SurvivalInk;
                case TreeRegion.Mobility: return UiPalette.MobilityInk;
                case TreeRegion.Burn: return UiPalette.BurnInk;
                case TreeRegion.Chill: return UiPalette.ChillInk;
                case TreeRegion.Shock: return UiPalette.ShockInk;
                case TreeRegion.Blind: return UiPalette.BlindInk;
                case TreeRegion.Brittle: return UiPalette.BrittleInk;
                case TreeRegion.Volatile: return UiPalette.VolatileInk;
                // Arcane, and any region not listed, uses the shared arcane colour.
                default: return UiPalette.Arcane;
            }
        }

        public static string ClassOf(TreeRegion region)
        {
            // The enum member name is lower-cased with the invariant culture, so the class name
            // does not depend on the user's locale. For example, TreeRegion.Fire gives
            // "node--fire".
            return "node--" + region.ToString().ToLowerInvariant();
        }
    }
}
