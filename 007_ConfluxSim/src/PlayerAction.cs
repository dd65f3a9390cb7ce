namespace Conflux.Sim
{
    /// <summary>
    /// A command a player performs. Practice-only commands (the spawn and clear actions)
    /// are no-ops mid-run.
    /// </summary>
    public readonly struct PlayerAction
    {
        public readonly ActionKind Kind;

        /// <summary>Choice index, node id, slot number, or a packed value, by kind.</summary>
        public readonly int Value;

        /// <summary>The ability the action names, if any.</summary>
        public readonly AbilityId Ability;

        private PlayerAction(ActionKind kind, int value, AbilityId ability)
        {
            Kind = kind;
            Value = value;
            Ability = ability;
        }

        /// <summary>Chooses the ultimate.</summary>
        public static PlayerAction ChooseUltimate(AbilityId ultimate)
        {
            return new PlayerAction(ActionKind.ChooseUltimate, 0, ultimate);
        }

        /// <summary>Chooses the ultimate's variant.</summary>
        public static PlayerAction ChooseUltimateFacet(int option)
        {
            return new PlayerAction(ActionKind.ChooseUltimateFacet, option, AbilityId.None);
        }

        /// <summary>The option in the low two bits, the tier above it.</summary>
        public static PlayerAction ChooseUltimateFacet(int option, int tier)
        {
            // Example: option 2 at tier 3 packs as 3 << 2 | 2 = 14.
            return ChooseUltimateFacet(tier << 2 | option);
        }

        /// <summary>Whether a packed ultimate variant choice is one the reader accepts.</summary>
        internal static bool ValidUltimateFacetChoice(int value)
        {
            // Values 0 to 2 are the unpacked options; packed values need option 1 or 2 in the low
            // bits and a tier of at most 3.
            return value >= 0 && (value <= 2 || (value & 3) is 1 or 2) && value >> 2 <= 3;
        }

        /// <summary>
        /// Packs a card pick: the level with the reroll flag, then the card's index. An odd or
        /// too low level, or an index outside the hand, is the invalid action (-1).
        /// </summary>
        public static PlayerAction PickCard(int level, int index, bool rerolled = false)
        {
            return PickCard(level < 2 || (level & 1) != 0 || index < 0 || index >= CardOffers.HandSize
                ? -1 : (level | (rerolled ? 1 : 0)) << 2 | index);
        }

        /// <summary>Rerolls the hand offered at this card level.</summary>
        public static PlayerAction RerollCard(int level)
        {
            return new PlayerAction(ActionKind.RerollCard, level, AbilityId.None);
        }

        public static PlayerAction PickCard(int packed)
        {
            return new PlayerAction(ActionKind.PickCard, packed, AbilityId.None);
        }

        /// <summary>
        /// Changes the kit: with no facet, a tier above zero adds the ability and zero removes
        /// it; with a facet, sets that facet's tier, zero taking it off. A tier outside 0 to
        /// <see cref="Tuning.FacetMaxTier"/> is the invalid action.
        /// </summary>
        public static PlayerAction SetKit(AbilityId ability, FacetId facet, int tier)
        {
            return new PlayerAction(ActionKind.SetKit, tier < 0 || tier > Tuning.FacetMaxTier
                ? -1 : (int)facet << 2 | tier, ability);
        }

        public static PlayerAction SetKit(int packed, AbilityId ability)
        {
            return new PlayerAction(ActionKind.SetKit, packed, ability);
        }

        public static PlayerAction Learn(int node)
        {
            return new PlayerAction(ActionKind.LearnNode, node, AbilityId.None);
        }

        public static PlayerAction Equip(int slot, AbilityId ability)
        {
            return new PlayerAction(ActionKind.Equip, slot, ability);
        }

        public static PlayerAction Buy(ShopItem item)
        {
            return new PlayerAction(ActionKind.Buy, (int)item, AbilityId.None);
        }

        /// <summary>Spends a rest on the chosen option.</summary>
        public static PlayerAction Rest(RestChoice choice)
        {
            return new PlayerAction(ActionKind.Rest, (int)choice, AbilityId.None);
        }

        /// <summary>Buys one offered relic.</summary>
        public static PlayerAction BuyRelic(int offer)
        {
            return new PlayerAction(ActionKind.BuyRelic, offer, AbilityId.None);
        }

        /// <summary>Claims a class.</summary>
        public static PlayerAction ClaimClass(ClassId cls)
        {
            return new PlayerAction(ActionKind.ClaimClass, (int)cls, AbilityId.None);
        }

        /// <summary>Locks the player in.</summary>
        public static PlayerAction Ready()
        {
            return new PlayerAction(ActionKind.Ready, 0, AbilityId.None);
        }

        /// <summary>Unlocks a readied player.</summary>
        public static PlayerAction Unready()
        {
            return new PlayerAction(ActionKind.Unready, 0, AbilityId.None);
        }

        /// <summary>Gives up the run.</summary>
        public static PlayerAction Abandon()
        {
            return new PlayerAction(ActionKind.Abandon, 0, AbilityId.None);
        }

        /// <summary>Removes a learned node.</summary>
        public static PlayerAction Unlearn(int node)
        {
            return new PlayerAction(ActionKind.Unlearn, node, AbilityId.None);
        }

        /// <summary>Swaps to another class.</summary>
        public static PlayerAction SwapClass(ClassId cls)
        {
            return new PlayerAction(ActionKind.SwapClass, (int)cls, AbilityId.None);
        }

        /// <summary>Toggles the cooldown display.</summary>
        public static PlayerAction ToggleCooldowns()
        {
            return new PlayerAction(ActionKind.ToggleCooldowns, 0, AbilityId.None);
        }

        /// <summary>Practice: add enemies around the player.</summary>
        public static PlayerAction SpawnEnemies(EnemyKind kind, EnemyModifier modifier, int count)
        {
            return new PlayerAction(ActionKind.SpawnEnemies, PackSpawn(kind, modifier, count), AbilityId.None);
        }

        /// <summary>Practice: add enemies from an already packed spawn.</summary>
        public static PlayerAction SpawnEnemies(int packed)
        {
            return new PlayerAction(ActionKind.SpawnEnemies, packed, AbilityId.None);
        }

        /// <summary>Practice: clear all enemies.</summary>
        public static PlayerAction ClearEnemies()
        {
            return new PlayerAction(ActionKind.ClearEnemies, 0, AbilityId.None);
        }

        /// <summary>Practice: spawn a Warden for this floor.</summary>
        public static PlayerAction SpawnWarden(int floor)
        {
            return new PlayerAction(ActionKind.SpawnWarden, floor, AbilityId.None);
        }

        /// <summary>Practice: set the floor.</summary>
        public static PlayerAction SetPracticeFloor(int floor)
        {
            return new PlayerAction(ActionKind.SetPracticeFloor, floor, AbilityId.None);
        }

        /// <summary>A map ping with a callout at a point.</summary>
        public static PlayerAction Ping(Callout callout, Vec2 point)
        {
            return new PlayerAction(ActionKind.Ping, PingPacking.Pack(callout, point), AbilityId.None);
        }

        /// <summary>A packed ping.</summary>
        public static PlayerAction Ping(int packed)
        {
            return new PlayerAction(ActionKind.Ping, packed, AbilityId.None);
        }

        /// <summary>True when a list holds anything but pings.</summary>
        public static bool AnyChoice(System.Collections.Generic.IReadOnlyList<PlayerAction> actions)
        {
            if (actions == null)
            {
                return false;
            }
            for (int i = 0; i < actions.Count; i++)
            {
                if (actions[i].Kind != ActionKind.Ping)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Upgrades the item in one slot.</summary>
        public static PlayerAction UpgradeItem(EquipSlot slot)
        {
            return new PlayerAction(ActionKind.UpgradeItem, (int)slot, AbilityId.None);
        }

        /// <summary>Rerolls the current offers.</summary>
        public static PlayerAction RerollOffers()
        {
            return new PlayerAction(ActionKind.RerollOffers, 0, AbilityId.None);
        }

        /// <summary>Practice: set a relic's tier.</summary>
        public static PlayerAction SetItem(RelicId item, int tier)
        {
            // The tier takes the value mod 4, so tiers above 3 carry into the item id.
            return new PlayerAction(ActionKind.SetItem, (int)item * 4 + tier, AbilityId.None);
        }

        /// <summary>Sells the item in a slot.</summary>
        public static PlayerAction SellItem(EquipSlot slot)
        {
            return new PlayerAction(ActionKind.SellItem, (int)slot, AbilityId.None);
        }

        /// <summary>Visits the shop.</summary>
        public static PlayerAction VisitShop()
        {
            return new PlayerAction(ActionKind.VisitShop, 0, AbilityId.None);
        }

        /// <summary>Packs spawn parameters into one int: kind in the low byte, modifier above, count above that.</summary>
        public static int PackSpawn(EnemyKind kind, EnemyModifier modifier, int count)
        {
            // Each field is masked to 8 bits, so counts above 255 wrap.
            return ((int)kind & 0xFF) | (((int)modifier & 0xFF) << 8) | ((count & 0xFF) << 16);
        }

        /// <summary>Reverses <see cref="PackSpawn"/>.</summary>
        public static void UnpackSpawn(int packed, out EnemyKind kind, out EnemyModifier modifier, out int count)
        {
            kind = (EnemyKind)(packed & 0xFF);
            modifier = (EnemyModifier)((packed >> 8) & 0xFF);
            count = (packed >> 16) & 0xFF;
        }
    }
}
