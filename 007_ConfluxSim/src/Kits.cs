using System;

namespace Conflux.Sim
{
    /// <summary>
    /// Reads and changes a player's build: the spells behind the permanent Bolt, and the
    /// facets their two sockets carry.
    /// </summary>
    public static class Kits
    {
        /// <summary>The spell position in the player's kit, or -1 when the player hasn't picked it up.</summary>
        public static int Position(RunPlayer member, AbilityId id)
        {
            if (id == AbilityId.Bolt)
            {
                return 0;
            }
            int index = member.Spellbook.IndexOf(id);
            // Spellbook index 0 is kit position 1, because position 0 always belongs to the Bolt.
            return index < 0 ? -1 : 1 + index;
        }

        /// <summary>The ability at kit position 0 to 3, or <see cref="AbilityId.None"/> when nothing fills it.</summary>
        public static AbilityId AbilityAt(RunPlayer member, int position)
        {
            if (position == 0)
            {
                return AbilityId.Bolt;
            }
            int index = position - 1;
            // Negative positions also give None, not an index error.
            return index < 0 || index >= member.Spellbook.Count ? AbilityId.None : member.Spellbook[index];
        }

        /// <summary>
        /// The tier the player holds on this spell's facet, 0 when the facet is absent or no
        /// facet was asked for.
        /// </summary>
        public static int Tier(RunPlayer member, AbilityId id, FacetId facet)
        {
            if (facet == FacetId.None)
            {
                return 0;
            }
            int position = Position(member, id);
            if (position < 0)
            {
                return 0;
            }
            for (int socket = 0; socket < Tuning.FacetsPerAbility; socket++)
            {
                int index = position * Tuning.FacetsPerAbility + socket;
                if (member.Facets[index] == facet)
                {
                    return member.FacetTiers[index];
                }
            }
            return 0;
        }

        /// <summary>
        /// The tier of this spell's facet on the player, 0 when the facet is absent or the
        /// player has no run.
        /// </summary>
        public static int Tier(SimWorld world, int playerId, AbilityId id, FacetId facet)
        {
            RunPlayer member = world.Run?.For(playerId);
            return member == null ? 0 : Tier(member, id, facet);
        }

        /// <summary>The ability's element; the Bolt takes the class's.</summary>
        public static Element ElementOf(RunPlayer member, AbilityId id)
        {
            return id == AbilityId.Bolt ? ClassCatalog.Get(member.Class).Element : AbilityCatalog.Get(id).Element;
        }

        /// <summary>
        /// The ability's element; the Bolt takes the run's class, or the hub class when the
        /// player has no run.
        /// </summary>
        public static Element ElementOf(SimWorld world, PlayerState player, AbilityDef ability)
        {
            if (ability.Id != AbilityId.Bolt)
            {
                return ability.Element;
            }
            RunPlayer member = world.Run?.For(player.Id);
            if (member != null)
            {
                return ClassCatalog.Get(member.Class).Element;
            }
            return player.HubClass >= 0 ? ClassCatalog.Get((ClassId)player.HubClass).Element : Element.None;
        }

        /// <summary>
        /// Picks owed: pending cards, and outside practice also ultimate picks and unspent
        /// tree points.
        /// </summary>
        public static int Pending(SimWorld world, RunPlayer member)
        {
            // Practice runs owe only cards; a run-less world owes no tree points.
            return world.Run?.Practice != null
                ? member.PendingCards
                : member.PendingCards + UltimatePicksOwed(member) + (world.Run == null ? 0 : OwedPoints(member, world.Run.Tree));
        }

        /// <summary>
        /// Points the player can still spend on the tree: the points held, capped at the
        /// nodes not yet learned.
        /// </summary>
        public static int OwedPoints(RunPlayer member, SkillTree tree)
        {
            if (member.Points <= 0)
            {
                return 0;
            }
            int count = 0;
            foreach (SkillNode node in tree.Nodes)
            {
                // Counting stops once it reaches Points, so the result is min(Points, open nodes)
                // without a full walk in the common case.
                if (node.Kind != NodeKind.Start && !member.Learned.Contains(node.Id) && ++count >= member.Points)
                {
                    return member.Points;
                }
            }
            return count;
        }

        /// <summary>
        /// Which ultimate pick the player owes: first the ultimate, then its facet.
        /// </summary>
        public static PickKind UltimatePick(RunPlayer member)
        {
            if (UltimateRules.UltimateOwed(member))
            {
                return PickKind.Ultimate;
            }
            return UltimateRules.FacetOwed(member) ? PickKind.UltimateFacet : PickKind.None;
        }

        /// <summary>
        /// How many ultimate picks are still owed: the ultimate and its facet, or only the
        /// facet once the ultimate is chosen.
        /// </summary>
        public static int UltimatePicksOwed(RunPlayer member)
        {
            if (UltimateRules.UltimateOwed(member))
            {
                // When fewer than two ultimate rewards have come in, only the ultimate itself is
                // counted and not its facet yet.
                return member.UltimateRewards < 2 ? 1 : 2;
            }
            return UltimateRules.FacetOwed(member) ? 1 : 0;
        }

        /// <summary>
        /// Kit cards the player can still draw: a full set for each open spell, and the tiers
        /// still missing on each facet socket of the spells held.
        /// </summary>
        public static int KitCardsLeft(RunPlayer member)
        {
            // Each spell not yet taken can still yield its own card plus every tier of every
            // socket: with two sockets at max tier 3 that is 1 + 2*3 = 7.
            int left = (Tuning.MaxAbilities - member.Spellbook.Count) * (1 + Tuning.FacetsPerAbility * Tuning.FacetMaxTier);
            for (int position = 0; position < 4; position++)
            {
                AbilityId id = AbilityAt(member, position);
                if (id == AbilityId.None)
                {
                    continue;
                }
                // A spell with fewer catalog facets than sockets can't fill the extra sockets, so
                // they add nothing.
                int facets = Math.Min(Tuning.FacetsPerAbility, FacetCatalog.For(id).Count);
                for (int slot = 0; slot < facets; slot++)
                {
                    int index = position * Tuning.FacetsPerAbility + slot;
                    left += Tuning.FacetMaxTier - member.FacetTiers[index];
                }
            }
            return left;
        }

        private static bool IsCardLevel(RunPlayer member, int level)
        {
            // Even levels give cards unless the level overflowed into a point.
            return level % 2 == 0 && !member.OverflowLevels.Contains(level);
        }

        private static bool IsPointLevel(RunPlayer member, int level)
        {
            // Odd levels from 3 give points, and so do overflowed even levels.
            return level % 2 == 0 ? member.OverflowLevels.Contains(level) : level >= 3;
        }

        /// <summary>
        /// Which pick the player can make now, judged from their level, not the queue.
        /// </summary>
        public static PickKind NextPick(RunPlayer member, SkillTree tree)
        {
            PickKind ultimate = UltimatePick(member);
            if (ultimate != PickKind.None)
            {
                return ultimate;
            }
            int card = NextCardLevel(member);
            int point = NextPointLevel(member, OwedPoints(member, tree));
            if (card == 0)
            {
                return point != 0 ? PickKind.Point : PickKind.None;
            }
            // Ties go to the card pick.
            return point == 0 || point >= card ? PickKind.Card : PickKind.Point;
        }

        /// <summary>Points to spend before this player's next card level, 0 unless they hold the next pick.</summary>
        public static int PointsBeforeNextCard(RunPlayer member, SkillTree tree)
        {
            if (NextPick(member, tree) != PickKind.Point)
            {
                return 0;
            }
            int owed = OwedPoints(member, tree);
            int card = NextCardLevel(member);
            if (card == 0)
            {
                return owed;
            }
            // Walk the levels down, counting the point levels below the card level.
            int points = 0;
            int seen = 0;
            for (int level = member.Level; level >= 3 && seen < owed; level--)
            {
                if (IsPointLevel(member, level) && ++seen <= owed && level < card)
                {
                    points++;
                }
            }
            // When the card level was found, points left over after the walk are added too,
            // because the walk stops at level 3 before seeing them all.
            return card <= 1 ? points : points + owed - seen;
        }

        /// <summary>
        /// The level the oldest pending card takes, 0 when none is pending: walking down from
        /// the player's level, the card level at which the pending count is reached.
        /// </summary>
        public static int NextCardLevel(RunPlayer member)
        {
            if (member.PendingCards <= 0)
            {
                return 0;
            }
            int level = member.Level;
            int count = 0;
            // No lower bound: this assumes PendingCards never exceeds the card levels at or below
            // Level, or the loop would keep going below zero.
            for (; ; level--)
            {
                if (IsCardLevel(member, level) && ++count == member.PendingCards)
                {
                    return level;
                }
            }
        }

        /// <summary>
        /// The level the oldest owed point takes, 0 when none is owed, and 1 when the walk
        /// down runs out of point levels first.
        /// </summary>
        private static int NextPointLevel(RunPlayer member, int owed)
        {
            if (owed <= 0)
            {
                return 0;
            }
            int level = member.Level;
            int count = 0;
            for (; level >= 3; level--)
            {
                if (IsPointLevel(member, level) && ++count == owed)
                {
                    return level;
                }
            }
            return 1;
        }

        /// <summary>
        /// Deals the hand for the player's next card level and stores it on the member; with
        /// no card pending the hand clears. Practice runs draw no cards.
        /// </summary>
        internal static void DealHand(SimWorld world, RunState run, RunPlayer member)
        {
            int level = run.Practice == null ? NextCardLevel(member) : 0;
            if (level == 0)
            {
                member.HandLevel = 0;
                member.HandRerolled = false;
                for (int j = 0; j < member.Hand.Length; j++)
                {
                    // A cleared hand is Card.None in every slot.
                    member.Hand[j] = default(Card);
                }
                return;
            }
            // A hand already dealt for this level stays.
            if (member.HandLevel == level)
            {
                return;
            }
            // The roll is seeded by run, player and level, so dealing the same level again gives
            // the same hand.
            CardOffers.Roll(run.RunSeed, member.PlayerId, level, member, member.Hand);
            member.HandLevel = level;
            member.HandRerolled = false;
        }

        /// <summary>
        /// Applies a chosen card to the player, then refreshes the build.
        /// </summary>
        internal static void Apply(SimWorld world, RunPlayer member, PlayerState player, in Card card)
        {
            switch (card.Kind)
            {
                case CardKind.NewAbility:
                    member.Spellbook.Add(card.Ability);
                    // Equip to the first open ability slot (never the Bolt socket).
                    for (int j = 1; j < 4; j++)
                    {
                        if (player.Slots[j] == AbilityId.None)
                        {
                            RunActions.Put(world, player, j, card.Ability);
                            break;
                        }
                    }
                    break;
                case CardKind.NewFacet:
                case CardKind.TierUp:
                    // A facet card for a spell not held does nothing.
                    int position = Kits.Position(member, card.Ability);
                    if (position >= 0)
                    {
                        for (int socket = 0; socket < Tuning.FacetsPerAbility; socket++)
                        {
                            int index = position * Tuning.FacetsPerAbility + socket;
                            // TierUp finds the socket that already holds the facet; NewFacet takes
                            // the first empty one; if neither is found the card is dropped.
                            bool fits = card.Kind == CardKind.TierUp
                                ? member.Facets[index] == card.Facet
                                : member.Facets[index] == FacetId.None;
                            if (fits)
                            {
                                member.Facets[index] = card.Facet;
                                member.FacetTiers[index] = card.Tier;
                                break;
                            }
                        }
                    }
                    break;
                case CardKind.Gold:
                    member.Gold += card.Tier;
                    SimEvent gold = new SimEvent(SimEventType.GoldGained, member.PlayerId, player.Position, 0,
                        (SimScalar)card.Tier, Element.None, ReactedState.None, AbilityId.None, StatusKind.None,
                        Element.None, false, DamageGroup.Direct, 0, default(SimScalar), false, default(Vec2), AiAttack.None);
                    world.Emit(in gold, null, null);
                    break;
                case CardKind.Heal:
                    RunSystem.Heal(player, Tuning.CardHealFraction);
                    break;
                case CardKind.Might:
                    member.MightStacks++;
                    break;
            }
            // Every card kind, even Gold, ends with a build refresh.
            Builds.Refresh(world, member);
        }

        /// <summary>
        /// The kit command. With no facet, a tier above zero adds the spell (slotted in the
        /// first open slot) and zero removes it with its sockets and slotting; with a facet,
        /// sets that facet's tier in its socket or a free one, zero taking it off.
        /// </summary>
        internal static void Set(SimWorld world, RunPlayer member, PlayerState player, AbilityId ability, FacetId facet, int tier = 0)
        {
            if (facet == FacetId.None && tier > 0)
            {
                member.Spellbook.Add(ability);
                // The new spell's sockets start empty.
                int newPosition = member.Spellbook.Count * Tuning.FacetsPerAbility;
                for (int k = 0; k < Tuning.FacetsPerAbility; k++)
                {
                    member.Facets[newPosition + k] = FacetId.None;
                    member.FacetTiers[newPosition + k] = 0;
                }
                for (int slot = 1; slot < 4; slot++)
                {
                    if (player.Slots[slot] == AbilityId.None)
                    {
                        RunActions.Put(world, player, slot, ability);
                        break;
                    }
                }
            }
            else if (facet == FacetId.None)
            {
                int position = member.Spellbook.IndexOf(ability);
                // The sockets of the spells after it move up one row.
                for (int index = (position + 1) * Tuning.FacetsPerAbility; index < member.Facets.Length; index++)
                {
                    // The step of 2 here is a hard-coded socket count; it has to match
                    // FacetsPerAbility.
                    bool last = index + 2 >= member.Facets.Length;
                    member.Facets[index] = last ? FacetId.None : member.Facets[index + 2];
                    member.FacetTiers[index] = last ? 0 : member.FacetTiers[index + 2];
                }
                // The socket rows are shifted before RemoveAt, while position still names the
                // removed spell's row.
                member.Spellbook.RemoveAt(position);
                // Gone from the book, gone from the bar.
                if (player.ChannelEffectId != 0 && player.Slots[player.ChannelSlot] == ability)
                {
                    // The channel ends before the slot is cleared so that it does not outlive its
                    // ability.
                    CastingSystem.EndChannel(world, player, fireLance: false);
                }
                for (int socket = 1; socket < 4; socket++)
                {
                    if (player.Slots[socket] == ability)
                    {
                        // Any hold on the slot ends first.
                        for (int e = 0; e < world.Effects.Count; e++)
                        {
                            if (world.Effects[e].OwnerId == player.Id && world.Effects[e].HoldSlot == socket)
                            {
                                world.Effects[e].HoldSlot = -1;
                            }
                        }
                        RunActions.Put(world, player, socket, AbilityId.None);
                    }
                }
            }
            else
            {
                int position = Kits.Position(member, ability);
                int already = -1;
                int free = -1;
                for (int socket = 0; socket < Tuning.FacetsPerAbility; socket++)
                {
                    int index = position * Tuning.FacetsPerAbility + socket;
                    if (member.Facets[index] == facet)
                    {
                        already = index;
                    }
                    else if (member.Facets[index] == FacetId.None && free < 0)
                    {
                        free = index;
                    }
                }
                // This assumes a socket matched or was free; with neither, target is -1.
                int target = already >= 0 ? already : free;
                // Tier 0 empties the socket, so a later facet can take it.
                member.Facets[target] = tier == 0 ? FacetId.None : facet;
                member.FacetTiers[target] = tier;
            }
            Builds.Refresh(world, member);
        }
    }
}
