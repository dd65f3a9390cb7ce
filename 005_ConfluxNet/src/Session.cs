using System;
using System.Collections.Generic;

namespace Conflux.Net
{
    /// <summary>
    /// The party as one machine sees it: who is in it, when each player was last heard from, and which
    /// transport id speaks for each player.
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// How long a player may go without any traffic before it counts as silent.
        /// </summary>
        public const float DropTimeoutSeconds = 10f;

        /// <summary>
        /// How many players a party holds.
        /// </summary>
        public const int MaxPlayers = 4;

        /// <summary>
        /// The host's player id.
        /// </summary>
        public const int HostPlayerId = 1;

        /// <summary>
        /// No player at all.
        /// </summary>
        public const int NoPlayer = 0;

        /// <summary>
        /// The transport id behind each player, in rank order; null until the mapping is known.
        /// </summary>
        private int[] _transportIds;

        /// <summary>
        /// Which player this controller is. A session created without a seat takes one later through
        /// <see cref="TakeSeat"/>.
        /// </summary>
        public int LocalPlayerId { get; private set; }

        /// <summary>
        /// Whether this controller hosts the run.
        /// </summary>
        public bool IsHost { get; }

        /// <summary>Take this controller's seat. Valid once, and only for a session that has none yet.</summary>
        internal void TakeSeat(int playerId)
        {
            if (LocalPlayerId != NoPlayer)
            {
                throw new InvalidOperationException(
                    $"this session is already player {LocalPlayerId}; only an observer's session takes a seat, once");
            }
            if (playerId == NoPlayer)
            {
                throw new ArgumentOutOfRangeException(nameof(playerId), playerId, "not a player id");
            }
            LocalPlayerId = playerId;
        }

        /// <summary>Every player in the run, ascending by identity.</summary>
        public IReadOnlyList<int> Players => _players;
        private readonly List<int> _players = new List<int>();

        /// <summary>
        /// When each player was last heard from, rank for rank with <see cref="Players"/>.
        /// </summary>
        private readonly List<float> _lastHeard = new List<float>();

        public Session(int localPlayerId, bool isHost)
        {
            LocalPlayerId = localPlayerId;
            IsHost = isHost;
            Add(localPlayerId);
        }

        /// <summary>A session whose roster is filled in by the caller.</summary>
        private Session(int localPlayerId)
        {
            LocalPlayerId = localPlayerId;
        }

        /// <summary>
        /// A session whose roster and transport ids came from a join, so it is <see cref="HasTransportIds"/> at once.
        /// </summary>
        public static Session Joining(int localPlayerId, IReadOnlyList<int> players, IReadOnlyList<int> transportIdsByRank)
        {
            // The private constructor adds no one, so the roster comes only from the join data.
            // Add sorts it, and duplicates in players collapse.
            var session = new Session(localPlayerId);
            for (int rank = 0; rank < players.Count; rank++)
            {
                session.Add(players[rank]);
            }

            // The ids are copied into a new array, so later changes to the caller's list do not
            // reach this mapping. This path never checks the count against the roster and never
            // checks that it is numbered 1..N.
            var ids = new int[transportIdsByRank.Count];
            for (int rank = 0; rank < ids.Length; rank++)
            {
                ids[rank] = transportIdsByRank[rank];
            }
            session._transportIds = ids;
            return session;
        }

        /// <summary>The transport ids the mapping holds, or null before it is known.</summary>
        internal IReadOnlyList<int> TransportIds => _transportIds;

        /// <summary>
        /// Record a player, keeping <see cref="Players"/> ascending. A player already known is ignored.
        /// </summary>
        public void Add(int playerId)
        {
            // Players stays sorted ascending, so a binary search finds a player, and a miss gives
            // the complement of where the player would go.
            int index = _players.BinarySearch(playerId);
            if (index >= 0)
            {
                return;
            }

            // The bitwise complement of a miss is the insertion point. With players {1, 3}, adding
            // 2 gives a miss of ~1, so 2 goes in at 1.
            int at = ~index;
            _players.Insert(at, playerId);
            // _lastHeard must stay rank for rank with _players, so every insert or remove here is
            // mirrored. Negative infinity means "never heard", so Silent counts a newly added
            // player as silent until Heard or a timer restart gives a real time.
            _lastHeard.Insert(at, float.NegativeInfinity);
        }

        /// <summary>
        /// Seat a newcomer: record their identity and raise <see cref="Arrived"/>. A player already known is ignored.
        /// </summary>
        public void Admit(int playerId)
        {
            // The check comes before Add because Add ignores duplicates without saying so, and
            // Arrived must fire only for a player who was not already known.
            if (_players.BinarySearch(playerId) >= 0)
            {
                return;
            }
            Add(playerId);
            Arrived?.Invoke(playerId);
        }

        /// <summary>
        /// Remove a player from the run and raise <see cref="Dropped"/>. Dropping a player not in the party is a
        /// harmless no-op.
        /// </summary>
        public void Drop(int playerId)
        {
            int index = _players.BinarySearch(playerId);
            if (index < 0)
            {
                return;
            }

            // Both lists are removed at the same index so that ranks keep matching. The
            // transport-id mapping is left alone, so a dropped player's id stays issued and
            // NextPlayerId does not move back.
            _players.RemoveAt(index);
            _lastHeard.RemoveAt(index);
            Dropped?.Invoke(playerId);
        }

        public event Action<int> Dropped;

        /// <summary>
        /// Raised when <see cref="Admit"/> seats a new player.
        /// </summary>
        public event Action<int> Arrived;

        /// <summary>
        /// Note that a player was heard from at <paramref name="atTime"/>. A player not in the party is ignored.
        /// </summary>
        public void Heard(int playerId, float atTime)
        {
            int index = _players.BinarySearch(playerId);
            if (index < 0)
            {
                return;
            }
            _lastHeard[index] = atTime;
        }

        /// <summary>
        /// Put every player's silence timer back at <paramref name="from"/>.
        /// </summary>
        public void RestartSilenceTimers(float from)
        {
            for (int i = 0; i < _lastHeard.Count; i++)
            {
                _lastHeard[i] = from;
            }
        }

        /// <summary>
        /// Restart <paramref name="playerId"/>'s silence timer at <paramref name="from"/>. Asking about a player
        /// not in the party is a harmless no-op.
        /// </summary>
        public void StartSilenceTimer(int playerId, float from)
        {
            int index = _players.BinarySearch(playerId);
            if (index < 0)
            {
                return;
            }
            _lastHeard[index] = from;
        }

        /// <summary>
        /// Fix the transport-id mapping once: <paramref name="transportIdsByRank"/> names one transport id per
        /// member of <see cref="Players"/>, rank for rank, and the players must be numbered 1..N ascending.
        /// </summary>
        public void MapTransportIds(IReadOnlyList<int> transportIdsByRank)
        {
            if (transportIdsByRank is null)
            {
                throw new ArgumentNullException(nameof(transportIdsByRank));
            }
            // The mapping is fixed only once. Once it exists, it changes only through MapArrival,
            // which appends, and MapRejoin, which repoints a seat.
            if (_transportIds != null)
            {
                throw new InvalidOperationException(
                    "this session's transport ids are already mapped; re-mapping mid-run would renumber live players");
            }
            if (transportIdsByRank.Count != _players.Count)
            {
                throw new ArgumentException(
                    $"the party has {_players.Count} players but {transportIdsByRank.Count} transport ids were offered; " +
                    $"the mapping is rank-for-rank and cannot be partial", nameof(transportIdsByRank));
            }

            var ids = new int[transportIdsByRank.Count];
            for (int rank = 0; rank < ids.Length; rank++)
            {
                // Rank r must hold player r + 1, so a player id is its own index plus one.
                // SessionIdOf and MapRejoin rely on this. With players {1, 2, 4}, rank 2 holds 4
                // instead of 3 and the call throws.
                if (_players[rank] != rank + 1)
                {
                    throw new ArgumentException(
                        $"session player {_players[rank]} does not sit at rank {rank + 1}; the one id space is 1..N ascending",
                        nameof(transportIdsByRank));
                }
                // Nothing is stored until every rank has passed, so a refusal leaves the session
                // unmapped.
                ids[rank] = transportIdsByRank[rank];
            }
            _transportIds = ids;
        }

        /// <summary>True once the transport-id mapping is known.</summary>
        public bool HasTransportIds => _transportIds != null;

        /// <summary>
        /// One past the last identity issued, or <see cref="NoPlayer"/> before the mapping is known.
        /// </summary>
        public int NextPlayerId => _transportIds == null ? NoPlayer : _transportIds.Length + 1;

        /// <summary>
        /// Map a newcomer's identity to its transport id. <paramref name="playerId"/> must be
        /// <see cref="NextPlayerId"/>, which keeps the mapping ascending by identity and dense from 1.
        /// </summary>
        public void MapArrival(int playerId, int transportId)
        {
            string refusal = WhyArrivalCannotMap(playerId, transportId);
            if (refusal != null)
            {
                throw new ArgumentException(refusal);
            }

            // This grows by one into a fresh array instead of resizing in place. With 3 ids,
            // player 4 lands at index 3 and NextPlayerId becomes 5.
            var ids = new int[_transportIds.Length + 1];
            Array.Copy(_transportIds, ids, _transportIds.Length);
            ids[_transportIds.Length] = transportId;
            _transportIds = ids;
        }

        /// <summary>
        /// Why <see cref="MapArrival"/> would refuse, or null if it would accept.
        /// </summary>
        public string WhyArrivalCannotMap(int playerId, int transportId)
        {
            if (_transportIds == null)
            {
                return "this session has no transport ids, so nobody's frames can be attributed to a newcomer";
            }
            // Requiring exactly NextPlayerId keeps the mapping dense from 1. That lets playerId -
            // 1 index it and rank + 1 name its owner.
            if (playerId != NextPlayerId)
            {
                return $"an arrival must take session id {NextPlayerId}, one past every id this session has ever " +
                       $"issued, but {playerId} was offered; the two machines disagree on the party's history";
            }
            // Negative transport ids are refused as identities, both here and for a rejoin.
            if (transportId < 0)
            {
                return $"transport id {transportId} is the handshake sentinel, not an identity";
            }
            // Ids of departed players are still searched, because their seats are never removed
            // from the mapping. A reused connection id would otherwise attribute late frames to
            // two players.
            for (int rank = 0; rank < _transportIds.Length; rank++)
            {
                if (_transportIds[rank] == transportId)
                {
                    return $"transport id {transportId} already belongs to session player {rank + 1}; one connection " +
                           $"cannot speak for two players, and a departed player's straggling frames still arrive under it";
                }
            }
            return null;
        }

        /// <summary>
        /// Point an already issued identity at a new transport id. The roster does not change.
        /// </summary>
        public void MapRejoin(int playerId, int transportId)
        {
            string refusal = WhyRejoinCannotMap(playerId, transportId);
            if (refusal != null)
            {
                throw new ArgumentException(refusal);
            }
            // The rank is playerId - 1 because the mapping is dense from 1. The range check in
            // WhyRejoinCannotMap keeps this index in bounds.
            _transportIds[playerId - 1] = transportId;
        }

        /// <summary>
        /// Why <see cref="MapRejoin"/> would refuse, or null if it would accept.
        /// </summary>
        public string WhyRejoinCannotMap(int playerId, int transportId)
        {
            if (_transportIds == null)
            {
                return "this session has no transport ids, so nobody's frames can be attributed to a rejoiner";
            }
            // Only seats already issued, 1..N, can be retaken. This works whether or not the
            // player is on the roster right now.
            if (playerId < 1 || playerId > _transportIds.Length)
            {
                return $"a rejoin takes back a seat this session has issued (1..{_transportIds.Length}), but {playerId} was offered";
            }
            if (transportId < 0)
            {
                return $"transport id {transportId} is the handshake sentinel, not an identity";
            }
            for (int rank = 0; rank < _transportIds.Length; rank++)
            {
                if (_transportIds[rank] == transportId)
                {
                    return $"transport id {transportId} already belongs to session player {rank + 1}; a rejoin comes back " +
                           $"under a fresh transport id";
                }
            }
            return null;
        }

        /// <summary>The session id the mapping gives a transport id, or <see cref="NoPlayer"/>.</summary>
        public int SessionIdOf(int transportId)
        {
            // A transport id that is negative or unknown gives NoPlayer, just as an unmapped
            // session does.
            if (_transportIds == null)
            {
                return NoPlayer;
            }
            // This is a linear scan with the first match winning. The refusal checks keep each
            // transport id to one rank, and MaxPlayers keeps the scan short.
            for (int rank = 0; rank < _transportIds.Length; rank++)
            {
                if (_transportIds[rank] == transportId)
                {
                    return rank + 1;
                }
            }
            return NoPlayer;
        }

        /// <summary>
        /// The players, other than this controller's own seat, whose silence has reached
        /// <paramref name="timeout"/> by <paramref name="now"/>.
        /// </summary>
        public IReadOnlyList<int> Silent(float now, float timeout)
        {
            List<int> silent = null;
            for (int i = 0; i < _players.Count; i++)
            {
                int playerId = _players[i];
                // The local seat never times itself out, whatever its _lastHeard holds.
                if (playerId == LocalPlayerId)
                {
                    continue;
                }
                // The test is at or past the timeout, so reaching it exactly counts. With timeout
                // 10, heard at 5 and now 15, the player is silent. A player never heard has a gap
                // of infinity and is always silent.
                if (now - _lastHeard[i] >= timeout)
                {
                    // The list is allocated only when someone is silent. The common case returns
                    // the shared empty array.
                    silent ??= new List<int>();
                    silent.Add(playerId);
                }
            }
            return silent ?? (IReadOnlyList<int>)Array.Empty<int>();
        }
    }
}
