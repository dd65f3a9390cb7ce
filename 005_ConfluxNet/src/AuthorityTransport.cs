/*
 * Result codes for queueing and resolving actions, and a sample record that pairs predicted and
 * host coordinates for one tick.
 */
namespace Conflux.Net
{
    public enum AuthorityActionAdmission : int
    {
        /// <summary>
        /// Queued is the zero value, so a default admission reads as Queued.
        /// </summary>
        Queued = 0,
        Duplicate = 1,
        ReplayExpired = 2,
        QueueFull = 3,
        BadIdentity = 4,
        BadBatch = 5,
        OutOfOrder = 6
    }

    public enum AuthorityActionOutcome : int
    {
        /// <summary>
        /// Accepted is the zero value and therefore the default outcome.
        /// </summary>
        Accepted = 0,
        Refused = 1,
        Unsupported = 2,
        ActorUnavailable = 3,
        StalePhase = 4,
        StaleContext = 5,
        Terminal = 6,
        OccupantReplaced = 7
    }

    public struct AuthorityPredictionSample
    {
        public int Tick;
        public int BaselineTick;
        public int PredictedX;
        public int PredictedY;
        public int HostX;
        public int HostY;
        public int MissingCommands;
        public int UnexpectedCommands;
        public int DashEnd;
        public int Root;
        public int Health;
        /// <summary>
        /// The only float field; every other field is an int.
        /// </summary>
        public float Error;
    }

}
