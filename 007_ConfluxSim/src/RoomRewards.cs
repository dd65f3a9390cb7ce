namespace Conflux.Sim;

/// <summary>
/// A cleared room's rewards: gold and experience for every member.
/// </summary>
internal static class RoomRewards
{
    /// <summary>Every member is paid the room's gold, then its experience, and the reward is
    /// announced.</summary>
    internal static void Grant(SimWorld world, RunState run)
    {
        // No members, no pay.
        if (run.Players.Count == 0)
        {
            return;
        }
        RoomSpec room = run.Current;
        // Pay depends on the run-wide room index, not on the room alone.
        int index = ClearPay.RunRoom(run.Floor, run.Room);
        int gold = ClearPay.Gold(index, room);
        int xp = ClearPay.Xp(index, room);
        Vec2 at = run.Arena.RewardPoint;
        foreach (RunPlayer member in run.Players)
        {
            // Every member gets the full amount; gold is not split between members.
            member.Gold += gold;
            world.Emit(new SimEvent(SimEventType.GoldGained, member.PlayerId, at, 0, (SimScalar)gold));
        }
        // Counted once per room, not once per member.
        run.Stats.GoldEarned += gold;
        foreach (RunPlayer member in run.Players)
        {
            RunRewards.GiveXp(world, member, xp);
        }
        world.Emit(new SimEvent(SimEventType.RewardGranted, run.Room, at, (int)room.Reward,
                                (SimScalar)gold));
    }
}
