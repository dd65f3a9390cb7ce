namespace Conflux.Sim;

/// <summary>The revive mechanic's own rules: an immunity window after getting back up, the rising
/// shell inside it, and when the shield starts.</summary>
internal static class ReviveRules
{
    /// <summary>True while the player is inside their revive immunity or an unyielding
    /// window.</summary>
    internal static bool Immune(SimWorld world, PlayerState player)
    {
        // A non-member still has the unyielding window; the revive end counts as 0 for them.
        return world.Tick < ImmunityEndTick(world.Run?.For(player.Id), player);
    }

    /// <summary>The later of the revive immunity's end and the player's unyielding end.</summary>
    internal static int ImmunityEndTick(RunPlayer member, PlayerState player)
    {
        return SimMath.Max(member?.ImmuneEndTick ?? 0, player.UnyieldingEndTick);
    }

    /// <summary>Just back up: true until the rising window ends.</summary>
    internal static bool Rising(SimWorld world, PlayerState player)
    {
        return RisingAt(world, player.Id, world.Tick);
    }

    internal static bool RisingAt(SimWorld world, int playerId, int tick)
    {
        RunPlayer member = world.Run?.For(playerId);
        return member != null && tick < RiseEndTick(member);
    }

    /// <summary>When the rising window ends: the shell's seconds before the immunity's end.</summary>
    internal static int RiseEndTick(RunPlayer member)
    {
        // Rising covers the start of the immunity: with ImmuneEndTick at 1000 and a 60-tick shell,
        // rising lasts until tick 940.
        return member.ImmuneEndTick - Tuning.Ticks(Tuning.ReviveShellSeconds);
    }

    /// <summary>When the shield starts: the immune seconds before the immunity's end.</summary>
    internal static int ShieldFromTick(RunPlayer member)
    {
        // With 1000 and 180 immune ticks, the shield window starts at 820.
        return member.ImmuneEndTick - Tuning.Ticks(Tuning.ReviveImmuneSeconds);
    }
}

/// <summary>Revive pickups: standing in a downed member's ring brings them back.</summary>
internal static class ReviveSystem
{
    internal static void Step(SimWorld world)
    {
        RunState run = world.Run;
        // Only in live combat; practice rooms and finished runs have no pickups.
        if (run == null || run.Over || run.Practice != null || run.Phase != RoomPhase.Fighting)
        {
            return;
        }
        if (BossRules.HoldsPlayers(world, world.Tick))
        {
            return; // while a boss holds the players, a downed partner cannot be picked back up
        }
        SimScalar radiusSquared = Tuning.RevivePickupRadius * Tuning.RevivePickupRadius;
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState subject = world.Players[i];
            if (subject.Alive)
            {
                continue;
            }
            RunPlayer member = run.For(subject.Id);
            if (member == null)
            {
                continue;
            }
            // Computed once before the hand-off check, so the lost-progress ratio and the finish
            // test use the same target.
            int needed = Tuning.ReviveTicksFor(world, member);
            // A reviver entering the ring stamps their slot; stepping out clears it.
            for (int j = 0; j < member.RingEnteredTick.Length; j++)
            {
                // Ring slot j belongs to player id j+1; ids are assumed to start at 1 with no
                // gaps.
                PlayerState mate = world.FindPlayer(j + 1);
                bool inside = mate != null && mate.Alive
                              && (mate.Position - subject.Position).LengthSquared <= radiusSquared;
                if (!inside)
                {
                    member.RingEnteredTick[j] = 0;
                }
                else if (member.RingEnteredTick[j] == 0)
                {
                    // A tick of 0 means not inside, so a reviver entering on tick 0 keeps being
                    // stamped again.
                    member.RingEnteredTick[j] = world.Tick;
                }
            }
            // The longest-standing reviver is the current one.
            int currentReviver = 0;
            int currentSince = 0;
            for (int j = 0; j < member.RingEnteredTick.Length; j++)
            {
                int since = member.RingEnteredTick[j];
                // Ties go to the lowest slot, since only a strictly earlier tick replaces the
                // current reviver.
                if (since != 0 && (currentReviver == 0 || since < currentSince))
                {
                    currentReviver = j + 1;
                    currentSince = since;
                }
            }
            // A hand-off (including the reviver leaving) announces itself and restarts the
            // progress from zero.
            if (currentReviver != member.ReviverId)
            {
                if (member.ReviverId != 0)
                {
                    world.Emit(new SimEvent(SimEventType.ReviveReset, subject.Id,
                                            subject.Position, member.ReviverId,
                                            (SimScalar)member.ReviveTicks / (SimScalar)needed));
                }
                member.ReviverId = currentReviver;
                // A hand-off starts from zero; no progress carries over between revivers.
                member.ReviveTicks = 0;
                if (currentReviver != 0)
                {
                    world.Emit(new SimEvent(SimEventType.ReviveStarted, subject.Id,
                                            subject.Position, currentReviver));
                }
            }
            if (currentReviver != 0)
            {
                member.ReviveTicks++;
                if (member.ReviveTicks >= needed)
                {
                    RunSystem.Revive(world, subject, currentReviver);
                }
            }
        }
    }
}
