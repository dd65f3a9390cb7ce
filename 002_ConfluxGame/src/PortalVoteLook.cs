using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>
    /// What the Portal Hub's stone letters say, as pure functions so the
    /// wording and the decision matrix are testable without a scene.
    /// </summary>
    public static class PortalVoteLook
    {
        const int NoZone = -1;

        /// <summary>The only sentence for a player who cannot vote yet.</summary>
        public const string NoClassText = "Choose a class first";

        public const string RiftCountingText = "Rift";

        /// <summary>What the voted zone's card says while the countdown runs.</summary>
        public static string CountingText(HubState hub) => hub != null && hub.PracticeVoted ? "Practice" : RiftCountingText;

        /// <summary>One player's marker for one zone.</summary>
        public static VoteMarkerState Marker(PlayerState player, HubState hub, int zone = 0)
        {
            if (player == null || hub == null) return VoteMarkerState.Hidden;
            // NoZone never matches, so asking for no zone always gives Waiting.
            bool here = zone != NoZone && StandVote.ZoneOf(player.Position, hub.Zones) == zone;
            if (here && !StandVote.CanVote(player, VoterRule.HubClassed))
                return VoteMarkerState.NoClass;
            return here ? VoteMarkerState.Voting : VoteMarkerState.Waiting;
        }

        public static bool Counting(SimWorld world)
        {
            // Counting also ends once the tick reaches the end tick, even before the hub clears
            // its flag.
            return world?.Hub != null && world.Hub.Counting && world.Tick < world.Hub.CountdownEndTick;
        }

        /// <summary>0..1 over the vote countdown.</summary>
        public static float Fill(SimWorld world)
        {
            if (!Counting(world)) return 0f;
            int duration = Tuning.Ticks(Tuning.VoteCountdownSeconds);
            // The start is end minus duration, so at the start fill is 0 and at the end it is 1.
            float fill = (world.Tick - (world.Hub.CountdownEndTick - duration)) / (float)duration;
            return Mathf.Clamp01(fill);
        }

        /// <summary>Which zone's card speaks for a player.<list type="bullet">
        /// <item>Counting: the voted zone.</item>
        /// <item>Otherwise the zone the player stands on.</item>
        /// <item>Standing on none, or no player: none.</item></list></summary>
        public static int CardZone(SimWorld world, int localPlayerId)
        {
            HubState hub = world?.Hub;
            if (hub == null) return NoZone;
            if (Counting(world)) return hub.VotedZone;
            PlayerState me = world.FindPlayer(localPlayerId);
            return me == null ? NoZone : StandVote.ZoneOf(me.Position, hub.Zones);
        }

        /// <summary>A card's words for an already-resolved zone.<list type="bullet">
        /// <item>Counting → the voted zone's card names the promise; the others are empty.</item>
        /// <item>Standing on the zone → why the vote will not count (no class)
        /// or how many are still needed.</item>
        /// <item>Otherwise an empty card.</item></list></summary>
        public static string Card(SimWorld world, int localPlayerId, int zone)
        {
            HubState hub = world?.Hub;
            if (hub == null || zone == NoZone) return string.Empty;
            if (Counting(world)) return zone != hub.VotedZone ? string.Empty : CountingText(hub);

            PlayerState me = world.FindPlayer(localPlayerId);
            if (me == null || StandVote.ZoneOf(me.Position, hub.Zones) != zone) return string.Empty;
            if (!StandVote.CanVote(me, VoterRule.HubClassed)) return NoClassText;

            int waiting = 0;
            for (int i = 0; i < world.Players.Count; i++)
                if (Marker(world.Players[i], hub, zone) != VoteMarkerState.Voting) waiting++;
            return waiting > 0 ? $"Waiting for {waiting} more" : string.Empty;
        }

        /// <summary>Convenience for a caller making no zone decision of its
        /// own: the zone comes from <see cref="CardZone"/>.</summary>
        public static string Card(SimWorld world, int localPlayerId) => Card(world, localPlayerId, CardZone(world, localPlayerId));
    }
}
