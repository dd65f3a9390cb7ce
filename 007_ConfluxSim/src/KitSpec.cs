/*
 * KitSpec holds a build as ordered entries, each an ability with parallel facet and tier lists,
 * plus an ultimate and its variant. KitString reads and writes that build as text. A kit is built
 * from a live player (Of), from another kit with one draft card taken (With), or from parsed text
 * (TryParse). It is consumed by Actions, which replays it as player commands, by LevelFor, and by
 * Format. Of, TryParse and a new Bolt entry in With all place the Bolt entry first, and they keep
 * a Bolt entry only when it carries facets.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Conflux.Sim
{
    /// <summary>
    /// A player's build in the practice picker: the spells with their facets and tiers, the
    /// ultimate and its variant.
    /// </summary>
    public sealed class KitSpec
    {
        /// <summary>
        /// Facets and Tiers are parallel: Tiers[j] is the tier of Facets[j]. Code that fills the
        /// internal lists must add to both together, because Actions, With and Format index them in
        /// step.
        /// </summary>
        public sealed class Entry
        {
            public AbilityId Ability { get; }

            public IReadOnlyList<FacetId> Facets => _facets;

            public IReadOnlyList<int> Tiers => _tiers;

            internal readonly List<FacetId> _facets = new List<FacetId>();

            internal readonly List<int> _tiers = new List<int>();

            internal Entry(AbilityId ability)
            {
                Ability = ability;
            }
        }

        public IReadOnlyList<Entry> Entries => _entries;

        public AbilityId Ultimate { get; internal set; }

        /// <summary>
        /// Zero means no variant; Actions and Format then leave the variant out.
        /// </summary>
        public int UltimateFacet { get; internal set; }

        private readonly List<Entry> _entries = new List<Entry>();

        internal KitSpec()
        {
        }

        /// <summary>
        /// Each read builds a new instance, so no caller shares an empty kit that another has
        /// changed.
        /// </summary>
        public static KitSpec Empty => new KitSpec();

        internal void Add(Entry entry)
        {
            _entries.Add(entry);
        }

        /// <summary>
        /// TryParse uses this so that a Bolt entry goes ahead of spells parsed before it.
        /// </summary>
        internal void AddFirst(Entry entry)
        {
            _entries.Insert(0, entry);
        }

        /// <summary>The level that spends exactly these cards and points.</summary>
        public int Level => LevelFor(0);

        /// <summary>
        /// The level that spends these cards and points: one per spell besides the Bolt and
        /// one per facet tier, or <paramref name="treeNodes"/> when that is more.
        /// </summary>
        public int LevelFor(int treeNodes)
        {
            // Counts one point per non-Bolt spell and adds every facet tier, Bolt facets included.
            int spend = 0;
            foreach (Entry entry in _entries)
            {
                if (entry.Ability != AbilityId.Bolt)
                {
                    spend++;
                }
                foreach (int tier in entry._tiers)
                {
                    spend += tier;
                }
            }
            // Two levels per point on top of level 1. For example, a Bolt with one tier-2 facet
            // and two spells with one tier-1 facet each give spend = 2 + 2 + 2 = 6, so level 13;
            // with treeNodes 8 the result is 17. An empty kit gives 1.
            return 1 + 2 * (spend > treeNodes ? spend : treeNodes);
        }

        /// <summary>
        /// The actions that build this kit: each spell besides the Bolt, its facets with their
        /// tiers, then the ultimate and its variant.
        /// </summary>
        public List<PlayerAction> Actions()
        {
            List<PlayerAction> actions = new List<PlayerAction>();
            foreach (Entry entry in _entries)
            {
                if (entry.Ability != AbilityId.Bolt)
                {
                    // Kits.AbilityAt always reports the Bolt at position 0, so it gets no add
                    // command; every other spell is added with tier 1 and no facet.
                    actions.Add(PlayerAction.SetKit(entry.Ability, FacetId.None, 1));
                }
                for (int j = 0; j < entry._facets.Count; j++)
                {
                    // Facet commands come right after their spell's add, so the spell is in the
                    // book before its sockets are set.
                    actions.Add(PlayerAction.SetKit(entry.Ability, entry._facets[j], entry._tiers[j]));
                }
            }
            if (Ultimate != AbilityId.None)
            {
                actions.Add(PlayerAction.ChooseUltimate(Ultimate));
            }
            // A variant is only sent after its ultimate, and never when the kit has none.
            if (Ultimate != AbilityId.None && UltimateFacet != 0)
            {
                actions.Add(PlayerAction.ChooseUltimateFacet(UltimateFacet));
            }
            return actions;
        }

        /// <summary>
        /// This kit with a draft card taken: a new spell joins while there is room, and a
        /// facet card sets its facet's tier or fills a free socket.
        /// </summary>
        public KitSpec With(in Card card)
        {
            // Builds a new kit and copies every entry's lists, so the receiver stays unchanged.
            KitSpec kit = new KitSpec { Ultimate = Ultimate, UltimateFacet = UltimateFacet };
            Entry merged = null;
            int chosen = 0;
            foreach (Entry entry in _entries)
            {
                Entry copy = new Entry(entry.Ability);
                copy._facets.AddRange(entry._facets);
                copy._tiers.AddRange(entry._tiers);
                kit.Add(copy);
                if (entry.Ability == card.Ability)
                {
                    merged = copy;
                }
                // chosen counts the spells that take book room; the Bolt never does.
                if (entry.Ability != AbilityId.Bolt)
                {
                    chosen++;
                }
            }
            switch (card.Kind)
            {
                case CardKind.NewAbility:
                    // A card for a spell the kit already has, for the Bolt, or one that arrives
                    // when chosen has reached Tuning.MaxAbilities, leaves the kit as copied.
                    if (merged == null && card.Ability != AbilityId.Bolt && chosen < Tuning.MaxAbilities)
                    {
                        kit.Add(new Entry(card.Ability));
                    }
                    break;
                case CardKind.NewFacet:
                case CardKind.TierUp:
                    // Of drops a Bolt without facets, so a Bolt facet card can find no entry; one
                    // is made at the front. A facet card for any other spell not in the kit is
                    // ignored.
                    if (merged == null && card.Ability == AbilityId.Bolt)
                    {
                        kit._entries.Insert(0, merged = new Entry(AbilityId.Bolt));
                    }
                    if (merged != null)
                    {
                        int slot = merged._facets.IndexOf(card.Facet);
                        if (slot >= 0)
                        {
                            // A facet already held takes the card's tier outright rather than
                            // adding to it; a new facet fills a free socket, and it is dropped
                            // once Tuning.FacetsPerAbility sockets are in use.
                            merged._tiers[slot] = card.Tier;
                        }
                        else if (merged._facets.Count < Tuning.FacetsPerAbility)
                        {
                            merged._facets.Add(card.Facet);
                            merged._tiers.Add(card.Tier);
                        }
                    }
                    break;
            }
            return kit;
        }

        /// <summary>What a player is now wearing; a Bolt without facets is left out.</summary>
        public static KitSpec Of(RunPlayer member)
        {
            // Reads the four kit positions through Kits.AbilityAt. Flat socket index = position *
            // FacetsPerAbility + slot; for example, with two sockets per spell, position 2 slot 1
            // is index 5.
            KitSpec kit = new KitSpec { Ultimate = member.Ultimate, UltimateFacet = member.UltimateFacet };
            for (int position = 0; position < 4; position++)
            {
                AbilityId id = Kits.AbilityAt(member, position);
                if (id == AbilityId.None)
                {
                    continue;
                }
                Entry entry = new Entry(id);
                for (int slot = 0; slot < Tuning.FacetsPerAbility; slot++)
                {
                    int index = position * Tuning.FacetsPerAbility + slot;
                    // Empty sockets are skipped, so facets are compacted: a facet in socket 1
                    // behind an empty socket 0 becomes Facets[0].
                    if (member.Facets[index] != FacetId.None)
                    {
                        entry._facets.Add(member.Facets[index]);
                        entry._tiers.Add(member.FacetTiers[index]);
                    }
                }
                if (id != AbilityId.Bolt || entry._facets.Count > 0)
                {
                    kit.Add(entry);
                }
            }
            return kit;
        }
    }

    /// <summary>
    /// The kit as text. Entries are joined by semicolons; inside an entry the ability comes
    /// first, then after a colon its facets, separated by commas, each ending in its
    /// one-digit tier. The ultimate comes last, with its variant's name after a colon.
    /// </summary>
    public static class KitString
    {
        /// <summary>
        /// The kit a string writes. False on anything the picker could not have written: an
        /// unknown name, a spell twice, too many spells, a spell after the ultimate, or a
        /// facet that belongs to another spell.
        /// </summary>
        public static bool TryParse(string s, out KitSpec spec)
        {
            // spec stays null on every false return.
            spec = null;
            if (s == null)
            {
                return false;
            }
            KitSpec kit = new KitSpec();
            HashSet<AbilityId> taken = new HashSet<AbilityId>();
            int spells = 0;
            // Blank segments are skipped, so trailing semicolons are accepted and an all-blank
            // string parses as an empty kit.
            foreach (string raw in s.Split(';'))
            {
                string entry = raw.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                // Once the ultimate is set, any further non-blank entry fails.
                if (kit.Ultimate != AbilityId.None)
                {
                    // The ult goes last: a spell after it has nowhere to stand.
                    return false;
                }
                int colon = entry.IndexOf(':');
                // The name is tried as an ultimate first; a name that parses as an ability but is
                // not an ultimate falls through to the spell path below.
                if (TryName(colon < 0 ? entry : entry.Substring(0, colon), out AbilityId ultimate)
                    && UltimateCatalog.IsUltimate(ultimate))
                {
                    int variant = 0;
                    // With no colon the variant stays 0; text after a colon must name a variant
                    // this ultimate has.
                    if (colon >= 0 && !UltimateCatalog.TryFacet(ultimate, entry.Substring(colon + 1), out variant))
                    {
                        return false;
                    }
                    kit.Ultimate = ultimate;
                    kit.UltimateFacet = variant;
                    continue;
                }
                if (!TryName(colon < 0 ? entry : entry.Substring(0, colon), out AbilityId id))
                {
                    return false;
                }
                bool bolt = id == AbilityId.Bolt;
                // taken rejects a repeat of any ability, the Bolt included. Only non-Bolt spells
                // must be draftable and count toward Tuning.MaxAbilities; spells is only
                // incremented after IsDraftable passes.
                if (!taken.Add(id) || (!bolt && (!IsDraftable(id) || ++spells > Tuning.MaxAbilities)))
                {
                    return false;
                }
                KitSpec.Entry spell = new KitSpec.Entry(id);
                if (colon >= 0)
                {
                    foreach (string raw2 in entry.Substring(colon + 1).Split(','))
                    {
                        string part = raw2.Trim();
                        if (part.Length < 2)
                        {
                            return false;
                        }
                        // The last character is the tier digit; for example, "Afterfall2" gives
                        // tier 2 and name "Afterfall". Any tier outside 1 to Tuning.FacetMaxTier
                        // fails.
                        int tier = part[part.Length - 1] - '0';
                        if (tier < 1 || tier > Tuning.FacetMaxTier)
                        {
                            return false;
                        }
                        string name = part.Substring(0, part.Length - 1);
                        // Older names of these facets.
                        if (string.Equals(name, "Capacitor", StringComparison.OrdinalIgnoreCase))
                        {
                            name = "Magnetic";
                        }
                        if (string.Equals(name, "MeteorShower", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(name, "MeteorShatter", StringComparison.OrdinalIgnoreCase))
                        {
                            name = "Afterfall";
                        }
                        if (name == "Repulse")
                        {
                            name = "LingeringFrost";
                        }
                        // The facet must be a real one, belong to this spell and not repeat within
                        // the entry.
                        if (!TryName(name, out FacetId facet) || facet == FacetId.None
                            || FacetCatalog.Get(facet).Ability != id || spell._facets.Contains(facet))
                        {
                            return false;
                        }
                        // Too many facets fail the parse, whereas With drops the extra card.
                        if (spell._facets.Count >= Tuning.FacetsPerAbility)
                        {
                            return false;
                        }
                        spell._facets.Add(facet);
                        spell._tiers.Add(tier);
                    }
                }
                // A bare Bolt, or a Bolt with no facets, is accepted but not stored, which matches
                // what Of produces.
                if (!bolt || spell._facets.Count > 0)
                {
                    if (bolt)
                    {
                        kit.AddFirst(spell);
                    }
                    else
                    {
                        kit.Add(spell);
                    }
                }
            }
            spec = kit;
            return true;
        }

        /// <summary>
        /// Formats the player's current build, with the same omissions Of makes.
        /// </summary>
        public static string Format(RunPlayer member)
        {
            return Format(KitSpec.Of(member));
        }

        public static string Format(KitSpec kit)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KitSpec.Entry entry in kit.Entries)
            {
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }
                builder.Append(entry.Ability);
                for (int j = 0; j < entry.Facets.Count; j++)
                {
                    // Example: an entry with two facets writes Ability:FacetA2,FacetB1, and each
                    // tier is written as its int value right after the facet name.
                    builder.Append(j == 0 ? ':' : ',').Append(entry.Facets[j]).Append(entry.Tiers[j]);
                }
            }
            if (kit.Ultimate != AbilityId.None)
            {
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }
                builder.Append(kit.Ultimate);
                if (kit.UltimateFacet != 0)
                {
                    // The variant is written by name, which TryParse reads back through
                    // UltimateCatalog.TryFacet.
                    builder.Append(':').Append(UltimateCatalog.FacetName(kit.Ultimate, kit.UltimateFacet));
                }
            }
            return builder.ToString();
        }

        /// <summary>An ability the drafts give out.</summary>
        private static bool IsDraftable(AbilityId ability)
        {
            // Linear scan of FacetCatalog.Draftable.
            foreach (AbilityId drafted in FacetCatalog.Draftable)
            {
                if (drafted == ability)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool TryName<T>(string name, out T value)
            where T : struct, Enum
        {
            value = default;
            if (name.Length == 0)
            {
                return false;
            }
            // Letters only: Enum.TryParse would also take numbers.
            foreach (char c in name)
            {
                if (!char.IsLetter(c))
                {
                    return false;
                }
            }
            // Parsing is case-sensitive, so a name must match the enum member's spelling exactly.
            // IsDefined also requires the parsed value to be a declared member.
            return Enum.TryParse(name, ignoreCase: false, out value) && Enum.IsDefined(typeof(T), value);
        }
    }
}
