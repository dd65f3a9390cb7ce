/*
 * Turns a RunPlayer into read-only data that the loadout bench can draw. It produces per-ability
 * rows with facet tiers, plus one block for the ultimate and its facet options. Each entry carries
 * ready-made PlayerAction values, so the UI sends the action that matches the pressed button
 * instead of building one. Rows puts the basic Bolt first and then each draftable ability in the
 * order FacetCatalog.Draftable yields them. Ultimate reads the member's ultimate and chosen facet.
 * Nothing is cached, so each call projects fresh from the sim state.
 */
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>
    ///     One facet of one ability as the bench shows it: the tier the player holds it at,
    ///     whether it can be set, and the four actions that answer the tier buttons.
    /// </summary>
    public readonly struct BenchFacet
    {
        public BenchFacet(FacetId facet, int tier, bool canSet, PlayerAction[] set)
        {
            Facet = facet; Tier = tier; CanSet = canSet; Set = set;
        }

        public readonly FacetId Facet;
        public readonly int Tier;
        public readonly bool CanSet;
        /// <summary>
        /// Indexed by target tier: Set[t] is SetKit for this ability and facet at tier t, for t
        /// from 0 to 3.
        /// </summary>
        public readonly PlayerAction[] Set;
    }

    public readonly struct BenchAbility
    {
        public BenchAbility(AbilityId ability, bool held, bool canToggle, PlayerAction toggle,
            IReadOnlyList<BenchFacet> facets)
        {
            Ability = ability; Held = held; CanToggle = canToggle; Toggle = toggle; Facets = facets;
        }

        public readonly AbilityId Ability;
        public readonly bool Held;
        public readonly bool CanToggle;
        /// <summary>
        /// Toggle asks for tier 1 with FacetId.None to take an unheld ability, and tier 0 to drop a
        /// held one.
        /// </summary>
        public readonly PlayerAction Toggle;
        public readonly IReadOnlyList<BenchFacet> Facets;
    }

    public readonly struct BenchChoice
    {
        public BenchChoice(AbilityId ultimate, int option, string name, bool held, bool canSet, PlayerAction set)
        {
            Ultimate = ultimate; Option = option; Name = name;
            Held = held; CanSet = canSet; Set = set;
        }

        public readonly AbilityId Ultimate;
        /// <summary>
        /// In the facet list, option 0 is the None choice; the single ultimate entry always uses
        /// option 0.
        /// </summary>
        public readonly int Option;
        public readonly bool Held;
        public readonly bool CanSet;
        public readonly PlayerAction Set;
        public readonly string Name;
    }

    public readonly struct BenchUltimate
    {
        public BenchUltimate(AbilityId ultimate, int facet, IReadOnlyList<BenchChoice> ultimates,
            IReadOnlyList<BenchChoice> facets)
        {
            Ultimate = ultimate; Facet = facet; Ultimates = ultimates; Facets = facets;
        }

        public readonly AbilityId Ultimate;
        /// <summary>
        /// Facet copies the member's UltimateFacet, and the entry in Facets with that option is the
        /// one marked Held.
        /// </summary>
        public readonly int Facet;
        public readonly IReadOnlyList<BenchChoice> Ultimates;
        public readonly IReadOnlyList<BenchChoice> Facets;
    }

    /// <summary>
    ///     The loadout bench, projected from the sim: one row per ability with its facet tiers,
    ///     and the ultimate with its facet choices.
    /// </summary>
    public static class KitBenchModel
    {
        public const string NoneName = "None";

        public static IReadOnlyList<BenchAbility> Rows(RunPlayer member)
        {
            // The capacity counts Bolt plus each draftable ability, which matches the rows added
            // below.
            var rows = new List<BenchAbility>(1 + FacetCatalog.Draftable.Count);
            rows.Add(Row(member, AbilityId.Bolt));
            foreach (var ability in FacetCatalog.Draftable) rows.Add(Row(member, ability));
            return rows;
        }

        public static BenchUltimate Ultimate(RunPlayer member)
        {
            var ultimate = member.Ultimate;

            // Only the current ultimate is listed; its entry is always held, can't be set, and
            // carries a default action.
            var ultimates = new[]
            {
                new BenchChoice(ultimate, 0, BuildText.AbilityName(ultimate), true, false, default)
            };
            // held is false when the ultimate equals the AbilityId default, and then none of the
            // facet options can be set.
            var held = ultimate != default;

            var facets = new List<BenchChoice>(3);
            for (var facet = 0; facet <= 2; facet++)
            {
                // Options run from 0 to 2: option 0 shows NoneName, while options 1 and 2 take
                // their names from SkillText for this ultimate.
                var name = facet == 0
                    ? NoneName : SkillText.UltimateFacetName(ultimate, facet);
                facets.Add(new BenchChoice(ultimate, facet, name, member.UltimateFacet == facet, held,
                    PlayerAction.ChooseUltimateFacet(facet)));
            }
            return new BenchUltimate(ultimate, member.UltimateFacet, ultimates, facets);
        }

        /// <summary>"{count} / 3 actives".</summary>
        public static string ActivesText(RunPlayer member) =>
            $"{member.Spellbook.Count} / {3} actives";

        private static BenchAbility Row(RunPlayer member, AbilityId ability)
        {
            // A negative position means the ability is not in the member's kit.
            var position = Kits.Position(member, ability);
            var held = position >= 0;

            var deepened = 0;
            // Each held ability owns two slots in member.Facets, at position*2 and position*2+1,
            // and deepened counts the nonzero ones, from 0 to 2; for example, position 1 checks
            // Facets[2] and Facets[3].
            if (held)
                for (var tier = 0; tier < 2; tier++)
                    if (member.Facets[position * 2 + tier] != 0) deepened++;

            var facets = new List<BenchFacet>();
            foreach (var facet in FacetCatalog.For(ability))
            {
                // Unheld abilities report tier 0 for every facet.
                var tier = held ? Kits.Tier(member, ability, facet.Id) : 0;
                var set = new PlayerAction[4];
                for (var to = 0; to <= 3; to++) set[to] = PlayerAction.SetKit(ability, facet.Id, to);
                // A facet can be set only if the ability is held and the facet either already has
                // a tier or a slot is still free; with deepened at 2, facets at tier 0 are locked
                // while tiered ones stay adjustable.
                facets.Add(new BenchFacet(facet.Id, tier, held && (tier > 0 || deepened < 2), set));
            }

            // The basic never toggles; any other ability can be dropped when held, or taken
            // while fewer than three are in the spellbook.
            var canToggle = ability != AbilityId.Bolt && (held || member.Spellbook.Count < 3);
            return new BenchAbility(ability, held, canToggle,
                PlayerAction.SetKit(ability, FacetId.None, held ? 0 : 1), facets);
        }
    }
}
