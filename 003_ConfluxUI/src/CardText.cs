using System;
using System.Globalization;
using System.Text;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>
    /// What a choice card says, as data. Kept out of the panel so the copy can be
    /// asserted, and so facet names never leak enum syntax.
    /// </summary>
    public static class CardText
    {
        /// <summary>
        /// Unknown kinds, Renown, Mend and Might all read as a boon, so a new kind needs no case
        /// here unless it wants its own tag.
        /// </summary>
        public static string Tag(Card card) => card.Kind switch
        {
            CardKind.NewAbility => "New ability",
            CardKind.NewFacet => "New facet",
            CardKind.TierUp => "Facet upgrade",
            _ => "Boon",
        };

        /// <summary>
        /// Unlisted kinds give an empty name rather than the enum's identifier.
        /// </summary>
        public static string Name(Card card) => card.Kind switch
        {
            CardKind.NewAbility => BuildText.AbilityName(card.Ability),
            CardKind.NewFacet or CardKind.TierUp => FacetName(card.Facet),
            CardKind.Gold => "Gold",
            CardKind.Heal => "Mend",
            CardKind.Might => "Might",
            _ => string.Empty,
        };

        /// <summary>
        /// A missing member or an unknown class falls back to Neutral, so the description can still
        /// be built with no owner.
        /// </summary>
        static Element ClassElement(RunPlayer member)
            => member != null ? ClassCatalog.Get(member.Class)?.Element ?? Element.None : Element.None;

        /// <summary>
        /// The card's promise, read against the owning member's sheet.
        /// </summary>
        public static string Description(RunPlayer member, Card card)
        {
            // Invariant culture keeps the numbers free of locale separators, so the copy reads the
            // same and can be asserted on any machine.
            var inv = CultureInfo.InvariantCulture;
            switch (card.Kind)
            {
                // An ability card IS the ability at tier I.
                case CardKind.NewAbility: return SkillText.Ability(card.Ability, member?.Sheet, -1, Element.None).Text;
                // A new facet reads at its first level, in the member's element.
                case CardKind.NewFacet: return SkillText.Facet(card.Facet, card.Tier, member?.Sheet, -1, 0, ClassElement(member)).Text;
                // A facet upgrade shows the level it rises from.
                case CardKind.TierUp: return SkillText.Facet(card.Facet, card.Tier, member?.Sheet, -1, card.Tier - 1, ClassElement(member)).Text;
                // For a gold card the tier field carries the gold amount, not a tier.
                case CardKind.Gold: return "Gain " + card.Tier.ToString(inv) + " gold.";
                case CardKind.Heal: return "Restore " + Percent(Tuning.CardHealFraction) + " of your max health.";
                case CardKind.Might: return "+" + Percent(Tuning.MightPerStack) + " damage for the rest of the run.";
                default: return string.Empty;
            }
        }

        public static bool IsFacet(Card card) => card.Kind is CardKind.NewFacet or CardKind.TierUp;

        /// <summary>
        /// The ability a facet card belongs to, so the tile can name it
        /// at the top. Empty for other cards.
        /// </summary>
        public static string Overline(Card card)
            => !IsFacet(card) ? string.Empty : BuildText.AbilityName(card.Ability);

        /// <summary>
        /// The two slots beside a facet card. An upgrade names which slot rises;
        /// a fresh facet is shown in the ability's first empty slot.
        /// </summary>
        public static FacetSlot[] Slots(RunPlayer member, Card card)
        {
            // Non-facet cards have no slots; the empty array is shared, so callers must not write
            // to it.
            if (!IsFacet(card)) return Array.Empty<FacetSlot>();
            var slots = new FacetSlot[2];
            // Each ability owns two facet slots, at position * 2 and position * 2 + 1. A member
            // without the ability gives -1, and then both slots read as empty.
            var position = member != null ? Kits.Position(member, card.Ability) : -1;
            var gaining = false;
            for (var i = 0; i < slots.Length; i++)
            {
                var index = position * 2 + i;
                var held = position >= 0 ? member.Facets[index] : FacetId.None;
                // Only the first slot holding the upgraded facet is marked as rising; the flag
                // keeps a duplicate from being marked twice.
                if (card.Kind == CardKind.TierUp && held == card.Facet && !gaining)
                {
                    // The slot shows the step up, so an upgrade card at tier 3 reads "tier 2 →
                    // tier 3".
                    slots[i] = new FacetSlot(FacetName(held) + " " + BuildText.TierName(card.Tier - 1) + " → " + BuildText.TierName(card.Tier), SlotState.Gaining);
                    gaining = true;
                }
                else if (held != FacetId.None)
                {
                    slots[i] = new FacetSlot(FacetName(held) + " " + BuildText.TierName(member.FacetTiers[index]), SlotState.Held);
                }
                else if (card.Kind == CardKind.NewFacet && !gaining)
                {
                    // A fresh facet fills the first empty slot only; any later empty slot stays
                    // "Empty".
                    slots[i] = new FacetSlot(FacetName(card.Facet) + " " + BuildText.TierName(card.Tier), SlotState.Gaining);
                    gaining = true;
                }
                else
                {
                    slots[i] = new FacetSlot("Empty", SlotState.Empty);
                }
            }
            return slots;
        }
        public readonly struct FacetSlot
        {
            public readonly string Text;
            public readonly SlotState State;
            public FacetSlot(string text, SlotState state) { Text = text; State = state; }
        }

        public enum SlotState { Empty, Held, Gaining }

        // Facet values are CamelCase identifiers; the player-facing name splits
        // them into words.
        public static string FacetName(FacetId facet)
        {
            // This name has a lowercase word inside it, which the capital-letter split below
            // cannot produce.
            if (facet == FacetId.EyeOfTheStorm) return "Eye of the Storm";
            var raw = facet.ToString();
            var builder = new StringBuilder(raw.Length + 4);
            for (var i = 0; i < raw.Length; i++)
            {
                // A space goes before each capital after the first, so "ChainSpark" becomes "Chain
                // Spark". A run of capitals is split letter by letter.
                if (i > 0 && char.IsUpper(raw[i])) builder.Append(' ');
                builder.Append(raw[i]);
            }
            return builder.ToString();
        }

        static string Percent(SimScalar fraction)
            => ((int)Math.Round((float)fraction * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
    }
}
