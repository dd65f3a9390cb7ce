/*
 * Turns a RunPlayer's shop state into read-only display records: offer cards for relics on sale, a
 * tile per equip slot, the tier ladder for one item and the reroll price. Each builder reads the
 * player, asks ItemShop for prices and BuildText for wording, and precomputes the flags and short
 * strings shown, such as affordability and the gold still needed. Every card and tile also carries
 * the PlayerAction it triggers, built from the offer index or the slot.
 */
using System.Collections.Generic;
using System.Globalization;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>One card's whole story: what it is, what it is worth, what it would cost you, and how you answer.</summary>
    public readonly struct OfferCard
    {
        public readonly RelicId Item;
        public readonly EquipSlot Slot;
        public readonly string Name;
        public readonly string Text;
        public readonly int Price;
        /// <summary>
        /// True when the offer at this index is no longer on sale.
        /// </summary>
        public readonly bool Sold;

        // The slot is filled and taking this card sells what is in it.
        public readonly bool Swap;
        public readonly RelicId Replaces;
        /// <summary>
        /// Tier of the item being replaced; 0 when the slot is empty.
        /// </summary>
        public readonly int ReplacesTier;
        public readonly string Context;
        // The net change to your gold if you say yes: positive when the old card pays for the new, negative when
        // the buy is more than what you give back.
        public readonly int Delta;
        /// <summary>
        /// Sentence giving the price and the sell-back for a swap; empty when the slot is empty.
        /// </summary>
        public readonly string Terms;
        /// <summary>
        /// Set only when the replaced item is above tier 1; otherwise empty.
        /// </summary>
        public readonly string Lost;
        /// <summary>
        /// Shortfall text such as "Need 50 more"; empty once sold or when affordable.
        /// </summary>
        public readonly string Need;
        /// <summary>
        /// True only when the offer is still on sale and affordable.
        /// </summary>
        public readonly bool Enabled;
        public readonly PlayerAction Action;

        public OfferCard(RelicId item, EquipSlot slot, string name, string text, int price, bool sold, bool swap,
                         RelicId replaces, int replacesTier, string context, int delta, string terms, string lost,
                         string need, bool enabled, PlayerAction action)
        {
            Item = item;
            Slot = slot;
            Name = name;
            Text = text;
            Price = price;
            Sold = sold;
            Swap = swap;
            Replaces = replaces;
            ReplacesTier = replacesTier;
            Context = context;
            Delta = delta;
            Terms = terms;
            Lost = lost;
            Need = need;
            Enabled = enabled;
            Action = action;
        }
    }

    /// <summary>One slot, and what you can do about it.</summary>
    public readonly struct SlotTile
    {
        public readonly EquipSlot Slot;
        public readonly RelicId Item;
        public readonly int Tier;
        public readonly string Text;
        public readonly int UpgradePrice;
        public readonly string ChangeLine;
        public readonly bool CanUpgrade;
        /// <summary>
        /// "Max" at the top tier, shortfall text when gold is short, otherwise empty.
        /// </summary>
        public readonly string UpgradeWhy;
        public readonly int SellBack;
        public readonly PlayerAction Upgrade;
        public readonly PlayerAction Sell;

        public SlotTile(EquipSlot slot, RelicId item, int tier, string text, int upgradePrice, string changeLine,
                        bool canUpgrade, string upgradeWhy, int sellBack, PlayerAction upgrade, PlayerAction sell)
        {
            Slot = slot;
            Item = item;
            Tier = tier;
            Text = text;
            UpgradePrice = upgradePrice;
            ChangeLine = changeLine;
            CanUpgrade = canUpgrade;
            UpgradeWhy = upgradeWhy;
            SellBack = sellBack;
            Upgrade = upgrade;
            Sell = sell;
        }

        public bool Filled => Item != RelicId.None;
    }

    /// <summary>One rung in the compare column.</summary>
    public readonly struct TierRow
    {
        public readonly int Tier;
        public readonly string Numeral;
        public readonly string Text;
        public readonly TierState State;
        public readonly int Price;

        public TierRow(int tier, string text, TierState state, int price)
        {
            Tier = tier;
            // The numeral is derived from the tier, so the two cannot disagree.
            Numeral = BuildText.TierName(tier);
            Text = text;
            State = state;
            Price = price;
        }
    }

    /// <summary>
    /// The shop's whole world: nothing in it touches the <see cref="RunSimulation"/>, and each card and tile
    /// carries the <see cref="PlayerAction"/> it stands for, so that nothing downstream of that has to
    /// know there is a screen.
    /// </summary>
    public static class ShopModel
    {
        /// <summary>
        /// Shown in place of a shortfall once a slot reaches tier 3.
        /// </summary>
        public const string Max = "Max";

        /// <summary>
        /// N0 with the invariant culture groups thousands with commas and no decimals, so 1234
        /// reads "Need 1,234 more" in any locale.
        /// </summary>
        public static string NeedText(long amount) =>
            "Need " + amount.ToString("N0", CultureInfo.InvariantCulture) + " more";

        public static IReadOnlyList<OfferCard> Offers(RunPlayer member)
        {
            // Every relic offer costs the same flat 400.
            int price = 400;
            var result = new List<OfferCard>();
            for (int i = 0; i < member.OfferedRelics.Count; i++)
            {
                RelicId id = member.OfferedRelics[i];
                RelicDef def = RelicCatalog.Get(id);
                // An offer counts as sold when RelicOffers has no entry at its index or that entry
                // is None; the card is still built from OfferedRelics.
                bool sold = i >= member.RelicOffers.Count || member.RelicOffers[i] == RelicId.None;
                // Equipped and Tiers are indexed by the slot's integer value.
                RelicId owned = member.Equipped[(int)def.Slot];
                bool filled = owned != RelicId.None;
                int ownedTier = filled ? member.Tiers[(int)def.Slot] : 0;
                int sell = filled ? ItemShop.SellBack(ownedTier) : 0;
                // The current item's sell-back counts toward the price, since taking the card
                // sells it.
                bool affordable = member.Gold + sell >= price;
                string ownedName = filled ? RelicCatalog.Get(owned).Name : string.Empty;
                string context = filled ? "Replaces " + ownedName : "Fills your empty " + BuildText.SlotName(def.Slot) + " slot";
                string terms = filled
                    ? "Costs " + price.ToString("N0", CultureInfo.InvariantCulture) + ", your " + ownedName + " sells for " + sell.ToString("N0", CultureInfo.InvariantCulture) + "."
                    : string.Empty;
                string lost = filled && ownedTier > 1 ? "Its tier " + BuildText.TierName(ownedTier) + " is lost." : string.Empty;
                // With price 400, sell-back 200 and gold 150, only 350 is available, so need reads
                // "Need 50 more" and the Delta passed below is 200 - 400 = -200.
                string need = sold || affordable ? string.Empty : NeedText(price - sell - member.Gold);
                // The card text always uses the tier 1 wording, and the action carries the offer
                // index i.
                result.Add(new OfferCard(id, def.Slot, def.Name, BuildText.Item(id, 1), price, sold, filled, owned, ownedTier, context, sell - price, terms, lost, need, !sold && affordable, PlayerAction.BuyRelic(i)));
            }

            return result;
        }

        public static IReadOnlyList<SlotTile> Slots(RunPlayer member)
        {
            var result = new List<SlotTile>();
            // Four slots, cast from 0 to 3 into EquipSlot.
            for (int i = 0; i < 4; i++)
            {
                var slot = (EquipSlot)i;
                RelicId id = member.Equipped[i];
                int tier = id == RelicId.None ? 0 : member.Tiers[i];
                // An empty slot, or an item whose stored tier is 0, yields a blank tile that
                // cannot upgrade but still carries both actions.
                if (tier == 0)
                {
                    result.Add(new SlotTile(slot, RelicId.None, 0, string.Empty, 0, string.Empty, false, string.Empty, 0, PlayerAction.UpgradeItem(slot), PlayerAction.SellItem(slot)));
                    continue;
                }

                // Tier 3 is the top: price 0, no change line, and "Max" as the reason.
                bool atMax = tier >= 3;
                int price = atMax ? 0 : ItemShop.UpgradePrice(tier);
                bool affordable = !atMax && member.Gold >= price;
                result.Add(new SlotTile(
                    slot,
                    id,
                    tier,
                    BuildText.Item(id, tier),
                    price,
                    atMax ? string.Empty : BuildText.ItemChange(id, tier + 1),
                    affordable,
                    atMax ? Max : affordable ? string.Empty : NeedText(price - member.Gold),
                    ItemShop.SellBack(tier),
                    PlayerAction.UpgradeItem(slot),
                    PlayerAction.SellItem(slot)));
            }

            return result;
        }

        public static TierRow[] TierRows(RelicId item, int ownedTier)
        {
            // Always three rows, for tiers 1 to 3.
            var rows = new TierRow[3];
            for (int tier = 1; tier <= 3; tier++)
            {
                TierState state;
                int price = 0;
                if (ownedTier <= 0)
                {
                    // For an unowned item, tier 1 is the offer and each later tier shows the
                    // upgrade price from the tier below: tier 2 costs UpgradePrice(1) and tier 3
                    // costs UpgradePrice(2).
                    state = tier == 1 ? TierState.Offer : TierState.Future;
                    if (tier > 1) price = ItemShop.UpgradePrice(tier - 1);
                }
                else if (tier < ownedTier) state = TierState.Reached;
                else if (tier == ownedTier) state = TierState.Current;
                else if (tier == ownedTier + 1)
                {
                    // For an owned item only the next rung carries a price: ownedTier 1 gives
                    // Current, then Next at UpgradePrice(1), then Future at 0.
                    state = TierState.Next;
                    price = ItemShop.UpgradePrice(ownedTier);
                }
                else state = TierState.Future;

                rows[tier - 1] = new TierRow(tier, BuildText.Item(item, tier), state, price);
            }

            return rows;
        }

        public static (int price, bool affordable, string need) Reroll(RunPlayer member)
        {
            // The price comes from member.Rerolls; affordability here counts gold alone, with no
            // sell-back.
            int price = ItemShop.RerollPrice(member.Rerolls);
            bool affordable = member.Gold >= price;
            return (price, affordable, affordable ? string.Empty : NeedText(price - member.Gold));
        }
    }
}
