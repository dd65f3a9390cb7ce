namespace Conflux.Sim;

/// <summary>
/// Kill and level rewards.
/// </summary>
internal static class RunRewards
{
    internal static void EnemyDied(SimWorld world, EnemyState enemy)
    {
        RunState run = world.Run;
        // The kind's integer value indexes the kill table directly, so every kind must have an
        // entry there.
        run.Stats.Kills[(int)enemy.Kind]++;
        if (EnemyCatalog.IsElite(enemy.Kind))
        {
            run.Stats.ElitesKilled++;
        }

        // Every living member's ultimate charges by the same amount, whoever landed the kill.
        int charge = RunState.UltimateChargeFor(enemy.Kind);
        foreach (RunPlayer member in run.Players)
        {
            PlayerState player = world.FindPlayer(member.PlayerId);
            if (player != null && player.Alive)
            {
                Charge(world, player, member, charge);
            }
        }

        MomentumRules.Kill(world);
    }

    internal static int Killer(RunState run, EnemyState enemy)
    {
        // With no recorded last hitter, the kill is credited to the first member, and to id 0 when
        // the run has no members.
        RunPlayer member = run.For(enemy.LastHitBy) ?? (run.Players.Count > 0 ? run.Players[0] : null);
        return member?.PlayerId ?? 0;
    }

    private static void Charge(SimWorld world, PlayerState player, RunPlayer member, int xp)
    {
        // Charging only cuts a cooldown that is still running; it stops on no held ultimate, a
        // finished cooldown or an active ultimate.
        if (!UltimateRules.Held(member) || player.UltimateCooldown <= (SimScalar)0 || UltimateRules.Active(world, player))
        {
            return;
        }
        // Recovery defaults to 1, so 30 charge against a cooldown of 20 reaches zero and is
        // clamped there.
        SimScalar remaining = player.UltimateCooldown - (SimScalar)xp * member.Sheet.Value(StatId.UltimateCooldownRecovery, (SimScalar)1);
        player.UltimateCooldown = remaining > (SimScalar)0 ? remaining : (SimScalar)0;
    }

    internal static void GiveXp(SimWorld world, RunPlayer member, int xp)
    {
        world.Emit(new SimEvent(SimEventType.XpGained, member.PlayerId, Vec2.Zero, 0, (SimScalar)xp, default, default, default, default, default, false, default));
        member.Xp += xp;
        int before = member.Level;
        RunState run = world.Run;
        bool practice = run?.Practice != null;
        // One large grant can cross several levels; the loop spends the threshold of each level
        // before raising it.
        while (member.Xp >= RunState.XpToNext(member.Level))
        {
            member.Xp -= RunState.XpToNext(member.Level);
            member.Level++;
            // Practice and odd levels give a point; even levels in a real run give a card.
            if (practice || member.Level % 2 != 0)
            {
                member.Points++;
            }
            else if (Kits.KitCardsLeft(member) > member.PendingCards)
            {
                // A card is still left to deal for this level.
                member.PendingCards++;
            }
            else
            {
                // No card left, so the level gives a point and is remembered.
                member.Points++;
                // This records which levels paid out a point because no card was left.
                member.OverflowLevels.Add(member.Level);
            }
            // Deal a hand as soon as a card is pending and none is open.
            if (run != null && member.PendingCards > 0 && member.HandLevel == 0)
            {
                Kits.DealHand(world, run, member);
            }
            world.Emit(new SimEvent(SimEventType.LevelUp, member.PlayerId, Vec2.Zero, 0, (SimScalar)member.Level, default, default, default, default, default, false, default));
        }

        // No level this time, but a card still waits without a hand: deal it now.
        if (member.Level == before && run != null && member.PendingCards > 0 && member.HandLevel == 0)
        {
            Kits.DealHand(world, run, member);
        }
        // Builds refresh only on a level gain and only while the player is in the world.
        if (member.Level > before && world.FindPlayer(member.PlayerId) != null)
        {
            Builds.Refresh(world, member);
        }
    }
}
