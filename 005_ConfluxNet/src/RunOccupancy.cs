using System.Collections.Generic;

namespace Conflux.Net
{
    /// <summary>One seat occupancy in a recording: its actor, seat event kind, claimed player id,
    /// and the spans it was present for, rebuilt from the recording's own seat records.</summary>
    public sealed class RunOccupancy
    {
        public int ActorId;
        public RunSeatKind Kind;
        public string ClaimedPlayerId = "";
        /// <summary>
        /// Built from the recording's seat records, one span per stretch of presence.
        /// </summary>
        public List<RunPresence> Spans = new List<RunPresence>();
    }
}
