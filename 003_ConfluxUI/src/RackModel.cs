using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>One assignable item: a piece for the row's slot plus its
    /// per-tier loadout writes.</summary>
    public readonly struct RackItem
    {
        public readonly RelicId Item;
        public readonly string Name;
        /// <summary>The slot's tier when THIS piece is in the slot, else 0.</summary>
        public readonly int Tier;
        public readonly PlayerAction[] Set;

        public RackItem(RelicId item, string name, int tier, PlayerAction[] set)
        {
            Item = item;
            Name = name;
            Tier = tier;
            Set = set;
        }
    }

    /// <summary>One slot's block: every item for the slot in display order,
    /// the current placement, and whether (and how) the slot can be
    /// cleared.</summary>
    public readonly struct RackSlot
    {
        public readonly EquipSlot Slot;
        public readonly IReadOnlyList<RackItem> Items;
        public readonly RelicId Equipped;
        public readonly bool CanClear;
        public readonly PlayerAction Clear;

        public RackSlot(EquipSlot slot, IReadOnlyList<RackItem> items, RelicId equipped,
            bool canClear, PlayerAction clear)
        {
            Slot = slot;
            Items = items;
            Equipped = equipped;
            CanClear = canClear;
            Clear = clear;
        }
    }

    /// <summary>Pure view model over RelicCatalog + the player's loadout:
    /// which items stand in the rack and which one each slot holds.</summary>
    public static class RackModel
    {
        /// <summary>The designed stand order per slot.</summary>
        public static readonly RelicId[][] DisplayOrder =
        {
            new[] { RelicId.SigilOfRecovery, RelicId.EchoStone, RelicId.FarLens,
                RelicId.OverchargeRod, RelicId.NearLens, RelicId.ConductorsBaton },
            new[] { RelicId.PlasmaPrism, RelicId.EmberHeart, RelicId.RimeHeart,
                RelicId.StormHeart, RelicId.SteamPrism, RelicId.BlizzardPrism },
            new[] { RelicId.EmberTreads, RelicId.StormTreads, RelicId.FrostTreads,
                RelicId.SwiftWraps, RelicId.SprintersLaces, RelicId.RallyBoots },
            new[] { RelicId.FrostShell, RelicId.BloodVial, RelicId.LastBreath,
                RelicId.IronCharm, RelicId.WardStone, RelicId.PhantomVeil },
        };

        /// <summary>The slot's designed index — int.MaxValue for any id the
        /// table doesn't name, so it sorts last.</summary>
        public static int OrderOf(EquipSlot slot, RelicId id)
        {
            // An id absent from the slot's row gives -1 and is mapped to int.MaxValue.
            var rank = System.Array.IndexOf(DisplayOrder[(int)slot], id);
            return rank >= 0 ? rank : int.MaxValue;
        }

        /// <summary>The four slot blocks in fixed slot order, each sorted into
        /// its display order.</summary>
        public static IReadOnlyList<RackSlot> Rows(RunPlayer member)
        {
            var rows = new List<RackSlot>(4);
            // Four slots are fixed here; member.Equipped and member.Tiers must hold at least four
            // entries.
            for (var slot = 0; slot < 4; slot++)
            {
                var key = (EquipSlot)slot;
                var equipped = member.Equipped[slot];
                var items = new List<RackItem>();
                foreach (var def in RelicCatalog.All)
                {
                    if (def.Slot != key) continue;
                    // Entry k holds the action for tier k + 1, covering tiers 1 to 3.
                    var set = new PlayerAction[3];
                    for (var tier = 1; tier <= 3; tier++) set[tier - 1] = PlayerAction.SetItem(def.Id, tier);
                    // Only the item currently equipped carries the slot's tier; the rest get 0.
                    items.Add(new RackItem(def.Id, def.Name, equipped == def.Id ? member.Tiers[slot] : 0, set));
                }
                // Stable insertion sort by designed order.
                var ordered = new List<RackItem>(items.Count);
                foreach (var item in items) ordered.Add(item);
                for (var i = 1; i < ordered.Count; i++)
                {
                    var key2 = ordered[i];
                    var j = i - 1;
                    // The strict > keeps catalog order among equal ranks, so unlisted items stay
                    // last in catalog order.
                    while (j >= 0 && OrderOf(key, ordered[j].Item) > OrderOf(key, key2.Item))
                    {
                        ordered[j + 1] = ordered[j];
                        j--;
                    }
                    ordered[j + 1] = key2;
                }
                items = ordered;
                var hasItem = equipped != RelicId.None;
                // An empty slot can't be cleared and gets a default action; otherwise clearing
                // sets the equipped item to tier 0.
                rows.Add(new RackSlot(key, items, equipped, hasItem,
                    hasItem ? PlayerAction.SetItem(equipped, 0) : default));
            }
            return rows;
        }
    }
}
