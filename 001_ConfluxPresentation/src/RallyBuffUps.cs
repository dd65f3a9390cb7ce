using Conflux.Sim;
using System.Collections.Generic;

namespace Conflux.Presentation
{
    /// <summary>
    /// Turns Healer rally events into visual-only rises: it lists the living
    /// players whose rally was extended while a rally was cast.
    /// </summary>
    public sealed class RallyBuffUps
    {
        private SimWorld _world;
        private readonly Dictionary<int, int> _ends = new Dictionary<int, int>();

        public void Collect(SimWorld world, IReadOnlyList<SimEvent> events, List<int> buffed)
        {
            buffed.Clear();
            // A new world resets the known rally ends, so ids from an old world are never
            // compared.
            if (!ReferenceEquals(world, _world)) { _world = world; _ends.Clear(); }
            if (world == null) return;

            var casting = false;
            for (var i = 0; i < events.Count && !casting; i++)
                casting = events[i].Type == SimEventType.RallyGiven;

            foreach (var player in world.Players)
            {
                // A player first seen this call is only recorded, never reported, since there is
                // no earlier end to compare against.
                var known = _ends.TryGetValue(player.Id, out var before);
                // The end must have grown and still be in the future, so expiring or dead players
                // are skipped.
                if (casting && known && player.Alive && player.RallyEndTick > before && player.RallyEndTick > world.Tick)
                    buffed.Add(player.Id);
                // Recorded every call, casting or not, so the next comparison is against the
                // latest tick.
                _ends[player.Id] = player.RallyEndTick;
            }
        }
    }
}
