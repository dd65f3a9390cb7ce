using System;

namespace Conflux.Sim
{
    /// <summary>One offered draft choice.</summary>
    public readonly struct Card
    {
        public readonly CardKind Kind;

        public readonly AbilityId Ability;

        public readonly FacetId Facet;

        /// <summary>
        /// The tier an upgrade card reads (1 to <see cref="Tuning.FacetMaxTier"/>); for a
        /// gold card, the gold it pays. Unused for a new spell.
        /// </summary>
        public readonly int Tier;

        /// <summary>An empty slot in a hand: nothing to show and nothing to take.</summary>
        public static readonly Card None;

        public Card(CardKind kind, AbilityId ability, FacetId facet, int tier)
        {
            Kind = kind;
            Ability = ability;
            Facet = facet;
            Tier = tier;
        }

        public override string ToString()
        {
            // Only for display; nothing parses this back.
            return String.Format("{0} {1} {2} {3}", Kind, Ability, Facet, Tier);
        }
    }
}
