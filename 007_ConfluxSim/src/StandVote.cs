namespace Conflux.Sim
{
    /// <summary>
    /// What a stand means, as a pure function of who is where: the same answer on the
    /// operator's screen, in chat, and in the headless tests. A zone counts only once
    /// everyone who should has stood on it, and the zone is the same one.
    /// </summary>
    public static class StandVote
    {
        public const int NoZone = -1;

        /// <summary>
        /// Which of the room's zones <paramref name="position"/> stands on, or NoZone.
        /// </summary>
        public static int ZoneOf(Vec2 position, System.Collections.Generic.IReadOnlyList<Box> zones)
            => ZoneIn(position, zones);

        /// <summary>A hub zone is authored as its own type because its crediting state matters, but it
        /// keeps the same rectangle rule as every other stand word.</summary>
        public static int ZoneOf(Vec2 position, System.Collections.Generic.IReadOnlyList<HubZone> zones)
            => ZoneIn(position, zones);

        private static int ZoneIn<TZone>(Vec2 position, System.Collections.Generic.IReadOnlyList<TZone> zones)
            where TZone : IStandZone
        {
            for (var i = 0; i < zones.Count; i++)
                if (zones[i].Holds(position)) return i;
            return NoZone;
        }

        /// <summary>Whether the rule asks this player to stand at all.</summary>
        public static bool Counts(PlayerState player, VoterRule rule)
        {
            switch (rule)
            {
                case VoterRule.HubClassed:
                    return true;
                case VoterRule.Living:
                    return player.Alive;
                default:
                    return true;
            }
        }

        /// <summary>Whether a player the rule counts is able to vote yet.</summary>
        public static bool CanVote(PlayerState player, VoterRule rule)
        {
            switch (rule)
            {
                case VoterRule.HubClassed:
                    return player.HubClass != -1;
                case VoterRule.Living:
                    return true;
                default:
                    return true;
            }
        }

        /// <returns>the zone the persistent roster has agreed on, or NoZone</returns>
        public static int Agreed(System.Collections.Generic.IReadOnlyList<PlayerState> players, System.Collections.Generic.IReadOnlyList<Box> zones, VoterRule rule, RunState run = null)
            => AgreedIn(players, zones, rule, run);

        public static int Agreed(System.Collections.Generic.IReadOnlyList<PlayerState> players, System.Collections.Generic.IReadOnlyList<HubZone> zones, VoterRule rule)
            => AgreedIn(players, zones, rule, null);

        private static int AgreedIn<TZone>(System.Collections.Generic.IReadOnlyList<PlayerState> players, System.Collections.Generic.IReadOnlyList<TZone> zones, VoterRule rule, RunState run = null)
            where TZone : IStandZone
        {
            var zone = NoZone;
            var any = false;
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // Bots are not asked to stand, so they can neither block a vote nor make one.
                if (run?.IsBot(player.Id) == true) continue;
                if (!Counts(player, rule)) continue;
                // A counted player who cannot vote yet blocks the whole vote, rather than being
                // skipped.
                if (!CanVote(player, rule)) return NoZone;
                var here = ZoneIn(player.Position, zones);
                if (here == NoZone) return NoZone;
                if (any && here != zone) return NoZone;
                zone = here;
                any = true;
            }
            // With nobody counted there is no agreement, even though no one disagreed.
            return any ? zone : NoZone;
        }

        /// <summary>The end tick the countdown should show: unchanged while it is running,
        /// set the moment it starts, cleared the moment the vote breaks.</summary>
        public static int Countdown(int endTick, bool agreed, int tick, int durationTicks)
        {
            if (!agreed) return 0;
            // A zero end tick means the countdown is not running, so the first agreed tick sets
            // the end.
            return endTick == 0 ? tick + durationTicks : endTick;
        }
    }
}
