/*
 * Identifies one seat connection within an authority session by five counters, with value equality
 * and a matching hash so scopes can be compared or used as keys. Valid checks their ranges, and
 * Matches ties a batch id to the scope. Two reusable classes hold up to 256 inbound actions or
 * outcomes in fixed arrays, where Count marks how many leading entries are live, so the same
 * objects can be refilled without allocating.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>Authority-owned proof that a decoded payload came from one live seat connection.</summary>
    public readonly struct AuthorityActionScope : IEquatable<AuthorityActionScope>
    {
        public readonly int Session;
        public readonly int SeatId;
        public readonly int OccupantGeneration;
        public readonly int PhaseEpoch;
        public readonly int ConnectionGeneration;

        public AuthorityActionScope(int session, int seatId, int occupantGeneration, int phaseEpoch, int connectionGeneration)
        {
            Session = session;
            SeatId = seatId;
            OccupantGeneration = occupantGeneration;
            PhaseEpoch = phaseEpoch;
            ConnectionGeneration = connectionGeneration;
        }

        public bool Equals(AuthorityActionScope other)
        {
            return Session == other.Session && SeatId == other.SeatId &&
                OccupantGeneration == other.OccupantGeneration && PhaseEpoch == other.PhaseEpoch &&
                ConnectionGeneration == other.ConnectionGeneration;
        }

        public override bool Equals(object obj) => obj is AuthorityActionScope other && Equals(other);
        public override int GetHashCode() => ((((Session * 397) ^ SeatId) * 397 ^ OccupantGeneration) * 397 ^ PhaseEpoch) * 397 ^ ConnectionGeneration;
        /// <summary>
        /// Every counter must be positive and SeatId must lie in 1..4, so a default scope, with all
        /// fields zero, is never valid.
        /// </summary>
        internal bool Valid => Session > 0 && SeatId >= 1 && SeatId <= 4 && OccupantGeneration > 0 && PhaseEpoch > 0 && ConnectionGeneration > 0;
        /// <summary>
        /// Compares session, seat, occupant and phase. ConnectionGeneration takes no part here, and
        /// a Sequence of zero or below never matches.
        /// </summary>
        internal bool Matches(AuthorityActionBatchId id) => id.Session == Session && id.SeatId == SeatId &&
            id.Occupant == OccupantGeneration && id.Phase == PhaseEpoch && id.Sequence > 0;
    }

    /// <summary>Reusable, allocation-free storage for one inbound same-seat action batch.</summary>
    public sealed class AuthorityActionBatch : IReadOnlyList<PlayerAction>
    {
        public AuthorityActionScope Scope;
        public AuthorityActionBatchId Id;
        public int ContextRevision;
        public const int Capacity = 256;
        /// <summary>
        /// Allocated once at Capacity. Only the first Count entries belong to the current batch,
        /// and later slots may still hold actions from an earlier fill.
        /// </summary>
        public readonly PlayerAction[] Actions = new PlayerAction[Capacity];
        public int Count;
        int IReadOnlyCollection<PlayerAction>.Count => Count;
        public PlayerAction this[int index]
        {
            // The bounds check uses Count rather than the array length: with Count 3, index 3
            // throws even though Actions[3] exists.
            get { if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index)); return Actions[index]; }
        }
        public IEnumerator<PlayerAction> GetEnumerator() { for (var i = 0; i < Count; i++) yield return Actions[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Reusable, aligned outcomes retained beyond the callback-scoped simulation list.</summary>
    public sealed class AuthorityActionResultBatch
    {
        public AuthorityActionScope Scope;
        public int ContextRevision;
        public const int Capacity = 256;
        public readonly AuthorityActionResult[] Results = new AuthorityActionResult[Capacity];
        public int Count;
    }
}
