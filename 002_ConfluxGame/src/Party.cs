using System;
using System.Collections.Generic;
using System.Text;
using Conflux.Net;
using Conflux.Net.Transport;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>
    /// The party's shared roster. Every member keeps the same table, sorted
    /// ascending by transport id, of each member's class claim, ready flag,
    /// name, Auth ID and look, and announces its own entry in state frames.
    /// The host starts the run once everyone is ready and has claimed a class,
    /// broadcasting the seed and the roster; every other member begins when
    /// that start arrives.
    /// </summary>
    public sealed class Party
    {
        public const int NoClaim = -1;

        /// <summary><see cref="HostTransportId"/>'s answer when no other
        /// member can be named as the host.</summary>
        public const int NoHost = -1;

        /// <summary>
        /// <see cref="RankOf"/>'s answer for a transport id the roster does
        /// not hold.
        /// </summary>
        public const int Unranked = 0;

        /// <summary>One member's state: claim, ready flag, name, Auth ID,
        /// then the look.</summary>
        public const byte TagState = 1;

        /// <summary>The host's go to start: seed, count, the roster, then the
        /// practice flag.</summary>
        public const byte TagStart = 2;

        /// <summary>
        /// The host closing the party: one byte.
        /// </summary>
        public const byte TagClose = 12;

        /// <summary>
        /// The longest Auth ID a state frame carries.
        /// </summary>
        public const int MaxAuthIdLength = 64;

        /// <summary>
        /// One tag byte plus a four-byte claim plus one ready byte makes six; a shorter state frame
        /// is ignored outright.
        /// </summary>
        private const int StateBytes = 6; // TagState + int32 claim + ready flag

        private const int NameHeaderBytes = 1; // name length

        // seed + count, then two int32s per member.
        private const int StartHeaderBytes = 1 + 4 + 4;
        private const int StartMemberBytes = 4 + 4;

        private readonly IPartyTransport _transport;

        // The roster, ascending by transport id, one entry per member in each
        // list.
        private readonly List<int> _ids = new List<int>();
        private readonly List<int> _claims = new List<int>();
        /// <summary>
        /// _ids, _claims, _countedDown, _names, _auths and _looks must stay index-aligned; Add and
        /// OnLeft insert and remove at the same position in all six.
        /// </summary>
        private readonly List<bool> _countedDown = new List<bool>();

        // Tag, claim, ready flag, a name of up to 16 bytes and an Auth ID of up
        // to 64, each with its length byte, then the look.
        private readonly byte[] _outbox = new byte[Math.Max(74, 88 + PlayerLookWire.Bytes)];
        private readonly List<string> _auths = new List<string>();
        private readonly List<string> _names = new List<string>();
        private bool _localStateIsReal;
        private readonly List<PlayerLook> _looks = new List<PlayerLook>();
        private PlayerLook _localLook = PlayerLook.Default;
        private readonly int _seed;
        private string _localAuthId;

        // This member's name, announced in state frames.
        private string _localName;

        // The transport id already added to the roster as this member's own.
        private int _knownLocalId = -1;

        // The host's start, held until TryStartRun picks it up.
        private bool _startArrived;
        private bool _begun;
        private int _startSeed;
        private int[] _startIds = Array.Empty<int>();
        private int[] _startClasses = Array.Empty<int>();
        private bool _startPractice;

        public Party(IPartyTransport transport, int seed)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _seed = seed;

            _localName = Preferences.PlayerName;
            _localLook = PlayerLook.Local();

            _transport.Joined += OnJoined;
            _transport.Left += OnLeft;
            _transport.Received += OnReceived;

            // Sync adds the local id as soon as the transport reports it, so the local entry
            // exists before any remote frame is read.
            Sync();
        }

        /// <summary>Whether the transport's host is this member.</summary>
        public bool IsHost => _transport.IsHost;

        /// <summary>Whether the transport has given this member an id.</summary>
        public bool Identified
        {
            // Properties call Sync first so an id assigned since the last call is added to the
            // roster before it is read.
            get { Sync(); return _transport.LocalId >= 0; }
        }

        /// <summary>
        /// How many members the roster holds.
        /// </summary>
        public int Size { get { Sync(); return _ids.Count; } }

        /// <summary>How many are ready — the start waits on all.</summary>
        public int CountedDownCount
        {
            get
            {
                Sync();
                int n = 0;
                for (int i = 0; i < _countedDown.Count; i++)
                    if (_countedDown[i]) n++;
                return n;
            }
        }

        /// <summary>How many have chosen a class — the start waits on all.</summary>
        public int ClaimedCount
        {
            get
            {
                Sync();
                int n = 0;
                for (int i = 0; i < _claims.Count; i++)
                    if (_claims[i] != NoClaim) n++;
                return n;
            }
        }

        /// <summary>Everyone is ready and has claimed a class.</summary>
        public bool EveryoneCountedDown
        {
            // An empty roster is never counted as all ready, so a host without an id cannot start.
            get { Sync(); return _ids.Count > 0 && CountedDownCount == _ids.Count && ClaimedCount == _ids.Count; }
        }

        /// <summary>
        /// This member's rank (1..n, ascending transport id), or
        /// <see cref="Unranked"/> until the transport reports its id.
        /// </summary>
        public int LocalPlayerId { get { Sync(); return RankOf(_transport.LocalId); } }

        /// <summary>
        /// The rank a transport id holds — its position in the ascending
        /// roster, 1..n — or <see cref="Unranked"/> for anything the roster
        /// does not hold.
        /// </summary>
        public int RankOf(int transportId)
        {
            Sync();
            if (transportId < 0) return Unranked;

            // Binary search relies on _ids being kept ascending by Add.
            int index = _ids.BinarySearch(transportId);
            return index < 0 ? Unranked : index + 1;
        }

        /// <summary>
        /// The class a transport id has claimed, if any.
        /// </summary>
        public ClassId? ClaimOf(int transportId)
        {
            int rank = RankOf(transportId);
            if (rank == Unranked) return null;

            // Rank is one-based, so the list index is rank minus one.
            int claim = _claims[rank - 1];
            return claim == NoClaim ? null : (ClassId)claim;
        }

        /// <summary>
        /// This member's Auth ID; a value that cannot be sent is stored as null.
        /// </summary>
        public string LocalAuthId
        {
            get => _localAuthId;
            set
            {
                // Accepted characters are printable ASCII from '!' to '~', so each fits in the
                // single byte BroadcastState writes per character.
                _localAuthId = IsSendableAuthId(value) ? value : null;
                Sync();
                int rank = RankOf(_transport.LocalId);
                // Before this member has a rank, the value is only held; Add copies it into the
                // roster once the id arrives.
                if (rank != Unranked) _auths[rank - 1] = _localAuthId;
            }
        }

        public string AuthIdOf(int transportId)
        {
            int rank = RankOf(transportId);
            return rank == Unranked ? null : _auths[rank - 1];
        }

        private static bool IsSendableAuthId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxAuthIdLength) return false;
            foreach (char c in id)
                if (c < '!' || c > '~') return false;
            return true;
        }

        /// <summary>
        /// The name a transport id announced, or null if it has not arrived
        /// yet.
        /// </summary>
        public string NameOf(int transportId)
        {
            int rank = RankOf(transportId);
            return rank == Unranked ? null : _names[rank - 1];
        }

        /// <summary>
        /// Renames this member and announces it; an invalid name is ignored.
        /// </summary>
        public void SetLocalName(string name)
        {
            if (!PlayerNames.IsValid(name)) return;
            Sync();
            // Sync runs before the comparison so a pending local id is added first; an unchanged
            // name sends nothing.
            if (_localName == name) return;
            _localName = name;

            int rank = RankOf(_transport.LocalId);
            if (rank == Unranked) return;

            _names[rank - 1] = name;
            // BroadcastState still sends nothing until the local state is marked real.
            BroadcastState();
        }

        /// <summary>
        /// A transport id's announced look, or <see cref="PlayerLook.Default"/>.
        /// </summary>
        public PlayerLook LookOf(int transportId)
        {
            int rank = RankOf(transportId);
            return rank == Unranked ? PlayerLook.Default : _looks[rank - 1];
        }

        /// <summary>
        /// Chooses this member's look. A changed value is announced immediately.
        /// </summary>
        public void SetLocalLook(PlayerLook look)
        {
            look = look ?? PlayerLook.Default;
            Sync();
            if (_localLook.Equals(look)) return;
            _localLook = look;

            int rank = RankOf(_transport.LocalId);
            if (rank == Unranked) return;

            _looks[rank - 1] = look;
            BroadcastState();
        }

        /// <summary>True once a transport id has said it is ready.</summary>
        public bool CountedDown(int transportId)
        {
            int rank = RankOf(transportId);
            return rank != Unranked && _countedDown[rank - 1];
        }

        /// <summary>
        /// Every member's transport id, ascending.
        /// </summary>
        public IReadOnlyList<int> MemberIds
        {
            get { Sync(); return _ids; }
        }

        /// <summary>Marks this member ready and announces it.</summary>
        public void SetLocalCountedDown(bool countedDown)
        {
            Sync();
            int rank = RankOf(_transport.LocalId);
            if (rank == Unranked) return;
            // Marked real before the unchanged check, so even a no-op choice enables later
            // announcements.
            _localStateIsReal = true;

            if (_countedDown[rank - 1] == countedDown) return;
            _countedDown[rank - 1] = countedDown;
            BroadcastState();
        }

        /// <summary>Records and announces what this member chose to be.</summary>
        public void SetLocalClass(ClassId cls)
        {
            Sync();
            int rank = RankOf(_transport.LocalId);
            if (rank == Unranked) return;
            _localStateIsReal = true;

            if (_claims[rank - 1] == (int)cls) return;
            _claims[rank - 1] = (int)cls;
            BroadcastState();
        }

        /// <summary>
        /// Starts the run when it can: a guest once the host's start has
        /// arrived, the host once everyone is ready and has claimed a class,
        /// broadcasting the start first.
        /// </summary>
        /// <param name="practice">Whether the host starts a practice run.</param>
        public bool TryStartRun(bool practice = false)
        {
            Sync();
            // A start is accepted at most once until EnteredHub clears _begun.
            if (!Identified || _begun) return false;

            if (_startArrived)
            {
                _startArrived = false;
                // The flag clears first so a rejected start is not retried on the next call.
                return Begin(_startSeed, _startIds, _startClasses, _startPractice);
            }

            if (!IsHost || !EveryoneCountedDown) return false;

            // Arrays are snapshots, so the claims cleared in Begin do not alter what was sent.
            int[] ids = _ids.ToArray();
            int[] classes = _claims.ToArray();
            // The start is sent before Begin runs; guests receive it even if the host's own Begin
            // rejects it.
            SendStart(ids, classes, practice);
            return Begin(_seed, ids, classes, practice);
        }

        private bool Begin(int seed, int[] ids, int[] classes, bool practice)
        {
            // A mismatched or empty roster is refused before anything is queued.
            if (ids.Length == 0 || ids.Length != classes.Length) return false;

            // Indexed by the simulation's player id (each transport id's
            // rank) — regardless of which transport id the host itself holds.
            int localId = 0;
            for (int i = 0; i < ids.Length; i++)
            {
                // One unclaimed member rejects the whole start.
                if (classes[i] == NoClaim) return false;
                if (ids[i] == _transport.LocalId) localId = i + 1;
            }
            // A roster that does not contain this member's transport id cannot give it a player
            // id.
            if (localId == 0) return false;

            var session = new Session(localId, _transport.IsHost);
            var participantClasses = new ClassId[ids.Length];
            var participantAuths = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                session.Add(i + 1);
                participantClasses[i] = (ClassId)classes[i];
                participantAuths[i] = AuthIdOf(ids[i]);
            }
            session.MapTransportIds(ids);

            ClassId cls = participantClasses[localId - 1];
            RunLaunch.Claim(cls);
            RunLaunch.QueueClass(cls);
            RunLaunch.QueueNew(seed);
            RunLaunch.QueueParty(session, participantClasses, participantAuths);
            RunLaunch.QueuePractice(practice);

            // Claims and ready flags clear for everyone after a start, so a second start needs
            // fresh choices.
            for (int i = 0; i < _ids.Count; i++)
            {
                _claims[i] = NoClaim;
                _countedDown[i] = false;
            }
            _startArrived = false;
            _begun = true;
            return true;
        }

        /// <summary>
        /// The hub's session: only the host has one, with itself as player 1;
        /// a guest gets null.
        /// </summary>
        public Session HubSession()
        {
            Sync();
            if (!_transport.IsHost) return null;

            var session = new Session(1, true);
            session.MapTransportIds(new[] { _transport.LocalId });
            return session;
        }

        /// <summary>
        /// The host's transport id: this member's own on the host, the lowest
        /// roster id on a guest, or <see cref="NoHost"/> when the roster is
        /// empty or the lowest id is this guest's own.
        /// </summary>
        public int HostTransportId
        {
            get
            {
                Sync();
                if (_ids.Count == 0) return NoHost;

                if (_transport.IsHost) return _transport.LocalId;
                // On a guest the lowest id is assumed to be the host; if that is this guest's own,
                // no host can be named.
                return _ids[0] == _transport.LocalId ? NoHost : _ids[0];
            }
        }

        // Set on a guest when the host (transport id 0) leaves or closes the
        // party.
        public bool HostGone { get; private set; }

        /// <summary>The host announced it is closing the party (TagClose).</summary>
        public bool HostClosed { get; private set; }

        public string HostGoneReason { get; private set; }

        /// <summary>
        /// Tells every guest the host is closing the party. Host only.
        /// </summary>
        public void SendClose()
        {
            Sync();
            if (!IsHost) return;
            _outbox[0] = TagClose;
            _transport.Send(_outbox, 1);
        }

        /// <summary>
        /// A member returned to the hub: any pending start is dropped, and its
        /// claim and ready flag clear and are announced.
        /// </summary>
        public void EnteredHub()
        {
            Sync();
            _begun = false;
            _startArrived = false;

            int rank = RankOf(_transport.LocalId);
            if (rank == Unranked) return;
            _localStateIsReal = true;

            _claims[rank - 1] = NoClaim;
            _countedDown[rank - 1] = false;
            BroadcastState();
        }

        /// <summary>Announces this member's state once, if nothing has marked
        /// it real yet.</summary>
        internal void EnteredAuthoritySeat()
        {
            if (_localStateIsReal) return;
            Sync();
            _localStateIsReal = true;
            BroadcastState();
        }

        private void Sync()
        {
            int local = _transport.LocalId;
            // Runs once per new local id; a repeated or missing id skips the add and announcement.
            if (local < 0 || local == _knownLocalId) return;

            _knownLocalId = local;
            Add(local);
            BroadcastState();
        }

        private void OnJoined(int transportId)
        {
            // A negative id is never a real peer.
            if (transportId < 0) return;
            Add(transportId);
            // Each join re-announces this member's state so the newcomer learns it.
            BroadcastState();
        }

        private void OnLeft(int transportId)
        {
            // Transport id 0 is the room's host; its leaving ends the party
            // for a guest.
            if (!_transport.IsHost && transportId == 0
                && !HostGone)
            {
                HostGone = true;
                HostGoneReason = "host left the transport (id 0)";
            }

            // An id the roster never held is ignored after the host check.
            int index = _ids.BinarySearch(transportId);
            if (index < 0) return;

            _ids.RemoveAt(index);
            _claims.RemoveAt(index);
            _countedDown.RemoveAt(index);
            _names.RemoveAt(index);
            _auths.RemoveAt(index);
            _looks.RemoveAt(index);
        }

        private void Add(int transportId)
        {
            int index = _ids.BinarySearch(transportId);
            if (index >= 0) return;

            // The complement of a failed binary search is the insertion point that keeps _ids
            // ascending.
            int position = ~index;
            _ids.Insert(position, transportId);
            _claims.Insert(position, NoClaim);
            _countedDown.Insert(position, false);

            // The local seat's announcement is already known; a remote one
            // waits for its own frame.
            _names.Insert(position, transportId == _transport.LocalId ? _localName : null);
            _auths.Insert(position, transportId == _transport.LocalId ? _localAuthId : null);
            _looks.Insert(position, transportId == _transport.LocalId
                ? _localLook : PlayerLook.Default);
        }

        private void OnReceived(int from, byte[] data, int length)
        {
            // The first byte is the tag; unknown tags fall through and are dropped.
            if (data == null || length < 1) return;

            switch (data[0])
            {
                case TagState:
                    ReadState(from, data, length);
                    break;
                case TagStart:
                    ReadStart(from, data, length);
                    break;
                case TagClose:
                    // Only ever trusted from the host's seat — a forged close
                    // from a guest must not empty someone's hub.
                    if (!IsHost && from == 0)
                    {
                        HostClosed = true;
                        HostGone = true;
                        HostGoneReason = $"close frame (tag 0x{TagClose:X2}, {length} bytes) from transport {from}";
                    }
                    break;
            }
        }

        private void ReadState(int from, byte[] data, int length)
        {
            if (length < StateBytes) return;

            // Frames from ids not yet in the roster are dropped rather than added.
            int rank = RankOf(from);
            if (rank == Unranked) return;

            int offset = 1;
            // The claim is stored as sent, without range checking against the known classes.
            _claims[rank - 1] = ReadInt32(data, ref offset);
            _countedDown[rank - 1] = data[offset++] != 0;

            // The name is optional on the wire: a shorter frame leaves it
            // unchanged, and a length over 16 or past the frame ends the read.
            if (length < StateBytes + NameHeaderBytes) return;

            int nameLength = data[offset++];
            // The name is at most 16 bytes; a frame too short to hold the declared length stops
            // the read with claim and ready already applied.
            if (nameLength > 16 || length < offset + nameLength)
                return;

            string candidate = Encoding.ASCII.GetString(data, offset, nameLength);
            // An invalid name is skipped, but the read continues with the Auth ID after it.
            if (PlayerNames.IsValid(candidate)) _names[rank - 1] = candidate;
            offset += nameLength;

            // The Auth ID follows the name; a missing or overlong one ends the
            // read, and one that cannot be sent is cleared.
            if (length < offset + 1) return;
            int authLength = data[offset++];
            if (authLength > MaxAuthIdLength || length < offset + authLength) return;

            string authId = Encoding.ASCII.GetString(data, offset, authLength);
            _auths[rank - 1] = IsSendableAuthId(authId) ? authId : null;
            offset += authLength;

            // The look reader is given the frame length, so a frame without look bytes is handled
            // by PlayerLookWire.
            _looks[rank - 1] = PlayerLookWire.Read(data, ref offset, length);
        }

        private void ReadStart(int from, byte[] data, int length)
        {
            // From the lowest-numbered member only — the host this frame is
            // about.
            if (IsHost || RankOf(from) != 1 || length < StartHeaderBytes)
                return;

            int offset = 1;
            int seed = ReadInt32(data, ref offset);
            int count = ReadInt32(data, ref offset);
            // The division caps count at what the frame can hold, so a huge count cannot overrun
            // the buffer; e.g. 9 header and 25 bytes of body allow at most 3 members.
            if (count <= 0 || count > (length - StartHeaderBytes) / StartMemberBytes)
                return;

            var ids = new int[count];
            var classes = new int[count];
            for (int i = 0; i < count; i++)
            {
                ids[i] = ReadInt32(data, ref offset);
                classes[i] = ReadInt32(data, ref offset);
            }

            // The trailing practice flag; a frame without it is a real start.
            bool practice = length > offset && data[offset] == 1;
            // Begin assigns player ids by array position, so members are sorted ascending to match
            // every member's rank order.
            SortByIdAscending(ids, classes);
            _startSeed = seed;
            _startIds = ids;
            _startClasses = classes;
            _startPractice = practice;
            _startArrived = true;
        }

        private static void SortByIdAscending(int[] ids, int[] classes)
        {
            // Insertion sort that moves each class with its id, keeping the pairs together.
            for (int i = 1; i < ids.Length; i++)
            {
                int id = ids[i];
                int cls = classes[i];

                int j = i - 1;
                for (; j >= 0 && ids[j] > id; j--)
                {
                    ids[j + 1] = ids[j];
                    classes[j + 1] = classes[j];
                }

                ids[j + 1] = id;
                classes[j + 1] = cls;
            }
        }

        private void BroadcastState()
        {
            int rank = RankOf(_transport.LocalId);
            if (rank == Unranked) return;
            // Nothing is announced until this member's state is real.
            if (!_localStateIsReal) return;

            int offset = 0;
            _outbox[offset++] = TagState;
            WriteInt32(_outbox, ref offset, _claims[rank - 1]);
            _outbox[offset++] = _countedDown[rank - 1] ? (byte)1 : (byte)0;

            string name = _localName ?? string.Empty;
            // Name and Auth ID are written one byte per char, with their lengths held within the
            // 16 and 64 the outbox was sized for.
            _outbox[offset++] = (byte)name.Length;
            for (int i = 0; i < name.Length; i++)
                _outbox[offset++] = (byte)name[i];

            string auth = _localAuthId ?? string.Empty;
            _outbox[offset++] = (byte)auth.Length;
            for (int i = 0; i < auth.Length; i++)
                _outbox[offset++] = (byte)auth[i];

            PlayerLookWire.Write(_localLook, _outbox, ref offset);
            _transport.Send(_outbox, offset);
        }

        private void SendStart(int[] ids, int[] classes, bool practice)
        {
            // The trailing 1 is the practice flag; rosters larger than the outbox get a fresh
            // buffer.
            int length = StartHeaderBytes + ids.Length * StartMemberBytes + 1;
            byte[] data = length <= _outbox.Length
                ? _outbox
                : new byte[length];

            int offset = 0;
            data[offset++] = TagStart;
            WriteInt32(data, ref offset, _seed);
            WriteInt32(data, ref offset, ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                WriteInt32(data, ref offset, ids[i]);
                WriteInt32(data, ref offset, classes[i]);
            }
            data[offset++] = practice ? (byte)1 : (byte)0;

            _transport.Send(data, offset);
        }

        /// <summary>
        /// Little-endian, lowest byte first; ReadInt32 must use the same order.
        /// </summary>
        private static void WriteInt32(byte[] buffer, ref int offset, int value)
        {
            buffer[offset++] = (byte)value;
            buffer[offset++] = (byte)(value >> 8);
            buffer[offset++] = (byte)(value >> 16);
            buffer[offset++] = (byte)(value >> 24);
        }

        private static int ReadInt32(byte[] buffer, ref int offset)
        {
            int value = buffer[offset]
                        | (buffer[offset + 1] << 8)
                        | (buffer[offset + 2] << 16)
                        | (buffer[offset + 3] << 24);
            offset += 4;
            return value;
        }
    }
}
