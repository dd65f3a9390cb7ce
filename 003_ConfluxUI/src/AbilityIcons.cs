using System;
using UnityEngine;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>Sprite art of the abilities.</summary>
    public sealed class AbilityIcons : ScriptableObject
    {
        [SerializeField] private Entry[] _entries = Array.Empty<Entry>();
        [SerializeField] private Entry[] _facetOne = Array.Empty<Entry>();
        [SerializeField] private Entry[] _facetTwo = Array.Empty<Entry>();
        [SerializeField] private DraftFacetEntry[] _draftFacets = Array.Empty<DraftFacetEntry>();

        [Serializable]
        public struct DraftFacetEntry
        {
            public FacetId Facet;
            public Sprite Icon;
        }

        /// <summary>Four draft cards are unique facets rather than elements or abilities.</summary>
        public Sprite ForFacet(FacetId facet)
        {
            // A linear scan returning the first match, so with a duplicate facet the earlier entry
            // wins; with no match the result is null.
            foreach (DraftFacetEntry entry in _draftFacets)
                if (entry.Facet == facet)
                    return entry.Icon;
            return null;
        }

        /// <summary>An ability's icon for the given facet; falls back to the shared table.</summary>
        public Sprite For(AbilityId ability, int facet = 0)
            => Find(Facets(facet), ability).Icon ?? Find(_entries, ability).Icon;
        /// <summary>The large page image; falls back to the shared table.</summary>
        public Sprite Large(AbilityId ability, int facet = 0)
            => Find(Facets(facet), ability).Large ?? Find(_entries, ability).Large;
        /// <summary>
        /// Only Hold borrows art: fire shows the Primary icon, cold the Secondary and lightning the
        /// Utility; any other element, or any other ability, keeps its own id.
        /// </summary>
        public static AbilityId Art(AbilityId ability, Element element) => ability == AbilityId.Bolt
            ? element == Element.Fire ? AbilityId.Fireball
            : element == Element.Frost ? AbilityId.IceLance
            : element == Element.Storm ? AbilityId.ArcLightning
            : ability
            : ability;

        /// <summary>One item may have two different ability bodies (a fetch/summon shared by both its facets),
        /// so art can be supplied in two independent tables, otherwise the shared ability shows whichever
        /// facet was configured last.</summary>
        private Entry[] Facets(int facet) => facet == 2 ? _facetTwo : facet == 1 ? _facetOne : _entries;
        /// <summary>
        /// With no match this returns the default struct, whose Icon and Large are null, so the ??
        /// in For and Large falls through to the shared table.
        /// </summary>
        private static Entry Find(Entry[] entries, AbilityId ability)
        {
            // The first matching entry wins, so a duplicate ability later in a table is never
            // seen.
            foreach (Entry entry in entries) if (entry.Ability == ability) return entry;
            return default;
        }

        /// <summary>Each list is by AbilityId; an empty list falls back to the shared first table.</summary>
        public void Configure(Entry[] entries, Entry[] facetOne = null, Entry[] facetTwo = null,
                              DraftFacetEntry[] draftFacets = null)
        {
            // Null tables are stored as empty arrays so Find can loop without a null check.
            _entries = entries ?? Array.Empty<Entry>();
            _facetOne = facetOne ?? Array.Empty<Entry>();
            _facetTwo = facetTwo ?? Array.Empty<Entry>();
            _draftFacets = draftFacets ?? Array.Empty<DraftFacetEntry>();
        }

        [Serializable]
        public struct Entry
        {
            public AbilityId Ability;
            public Sprite Icon;
            /// <summary>The page's hero image.</summary>
            public Sprite Large;
        }
    }
}
