using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// Room entry, clearing, door votes, death and reaction counting. Runs after the other systems each tick.
/// </summary>
internal static class RunSystem
{
    internal static void BuildRoom(SimWorld world, RunState run)
    {
        (RoomLayout layout, RoomShape shape) = Generate(run);
        // The collision shape swaps before the layout and arena points change, so both describe
        // the same room afterwards.
        world.SwapRoom(shape);
        run.Layout = layout;
        run.Arena = layout.ToPoints();
        run.LayoutSeed = layout.Seed;
    }

    internal static (RoomLayout, RoomShape) Generate(RunState run)
    {
        if (run.Practice != null)
        {
            RoomLayout practice = PracticeArena.Build();
            return (practice, PracticeArena.ShapeOf(practice));
        }

        // Build takes the seed, floor, room and current spec, so the same inputs should give the
        // same room again.
        RoomLayout layout = RoomGen.Build(run.RunSeed, run.Floor, run.Room, run.Current);
        // Collision uses the sealed shape when the layout has one.
        return (layout, layout.SealedShape ?? layout.Shape);
    }

    internal static void EnterRoom(SimWorld world, bool alreadyBuilt = false)
    {
        RunState run = world.Run;
        // Safety net: end any encounter still running.
        if (world.Warden != null)
        {
            WardenSystem.End(world);
        }
        if (world.Boss != null)
        {
            BossSystem.End(world);
        }
        // A caller that already built the room skips the second build.
        if (run.Generated && !alreadyBuilt)
        {
            BuildRoom(world, run);
        }

        run.Offer.Clear();
        // A vote of -1 means no door; stale votes and the countdown must not carry into the new
        // room.
        run.VotedDoor = -1;
        run.DoorCountdownEndTick = 0;
        run.DoorsLocked = false;
        run.BossHealTick = 0;
        // Per-room pools reset on entry.
        run.RoomXp = 0;
        run.RoomGold = 0;
        MomentumRules.Reset(run);
        world.EnemyScale = RunState.FloorMultiplier(run.ScalingFloor);
        foreach (RunPlayer member in run.Players)
        {
            member.ReviverId = 0;
            member.ReviveTicks = 0;
            // Revive ring progress is cleared so a half-finished revive does not finish in the
            // next room.
            Array.Clear(member.RingEnteredTick, 0, member.RingEnteredTick.Length);
            member.ImmuneEndTick = 0;
            member.Rested = false;
            member.ShopVisited = false;
            member.Vote = -1;
            // Cheat-death counts per room: re-prime it from the relic tier.
            int lastBreath = member.TierOf(RelicId.LastBreath);
            // Tier value A is cast to an integer to give the charges for this room; with no tier
            // there are none.
            member.LastBreathLeft = lastBreath > 0 ? (int)RelicCatalog.Get(RelicId.LastBreath).Tier(lastBreath).A : 0;
            // Shop rerolls are per room too.
            member.Rerolls = 0;
        }

        for (int index = 0; index < world.Players.Count; index++)
        {
            PlayerState player = world.Players[index];
            player.TempestEndTick = 0;
            player.TempestTargetId = 0;
            player.TempestStreak = 0;
            player.RootedUntilTick = 0;
            // Only a still-running Unyielding window carries over.
            player.InvulnerableEndTick = player.UnyieldingEndTick > world.Tick ? player.UnyieldingEndTick : 0;
            CastingSystem.EndChannel(world, player, false);
            // Players are spread by index around the spawn so they do not stack on one point.
            player.Position = PlayerSystem.SpreadAround(run.Arena.PlayerSpawn, index, world.Players.Count);
            if (!player.Alive)
            {
                Revive(world, player, 0);
            }

            // Eviction runs after the move to spawn, because only the final position can overlap a
            // seal.
            EvictFromSeals(world, player);

            // Entry wipes the board rather than settling it: no cooldowns, no cast, no banked dash, a full Ward.
            player.DashEndTick = 0;
            player.PushVelocity = Vec2.Zero;
            player.EmberPending = false;
            for (int slot = 0; slot < 4; slot++)
            {
                player.CooldownReadyTick[slot] = 0;
            }
            player.FrostwindCooldownRemainders = 0;
            player.DashCharges = Builds.DashCharges(world, player.Id);
            player.DashRechargeTicks = 0;
            player.FrostShellReadyTick = 0;
            player.VeilRefundReadyTick = 0;
            RunPlayer member = run.For(player.Id);
            int tier = member != null ? member.TierOf(RelicId.WardStone) : 0;
            var ward = tier > 0 ? RelicCatalog.Get(RelicId.WardStone).Tier(tier) : null;
            // A Ward tier whose B is zero or less leaves the current Ward untouched.
            if (ward == null)
            {
                player.Ward = (SimScalar)0;
            }
            else if (ward.B > (SimScalar)0)
            {
                player.Ward = RelicRules.WardFill(ward, player);
            }
            // The fresh fill is banked, so no pending refill spends on top of it.
            if (member != null)
            {
                member.WardRefillTick = 0;
            }
        }

        // Hostiles from the past room end with it.
        foreach (HostileState hostile in world.Hostiles)
        {
            world.Emit(new SimEvent(SimEventType.HostileEnded, hostile.Id, hostile.Position, 0, default, default, default, default, default, default, false, default));
        }
        world.Hostiles.Clear();
        world.EnemyDeliveries.Clear();
        EndPendingBursts(world);
        // Areas do not transfer to the next arena.
        EndLingeringAreas(world);
        EffigySystem.Clear(world);
        OrbitSystem.Clear(world);
        foreach (PickupState pickup in world.Pickups)
        {
            world.Emit(new SimEvent(SimEventType.OrbExpired, pickup.Id, pickup.Position, 0, default, default, default, default, default, default, false, default));
        }
        world.Pickups.Clear();
        // Gold earned before the door belongs to the room it was paid in, not the next.
        world.PendingSplits.Clear();

        world.Emit(new SimEvent(SimEventType.RoomStarted, run.Room, run.Arena.PlayerSpawn, run.Floor, (SimScalar)(int)run.Type, default, default, default, default, default, false, default));
        // The phase is set before hazards, demolition and the director start, so they see a
        // fighting room.
        run.Phase = RoomPhase.Fighting;
        RoomHazards.EnterRoom(world, run);
        Demolition.Enter(world, run);
        if (run.Practice != null)
        {
            // Free play: no director, no enemies, nothing ends this room.
            world.StopRoom();
            return;
        }

        if (run.BossRoom)
        {
            world.StartRoom(run.Room, run.Arena.EnemySpawns, run.Floor, run.Current, true);
            // Ungenerated runs and seeds with no boss both fall back to the Warden.
            EnemyKind kind = run.Generated ? RoomGen.BossFor(run.RunSeed, run.Floor) ?? EnemyKind.Warden : EnemyKind.Warden;
            if (kind == EnemyKind.Warden)
            {
                WardenSystem.BeginEncounter(world, run.Floor, run.Arena.RewardPoint, run.Encounter);
            }
            else
            {
                BossSystem.Begin(world, kind, run.Floor, run.Arena.RewardPoint, run.Encounter, kind == EnemyKind.CatacombBoss);
            }
            return;
        }

        world.StartRoom(run.Room, run.Arena.EnemySpawns, run.Floor, run.Current, false);
    }

    /// <summary>
    /// Pushes a player standing in a sealed doorway's recess or seal out in front of it.
    /// </summary>
    internal static void EvictFromSeals(SimWorld world, PlayerState player)
    {
        if (!world.DoorsSealed)
        {
            return;
        }
        RoomLayout layout = world.Run.Layout;
        // Index 0 is the entry and indices from 1 are doors, so Seals must hold one more entry
        // than Doors.
        for (int index = 0; index <= layout.Doors.Count; index++)
        {
            var slot = index == 0 ? layout.Entry : layout.Doors[index - 1];
            if (slot.Flush)
            {
                continue;
            }
            Box seal = layout.Seals[index];
            Box openingMouth = slot.RecessFootprint;
            // Only a player inside the recess or touching the seal is moved.
            if (!openingMouth.Holds(player.Position) && !Geometry.CircleOverlapsBox(player.Position, Tuning.PlayerRadius, seal, out _))
            {
                continue;
            }
            SimScalar along = Vec2.Dot(player.Position - slot.Position, new Vec2(slot.Facing.Y, -slot.Facing.X));
            // The sideways offset is clamped to the recess half width so the player lands in front
            // of the opening.
            along = SimMath.Max(-Tuning.DoorRecessHalfWidth, SimMath.Min(Tuning.DoorRecessHalfWidth, along));
            SimScalar away = SimMath.Max((SimScalar)0, SimMath.Max(
                Vec2.Dot(seal.Min - slot.Position, slot.Facing),
                Vec2.Dot(seal.Max - slot.Position, slot.Facing)));
            player.Position = slot.Position + new Vec2(slot.Facing.Y, -slot.Facing.X) * along
                + slot.Facing * (away + Tuning.DoorBrazierSize + Tuning.PlayerRadius + SimScalar.FromRaw(214748368L));
            player.PushVelocity = Vec2.Zero;
        }
    }

    private static void OfferRelics(SimWorld world, RunState run)
    {
        foreach (RunPlayer member in run.Players)
        {
            OfferRelicsTo(world, member);
        }
    }

    /// <summary>Deals this member's relic offer: up to three relics they have no tier of yet, at most one per equip slot.</summary>
    internal static void OfferRelicsTo(SimWorld world, RunPlayer member)
    {
        member.RelicOffers.Clear();
        member.OfferedRelics.Clear();
        var pool = new List<RelicId>();
        foreach (RelicDef def in RelicCatalog.All)
        {
            if (member.TierOf(def.Id) == 0)
            {
                pool.Add(def.Id);
            }
        }
        for (int slot = 0; slot < 3 && pool.Count > 0; slot++)
        {
            // Each pick draws from the world random, so the order of these draws affects every
            // later roll.
            int pick = (int)(world.Random.NextUInt() % (uint)pool.Count);
            member.RelicOffers.Add(pool[pick]);
            member.OfferedRelics.Add(pool[pick]);
            EquipSlot held = RelicCatalog.Get(pool[pick]).Slot;
            // Removing every relic of the picked slot keeps one offer per equip slot; fewer than
            // three slots yield fewer offers.
            pool.RemoveAll(id => RelicCatalog.Get(id).Slot == held);
            world.Emit(new SimEvent(SimEventType.RelicOffered, member.PlayerId, Vec2.Zero, slot, (SimScalar)(int)member.RelicOffers[slot], default, default, default, default, default, false, default));
        }
    }

    internal static void AfterStep(SimWorld world)
    {
        RunState run = world.Run;
        // A run that is over is not stepped again.
        if (run == null || run.Over)
        {
            return;
        }

        // Reactions are counted before anything else, from every event emitted this tick.
        CountReactions(world, run);

        // A cleared room brings the fallen back.
        if (run.Phase == RoomPhase.Cleared && run.Practice == null)
        {
            ReviveFallen(world);
        }
        // The wipe check runs after the cleared-room revive, so a party that dies as the room
        // clears comes back instead of losing.
        if (!AnyoneAlive(world, run))
        {
            End(world, run);
            return;
        }

        ReviveSystem.Step(world);
        Pickups(world);

        if (run.Phase == RoomPhase.Fighting)
        {
            // Doors open once the director reports the room cleared.
            if (world.Director != null && world.Director.Cleared)
            {
                OpenDoors(world);
            }
            return;
        }

        // Cleared. A shop or rest holds the doors shut until its gate is met; everything else opens on the first step.
        if (run.DoorsLocked)
        {
            if (run.BossHealTick != 0)
            {
                // After a boss, wait out the heal delay.
                if (world.Tick < run.BossHealTick)
                {
                    return;
                }
                run.BossHealTick = 0;
            }
            // Shop and rest rooms stay shut until the service gate is met.
            if (run.Type is RoomType.Shop or RoomType.Rest && !ServiceGateMet(world, run))
            {
                return;
            }
            if (PicksPending(world, run))
            {
                // Open card picks keep the doors shut too.
                return;
            }
            run.DoorsLocked = false;
            if (world.DoorsSealed)
            {
                world.OpenSeals(run.Layout.Shape);
            }
            world.Emit(new SimEvent(SimEventType.DoorsUnlocked, run.Room, run.Arena.RewardPoint, 0, default, default, default, default, default, default, false, default));
        }

        IReadOnlyList<Box> zones = run.DoorZones;
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            RunPlayer member = run.For(player.Id);
            if (member == null)
            {
                continue;
            }
            // Dead players and bots never stand in a zone, so their vote is always -1.
            int zone = player.Alive && !run.IsBot(player.Id) ? StandVote.ZoneOf(player.Position, zones) : -1;
            if (zone != member.Vote)
            {
                member.Vote = zone;
                world.Emit(new SimEvent(SimEventType.VoteChanged, player.Id, player.Position, zone, default, default, default, default, default, default, false, default));
            }
        }

        int agreed = StandVote.Agreed(world.Players, zones, VoterRule.Living, run);
        if (agreed != run.VotedDoor)
        {
            run.VotedDoor = agreed;
            // Changing the agreed door restarts the countdown from nothing.
            run.DoorCountdownEndTick = 0;
        }
        run.DoorCountdownEndTick = StandVote.Countdown(run.DoorCountdownEndTick, agreed != -1, world.Tick, Tuning.Ticks(Tuning.VoteCountdownSeconds));
        // An end tick of zero means no countdown is running.
        if (run.DoorCountdownEndTick == 0 || world.Tick < run.DoorCountdownEndTick)
        {
            return;
        }

        // The agreed index picks the offer, while DoorSlotOf maps it to the door that is shown.
        RoomSpec chosen = run.Offer[agreed];
        world.Emit(new SimEvent(SimEventType.RoomChosen, agreed, run.Arena.Doors[run.DoorSlotOf(agreed)].Position, (int)chosen.Reward, default, default, default, default, default, default, false, default));
        // Six rooms make a floor; after room 6 the next is room 1 of the next floor.
        if (++run.Room > 6)
        {
            run.Room = 1;
            run.Floor++;
        }
        run.Current = chosen;
        EnterRoom(world);
    }

    internal static void OpenDoors(SimWorld world)
    {
        world.BarrelSpots.Clear();
        world.NextBarrelRefillTick = 0;
        RoomHazards.EndAll(world);
        RoomHazards.ClearStatuses(world);
        RunState run = world.Run;
        run.Phase = RoomPhase.Cleared;
        // Shop and rest rooms hold the doors until every member has used them.
        run.DoorsLocked = run.Practice == null && (run.Type == RoomType.Rest || run.Type == RoomType.Shop);
        // Clearing a room brings the fallen back.
        if (run.Practice == null)
        {
            ReviveFallen(world);
        }
        RoomSolids.EjectFromService(world);
        if (run.Practice == null && world.Director != null && world.Director.IsBoss)
        {
            // A boss room holds its doors for the heal delay, whatever its type.
            run.DoorsLocked = true;
            run.BossHealTick = world.Tick + Tuning.Ticks(Tuning.WardenHealDelaySeconds);
        }
        // Layout offers win; without a layout, offers roll from the seed, floor and room.
        IReadOnlyList<RoomSpec> specs = run.Layout?.Offers ?? DoorOffers.Roll(run.RunSeed, run.Floor, run.Room);
        run.Offer.Clear();
        // Offers beyond the number of arena doors are dropped.
        for (int index = 0; index < specs.Count && index < run.Arena.Doors.Count; index++)
        {
            run.Offer.Add(specs[index]);
        }
        world.Emit(new SimEvent(SimEventType.DoorsOpened, run.Room, run.Arena.RewardPoint, run.Offer.Count, default, default, default, default, default, default, false, default));
        if (run.Type == RoomType.Shop)
        {
            // Each member gets their own relic offer.
            OfferRelics(world, run);
        }

        RoomRewards.Grant(world, run);
        // Math.Max only raises the count; a member already holding more keeps it.
        if (run.Practice == null && run.Finale && run.Floor == 4)
        {
            // The finale grants at least two ultimates.
            foreach (RunPlayer member in run.Players)
            {
                member.UltimateRewards = Math.Max(member.UltimateRewards, 2);
            }
        }

        // Pending card picks hold the doors too.
        if (PicksPending(world, run))
        {
            run.DoorsLocked = true;
        }
        if (!run.DoorsLocked && world.DoorsSealed)
        {
            // A room with nothing to wait on opens the same tick it is cleared, so the seals open here as well.
            world.OpenSeals(run.Layout.Shape);
        }
    }

    /// <summary>True while a non-bot member of a real run still has a pick pending.</summary>
    internal static bool PicksPending(SimWorld world, RunState run)
    {
        if (run.Practice != null)
        {
            return false;
        }
        foreach (PlayerState player in world.Players)
        {
            RunPlayer member = run.For(player.Id);
            if (member != null && !run.IsBot(player.Id) && Kits.Pending(world, member) > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True once every present run member has rested or visited the shop. Nobody present keeps it shut.</summary>
    internal static bool ServiceGateMet(SimWorld world, RunState run)
    {
        bool present = false;
        foreach (PlayerState player in world.Players)
        {
            RunPlayer member = run.For(player.Id);
            if (member == null)
            {
                continue;
            }
            present = true;
            if (!(run.Type == RoomType.Rest ? member.Rested : member.ShopVisited))
            {
                return false;
            }
        }
        // With no member present this returns false and the doors stay shut.
        return present;
    }

    /// <summary>Brings every fallen player back.</summary>
    internal static void ReviveFallen(SimWorld world)
    {
        foreach (PlayerState player in world.Players)
        {
            if (!player.Alive)
            {
                Revive(world, player, 0);
            }
        }
    }

    internal static void Revive(SimWorld world, PlayerState player, int reviverId)
    {
        // A revive sets health to a fixed value, not a fraction of maximum.
        player.Health = Tuning.ReviveHealth;
        // Unyielding grants a short invulnerability after a revive.
        player.UnyieldingEndTick = Builds.SheetFor(world, player.Id).Has(RuleId.Unyielding) ? world.Tick + Tuning.Ticks(Tuning.UnyieldingInvulnerableSeconds) : 0;
        player.DashCharges = Builds.DashCharges(world, player.Id);
        player.DashRechargeTicks = 0;
        RoomHazards.ClearStatuses(world, player);
        player.PushVelocity = Vec2.Zero;
        RunPlayer member = world.Run?.For(player.Id);
        if (member != null)
        {
            member.ReviverId = 0;
            member.ReviveTicks = 0;
            Array.Clear(member.RingEnteredTick, 0, member.RingEnteredTick.Length);
            // Immune from the next tick through the revive immunity window.
            member.ImmuneEndTick = world.Tick + 1 + Tuning.Ticks(Tuning.ReviveImmuneSeconds);
            // Max keeps any longer invulnerability already granted, such as an Unyielding window.
            player.InvulnerableEndTick = SimMath.Max(player.InvulnerableEndTick, ReviveRules.ImmunityEndTick(member, player));
        }
        world.Emit(new SimEvent(SimEventType.PlayerRevived, player.Id, player.Position, reviverId, default, default, default, default, default, default, false, default));
    }

    private static void CountReactions(SimWorld world, RunState run)
    {
        for (int index = 0; index < world.Events.Count; index++)
        {
            // Reactions owned by -2 are left out of the run stats.
            if (world.Events[index].Type == SimEventType.Reaction && world.Events[index].Owner != -2)
            {
                run.Stats.Reactions[(int)world.Events[index].Reaction]++;
            }
        }
    }

    private static bool AnyoneAlive(SimWorld world, RunState run)
    {
        foreach (RunPlayer member in run.Players)
        {
            PlayerState player = world.FindPlayer(member.PlayerId);
            if (player != null && player.Alive)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Area effects leave with the room instead of lingering into the next arena.</summary>
    internal static void EndLingeringAreas(SimWorld world)
    {
        foreach (EffectState effect in world.Effects)
        {
            if (!effect.Dead && effect.IsArea)
            {
                effect.End(EndReason.OwnerGone);
            }
        }
    }

    /// <summary>
    /// Thunderclap, Ice Effigy, Meteor and Arc Beam bursts still inside their delay leave with the room.
    /// </summary>
    /// <remarks>
    /// Only bursts that have not fired yet are ended.
    /// </remarks>
    internal static void EndPendingBursts(SimWorld world)
    {
        world.RecentBursts.Clear();
        foreach (EffectState effect in world.Effects)
        {
            if (effect.Dead || effect.Fired || effect.Body != Body.Burst)
            {
                continue;
            }
            if (effect.Source is AbilityId.Thunderclap or AbilityId.IceEffigy or AbilityId.Meteor or AbilityId.ArcBeam)
            {
                effect.End(EndReason.OwnerGone);
            }
        }
    }

    internal static void End(SimWorld world, RunState run)
    {
        run.Over = true;
        run.EndTick = world.Tick;
        if (world.Warden != null)
        {
            WardenSystem.End(world);
        }
        if (world.Boss != null)
        {
            BossSystem.End(world);
        }
        RoomHazards.EndAll(world);
        RoomHazards.ClearStatuses(world);
        EndPendingBursts(world);
        EffigySystem.Clear(world);
        OrbitSystem.Clear(world);
        world.Emit(run.Practice == null
            ? new SimEvent(SimEventType.RunEnded, run.Floor, Vec2.Zero, run.Room, (SimScalar)run.SurvivedTicks(world.Tick), default, default, default, default, default, false, default)
            : new SimEvent(SimEventType.PracticeLeft, 0, Vec2.Zero, 0, default, default, default, default, default, default, false, default));
    }

    /// <summary>Health orbs: each expires, or heals the first living player in reach.</summary>
    private static void Pickups(SimWorld world)
    {
        int keep = 0;
        // Kept orbs compact in place at the front and the rest are cut off afterwards, so there is
        // no removal while iterating.
        for (int index = 0; index < world.Pickups.Count; index++)
        {
            PickupState pickup = world.Pickups[index];
            if (world.Tick >= pickup.EndTick)
            {
                world.Emit(new SimEvent(SimEventType.OrbExpired, pickup.Id, pickup.Position, 0, default, default, default, default, default, default, false, default));
                continue;
            }
            PlayerState picker = null;
            // The first living player in list order wins the orb, not the nearest.
            foreach (PlayerState player in world.Players)
            {
                if (player.Alive && Vec2.Distance(player.Position, pickup.Position) <= Tuning.OrbPickupRadius)
                {
                    picker = player;
                    break;
                }
            }
            if (picker != null)
            {
                SimScalar gained = Heal(picker, pickup.HealFraction);
                world.Emit(new SimEvent(SimEventType.OrbPicked, pickup.Id, pickup.Position, picker.Id, gained, default, default, default, default, default, false, default));
            }
            else
            {
                world.Pickups[keep++] = pickup;
            }
        }
        world.Pickups.RemoveRange(keep, world.Pickups.Count - keep);
    }

    internal static SimScalar Heal(PlayerState player, SimScalar fraction)
    {
        SimScalar before = player.Health;
        // The heal is capped at maximum health and returns only the amount gained, so 0 at full
        // health.
        player.Health = SimMath.Min(player.MaxHealth, player.Health + player.MaxHealth * fraction);
        return player.Health - before;
    }
}
