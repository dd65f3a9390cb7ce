using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// The shared rest and shop gate as the client shows it: a tally of the players
    /// present who have used the room's service, and the one still holding it up.
    /// </summary>
    public static class ServiceGateLook
    {
        const string Separator = " · waiting for ";

        /// <summary>
        /// How many players present have rested or visited the shop, out of how many,
        /// and the ids of those who haven't yet.
        /// </summary>
        public static (int Done, int Of, IReadOnlyList<int> Missing) Progress(SimWorld world)
        {
            var pending = new List<int>();
            var run = world?.Run;
            if (run == null) return (0, 0, pending);
            int done = 0, of = 0;
            foreach (var player in world.Players)
            {
                var member = run.For(player.Id);
                if (member == null) continue;
                of++;
                // The room type picks the flag: resting at a campfire, a visit for any other room.
                if (run.Type == RoomType.Rest ? member.Rested : member.ShopVisited) done++;
                else pending.Add(player.Id);
            }
            return (done, of, pending);
        }

        /// <summary>
        /// The tally line while a rest site or shop holds the locked room in its service
        /// phase; null otherwise, and null during the boss heal.
        /// </summary>
        public static string Readout(SimWorld world, Func<int, string> nameOf)
        {
            var run = world?.Run;
            // The boss heal hides the tally even while the doors are locked in the service phase.
            if (run == null || run.Phase != RoomPhase.Cleared || !run.DoorsLocked || run.BossHealTick != 0) return null;
            var (done, of, missing) = Progress(world);
            bool rest = run.Type == RoomType.Rest;
            var line = $"{(rest ? "Rest" : "Shop")}: {done}/{of} {(rest ? "rested" : "visited")}";
            // With more than one player present, a single player still holding up the
            // room is named after the tally.
            if (missing.Count != 1 || of < 2) return line;
            var names = new string[missing.Count];
            for (int i = 0; i < names.Length; i++) names[i] = nameOf(missing[i]);
            return line + Separator + string.Join(", ", names);
        }

        /// <summary>
        /// A visit is submitted only once per member, while the shop window is open, the player is
        /// within reach and the run is still going.
        /// </summary>
        public static bool ShouldSubmitVisit(RunState run, RunPlayer member, bool shopWindowOpen, bool inReach)
            => run != null && member != null && run.Type == RoomType.Shop && run.Phase == RoomPhase.Cleared
               && !run.Over && shopWindowOpen && inReach && !member.ShopVisited;

    }
}
