using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// Run-layer actions, applied by <see cref="SimWorld"/> only when a run is in progress.
/// Everything here is deterministic over simulation state; the decisions that need
/// the simulation order (<see cref="UltimateRules"/>, <see cref="RunSystem"/>) stay
/// there.
/// </summary>
internal static class RunActions
{
    /// <summary>
    /// Actions run in player order and then in command order, so an action sees the state that the
    /// ones before it left behind.
    /// </summary>
    internal static void Apply(SimWorld world, IReadOnlyList<PlayerCommand> commands)
    {
        RunState? run = world.Run;
        if (run is null) return;

        foreach (RunPlayer member in run.Players)
        {
            PlayerState? player = world.FindPlayer(member.PlayerId);
            if (player is null) continue;
            IReadOnlyList<PlayerAction>? actions = PlayerSystem.CommandFor(player, commands).Actions;
            if (actions is null) continue;
            for (int index = 0; index < actions.Count; index++)
                if (actions[index].Kind != ActionKind.Ping) Apply(world, run, member, player, actions[index]);
        }
    }

    private static void Apply(SimWorld world, RunState run, RunPlayer member, PlayerState player, PlayerAction action)
    {
        RefuseReason? refused = Check(world, run, member, player, action);
        if (refused is { } reason)
        {
            // A refusal is reported with the reason and the action kind rather than dropped, and
            // the remaining actions still run.
            world.Emit(new SimEvent(SimEventType.ActionRefused, player.Id, player.Position,
                (int)reason, (SimScalar)(int)action.Kind));
            return;
        }

        switch (action.Kind)
        {
            case ActionKind.ChooseUltimateFacet:
                // The facet in the low two bits, the practice tier in the bits above.
                member.UltimateFacet = action.Value & 0b11;
                member.PracticeUltimateFacetTier = action.Value >> 2;
                world.Emit(new SimEvent(SimEventType.UltimateFacetChosen, player.Id, player.Position,
                    member.UltimateFacet, ability: member.Ultimate));
                break;
            case ActionKind.ChooseUltimate:
                ChooseUltimate(world, member, player, action.Ability);
                break;
            case ActionKind.LearnNode:
                Learn(world, run, member, player, action.Value);
                break;
            case ActionKind.PickCard:
                // Check has already matched the hand key in the upper bits to the live hand, so
                // only the index is needed.
                PickCard(world, run, member, player, action.Value & 0b11);
                break;
            case ActionKind.RerollCard:
                CardOffers.Reroll(run.RunSeed, member);
                break;
            case ActionKind.Equip:
                Equip(world, player, action.Value, action.Ability);
                break;
            case ActionKind.Rest:
                Rest(world, member, player, (RestChoice)action.Value);
                break;
            case ActionKind.BuyRelic:
                BuyRelic(world, member, player, action.Value);
                break;
            case ActionKind.UpgradeItem:
                UpgradeItem(world, member, player, (EquipSlot)action.Value);
                break;
            case ActionKind.SellItem:
                SellItem(world, member, player, (EquipSlot)action.Value);
                break;
            case ActionKind.RerollOffers:
                Reroll(world, member, player);
                break;
            case ActionKind.VisitShop:
                member.ShopVisited = true;
                break;
            // Practice only, and validated as such above.
            case ActionKind.SetItem:
                PracticeActions.SetItem(world, member, player, action.Value);
                break;
            // The host's exit: refused above for anyone else.
            case ActionKind.Abandon:
                RunSystem.End(world, run);
                break;
            case ActionKind.Unlearn:
                PracticeActions.Unlearn(world, run, member, player, action.Value);
                break;
            case ActionKind.SwapClass:
                PracticeActions.SwapClass(world, run, member, player, (ClassId)action.Value);
                break;
            case ActionKind.ToggleCooldowns:
                PracticeActions.ToggleCooldowns(world, member, player);
                break;
            case ActionKind.SpawnEnemies:
                PracticeActions.Spawn(world, run, action.Value);
                break;
            case ActionKind.ClearEnemies:
                PracticeActions.Clear(world, run, player);
                break;
            case ActionKind.SpawnWarden:
                PracticeActions.SpawnWarden(world, run, action.Value);
                break;
            case ActionKind.SetPracticeFloor:
                PracticeActions.SetFloor(world, run, action.Value);
                break;
            case ActionKind.SetKit:
                // The kit value packs the facet id above two low bits; those low bits carry the
                // tier.
                Kits.Set(world, member, player, action.Ability, (FacetId)(action.Value >> 2),
                    action.Value & 0b11);
                break;
        }
    }

    /// <summary>The one place the rules are stated, shared by Apply and the boundary.</summary>
    private static RefuseReason? Check(SimWorld world, RunState run, RunPlayer member, PlayerState player, PlayerAction action)
    {
        // An undefined kind is refused before anything else is read, so the switch below never
        // sees one.
        if (!Enum.IsDefined(typeof(ActionKind), action.Kind)) return RefuseReason.BadAction;
        // A finished run refuses everything, including the host's own abandon.
        if (run.Over) return RefuseReason.RunOver;

        // Host-only is a claim about the run group, so nothing else decides it.
        if (action.Kind == ActionKind.Abandon)
            return ReferenceEquals(member, run.Players[0]) ? null : RefuseReason.NotHost;
        // Practice verbs the player may not use outside practice.
        if (PracticeActions.PracticeOnly(action.Kind) && run.Practice is null)
            return RefuseReason.NotPractice;
        if (action.Kind == ActionKind.ChooseUltimate || action.Kind == ActionKind.ChooseUltimateFacet)
        {
            bool facetChoice = action.Kind == ActionKind.ChooseUltimateFacet;
            if (run.Practice is not null)
            {
                if (!player.Alive) return RefuseReason.Dead;
                // A facet of zero is always allowed; any other facet needs an ultimate already
                // chosen.
                if (facetChoice) return
                    PlayerAction.ValidUltimateFacetChoice(action.Value)
                        && (action.Value == 0 || member.Ultimate != AbilityId.None)
                            ? null : RefuseReason.BadAction;
                // In the lab only the facet may be chosen this way.
                return RefuseReason.BadAction;
            }
            // Outside the lab the facet must be 1 or 2, and any ultimate must be in the catalog.
            if (facetChoice ? action.Value < 1 || action.Value > 2 : !UltimateCatalog.IsUltimate(action.Ability))
                return RefuseReason.BadAction;
            var kind = facetChoice ? PickKind.UltimateFacet : PickKind.Ultimate;
            if (!(facetChoice ? UltimateRules.FacetOwed(member) : UltimateRules.UltimateOwed(member)))
                return RefuseReason.NothingPending;
            // Choices must be made in the order Kits gives, so an ultimate owed later cannot be
            // taken out of turn.
            if (Kits.NextPick(member, run.Tree) != kind) return RefuseReason.PickOrder;
            if (run.Phase != RoomPhase.Cleared) return RefuseReason.WrongPhase;
            if (!player.Alive) return RefuseReason.Dead;
            return null;
        }
        if ((action.Kind == ActionKind.PickCard || action.Kind == ActionKind.RerollCard)
            && run.Practice is not null)
            // The lab offers no cards — nothing is owed here.
            return RefuseReason.WrongPhase;
        // A dead player is refused everything below this point.
        if (!player.Alive) return RefuseReason.Dead;
        // Outside the lab, everything but learning and equipping waits for the room to be cleared.
        if (action.Kind != ActionKind.LearnNode && action.Kind != ActionKind.Equip
            && run.Practice is null && run.Phase != RoomPhase.Cleared) return RefuseReason.WrongPhase;

        switch (action.Kind)
        {
            case ActionKind.LearnNode:
            {
                SkillNode? node = run.Tree.Get(action.Value);
                if (node is null) return RefuseReason.UnknownNode;
                if (member.Learned.Contains(action.Value)) return RefuseReason.AlreadyLearned;
                // A learn always needs a point; only outside the lab must it also be the next pick.
                if (member.Points < 1) return RefuseReason.NoPoint;
                if (run.Practice is null && Kits.NextPick(member, run.Tree) != PickKind.Point) return RefuseReason.PickOrder;
                if (!run.Tree.Reachable(action.Value, member.Learned)) return RefuseReason.NotReachable;
                if (node.ClassOnly is { } required && required != member.Class) return RefuseReason.ClassOnly;
                for (int index = 0; index < node.ExclusiveWith.Count; index++)
                    if (member.Learned.Contains(node.ExclusiveWith[index])) return RefuseReason.KeystoneLocked;
                return null;
            }
            case ActionKind.PickCard:
            {
                if (member.PendingCards <= 0) return RefuseReason.NothingPending;
                if (Kits.NextPick(member, run.Tree) != PickKind.Card) return RefuseReason.PickOrder;
                int index = action.Value & 0b11;
                // A negative value refuses outright; the hand key above the index must match
                // the live hand, so a replayed pick against a redealt hand is refused as stale.
                if (action.Value < 0) return RefuseReason.BadAction;
                if ((action.Value >> 2) != member.HandKey()) return RefuseReason.StaleCard;
                if (index >= member.Hand.Length || member.Hand[index].Kind == CardKind.None)
                    return RefuseReason.BadAction;
                return null;
            }
            case ActionKind.RerollCard:
                if (member.PendingCards <= 0) return RefuseReason.NothingPending;
                if (Kits.NextPick(member, run.Tree) != PickKind.Card) return RefuseReason.PickOrder;
                // The value must match the hand level, so a reroll replayed after the level has
                // changed is refused as stale.
                if (action.Value != member.HandLevel) return RefuseReason.StaleCard;
                if (!CardOffers.CanReroll(member)) return RefuseReason.BadAction;
                return null;
            case ActionKind.Equip:
            {
                // Only slots 1 to 3 can be equipped; slot 0 holds the ultimate.
                if (action.Value < 1 || action.Value >= 4) return RefuseReason.BadSlot;
                bool blanking = action.Ability == AbilityId.None;
                if (blanking && player.Slots[action.Value] == AbilityId.None) return RefuseReason.BadAction;
                if (!blanking && !member.Spellbook.Contains(action.Ability)) return RefuseReason.NotLearned;
                return EquipRules.Blocked(world, player, action.Value, action.Ability);
            }
            case ActionKind.Buy:
                return RefuseReason.BadAction;   // shop purchases are their own actions
            case ActionKind.Rest:
                if (!Enum.IsDefined(typeof(RestChoice), action.Value)) return RefuseReason.BadAction;
                if (run.Type != RoomType.Rest) return RefuseReason.WrongRoom;
                // Only the first rest choice is accepted, although the value passed the
                // defined-enum check above.
                if (action.Value != 0) return RefuseReason.BadAction;
                if (member.Rested) return RefuseReason.AlreadyRested;
                return null;
            case ActionKind.VisitShop:
                if (run.Type != RoomType.Shop) return RefuseReason.WrongRoom;
                // Each player must be within reach of the service spot themselves.
                if (!run.InServiceReach(player.Position)) return RefuseReason.OutOfReach;
                return null;
            case ActionKind.BuyRelic:
            {
                if (run.Type != RoomType.Shop) return RefuseReason.WrongRoom;
                if (action.Value < 0 || action.Value >= member.RelicOffers.Count
                    || member.RelicOffers[action.Value] == RelicId.None)
                    return RefuseReason.NoSuchOffer;
                // Replacing a filled slot: the seller buys back what sits there, and
                // the purchase has to be affordable with that figure counted in.
                RelicDef def = RelicCatalog.Get(member.RelicOffers[action.Value]);
                // When the relic's slot is already filled, the sell-back value of what sits there
                // counts towards the price.
                long rebate = member.Equipped[(int)def.Slot] == RelicId.None ? 0
                    : ItemShop.SellBack(member.Tiers[(int)def.Slot]);
                // The 400 here must match the price BuyRelic charges.
                if (member.Gold + rebate < 400) return RefuseReason.NotEnoughGold;
                return null;
            }
            case ActionKind.SellItem:
                if (run.Type != RoomType.Shop) return RefuseReason.WrongRoom;
                if (action.Value < 0 || action.Value > 3) return RefuseReason.BadSlot;
                if (member.Equipped[action.Value] == RelicId.None) return RefuseReason.SlotEmpty;
                return null;
            case ActionKind.UpgradeItem:
                if (run.Type != RoomType.Shop) return RefuseReason.WrongRoom;
                if (action.Value < 0 || action.Value > 3) return RefuseReason.BadSlot;
                if (member.Equipped[action.Value] == RelicId.None) return RefuseReason.SlotEmpty;
                if (member.Tiers[action.Value] >= 3) return RefuseReason.ItemMaxed;
                if (member.Gold < ItemShop.UpgradePrice(member.Tiers[action.Value]))
                    return RefuseReason.NotEnoughGold;
                return null;
            case ActionKind.RerollOffers:
                if (run.Type != RoomType.Shop) return RefuseReason.WrongRoom;
                if (member.Gold < ItemShop.RerollPrice(member.Rerolls)) return RefuseReason.NotEnoughGold;
                return null;
            // Practice only: the lab's own item editing.
            case ActionKind.SetItem:
                return PracticeActions.SetItemRefusal(action.Value);
            case ActionKind.Unlearn:
                return PracticeActions.UnlearnRefusal(world, run, member, player, action.Value);
            case ActionKind.SwapClass:
                return Enum.IsDefined(typeof(ClassId), action.Value) ? null : RefuseReason.BadAction;
            case ActionKind.ToggleCooldowns:
                return null;
            case ActionKind.SpawnEnemies:
                return PracticeActions.SpawnRefusal(world, action.Value);
            case ActionKind.ClearEnemies:
                return null;
            case ActionKind.SpawnWarden:
                return PracticeActions.SpawnWardenRefusal(world, action.Value);
            // 1..the last floor.
            case ActionKind.SetPracticeFloor:
                // Floors are numbered 1 to 30.
                return action.Value is >= 1 and <= 30 ? null : RefuseReason.BadAction;
            // The lab may build any legal loadout, validated as on a pick.
            case ActionKind.SetKit:
                return PracticeActions.SetKitRefusal(member, action);
            default:
                return null;
        }
    }

    private static void ChooseUltimate(SimWorld world, RunPlayer member, PlayerState player, AbilityId ultimate)
    {
        // Swapping to a different ultimate ends the running one and its aura.
        if (member.Ultimate != ultimate)
        {
            // The tempest state is cleared only when the ultimate changes; choosing the same one
            // again keeps it.
            player.TempestEndTick = 0;
            player.TempestTargetId = 0;
            player.TempestStreak = 0;
            UltimateRules.LiveAura(world, player.Id)?.End(EndReason.OwnerGone);
        }
        member.Ultimate = ultimate;
        // A fresh ultimate starts at its first facet, not carrying the last one's.
        member.UltimateFacet = 0;

        // Having an ultimate makes it ready at once; choosing none resets the charge to the full
        // amount needed.
        player.UltimateCooldown = ultimate != AbilityId.None ? SimScalar.Zero : Tuning.UltimateChargeNeeded;
        world.Emit(new SimEvent(SimEventType.UltimateChosen, player.Id, player.Position, 0, ability: ultimate));
    }

    private static void Learn(SimWorld world, RunState run, RunPlayer member, PlayerState player, int id)
    {
        SkillNode node = run.Tree.Get(id)!;
        // Check made sure at least one point was present, so this cannot go below zero.
        member.Points--;
        // The lab never runs out of points.
        if (run.Practice is not null) member.Points = 1;
        member.Learned.Add(id);
        Builds.Refresh(world, member);
        world.Emit(new SimEvent(SimEventType.NodeLearned, player.Id, player.Position, id, ability: node.Ability));
    }

    private static void PickCard(SimWorld world, RunState run, RunPlayer member, PlayerState player, int index)
    {
        Card card = member.Hand[index];
        Kits.Apply(world, member, player, card);
        member.PendingCards--;
        // The level resets before the new hand is dealt, so the deal opens at base level.
        member.HandLevel = 0;   // the next pick opens at base
        Kits.DealHand(world, run, member);
        world.Emit(new SimEvent(SimEventType.CardPicked, player.Id, player.Position,
            ((int)card.Kind << 8) | (int)card.Facet, (SimScalar)card.Tier, ability: card.Ability));
    }

    /// <summary>
    /// Slot 0 (the ultimate) is the client's to set and never equipped in combat.
    /// Dragging an ability onto a slot swaps when it is already carried; dropping
    /// <see cref="AbilityId.None"/> blanks the slot, so a build can choose fewer spells
    /// than there are slots.
    /// </summary>
    private static void Equip(SimWorld world, PlayerState player, int slot, AbilityId ability)
    {
        int existing = -1;
        if (ability != AbilityId.None)
            for (int index = 1; index < 4; index++)
                if (player.Slots[index] == ability) existing = index;
        // When the ability already sits in another slot, that slot takes whatever the target
        // holds, so the two slots trade places.
        if (existing > 0 && existing != slot) Put(world, player, existing, player.Slots[slot]);
        Put(world, player, slot, ability);
    }

    /// <summary>The common tail of every putting of an ability into a slot: the assignment,
    /// the fresh slot start, the receipt.</summary>
    internal static void Put(SimWorld world, PlayerState player, int slot, AbilityId ability)
    {
        player.Slots[slot] = ability;
        player.CooldownReadyTick[slot] = 0;   // a filled slot starts fresh
        world.Emit(new SimEvent(SimEventType.AbilityEquipped, player.Id, player.Position, slot, ability: ability));
    }

    private static void Rest(SimWorld world, RunPlayer member, PlayerState player, RestChoice choice)
    {
        member.Rested = true;
        member.RestedWith = choice;
        RunSystem.Heal(player, Tuning.RestHealFraction);
        // Relics that react to a full heal fire at the rest too.
        RelicRules.FullHealed(world, player);
        world.Emit(new SimEvent(SimEventType.RestTaken, player.Id, player.Position, (int)choice));
    }

    private static void BuyRelic(SimWorld world, RunPlayer member, PlayerState player, int offer)
    {
        RelicId relic = member.RelicOffers[offer];
        EquipSlot slot = RelicCatalog.Get(relic).Slot;
        // At most one relic per slot: replacing sells the old one first, so the buy
        // reads as one action.
        if (member.Equipped[(int)slot] != RelicId.None) SellItem(world, member, player, slot);
        member.RelicOffers[offer] = RelicId.None;
        int paid = 400;
        member.Gold -= paid;
        RelicRules.Set(world, member, relic, 1);
        world.Emit(new SimEvent(SimEventType.RelicBought, player.Id, player.Position, paid, (SimScalar)(int)relic));
    }

    private static void SellItem(SimWorld world, RunPlayer member, PlayerState player, EquipSlot slot)
    {
        RelicId relic = member.Equipped[(int)slot];
        int refund = ItemShop.SellBack(member.Tiers[(int)slot]);
        member.Gold += refund;
        RelicRules.Set(world, member, relic, 0);
        world.Emit(new SimEvent(SimEventType.ItemSold, player.Id, player.Position, refund, (SimScalar)(int)relic));
    }

    /// <summary>Pay the gold, raise the tier; the relic stays buyable until it reaches
    /// the top tier.</summary>
    private static void UpgradeItem(SimWorld world, RunPlayer member, PlayerState player, EquipSlot slot)
    {
        RelicId relic = member.Equipped[(int)slot];
        int tier = member.Tiers[(int)slot];
        int paid = ItemShop.UpgradePrice(tier);
        member.Gold -= paid;
        // The relic stays buyable only while the new tier is below 3, the maximum that Check
        // enforces.
        RelicRules.Set(world, member, relic, tier + 1);
        world.Emit(new SimEvent(SimEventType.ItemUpgraded, player.Id, player.Position, paid, (SimScalar)(int)relic));
    }

    /// <summary>Pay, then a fresh set of offers is drawn; each reroll costs more.</summary>
    private static void Reroll(SimWorld world, RunPlayer member, PlayerState player)
    {
        // The price is read before the count goes up, so the first reroll is charged at
        // RerollPrice(0).
        int paid = ItemShop.RerollPrice(member.Rerolls);
        member.Gold -= paid;
        member.Rerolls++;
        world.Emit(new SimEvent(SimEventType.OffersRerolled, player.Id, player.Position, paid));
        // New offers are drawn after payment and the event, so they replace the offers that were
        // there.
        RunSystem.OfferRelicsTo(world, member);
    }

}
