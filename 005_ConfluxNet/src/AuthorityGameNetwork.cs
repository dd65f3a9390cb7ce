/*
 * Runs the authority game over a party transport in one of two roles fixed at construction: host,
 * which owns an AuthorityGameHostSession and up to four peer links, or guest, which owns an
 * admission client and a state client bound to one host peer. Incoming datagrams arrive through
 * the lane's AuthorityReceived event, and Receive dispatches them to ReceiveHost or ReceiveGuest,
 * which try each packet kind in turn. Outgoing traffic is produced only inside Pump, which the
 * caller must drive with a time that never decreases. Per-seat arrays indexed 1 to 4 hold report
 * and presence bookkeeping, while each Link carries one peer's admission reply, state queue,
 * presentation sender, result cursor, report transfer and round-trip estimate. On a guest, Ready
 * gates actions, input, timing and presentation until the welcome, state and recovery generations
 * agree.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>Host/guest binding of accepted authority-game admission onto the existing party transport.</summary>
    public sealed class AuthorityGameNetwork : IDisposable
    {
        /// <summary>
        /// One seat's presence transition, queued by ObservePresence and drained through
        /// TryTakePresenceChange.
        /// </summary>
        public readonly struct PresenceChange
        {
            public readonly int Seat;
            /// <summary>
            /// The seat's current actor, or the last actor seen on that seat when the current one
            /// is 0, as on Left.
            /// </summary>
            public readonly int Actor;
            public readonly PresenceKind Kind;
            public PresenceChange(int seat, int actor, PresenceKind kind) { Seat = seat; Actor = actor; Kind = kind; }
        }

        public enum PresenceKind { Joined, Disconnected, Reconnected, Left }

        /// <summary>
        /// A dismissal packet is six 32-bit ints: magic, session, seat, occupant generation,
        /// connection generation and dismissed report phase, giving 24 bytes.
        /// </summary>
        private const int DismissMagic = 826558535;
        private const int DismissBytes = 24;
        /// <summary>
        /// A leave packet has the same five identity ints as a dismissal, followed by a 0, giving
        /// 24 bytes.
        /// </summary>
        private const int LeaveMagic = 827082823;
        private const int LeaveBytes = 24;
        /// <summary>
        /// A recovery packet is eight ints: magic, session, seat, occupant, connection, phase, the
        /// recovery generation being replaced and the request counter, giving 32 bytes.
        /// </summary>
        private const int RecoveryMagic = 827475779;
        private const int RecoveryBytes = 32;
        /// <summary>
        /// Resend intervals, in the units of the now value passed to Pump; each timer advances only
        /// after a successful send, so a failed send is retried on the next pump.
        /// </summary>
        private const double DismissalResend = 0.25;
        private const double LeaveResend = 0.05;
        private const double AdmissionResend = 0.5;
        private const double RecoveryResend = 0.25;
        private const double AcknowledgementResend = 0.1;

        private readonly IPartyTransport _transport;
        private readonly IAuthorityDatagrams _lane;
        private readonly AuthorityGameLimits _limits;
        /// <summary>
        /// Peer id of the host; set only on a guest.
        /// </summary>
        private readonly int _hostPeer;
        /// <summary>
        /// Largest encoded state frame; sizes the host's _encoded buffer, each send queue and the
        /// guest's fragment receiver.
        /// </summary>
        private readonly int _maximumBytes;
        /// <summary>
        /// Host only: four links, one per peer, reused by Find.
        /// </summary>
        private readonly Link[] _links;
        private readonly AuthorityGameAdmissionHost _admissionHost;
        private readonly AuthorityGameAdmissionCodec _admissionCodec;
        private readonly AuthorityGameAdmissionClient _admissionClient;
        /// <summary>
        /// Host scratch holding one link's encoded state with a 64-byte input receipt in front.
        /// </summary>
        private readonly byte[] _encoded;
        /// <summary>
        /// Guest fragment reassembler for the current phase and recovery generation; rebuilt
        /// whenever either changes.
        /// </summary>
        private AuthorityGameFragments _receiver;
        private AuthorityGamePeerKey _clientKey;
        /// <summary>
        /// Phase and recovery generation that _receiver was built for; 0 until an accepted welcome
        /// with a phase of at least 1.
        /// </summary>
        private int _receivePhase;
        private int _receiveRecovery;
        /// <summary>
        /// Counter sent in each recovery packet; it only grows, and RequestCurrentBaseline refuses
        /// to start a recovery once it reaches int.MaxValue.
        /// </summary>
        private int _recoveryRequest;
        /// <summary>
        /// Recovery generation in force when the request began; recovery ends once the client
        /// reports a higher one.
        /// </summary>
        private int _requestedRecovery;
        /// <summary>
        /// Welcome's state sequence; Ready stays false until the client has accepted at least this
        /// sequence.
        /// </summary>
        private int _stateFloor;
        private double _nextHello;
        private double _nextAck;
        private double _nextRecovery;
        /// <summary>
        /// Time of the last accepted state; one unit of silence triggers a baseline request.
        /// </summary>
        private double _lastState;
        /// <summary>
        /// Set in receive callbacks, which have no timestamp; the next PumpGuest copies its now
        /// into _lastState.
        /// </summary>
        private bool _refreshStateSilenceTimer;
        private bool _disposed;
        private bool _recovering;
        private bool _presenceInitialized;

        /// <summary>
        /// Guest send schedules for pending action batches and for result acknowledgements.
        /// </summary>
        private double _nextActions;
        private double _nextResultAck;
        /// <summary>
        /// Shared encode buffer for guest batches, result acks and the host's locally looped result
        /// packets.
        /// </summary>
        private readonly byte[] _actionPacket = new byte[1024];
        private readonly AuthorityActionCodec _actionCodec = new AuthorityActionCodec();
        private readonly AuthorityActionBatch _incomingActions = new AuthorityActionBatch();
        private readonly AuthorityActionResultBatch _outgoingResults = new AuthorityActionResultBatch();
        /// <summary>
        /// Copy target for results read from the host session; only its first entries are packed,
        /// at most 30 per packet.
        /// </summary>
        private readonly AuthorityActionResult[] _resultScratch = new AuthorityActionResult[256];

        /// <summary>
        /// Report phase this guest has dismissed; 0 means nothing to send.
        /// </summary>
        private int _localDismissedReport;
        private double _nextDismissal;
        private bool _leaving;
        private double _nextLeave;

        private AuthorityGamePresentationReceive _presentationReceive;
        /// <summary>
        /// Last publisher sequence recorded as a cutover.
        /// </summary>
        private int _presentationPublication;
        /// <summary>
        /// Set when the journal failed to store a capture or presentation was disabled; cleared
        /// once a new publication follows prepared recovery.
        /// </summary>
        private bool _presentationFault;
        private bool _presentationRecoveryPrepared;
        private double _nextPresentationAck;
        /// <summary>
        /// Ring of recent publications, indexed by publisher sequence modulo 32, used to start a
        /// presentation sender right after the state a guest acknowledged.
        /// </summary>
        private readonly PresentationCutover[] _presentationCutovers = new PresentationCutover[32];
        private readonly AuthorityGamePresentationJournal _presentationJournal = new AuthorityGamePresentationJournal(true);

        /// <summary>
        /// Host's latest report and its phase; each new report must have a higher phase.
        /// </summary>
        private byte[] _finalReport;
        private int _finalReportPhase;
        private double _nextReportAck;
        /// <summary>
        /// Guest owes the host a report acknowledgement.
        /// </summary>
        private bool _reportAckPending;
        private byte[] _receivedReport;
        /// <summary>
        /// Arrays of five so seat ids 1 to 4 index directly; slot 0 is unused. Per seat they hold
        /// the occupant the report was required for, the required phase, the dismissed phase, the
        /// report bytes snapshot and the actor id sent with it.
        /// </summary>
        private readonly int[] _reportOccupants = new int[5];
        private readonly int[] _requiredReports = new int[5];
        private readonly int[] _dismissedReports = new int[5];
        private readonly byte[][] _seatReports = new byte[5][];
        private readonly int[] _reportActors = new int[5];
        /// <summary>
        /// Guest reassembly of the host's report; replaced when the guest's seat key changes.
        /// </summary>
        private AuthorityReportTransfer _reportReceive = new AuthorityReportTransfer();
        private readonly byte[] _reportPacket = new byte[1024];

        /// <summary>
        /// Length of the newest queued timing reply, 0 when none is waiting.
        /// </summary>
        private int _timingReplyLength;
        private double _nextTimingProbe;
        /// <summary>
        /// Whether the last welcome marked the host suspended; a change resets timing samples.
        /// </summary>
        private bool _timingSuspended;
        private readonly byte[] _timingReply = new byte[52];
        private readonly byte[] _timingScratch = new byte[24];
        /// <summary>
        /// Time of the previous PumpGuestTiming call; -1 until the first call.
        /// </summary>
        private double _lastTimingPump = -1d;

        /// <summary>
        /// Shared scratch for control packets; each sender fills it and sends before the next use.
        /// </summary>
        private readonly byte[] _control = new byte[384];
        /// <summary>
        /// Pre-incremented by Find, so links get generations from 2 upward, distinct from the
        /// generation 1 the host uses for its own seat wire.
        /// </summary>
        private int _nextGeneration = 1;
        /// <summary>
        /// Time of the last Pump; -1 until the first, which AdoptActionDelivery checks.
        /// </summary>
        private double _lastPump = -1d;
        /// <summary>
        /// Pending presence changes, capped at 16 by dropping the oldest.
        /// </summary>
        private readonly Queue<PresenceChange> _presence = new Queue<PresenceChange>();
        /// <summary>
        /// Last observed occupant, actor and bound state per seat, compared on each pump to detect
        /// changes.
        /// </summary>
        private readonly int[] _presenceOccupants = new int[5];
        private readonly int[] _presenceActors = new int[5];
        private readonly bool[] _presenceBound = new bool[5];

        /// <summary>
        /// Shared by Host and Guest; the role follows transport.IsHost, and the transport must also
        /// implement IAuthorityDatagrams.
        /// </summary>
        private AuthorityGameNetwork(IPartyTransport transport, int session, int hostPeer, string version, byte[] claim, AuthorityGameLimits limits)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _lane = transport as IAuthorityDatagrams ?? throw new ArgumentException("Authority datagrams are required.", nameof(transport));
            // Stores a fresh copy built from the caller's values.
            _limits = new AuthorityGameLimits(limits.Records, limits.ArenaBytes, limits.RecordBytes);
            // Frame bound is 152 bytes plus 19 per record plus the arena; for example, 100 records
            // and a 4096-byte arena give 152 + 1900 + 4096 = 6148. The checked cast throws
            // OverflowException past int range.
            _maximumBytes = checked((int)(152L + limits.Records * 19L + limits.ArenaBytes));
            if (_maximumBytes > 8388608) throw new ArgumentOutOfRangeException(nameof(limits));
            // The host's own seat is seat 1, reached through a wire of generation 1 and its local
            // peer id.
            if (transport.IsHost)
            {
                if (hostPeer != -1) throw new ArgumentException("A host cannot be a guest.", nameof(transport));
                _admissionCodec = new AuthorityGameAdmissionCodec(version);
                HostSession = new AuthorityGameHostSession(session, new AuthoritySeatWire(1, transport.LocalId), limits);
                _admissionHost = new AuthorityGameAdmissionHost(HostSession, version);
                _encoded = new byte[_maximumBytes];
                _links = new[] { new Link(), new Link(), new Link(), new Link() };
            }
            else
            {
                // A guest takes its session from the welcome, so it must pass 0, and its host peer
                // must be a non-negative id other than its own.
                if (hostPeer < 0 || hostPeer == transport.LocalId || session != 0) throw new ArgumentOutOfRangeException(nameof(hostPeer));
                _hostPeer = hostPeer;
                _admissionClient = new AuthorityGameAdmissionClient(version, claim);
            }
            // Subscriptions are removed in Dispose; from here on datagrams may call Receive before
            // the first Pump.
            _lane.AuthorityReceived += Receive;
            _transport.Left += Left;
            _transport.Joined += Joined;
            _lane.EnableAuthorityDatagrams();
        }

        /// <summary>
        /// A host stages once its phase epoch and seat-1 actor exist; a guest once Ready holds.
        /// </summary>
        public bool CanStageActions => !_disposed && (HostSession == null ? Ready : HostScopeReady());
        /// <summary>
        /// Host scope exists when the phase epoch is at least 1 and seat 1 has an actor id of at
        /// least 1.
        /// </summary>
        private bool HostScopeReady() => HostSession.PhaseEpoch >= 1 && HostSession.Seats.TryGetSeat(1, out var host) && host.ActorId >= 1;
        public bool TryStageAction(Sim.PlayerAction action, int frame)
        {
            // On the host, BindLocalActions first moves the delivery onto the current seat-1
            // scope.
            if (_disposed || (HostSession != null ? !BindLocalActions() : !Ready)) return false;
            return Actions.TryStage(action, frame);
        }
        public void SealActionsBeforeFrame(int frame) { if (!_disposed) Actions.SealBeforeFrame(frame); }

        /// <summary>Establishes the guest's discrete action owner before its first asynchronous send.</summary>
        public void AdoptActionDelivery(AuthorityGameActionDelivery delivery)
        {
            // Must run on a guest before the first Pump and before any state client exists, so no
            // batch has left under the default delivery object.
            if (delivery == null) throw new ArgumentNullException(nameof(delivery));
            if (_disposed || HostSession != null || Client != null || _lastPump >= 0d) throw new InvalidOperationException("Guest action ownership must be bound before admission starts.");
            Actions = delivery;
        }
        /// <summary>
        /// Copies a scope with only the phase replaced, so results and batches from an earlier
        /// phase keep their own scope.
        /// </summary>
        private static AuthorityActionScope ActionPhase(AuthorityActionScope scope, int phase)
            => new AuthorityActionScope(scope.Session, scope.SeatId, scope.OccupantGeneration, phase, scope.ConnectionGeneration);
        /// <summary>
        /// Rebinds the host's own delivery on every call to seat 1's current occupant and
        /// connection generations, phase, context revision, accepted batch high water and replay
        /// floor, so phase or reconnection changes take effect before the next stage or send. The
        /// host holds state locally, so any resync request is acknowledged at once.
        /// </summary>
        private bool BindLocalActions()
        {
            if (HostSession == null || !HostScopeReady() || !HostSession.Seats.TryGetSeat(1, out var host)) return false;
            Actions.Bind(new AuthorityActionScope(HostSession.SessionId, 1, host.OccupantGeneration, HostSession.PhaseEpoch,
                host.ConnectionGeneration), HostSession.ContextRevision, HostSession.Actions.AcceptedBatchHighWater(1),
                HostSession.Actions.ResultReplayFloor(1));
            if (Actions.NeedsStateResync) Actions.AcknowledgeStateResync();
            return true;
        }
        public bool TryQueueActions(IReadOnlyList<Sim.PlayerAction> actions, out int firstSequence)
        {
            firstSequence = 0;
            if (_disposed || (HostSession != null ? !BindLocalActions() : !Ready)) return false;
            return Actions.TryQueue(actions, out firstSequence);
        }
        /// <summary>
        /// The sequence passed is the publisher's sequence on a host, the client's accepted
        /// sequence on a guest, and 0 before a guest has a client.
        /// </summary>
        public bool TryTakeActionResult(out AuthorityActionResult result)
            => Actions.TryTakeResult(HostSession != null ? HostSession.Publisher.Sequence : (Client != null ? Client.Sequence : 0), out result);

        /// <summary>
        /// The host's own batches skip the wire: up to four pending batches per pump go straight
        /// into the host session, stopping at any outcome other than queued, duplicate or replay
        /// expired. Rebinding after each admission lets the next batch see the raised high water.
        /// Seat 1's results are then encoded and fed back through Actions.ReceiveResults, the path
        /// a guest's results take.
        /// </summary>
        private void PumpLocalActions()
        {
            if (!BindLocalActions()) return;
            for (var attempts = 0; attempts < 4 && Actions.TryGetPending(out var batch); attempts++)
            {
                var result = HostSession.EnqueueActions(new AuthoritySeatWire(1, _transport.LocalId), batch.Id, batch.ContextRevision, batch);
                if (result != AuthorityActionAdmission.Queued && result != AuthorityActionAdmission.Duplicate && result != AuthorityActionAdmission.ReplayExpired) break;
                BindLocalActions();
            }
            var count = HostSession.Actions.CopyResults(1, Actions.ResultCursor, _resultScratch);
            if (count > 0 && HostSession.Seats.TryGetSeat(1, out var hostSeat))
            {
                var length = PrepareActionResults(new AuthorityActionScope(HostSession.SessionId, 1, hostSeat.OccupantGeneration,
                    HostSession.PhaseEpoch, hostSeat.ConnectionGeneration), count, out _);
                if (length > 0) Actions.ReceiveResults(_actionPacket, length);
            }
        }
        /// <summary>
        /// Runs only once the guest has a client and a mapped admission; batches are resent every
        /// 0.15 and result acknowledgements every 0.1.
        /// </summary>
        private void PumpGuestActions(double now)
        {
            if (Client == null || !_admissionClient.Mapped) return;
            if (now >= _nextActions)
            {
                var length = Actions.WritePending(_actionPacket);
                if (length > 0 && Send(_hostPeer, _actionPacket, length)) _nextActions = now + 0.15;
            }
            if (now >= _nextResultAck)
            {
                var length = Actions.WriteResultAck(_actionPacket);
                if (length > 0 && Send(_hostPeer, _actionPacket, length)) _nextResultAck = now + 0.1;
            }
        }

        /// <summary>
        /// Packs up to 30 results of the scope's session, seat and occupant that share one phase.
        /// Leading results of another occupancy are skipped and their last serial reported through
        /// skipped; packing stops at the first foreign result or phase change after one is taken.
        /// Example: serials 10 (occupant 3), 11 (occupant 4, phase 2), 12 (occupant 4, phase 3)
        /// with scope occupant 4 give skipped = 10 and a packet holding only serial 11 under phase
        /// 2. Returns 0 when nothing was packed.
        /// </summary>
        private int PrepareActionResults(AuthorityActionScope scope, int count, out long skipped)
        {
            skipped = 0;
            _outgoingResults.Count = 0;
            _outgoingResults.ContextRevision = HostSession.ContextRevision;
            for (var i = 0; i < count && _outgoingResults.Count < 30; ++i)
            {
                var result = _resultScratch[i];
                if (result.Batch.Session != scope.Session || result.Batch.SeatId != scope.SeatId || result.Batch.Occupant != scope.OccupantGeneration)
                {
                    if (_outgoingResults.Count > 0) break;
                    skipped = result.Serial;
                    continue;
                }
                // The first packed result fixes the packet's phase; later results must match it.
                if (_outgoingResults.Count == 0) _outgoingResults.Scope = ActionPhase(scope, result.Batch.Phase);
                else if (result.Batch.Phase != _outgoingResults.Scope.PhaseEpoch) break;
                _outgoingResults.Results[_outgoingResults.Count++] = result;
            }
            return _outgoingResults.Count == 0 ? 0 : AuthorityActionCodec.WriteResults(_outgoingResults, _actionPacket);
        }

        /// <summary>
        /// Resends a link's results every 0.15 unless an acknowledgement resets NextResults to 0.
        /// The cursor never drops below the welcome's replay floor or the skipped foreign serials.
        /// The highest serial and phase sent are kept to validate the guest's acknowledgement.
        /// </summary>
        private void PumpActionResults(Link link, double now)
        {
            var welcome = link.Welcome;
            if (welcome.Phase < 1 || now < link.NextResults) return;
            link.ResultCursor = Math.Max(link.ResultCursor, welcome.ResultReplayFloor);
            var count = HostSession.Actions.CopyResults(welcome.Seat, link.ResultCursor, _resultScratch);
            if (count == 0) return;
            var length = PrepareActionResults(Scope(welcome), count, out var skipped);
            link.ResultCursor = Math.Max(link.ResultCursor, skipped);
            if (length == 0 || !Send(link.Peer, _actionPacket, length)) return;
            link.ResultSentHigh = _outgoingResults.Results[_outgoingResults.Count - 1].Serial;
            link.ResultSentPhase = _outgoingResults.Scope.PhaseEpoch;
            link.NextResults = now + 0.15;
        }
        /// <summary>
        /// Returns true when the packet is an action batch or a matching result acknowledgement,
        /// even if it is then dropped, so ReceiveHost stops trying other decoders; false when the
        /// link has no seat, there is no phase yet, or the packet is neither.
        /// </summary>
        private bool ReceiveActionPacket(Link link, byte[] bytes, int length)
        {
            if (!HostSession.Seats.TryGetByWire(link.Wire, out var seat) || HostSession.PhaseEpoch < 1) return false;
            var scope = new AuthorityActionScope(HostSession.SessionId, seat.SeatId, seat.OccupantGeneration,
                HostSession.PhaseEpoch, seat.ConnectionGeneration);
            if (AuthorityActionCodec.IsBatch(bytes, length))
            {
                // Batches outside 36 to 1024 bytes are consumed and ignored.
                if (length < 36 || length > 1024) return true;
                var phase = AuthorityGameStateWire.Int(bytes, 20);
                // The phase at offset 20 may name any phase from 1 to the current epoch, so late
                // batches from an earlier phase still decode; batches holding more than 80 actions
                // are dropped.
                if (phase < 1 || phase > scope.PhaseEpoch || !_actionCodec.TryDecodeBatch(bytes, length, ActionPhase(scope, phase), _incomingActions) || _incomingActions.Count > 80) return true;
                var result = HostSession.EnqueueActions(link.Wire, _incomingActions.Id, _incomingActions.ContextRevision, _incomingActions);
                // Accepted outcomes mark the reply pending, so the next PumpHost resends the
                // welcome at once.
                if (result == AuthorityActionAdmission.Queued || result == AuthorityActionAdmission.Duplicate || result == AuthorityActionAdmission.ReplayExpired) link.ReplyPending = true;
                return true;
            }
            if (link.ResultSentPhase > 0 && AuthorityGameActionDelivery.TryReadResultAck(ActionPhase(scope, link.ResultSentPhase), bytes, length, out var sequence))
            {
                // Only acknowledgements inside the window (cursor, highest sent] move the cursor;
                // resetting NextResults lets the next results go out on the next pump.
                if (sequence > link.ResultCursor && sequence <= link.ResultSentHigh) { link.ResultCursor = sequence; link.NextResults = 0; }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Guest only, after an accepted welcome; once set, PumpGuest does nothing but resend the
        /// leave packet every LeaveResend.
        /// </summary>
        public bool RequestLeave()
        {
            if (_disposed || HostSession != null || HostLost || _admissionClient.AwaitingReply || _admissionClient.Welcome.Status != AuthorityGameWelcomeStatus.Accepted) return false;
            _leaving = true;
            SendLeave();
            return true;
        }
        private void SendLeave()
        {
            var welcome = _admissionClient.Welcome;
            Put(_control, 0, LeaveMagic);
            Put(_control, 4, welcome.Session);
            Put(_control, 8, welcome.Seat);
            Put(_control, 12, welcome.Occupant);
            Put(_control, 16, welcome.Connection);
            Put(_control, 20, 0);
            Send(_hostPeer, _control, LeaveBytes);
        }

        /// <summary>
        /// Consumes any packet of leave size and magic. Only when all identity fields match the
        /// link's current seat and the session accepts the leave is the link cleared and, if the
        /// transport implements IPeerRetirement, the peer retired.
        /// </summary>
        private bool ReceiveLeave(Link link, byte[] bytes, int length)
        {
            if (length != LeaveBytes || AuthorityGameStateWire.Int(bytes, 0) != LeaveMagic) return false;
            if (HostSession.Seats.TryGetByWire(link.Wire, out var seat) && AuthorityGameStateWire.Int(bytes, 4) == HostSession.SessionId &&
                AuthorityGameStateWire.Int(bytes, 8) == seat.SeatId && AuthorityGameStateWire.Int(bytes, 12) == seat.OccupantGeneration &&
                AuthorityGameStateWire.Int(bytes, 16) == seat.ConnectionGeneration && AuthorityGameStateWire.Int(bytes, 20) == 0 &&
                HostSession.Leave(link.Wire)) { var peer = link.Peer; Clear(link); (_transport as IPeerRetirement)?.Retire(peer); }
            return true;
        }

        /// <summary>
        /// Seat 1 may always take part. Another seat must be bound and not suspended, and either
        /// belong to a different occupant than the one the report was required for, or have
        /// dismissed the required phase.
        /// </summary>
        public bool CanParticipateInHub(int seatId)
        {
            if (HostSession == null || !HostSession.Seats.TryGetSeat(seatId, out var seat)) return false;
            return seatId == 1 || (seat.Bound && !seat.Suspended && (_reportOccupants[seatId] != seat.OccupantGeneration || _dismissedReports[seatId] >= _requiredReports[seatId]));
        }
        /// <summary>
        /// For each guest seat with an actor, records the occupant, the required phase, a reference
        /// to the current report and the actor id, and resets the dismissed phase to 0.
        /// </summary>
        private void RequireReportDismissal(int phase)
        {
            for (var seat = 2; seat <= 4; seat++)
                if (HostSession.Seats.TryGetSeat(seat, out var view) && view.ActorId > 0)
                { _reportOccupants[seat] = view.OccupantGeneration; _requiredReports[seat] = phase; _dismissedReports[seat] = 0;
                  _seatReports[seat] = _finalReport; _reportActors[seat] = view.ActorId; }
        }
        /// <summary>
        /// Guest only; the phase must equal the completed report's phase. Zeroing the timer sends
        /// on the next pump.
        /// </summary>
        public bool DismissReport(int phase)
        {
            if (_disposed || HostSession != null || phase < 1 || phase != ReceivedReportPhase) return false;
            _localDismissedReport = phase; _nextDismissal = 0; return true;
        }
        /// <summary>
        /// Repeats every DismissalResend; sending stops only once the welcome shows a later phase
        /// with an assigned actor.
        /// </summary>
        private void PumpDismissal(double now)
        {
            if (_localDismissedReport == 0 || now < _nextDismissal || Client == null) return;
            var welcome = _admissionClient.Welcome;
            if (welcome.Phase > _localDismissedReport && welcome.Actor > 0) return;
            Put(_reportPacket, 0, DismissMagic); Put(_reportPacket, 4, welcome.Session); Put(_reportPacket, 8, welcome.Seat);
            Put(_reportPacket, 12, welcome.Occupant); Put(_reportPacket, 16, welcome.Connection); Put(_reportPacket, 20, _localDismissedReport);
            if (Send(_hostPeer, _reportPacket, DismissBytes)) _nextDismissal = now + DismissalResend;
        }
        /// <summary>
        /// Consumes any packet of dismissal size and magic. The seat counts as dismissed only when
        /// identity fields match its current seat, the required report was for this occupant and
        /// the phase equals the required phase.
        /// </summary>
        private bool ReceiveDismissal(Link link, byte[] bytes, int length)
        {
            if (length != DismissBytes || AuthorityGameStateWire.Int(bytes, 0) != DismissMagic) return false;
            if (HostSession.Seats.TryGetByWire(link.Wire, out var seat) && AuthorityGameStateWire.Int(bytes, 4) == HostSession.SessionId &&
                AuthorityGameStateWire.Int(bytes, 8) == seat.SeatId && AuthorityGameStateWire.Int(bytes, 12) == seat.OccupantGeneration &&
                AuthorityGameStateWire.Int(bytes, 16) == seat.ConnectionGeneration && _reportOccupants[seat.SeatId] == seat.OccupantGeneration &&
                AuthorityGameStateWire.Int(bytes, 20) == _requiredReports[seat.SeatId]) _dismissedReports[seat.SeatId] = _requiredReports[seat.SeatId];
            return true;
        }

        public long PresentationSentPackets { get; private set; }
        public long PresentationSentBytes { get; private set; }
        public long PresentationRetryBytes { get; private set; }
        public long PresentationRecoveries { get; private set; }
        public long PresentationResetsReceived { get; private set; }
        public int PresentationJournalCount => _presentationJournal.Count;
        public long PresentationJournalAllocatedBytes => _presentationJournal.AllocatedBytes;

        /// <summary>
        /// Only the capture currently bound to the host session's presentation is accepted. A
        /// refused store or any of the three caught exceptions marks a fault, handled on the next
        /// PumpHost.
        /// </summary>
        public void RetainPresentation(AuthorityPresentationBatch batch)
        {
            if (_disposed || HostSession == null || !ReferenceEquals(batch, HostSession.Presentation?.Batch)) throw new InvalidOperationException("Only the bound host capture can enter the journal.");
            try { if (!_presentationJournal.Store(batch)) _presentationFault = true; }
            catch (ArgumentException) { _presentationFault = true; }
            catch (InvalidOperationException) { _presentationFault = true; }
            catch (OverflowException) { _presentationFault = true; }
        }
        /// <summary>
        /// Runs before TryPublish. On a fault, or a disabled presentation, the journal is
        /// invalidated once and each active link with an admission request loses its sender,
        /// forcing a baseline restart; the prepared flag stops this repeating until a new
        /// publication clears the fault.
        /// </summary>
        private void PreparePresentationPublication()
        {
            if (HostSession.Presentation != null && !HostSession.Presentation.Enabled) _presentationFault = true;
            if (!_presentationFault || _presentationRecoveryPrepared) return;
            _presentationJournal.Invalidate();
            foreach (var link in _links) if (link.Active && link.Request > 0) RecoverPresentation(link);
            _presentationRecoveryPrepared = true;
        }
        /// <summary>
        /// Runs after TryPublish. When the publisher sequence changes, the phase, room generation,
        /// world tick and ordinal at that tick are stored in slot sequence % 32; for example,
        /// sequence 37 lands in slot 5 and is overwritten by 69. A prepared recovery resumes
        /// presentation after this new baseline.
        /// </summary>
        private void ObservePresentationPublication()
        {
            var sequence = HostSession.Publisher.Sequence;
            if (sequence == 0 || sequence == _presentationPublication) return;
            _presentationPublication = sequence;
            _presentationCutovers[sequence % _presentationCutovers.Length] = new PresentationCutover
            { Sequence = sequence, Phase = HostSession.PhaseEpoch, Room = HostSession.Presentation.CurrentRoomGeneration,
              Tick = HostSession.World.Tick, Ordinal = HostSession.Presentation.OrdinalAtCurrentTick };
            if (_presentationFault && _presentationRecoveryPrepared) { HostSession.Presentation.ResumeAfterBaseline(); _presentationFault = _presentationRecoveryPrepared = false; }
        }
        /// <summary>
        /// Counts a recovery only when the link was not already in a gap.
        /// </summary>
        private void RecoverPresentation(Link link) { if (!link.PresentationGap) PresentationRecoveries++; link.Presentation = null; link.PresentationGap = true; }
        /// <summary>
        /// Needs a phase and room of at least 1. The publisher's acknowledgement feeds the link's
        /// round-trip estimate, and a room change discards the sender.
        /// </summary>
        private void PumpPresentation(Link link, double now, int budget)
        {
            var welcome = link.Welcome; if (welcome.Phase < 1 || welcome.Room < 1) return;
            var key = new AuthorityGamePeerKey(welcome.Seat, welcome.Occupant, welcome.Connection);
            var acknowledged = HostSession.Publisher.TryGetAcknowledged(key, out var phase, out var sequence, out var acceptedSequence, out var tick);
            if (acknowledged) link.StateTiming.Acknowledge(acceptedSequence, now);
            if (link.PresentationRoom != welcome.Room) { link.PresentationRoom = welcome.Room; link.Presentation = null; }
            if (link.Presentation == null)
            {
                // A new sender waits until the guest has acknowledged a publication whose phase
                // and room match its welcome.
                if (!acknowledged || phase != welcome.Phase || sequence != welcome.Room) return;
                var cutover = _presentationCutovers[acceptedSequence % _presentationCutovers.Length];
                // If the cutover slot still holds the acknowledged publication with matching
                // phase, room and tick, entries up to its ordinal are deduplicated; otherwise the
                // send starts from baseline with no deduplication.
                var fromBaseline = cutover.Sequence != acceptedSequence || cutover.Phase != phase || cutover.Room != sequence || cutover.Tick != tick;
                var dedupeAfter = fromBaseline ? int.MaxValue : cutover.Ordinal;
                // Start defaults to just past the journal; if the journal covers this phase and
                // room it starts after the acknowledged tick, or from its first entry as a
                // baseline when that tick is not found.
                var start = _presentationJournal.Last + 1;
                if (_presentationJournal.Phase == phase && _presentationJournal.Room == sequence && !_presentationJournal.StartAfter(tick, out start))
                { start = _presentationJournal.First; fromBaseline = true; }
                if (start < 1 || link.PresentationGeneration == int.MaxValue) return;
                if (fromBaseline) RecoverPresentation(link);
                // The first sender after a gap on a fresh link gets generation 2; later ones
                // increment, and reaching int.MaxValue stops new senders.
                link.PresentationGeneration = link.PresentationGeneration == 0 && link.PresentationGap ? 2 : link.PresentationGeneration + 1;
                link.Presentation = new AuthorityGamePresentationSend(Scope(welcome), welcome.Recovery, sequence, start,
                    tick, dedupeAfter, link.PresentationGeneration, acceptedSequence);
                link.PresentationGap = false;
            }
            var state = link.Presentation;
            // The guest's acknowledged position is older than the journal's first entry, so the
            // entries it needs are gone.
            if (state.Acknowledged + 1L < _presentationJournal.First) { RecoverPresentation(link); return; }
            // Sends up to budget packets, stopping at the first one the sender has no packet for
            // or the lane refuses; retries are timed from the link's round-trip estimate.
            for (var sent = 0; sent < budget && state.TryPacket(_presentationJournal, now, out var bytes, out var length) && Send(link.Peer, bytes, length); ++sent)
            {
                if (state.PreparedRetransmission) PresentationRetryBytes += length;
                state.AcceptPacket(now, link.StateTiming.RetryDelay(now));
                PresentationSentBytes += length; PresentationSentPackets++;
            }
        }
        /// <summary>
        /// Accepts only fragments scoped to the current welcome, recovery generation and the
        /// client's room generation. The receiver is created lazily and dropped on phase or
        /// recovery change or when the client asks for a presentation reset.
        /// </summary>
        private void ReceivePresentation(byte[] bytes, int length)
        {
            if (!Ready) return;
            var welcome = _admissionClient.Welcome;
            if (!AuthorityGamePresentationWire.IsFragment(bytes, length) || !AuthorityGamePresentationWire.Scoped(bytes, Scope(welcome), welcome.Recovery, Client.RoomGeneration)) return;
            _presentationReceive ??= new AuthorityGamePresentationReceive(Scope(welcome), welcome.Recovery, Client.RoomGeneration);
            var before = _presentationReceive.Discontinuities;
            _presentationReceive.Receive(bytes, length, World.Tick, Client.Sequence);
            PresentationResetsReceived += _presentationReceive.Discontinuities - before;
        }
        /// <summary>
        /// Acknowledges every 0.1; AcceptPresentation zeroes the timer so acceptance is reported on
        /// the next pump.
        /// </summary>
        private void PumpPresentationAcknowledgement(double now)
        {
            if (!Ready || _presentationReceive == null || now < _nextPresentationAck) return;
            var length = _presentationReceive.WriteAck(_control);
            if (length > 0 && Send(_hostPeer, _control, length)) _nextPresentationAck = now + 0.1;
        }
        /// <summary>
        /// Peeks no further than the lower of the world tick and throughTick; the replay floor is
        /// reported even when no batch is ready.
        /// </summary>
        public bool TryPeekPresentation(out AuthorityPresentationBatch batch, out int floorTick, out int floorOrdinal,
            double throughTick = double.MaxValue)
        {
            batch = null; floorTick = floorOrdinal = -1;
            if (!Ready || _presentationReceive == null || double.IsNaN(throughTick)) return false;
            floorTick = _presentationReceive.ReplayFloorTick; floorOrdinal = _presentationReceive.ReplayFloorOrdinal;
            return _presentationReceive.TryPeek(Math.Min(World.Tick, throughTick), out batch);
        }
        public void AcceptPresentation()
        {
            if (_presentationReceive == null) throw new InvalidOperationException("No presentation receiver.");
            _presentationReceive.Accept(); _nextPresentationAck = 0;
        }

        public int ReceivedReportActor { get; private set; }
        /// <summary>
        /// 0 until a completed report carried a valid actor.
        /// </summary>
        public int ReceivedReportPhase => _receivedReport == null ? 0 : _reportReceive.CompletedPhase;
        public byte[] CopyReceivedReport() => ReceivedReportPhase <= 0 ? null : (byte[])_receivedReport.Clone();
        /// <summary>
        /// Host only. The phase must lie in 1 to the current epoch and exceed the last published
        /// phase; the size limit of 1048572 keeps the transfer, with its 4-byte actor prefix,
        /// within 1048576 bytes.
        /// </summary>
        public bool PublishReport(int phase, byte[] bytes)
        {
            if (_disposed || HostSession == null || phase < 1 || phase > HostSession.PhaseEpoch || phase <= _finalReportPhase ||
                bytes == null || bytes.Length < 1 || bytes.Length > 1048572) return false;
            _finalReport = (byte[])bytes.Clone(); _finalReportPhase = phase; RequireReportDismissal(phase); return true;
        }
        /// <summary>
        /// Sends only to a seat whose occupant is the one the report was required for. A new
        /// transfer is built when the phase changes, carrying the 4-byte actor id followed by the
        /// report; at most two packets go out per pump.
        /// </summary>
        private void PumpReport(Link link, double now)
        {
            if (!HostSession.Seats.TryGetByWire(link.Wire, out var seat) || _reportOccupants[seat.SeatId] != seat.OccupantGeneration || _seatReports[seat.SeatId] == null) return;
            var phase = _requiredReports[seat.SeatId];
            if (link.Report == null || link.ReportPhase != phase)
            {
                link.Report = new AuthorityReportTransfer();
                var report = _seatReports[seat.SeatId];
                var bytes = new byte[report.Length + 4];
                Put(bytes, 0, _reportActors[seat.SeatId]);
                Buffer.BlockCopy(report, 0, bytes, 4, report.Length);
                link.Report.Publish(phase, bytes);
                link.ReportPhase = phase;
            }
            for (var sent = 0; sent < 2; sent++)
            {
                var length = link.Report.WriteNext(Scope(link.Welcome), now, _reportPacket);
                if (length == 0 || !Send(link.Peer, _reportPacket, length)) break;
                ReportSentBytes += length;
            }
        }
        /// <summary>
        /// Consumes any packet of at least 4 bytes with that leading int; the acknowledgement is
        /// checked against the seat's scope under the current phase epoch.
        /// </summary>
        private bool ReceiveReportAck(Link link, byte[] bytes, int length)
        {
            if (length < 4 || AuthorityGameStateWire.Int(bytes, 0) != 826364487) return false;
            if (HostSession.Seats.TryGetByWire(link.Wire, out var seat))
                link.Report?.ReceiveAcknowledgement(new AuthorityActionScope(HostSession.SessionId, seat.SeatId, seat.OccupantGeneration,
                    HostSession.PhaseEpoch, seat.ConnectionGeneration), bytes, length);
            return true;
        }
        /// <summary>
        /// On a guest, every report packet marks an acknowledgement pending, complete or not. A
        /// completed transfer has its actor prefix stripped; an actor outside 1 to 4 clears the
        /// received report.
        /// </summary>
        private bool ReceiveReport(byte[] bytes, int length)
        {
            if (length < 4 || AuthorityGameStateWire.Int(bytes, 0) != 827478087) return false;
            if (Client != null)
            {
                if (_reportReceive.Receive(Scope(_admissionClient.Welcome), bytes, length))
                {
                    var report = _reportReceive.CopyCompleted();
                    var actor = report.Length > 4 ? AuthorityGameStateWire.Int(report, 0) : 0;
                    if (actor is >= 1 and <= 4)
                    { _receivedReport = new byte[report.Length - 4]; Buffer.BlockCopy(report, 4, _receivedReport, 0, _receivedReport.Length); ReceivedReportActor = actor; }
                    else { _receivedReport = null; ReceivedReportActor = 0; }
                }
                _reportAckPending = true;
            }
            return true;
        }
        /// <summary>
        /// At most one acknowledgement per 0.05; the pending flag clears only after a successful
        /// send.
        /// </summary>
        private void PumpReportAck(double now)
        {
            if (!_reportAckPending || now < _nextReportAck) return;
            var length = _reportReceive.WriteAcknowledgement(Scope(_admissionClient.Welcome), _reportPacket);
            if (length > 0 && Send(_hostPeer, _reportPacket, length)) { _nextReportAck = now + 0.05; _reportAckPending = false; }
        }

        /// <summary>
        /// Bit 4 of roster row 0's flags marks the host suspended. Samples are discarded on every
        /// welcome while suspended and on each change of that flag.
        /// </summary>
        private void BindTiming(AuthorityGameWelcome welcome)
        {
            if (welcome.Phase < 1) return;
            Timing.Bind(Scope(welcome), welcome.Recovery);
            var suspended = (welcome.Roster[0].Flags & 4) != 0;
            if (suspended || suspended != _timingSuspended) { Timing.ResetSamples(); _timingReplyLength = 0; _nextTimingProbe = 0; }
            _timingSuspended = suspended;
        }
        /// <summary>
        /// Replies at most once per 0.05 per link, timed from the last pump since callbacks carry
        /// no time. Requires a world, a seat with an actor and a known recovery generation.
        /// </summary>
        private void ReceiveHostTiming(Link link, byte[] bytes, int length)
        {
            if (HostSession.World == null || !HostSession.Seats.TryGetByWire(link.Wire, out var seat) || seat.ActorId < 1 ||
                Math.Max(0, _lastPump) < link.NextTimingReply || !HostSession.Publisher.TryGetRecoveryGeneration(
                new AuthorityGamePeerKey(seat.SeatId, seat.OccupantGeneration, seat.ConnectionGeneration), out var recovery)) return;
            var reply = AuthorityGameTiming.WriteReply(new AuthorityActionScope(HostSession.SessionId, seat.SeatId,
                seat.OccupantGeneration, HostSession.PhaseEpoch, seat.ConnectionGeneration), recovery, HostSession.World.Tick,
                bytes, length, _control, _timingScratch);
            if (reply > 0 && Send(link.Peer, _control, reply)) link.NextTimingReply = Math.Max(0, _lastPump) + 0.05;
        }
        /// <summary>
        /// Keeps only the newest reply, judged by the int at offset 40; equal or older replies are
        /// dropped.
        /// </summary>
        private void QueueTimingReply(byte[] bytes, int length)
        {
            if (!Timing.MatchesReply(bytes, length)) return;
            if (_timingReplyLength > 0 && AuthorityGameStateWire.Int(bytes, 40) <= AuthorityGameStateWire.Int(_timingReply, 40)) return;
            Buffer.BlockCopy(bytes, 0, _timingReply, 0, length); _timingReplyLength = length;
        }
        /// <summary>
        /// Replies are applied during the pump, so they are timed with the pump's now rather than
        /// arrival.
        /// </summary>
        private void ProcessTimingReply(double now)
        {
            if (_timingReplyLength == 0) return;
            Timing.Receive(_timingReply, _timingReplyLength, now); _timingReplyLength = 0;
        }
        private void PumpGuestTiming(double now)
        {
            // A gap of more than 0.5 between pumps makes old samples stale, so they are discarded.
            if (_lastTimingPump >= 0 && now - _lastTimingPump > 0.5) { Timing.ResetSamples(); _timingReplyLength = 0; _nextTimingProbe = 0; }
            _lastTimingPump = now;
            if (!Ready) { _timingReplyLength = 0; return; }
            ProcessTimingReply(now);
            if (now < _nextTimingProbe) return;
            var length = Timing.WriteProbe(now, _control);
            // Probes every 0.25 while the estimate is fresh and every 0.05 otherwise; a reply
            // queued during the send is then applied.
            if (length > 0 && Send(_hostPeer, _control, length)) _nextTimingProbe = now + (Timing.Fresh(now) ? 0.25 : 0.05);
            ProcessTimingReply(now);
        }

        /// <summary>Creates the authoritative host.</summary>
        public static AuthorityGameNetwork Host(IPartyTransport transport, int session, string version, AuthorityGameLimits limits)
            => new AuthorityGameNetwork(transport, session, -1, version, null, limits);

        /// <summary>Creates a guest bound to one host peer and one stable claim token.</summary>
        public static AuthorityGameNetwork Guest(IPartyTransport transport, int hostPeer, string version, byte[] claim, AuthorityGameLimits limits)
            => new AuthorityGameNetwork(transport, 0, hostPeer, version, claim, limits);

        public AuthorityGameHostSession HostSession { get; }
        public AuthorityGameActionDelivery Actions { get; private set; } = new AuthorityGameActionDelivery();
        public AuthorityGameTiming Timing { get; } = new AuthorityGameTiming();
        public AuthorityGameStateClient Client { get; private set; }
        public int WorldGeneration { get; private set; }
        public AuthorityGameAdmissionClient Admission { get { return _admissionClient; } }
        /// <summary>
        /// True once a reply arrived that did not accept this guest.
        /// </summary>
        public bool AdmissionRejected { get { return _admissionClient != null && !_admissionClient.AwaitingReply && _admissionClient.Welcome.Status != AuthorityGameWelcomeStatus.Accepted; } }
        public SimWorld World { get { return HostSession?.World ?? Client?.World; } }
        public bool HostLost { get; private set; }
        public bool HostSuspended
        {
            get { return HostSession?.HostSuspended ?? (_admissionClient.Welcome.Roster[0].Flags & 4) != 0; }
        }
        public void SetHostSuspended(bool suspended)
        {
            if (_disposed || HostSession == null) return;
            HostSession.SetHostSuspended(suspended);
            for (var i = 0; i < _links.Length; i++) if (_links[i].Active) _links[i].ReplyPending = true;
        }
        /// <summary>
        /// Guest only: admitted and mapped, host present and not suspended, not recovering, and the
        /// client's phase, metadata, room, recovery generation and state sequence all caught up
        /// with the welcome.
        /// </summary>
        public bool Ready => !_disposed && !HostLost && !HostSuspended && _admissionClient != null && _admissionClient.Mapped &&
            Client != null && !_recovering && Client.Epoch == _admissionClient.Welcome.Phase &&
            Client.MetadataRevision >= _admissionClient.Welcome.Metadata && Client.RoomGeneration >= _admissionClient.Welcome.Room &&
            Client.RecoveryGeneration == _admissionClient.Welcome.Recovery && Client.Sequence >= _stateFloor;
        public int QueuedStateFrames { get { var result = 0; if (_links != null) for (var i = 0; i < _links.Length; i++) result += _links[i].Queue?.QueuedFrames ?? 0; return result; } }
        public long SentBytes { get; private set; }
        public long StateSentBytes { get; private set; }
        public long ReportSentBytes { get; private set; }
        /// <summary>
        /// Everything not counted as state, report or presentation traffic.
        /// </summary>
        public long ControlSentBytes => SentBytes - StateSentBytes - ReportSentBytes - PresentationSentBytes;
        public long SentPackets { get; private set; }
        public long AcceptedStates { get; private set; }
        public long StatesRecoveredByParity { get; private set; }
        public long ReplacedStates { get; private set; }
        public AuthorityGameFailure LastFailure { get; private set; }
        public AuthorityGameInputReceipt LastInputReceipt { get; private set; }

        /// <summary>
        /// The input's player id must equal the actor assigned in the welcome.
        /// </summary>
        public bool SendInput(AuthorityInput input)
        {
            if (!Ready || input.Command.PlayerId != _admissionClient.Welcome.Actor) return false;
            var length = AuthorityGameInputCodec.Write(Scope(_admissionClient.Welcome), input, _control);
            return length > 0 && Send(_hostPeer, _control, length);
        }

        public bool SubmitLocalInput(AuthorityInput input)
        {
            // Host only; inputs carrying actions are rejected, as actions go through
            // TryStageAction or TryQueueActions.
            if (_disposed || HostSession == null || input.Command.Actions is { Count: not 0 }) return false;
            return HostSession.SubmitInput(new AuthoritySeatWire(1, _transport.LocalId), HostSession.PhaseEpoch, input);
        }

        public void Pump(double now, int packetsPerPeer = 8)
        {
            if (_disposed) return;
            // Time must be finite, non-negative and never less than the previous pump; the
            // per-peer budget must lie in 1 to 256.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 || now < _lastPump || packetsPerPeer < 1 || packetsPerPeer > 256)
                throw new ArgumentOutOfRangeException(nameof(now));
            _lastPump = now;
            if (HostSession != null) PumpHost(now, packetsPerPeer);
            else if (!HostLost) PumpGuest(now);
            ObservePresence();
        }
        public bool TryTakePresenceChange(out PresenceChange change)
        {
            if (_presence.Count > 0) { change = _presence.Dequeue(); return true; }
            change = default;
            return false;
        }

        /// <summary>
        /// A guest waits for an accepted welcome and only seeds its snapshot on the first pass; the
        /// host reports from its first call, so existing occupants appear as Joined. The local seat
        /// is never reported. Example: seat 3 whose occupant goes from 5 to 0 yields Left with its
        /// last actor.
        /// </summary>
        private void ObservePresence()
        {
            if (HostSession == null && (_admissionClient.AwaitingReply || _admissionClient.Welcome.Status != AuthorityGameWelcomeStatus.Accepted)) return;
            for (var seat = 1; seat <= 4; seat++)
            {
                var occupant = 0;
                var actor = 0;
                var bound = false;
                if (HostSession != null)
                {
                    if (HostSession.Seats.TryGetSeat(seat, out var view))
                    { occupant = view.OccupantGeneration; actor = view.ActorId; bound = view.Bound; }
                }
                else
                {
                    var row = _admissionClient.Welcome.Roster[seat - 1];
                    // Flag bit 1 marks an occupied row, bit 2 a bound one.
                    if ((row.Flags & 1) != 0)
                    { occupant = row.Occupant; actor = row.Actor; bound = (row.Flags & 2) != 0; }
                }
                if ((_presenceInitialized || HostSession != null) && seat != (HostSession != null ? 1 : _admissionClient.Welcome.Seat))
                {
                    PresenceKind? kind = null;
                    if (occupant != _presenceOccupants[seat])
                        kind = occupant == 0 ? PresenceKind.Left : PresenceKind.Joined;
                    else if (occupant != 0 && bound != _presenceBound[seat])
                        kind = bound ? PresenceKind.Reconnected : PresenceKind.Disconnected;
                    if (kind.HasValue)
                    {
                        if (_presence.Count >= 16) _presence.Dequeue();
                        _presence.Enqueue(new PresenceChange(seat, actor > 0 ? actor : _presenceActors[seat], kind.Value));
                    }
                }
                _presenceOccupants[seat] = occupant;
                _presenceActors[seat] = actor;
                _presenceBound[seat] = bound;
            }
            _presenceInitialized = true;
        }
        /// <summary>
        /// Byte and packet counters grow only when the lane takes the datagram.
        /// </summary>
        private bool Send(int peer, byte[] bytes, int length)
        {
            if (!_lane.TrySendAuthority(peer, bytes, length)) return false;
            SentBytes += length;
            SentPackets++;
            return true;
        }

        /// <summary>
        /// Order matters: local actions enter the session before publishing, presentation recovery
        /// is prepared before and the cutover recorded after TryPublish, then each link is served.
        /// </summary>
        private void PumpHost(double now, int budget)
        {
            PumpLocalActions();
            PreparePresentationPublication();
            HostSession.TryPublish(now, out var failure);
            LastFailure = failure;
            ObservePresentationPublication();
            foreach (var link in _links)
            {
                if (!link.Active) continue;
                // Only links with an admission request get a captured welcome, state, results,
                // reports and presentation.
                if (link.Request > 0 && HostSession.TryCaptureWelcome(link.Wire, link.Request, link.Welcome))
                {
                    var welcome = link.Welcome;
                    // A phase or recovery change rebuilds the send queue, resets presentation and
                    // forces the welcome out.
                    if (link.Phase != welcome.Phase || link.Recovery != welcome.Recovery)
                    {
                        link.Queue = welcome.Phase > 0 ? new AuthorityGameSendQueue(Scope(welcome), welcome.Recovery, _maximumBytes) : null;
                        link.Phase = welcome.Phase; link.Recovery = welcome.Recovery; link.EncodedSequence = 0;
                        link.Presentation = null; link.PresentationRoom = 0; link.PresentationGeneration = 0; link.PresentationGap = false;
                        link.ReplyPending = true;
                    }
                    if (link.ReplyPending || now >= link.NextWelcome)
                    {
                        var length = _admissionCodec.WriteWelcome(welcome, link.Reply);
                        if (Send(link.Peer, link.Reply, length)) { link.ReplyPending = false; link.NextWelcome = now + AdmissionResend; }
                    }
                    // State is encoded once per link per publisher sequence.
                    if (link.Queue != null && link.EncodedSequence != HostSession.Publisher.Sequence)
                    {
                        if (HostSession.TryWriteState(link.Wire, _encoded, out var published, out failure) &&
                            HostSession.TryGetPublishedInputReceipt(link.Wire, out var receipt))
                        {
                            // A receipt that does not encode to 64 bytes skips this link for the
                            // rest of this pump, including its queue drain.
                            if (AuthorityGameInputReceiptCodec.Write(receipt, _control) != 64) continue;
                            // Shifts the state right by 64 bytes so the input receipt can sit in
                            // front.
                            Buffer.BlockCopy(_encoded, 0, _encoded, 64, published);
                            Buffer.BlockCopy(_control, 0, _encoded, 0, 64);
                            published += 64;
                            var replaced = link.Queue.ReplacedFrames;
                            link.Queue.Offer(_encoded, published, HostSession.Publisher.Sequence, AuthorityGameStateWire.Int(_encoded, 88));
                            ReplacedStates += link.Queue.ReplacedFrames - replaced;
                            link.EncodedSequence = HostSession.Publisher.Sequence;
                        }
                    }
                    PumpActionResults(link, now);
                    PumpReport(link, now); PumpPresentation(link, now, Math.Min(budget, 4));
                }
                else if (link.ReplyPending && Send(link.Peer, link.Reply, 256)) link.ReplyPending = false;
                // Drains up to budget frames, recording the send time of each frame's starting
                // sequence for the round-trip estimate.
                for (var sent = 0; sent < budget && link.Queue != null && link.Queue.TryPeek(out var bytes, out var length); sent++)
                {
                    if (!Send(link.Peer, bytes, length)) break;
                    var first = link.Queue.StartingSequence;
                    if (first > 0) link.StateTiming.Sent(first, now);
                    StateSentBytes += length;
                    link.Queue.AcceptPacket();
                }
            }
        }
        /// <summary>Requests the current phase surface after an acknowledged state rejection or missing baseline.</summary>
        public bool RequestCurrentBaseline()
        {
            // Refused on the host, before a state receiver exists, or after the host is lost; a
            // request already under way returns true without change.
            if (_disposed || HostSession != null || Client == null || _receivePhase == 0 || HostLost) return false;
            if (_recovering) return true;
            if (_recoveryRequest == int.MaxValue) return false;
            _recovering = true;
            _requestedRecovery = _admissionClient.Welcome.Recovery;
            _recoveryRequest++;
            _nextRecovery = 0;
            return true;
        }
        private void PumpGuest(double now)
        {
            // Received states only set a flag, so the silence clock is refreshed here with the
            // pump's time.
            if (_refreshStateSilenceTimer)
            {
                _lastState = now;
                _refreshStateSilenceTimer = false;
            }
            if (_leaving)
            {
                if (now >= _nextLeave) { SendLeave(); _nextLeave = now + LeaveResend; }
                return;
            }
            PumpGuestActions(now);
            // Hello is resent every AdmissionResend for as long as the guest pumps.
            if (now >= _nextHello && Send(_hostPeer, _control, _admissionClient.WriteHello(_control))) _nextHello = now + AdmissionResend;
            if (Client == null || _receivePhase == 0) return;
            PumpGuestTiming(now); PumpDismissal(now); PumpReportAck(now);
            // A baseline is requested on an action resync, a client or presentation recovery
            // demand, or one unit without an accepted state; when the request is refused the rest
            // of the pump is skipped.
            if (!_recovering && (Actions.NeedsStateResync || Client.RecoveryRequired || (_presentationReceive?.NeedsRecovery ?? false) ||
                now - _lastState >= 1))
                if (!RequestCurrentBaseline()) return;
            if (_recovering && now >= _nextRecovery)
            {
                var welcome = _admissionClient.Welcome;
                Put(_control, 0, RecoveryMagic);
                Put(_control, 4, welcome.Session);
                Put(_control, 8, welcome.Seat);
                Put(_control, 12, welcome.Occupant);
                Put(_control, 16, welcome.Connection);
                Put(_control, 20, welcome.Phase);
                Put(_control, 24, _requestedRecovery);
                Put(_control, 28, _recoveryRequest);
                if (Send(_hostPeer, _control, RecoveryBytes)) _nextRecovery = now + RecoveryResend;
            }
            // Acknowledgements start after the first accepted state and repeat every 0.1.
            if (Client.Sequence > 0 && now >= _nextAck)
            {
                var length = Client.WriteAcknowledgement(_control);
                if (Send(_hostPeer, _control, length)) _nextAck = now + AcknowledgementResend;
            }
            PumpPresentationAcknowledgement(now);
        }

        /// <summary>
        /// Returns the active link for the peer. When creating, it takes an inactive link,
        /// otherwise evicts the first link whose wire no longer maps to a seat; each assignment
        /// gets a fresh generation, so seat wires of a previous user no longer match. Returns null
        /// when all links are seated or generations are exhausted.
        /// </summary>
        private Link Find(int peer, bool create)
        {
            foreach (var link in _links) if (link.Active && link.Peer == peer) return link;
            if (create && _nextGeneration < int.MaxValue)
            {
                foreach (var link in _links) if (!link.Active) { link.Active = true; link.Peer = peer; link.Generation = ++_nextGeneration; return link; }
                foreach (var link in _links)
                {
                    if (!HostSession.Seats.TryGetByWire(link.Wire, out _))
                    {
                        Clear(link); link.Active = true; link.Peer = peer; link.Generation = ++_nextGeneration; return link;
                    }
                }
            }
            return null;
        }
        private void Joined(int peer) { if (!_disposed && HostSession != null && peer != _transport.LocalId) Find(peer, true); }
        /// <summary>
        /// A guest only notes loss of its host; the host disconnects the peer's seat and clears its
        /// link.
        /// </summary>
        private void Left(int peer)
        {
            if (_disposed) return;
            if (HostSession == null) { if (peer == _hostPeer) HostLost = true; return; }
            var link = Find(peer, false);
            if (link == null) return;
            HostSession.Disconnect(link.Wire);
            Clear(link);
        }
        /// <summary>
        /// Resets all per-connection state; Peer, Generation and the reply, welcome and timing
        /// objects are kept for reuse.
        /// </summary>
        private static void Clear(Link link)
        { link.Active = link.ReplyPending = false; link.Queue = null; link.Presentation = null; link.PresentationRoom = 0; link.PresentationGeneration = 0; link.PresentationGap = false; link.Request = link.Phase = link.Recovery = link.EncodedSequence = link.ResultSentPhase = 0; link.NextWelcome = link.NextResults = 0; link.ResultCursor = link.ResultSentHigh = 0; link.NextTimingReply = 0; link.StateTiming.Clear(); link.Report = null; link.ReportPhase = 0; }
        private static AuthorityActionScope Scope(AuthorityGameWelcome welcome)
            => new AuthorityActionScope(welcome.Session, welcome.Seat, welcome.Occupant, welcome.Phase, welcome.Connection);

        /// <summary>
        /// Drops malformed arguments and packets from the local peer; a guest listens only to its
        /// host peer.
        /// </summary>
        private void Receive(int peer, byte[] bytes, int length)
        {
            if (_disposed || bytes == null || length < 0 || length > bytes.Length || peer < 0 || peer == _transport.LocalId) return;
            if (HostSession != null) ReceiveHost(peer, bytes, length);
            else if (peer == _hostPeer && !HostLost) ReceiveGuest(bytes, length);
        }
        /// <summary>
        /// Only an 80-byte packet can claim a link for an unknown peer. Decoders run in a fixed
        /// order, each returning once it claims the packet, with unclaimed packets ending as state
        /// acknowledgements.
        /// </summary>
        private void ReceiveHost(int peer, byte[] bytes, int length)
        {
            var link = Find(peer, length == 80);
            if (link == null) return;
            if (ReceiveLeave(link, bytes, length)) return;
            if (ReceiveReportAck(link, bytes, length)) return;
            if (ReceiveDismissal(link, bytes, length)) return;
            if (_admissionHost.TryHandle(link.Wire, bytes, length, link.Reply, out var reply, out var binding))
            {
                link.ReplyPending = true;
                if (binding.Seat.SeatId > 0)
                {
                    // The request id comes from the int at offset 8 of the admitted packet.
                    link.Request = AuthorityGameStateWire.Int(bytes, 8);
                    // Clears any other link still holding the replaced wire and retires its peer
                    // when the transport supports it.
                    if (binding.HasRetiredWire)
                    {
                        foreach (var old in _links)
                            if (old.Active && !ReferenceEquals(old, link) && old.Wire.Equals(binding.RetiredWire))
                                Clear(old);
                        (_transport as IPeerRetirement)?.Retire(binding.RetiredWire.Peer);
                    }
                }
                else link.Request = 0;
                return;
            }
            if (AuthorityGameTiming.IsPacket(bytes, length)) { ReceiveHostTiming(link, bytes, length); return; }
            if (AuthorityGamePresentationWire.IsAck(bytes, length)) { link.Presentation?.AcceptAck(bytes, length); return; }
            if (ReceiveActionPacket(link, bytes, length)) return;
            if (HostSession.Seats.TryGetByWire(link.Wire, out var seat) && AuthorityGameInputCodec.TryRead(new AuthorityActionScope(
                HostSession.SessionId, seat.SeatId, seat.OccupantGeneration, HostSession.PhaseEpoch, seat.ConnectionGeneration), bytes, length, out var input))
            { HostSession.SubmitInput(link.Wire, HostSession.PhaseEpoch, input); return; }
            // A recovery request must match the seat identity, the current phase and the peer's
            // current recovery generation; its counter is passed to the session.
            if (length == RecoveryBytes && AuthorityGameStateWire.Int(bytes, 0) == RecoveryMagic &&
                HostSession.Seats.TryGetByWire(link.Wire, out seat) && AuthorityGameStateWire.Int(bytes, 4) == HostSession.SessionId &&
                AuthorityGameStateWire.Int(bytes, 8) == seat.SeatId && AuthorityGameStateWire.Int(bytes, 12) == seat.OccupantGeneration &&
                AuthorityGameStateWire.Int(bytes, 16) == seat.ConnectionGeneration && AuthorityGameStateWire.Int(bytes, 20) == HostSession.PhaseEpoch &&
                HostSession.Publisher.TryGetRecoveryGeneration(new AuthorityGamePeerKey(seat.SeatId, seat.OccupantGeneration,
                seat.ConnectionGeneration), out var currentRecovery) && AuthorityGameStateWire.Int(bytes, 24) == currentRecovery)
            { HostSession.RequestRecovery(link.Wire, AuthorityGameStateWire.Int(bytes, 28)); return; }
            HostSession.AcceptStateAck(link.Wire, bytes, length);
        }
        /// <summary>
        /// Estimates state round trip with the standard smoothed gains of 1/8 for the mean and 1/4
        /// for the variation.
        /// </summary>
        private sealed class StateReceiptTiming
        {
            private const int History = 32;
            private readonly (int Sequence, double SentAt)[] _sent = new (int, double)[History];
            private int _lastSequence;
            private double _mean, _variation, _lastSampleAt;
            public void Sent(int sequence, double now) => _sent[sequence % History] = (sequence, now);
            public void Acknowledge(int sequence, double now)
            {
                // Only rising sequences are sampled; a slot overwritten by a later send, a
                // non-positive delay or one above 1 is ignored.
                if (sequence <= _lastSequence) return;
                _lastSequence = sequence;
                var sent = _sent[sequence % History];
                var delay = now - sent.SentAt;
                if (sent.Sequence != sequence || delay <= 0 || delay > 1) return;
                // The first sample, or one after more than 2 units without samples, restarts the
                // estimate.
                if (_mean == 0 || now - _lastSampleAt > 2) { _mean = delay; _variation = 0; }
                else { _variation += (Math.Abs(delay - _mean) - _variation) * 0.25; _mean += (delay - _mean) * 0.125; }
                _lastSampleAt = now;
            }
            /// <summary>
            /// Mean plus the larger of 0.05 and twice the variation, clamped to 0.15 to 0.45; for
            /// example, mean 0.2 and variation 0.1 give 0.4, and mean 0.1 with variation 0.02 gives
            /// 0.15.
            /// </summary>
            public double RetryDelay(double now)
                => _mean == 0 || now - _lastSampleAt > 2 ? 0.15 :
                   Math.Clamp(_mean + Math.Max(0.05, 2.0 * _variation), 0.15, 0.45);
            public void Clear()
            { Array.Clear(_sent, 0, History); _lastSequence = 0; _mean = _variation = _lastSampleAt = 0; }
        }
        /// <summary>
        /// Host-side state for one peer; reused through Clear and Find rather than replaced.
        /// </summary>
        private sealed class Link
        {
            public AuthorityReportTransfer Report;
            public int ReportPhase;
            public int Peer;
            public int Generation;
            public int Request;
            public int Phase;
            public int Recovery;
            public int EncodedSequence;
            public double NextWelcome;
            public double NextTimingReply;
            public double NextResults;
            public long ResultCursor;
            public long ResultSentHigh;
            public int ResultSentPhase;
            public bool Active;
            public bool ReplyPending;
            public AuthorityGameSendQueue Queue;
            public AuthorityGamePresentationSend Presentation;
            public int PresentationRoom;
            public int PresentationGeneration;
            public bool PresentationGap;
            /// <summary>
            /// Combines the link's generation with its peer, so a reassigned link presents a new
            /// wire.
            /// </summary>
            public AuthoritySeatWire Wire => new AuthoritySeatWire(Generation, Peer);
            public readonly byte[] Reply = new byte[256];
            public readonly AuthorityGameWelcome Welcome = new AuthorityGameWelcome();
            public readonly StateReceiptTiming StateTiming = new StateReceiptTiming();
        }
        /// <summary>
        /// Publication snapshot stored in _presentationCutovers.
        /// </summary>
        private struct PresentationCutover { internal int Sequence, Phase, Room, Tick, Ordinal; }
        /// <summary>
        /// An accepted welcome whose seat key changed replaces the state client, bumps
        /// WorldGeneration and resets receive phase, recovery and report reassembly. Each welcome
        /// with a phase rebinds actions; a phase or recovery change rebuilds the fragment receiver,
        /// drops presentation and sets the state floor.
        /// </summary>
        private void ReceiveGuest(byte[] bytes, int length)
        {
            if (_admissionClient.TryReceive(true, bytes, length))
            {
                var welcome = _admissionClient.Welcome;
                if (welcome.Status != AuthorityGameWelcomeStatus.Accepted) return;
                BindTiming(welcome);
                var key = new AuthorityGamePeerKey(welcome.Seat, welcome.Occupant, welcome.Connection);
                if (Client == null || !key.Equals(_clientKey))
                {
                    Client = new AuthorityGameStateClient(welcome.Session, key, _limits, RecoveryBytes);
                    WorldGeneration++;
                    LastInputReceipt = default;
                    _clientKey = key;
                    _receivePhase = _receiveRecovery = 0; _recovering = false;
                    _refreshStateSilenceTimer = true;
                    _reportReceive = new AuthorityReportTransfer(); _nextReportAck = 0;
                }
                if (welcome.Phase > 0) Actions.Bind(Scope(welcome), welcome.Context, welcome.ActionHighWater, welcome.ResultReplayFloor);
                if (welcome.Phase > 0 && (_receivePhase != welcome.Phase || _receiveRecovery != welcome.Recovery))
                {
                    _receiver = new AuthorityGameFragments(Scope(welcome), AuthorityGameStream.State, welcome.Recovery, _maximumBytes);
                    _presentationReceive = null;
                    _receivePhase = welcome.Phase; _receiveRecovery = welcome.Recovery; _stateFloor = welcome.StateSequence;
                }
                return;
            }
            // Other packet kinds are tried before state fragments; anything left feeds the
            // fragment receiver.
            if (AuthorityGameTiming.IsPacket(bytes, length)) { QueueTimingReply(bytes, length); return; }
            if (ReceiveReport(bytes, length)) return;
            if (AuthorityGamePresentationWire.IsFragment(bytes, length)) { ReceivePresentation(bytes, length); return; }
            if (AuthorityActionCodec.IsResults(bytes, length)) { Actions.ReceiveResults(bytes, length); return; }
            if (_receiver == null || !_receiver.Receive(true, bytes, length)) return;
            // A complete frame is decoded with its input receipt; on failure the reason is kept
            // and the frame discarded.
            if (!Client.TryReceiveWithReceipt(true, Scope(_admissionClient.Welcome), _admissionClient.Welcome.Actor, _receiver.Buffer, _receiver.Length,
                    out var receipt, out var failure)) { LastFailure = failure; return; }
            LastInputReceipt = receipt;
            Timing.ObserveInputReceipt(receipt);
            if (Client.ResetPresentation) _presentationReceive = null;
            AcceptedStates++;
            LastFailure = AuthorityGameFailure.None;
            _refreshStateSilenceTimer = true;
            if (_receiver.CompletedWithParity) StatesRecoveredByParity++;
            // Recovery ends once the accepted state's recovery generation exceeds the one in force
            // when it was requested.
            if (_recovering && Client.RecoveryGeneration > _requestedRecovery)
            { _recovering = false; Actions.AcknowledgeStateResync(); }
        }
        private static void Put(byte[] bytes, int offset, int value) => AuthorityGameStateWire.Put(bytes, offset, value);
        /// <summary>
        /// Repeat calls do nothing. Unsubscribes from both events, disposes the host session and
        /// clears every link.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _lane.AuthorityReceived -= Receive;
            _transport.Left -= Left; _transport.Joined -= Joined;
            HostSession?.Dispose();
            _receiver = null;
            if (_links != null) foreach (var link in _links) Clear(link);
        }
    }
}
