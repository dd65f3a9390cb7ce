/*
 * Tracks which connection or bot holds each of four player seats, and replicates authoritative
 * world frames as full or delta packets. AuthoritySeatTable keeps seat 1 bound to the host and
 * lets guests claim, resume, suspend, unbind and release seats 2–4 with a 32-byte possession
 * secret. Its occupant and connection counters let stale requests be rejected, and SetPhaseActors
 * maps seats to simulation actors per phase epoch. AuthorityFrame holds one tick of packed
 * entities and events. AuthorityReplication keeps the last 32 encoded frames as baselines, encodes
 * deltas against the newest acknowledged one, and parses 16-byte acknowledgements that advance
 * that baseline.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net;

/// <summary>
/// Identifies one transport connection. Equality needs both fields to match, so the same peer on a
/// new transport generation counts as a different wire.
/// </summary>
public readonly struct AuthoritySeatWire : IEquatable<AuthoritySeatWire> {
	public readonly int TransportGeneration;
	public readonly int Peer;
	public AuthoritySeatWire(int transportGeneration, int peer) {TransportGeneration = transportGeneration; Peer = peer;}
	/// <summary>
	/// Generation 0 is excluded, so default(AuthoritySeatWire) is never valid.
	/// </summary>
	public bool Valid => TransportGeneration > 0 && Peer >= 0;
	public bool Equals(AuthoritySeatWire other) => TransportGeneration == other.TransportGeneration && Peer == other.Peer;
	public override bool Equals(object obj) => obj is AuthoritySeatWire seat && Equals(seat);
	public override int GetHashCode() => unchecked(TransportGeneration * 397 ^ Peer);
}

public readonly struct AuthoritySeatView {
	public readonly int SeatId;
	public readonly int OccupantGeneration;
	public readonly int ConnectionGeneration;
	public readonly int PhaseEpoch;
	public readonly int ActorId;
	public readonly bool Bound;
	public readonly bool Suspended;
	public readonly AuthoritySeatKind Kind;
	public readonly AuthoritySeatWire Wire;
	/// <summary>
	/// All four conditions are required, so a bot seat, an unbound or suspended guest, or a seat
	/// with no actor in the current phase reports false.
	/// </summary>
	public bool InputEnabled => Kind == AuthoritySeatKind.Human && Bound && !Suspended && ActorId > 0;
	internal AuthoritySeatView(int seatId, int occupant, int connection, int phase, int actor, bool bound, bool suspended, AuthoritySeatWire wire, AuthoritySeatKind kind) {
		SeatId = seatId; OccupantGeneration = occupant; ConnectionGeneration = connection; PhaseEpoch = phase; ActorId = actor; Bound = bound; Suspended = suspended; Wire = wire; Kind = kind;
	}
}

/// <summary>
/// Result of a guest claim. When the chosen seat was still bound to another wire, HasRetiredWire is
/// set and RetiredWire holds that earlier wire.
/// </summary>
public readonly struct AuthoritySeatBinding {
	public readonly AuthoritySeatView Seat;
	public readonly bool HasRetiredWire;
	public readonly AuthoritySeatWire RetiredWire;
	internal AuthoritySeatBinding(AuthoritySeatView seat, bool hasRetiredWire, AuthoritySeatWire retiredWire) {
		Seat = seat; HasRetiredWire = hasRetiredWire; RetiredWire = retiredWire;
	}
}

public readonly struct AuthoritySeatActor {
	public readonly int SeatId;
	public readonly int OccupantGeneration;
	public readonly int ActorId;
	public AuthoritySeatActor(int seatId, int occupantGeneration, int actorId) {SeatId = seatId; OccupantGeneration = occupantGeneration; ActorId = actorId;}
}

public sealed class AuthoritySeatTable {
	/// <summary>
	/// Mutable per-seat state. Occupant only grows, on release, so callers holding an older value
	/// are rejected; Connection grows on each guest claim or resume.
	/// </summary>
	private sealed class Seat {
		public AuthorityResumeKey Claim;
		public bool Reserved => Kind != AuthoritySeatKind.None;
		public AuthoritySeatKind Kind;
		public int Occupant = 1;
		public bool Bound;
		public bool Suspended;
		public int Connection;
		public int Actor;
		public AuthoritySeatWire Wire;
	}
	private readonly AuthoritySeatWire _hostWire;
	public int PhaseEpoch {get; private set;}
	/// <summary>
	/// Seat ids are 1-based: id n lives at index n-1, and id 1 is the host.
	/// </summary>
	private readonly Seat[] _seats = new Seat[4];
	private readonly int[] _mapping = new int[4];
	/// <summary>
	/// The host seat starts as a bound human with connection 1, and the guest methods skip it.
	/// </summary>
	public AuthoritySeatTable(AuthoritySeatWire hostWire) {
		if (!hostWire.Valid) throw new ArgumentOutOfRangeException(nameof(hostWire));
		_hostWire = hostWire;
		for (int index = 0; index < _seats.Length; index++) _seats[index] = new Seat();
		Seat host = _seats[0];
		host.Kind = AuthoritySeatKind.Human; host.Bound = true; host.Wire = hostWire; host.Connection = 1;
	}
	/// <summary>
	/// Ids outside 1..4 give null, which every id-based method treats as failure.
	/// </summary>
	private Seat For(int seatId) => seatId >= 1 && seatId <= _seats.Length ? _seats[seatId - 1] : null;
	private AuthoritySeatView View(int index) {
		Seat seat = _seats[index];
		// Bot seats always report connection 0 because they have no transport.
		return new AuthoritySeatView(index + 1, seat.Occupant, seat.Kind == AuthoritySeatKind.Bot ? 0 : seat.Connection, PhaseEpoch, seat.Actor, seat.Bound, seat.Suspended, seat.Wire, seat.Kind);
	}
	public bool TryGetSeat(int seatId, out AuthoritySeatView view) {
		Seat seat = For(seatId);
		if (seat == null || !seat.Reserved) {view = default; return false;}
		view = View(seatId - 1);
		return true;
	}
	public bool TryGetByWire(AuthoritySeatWire wire, out AuthoritySeatView view) {
		for (int index = 0; index < _seats.Length; index++) {
			Seat seat = _seats[index];
			if (seat.Reserved && seat.Bound && seat.Wire.Equals(wire)) {view = View(index); return true;}
		}
		view = default;
		return false;
	}
	public bool TryGetByActor(int phaseEpoch, int actorId, out AuthoritySeatView view) {
		// Actor ids only hold within the phase that assigned them, so a lookup with any other
		// epoch finds nothing.
		if (phaseEpoch == PhaseEpoch && actorId > 0) for (int index = 0; index < _seats.Length; index++) {
				Seat seat = _seats[index];
				if (seat.Reserved && seat.Actor == actorId) {view = View(index); return true;}
			}
		view = default;
		return false;
	}
	/// <summary>
	/// Checks only guest seats 2..4 for a human claim matching the secret, without changing state.
	/// The secret must be exactly 32 bytes.
	/// </summary>
	public bool CanResumeGuest(byte[] possession) {
		if (possession == null || possession.Length != 32) return false;
		var key = AuthorityResumeKey.FromSecret(possession);
		if (!key.Valid) return false;
		for (int seatId = 2; seatId <= _seats.Length; seatId++) {
			Seat seat = _seats[seatId - 1];
			if (seat.Kind == AuthoritySeatKind.Human && seat.Claim.Matches(key)) return true;
		}
		return false;
	}
	public AuthoritySeatAdmission TryClaimGuest(byte[] possession, AuthoritySeatWire wire, out AuthoritySeatBinding binding) {
		binding = default;
		if (!wire.Valid) return AuthoritySeatAdmission.InvalidWire;
		if (wire.Peer == _hostWire.Peer) return AuthoritySeatAdmission.PeerConflict;
		if (possession == null || possession.Length != 32) return AuthoritySeatAdmission.InvalidClaim;
		var key = AuthorityResumeKey.FromSecret(possession);
		if (!key.Valid) return AuthoritySeatAdmission.InvalidClaim;
		// One pass over the guest seats. existing is the seat whose claim matches the secret,
		// empty is the first unreserved seat whose occupant counter can still grow, and exactWire
		// is a bound seat already on this wire.
		int existing = -1, empty = -1, exactWire = -1;
		for (int seatId = 2; seatId <= _seats.Length; seatId++) {
			Seat seat = _seats[seatId - 1];
			if (seat.Kind == AuthoritySeatKind.Human && seat.Claim.Matches(key)) existing = seatId - 1;
			if (!seat.Reserved && empty < 0 && seat.Occupant < int.MaxValue) empty = seatId - 1;
			if (seat.Reserved && seat.Bound && seat.Wire.Equals(wire)) exactWire = seatId - 1;
		}
		// A repeat claim on the same wire succeeds without a new connection only if that wire's
		// seat is the one the secret owns. A wire bound to a different seat is a conflict.
		if (exactWire >= 0) {
			if (exactWire != existing) return AuthoritySeatAdmission.PeerConflict;
			binding = new AuthoritySeatBinding(View(exactWire), false, default);
			return AuthoritySeatAdmission.Existing;
		}
		// A matching claim wins over a free seat, so a returning guest gets its old seat back.
		// Example: seat 3 holds the claim and seat 2 is free; seat 3 is chosen and the result is
		// Resumed.
		int chosen = existing >= 0 ? existing : empty;
		if (chosen < 0) return AuthoritySeatAdmission.Full;
		Seat target = _seats[chosen];
		if (target.Connection == int.MaxValue) return AuthoritySeatAdmission.GenerationExhausted;
		// On resume the seat may still be bound to the old wire, which is returned so the caller
		// can drop it. The seat keeps its actor, so input continues in the same phase.
		bool retired = target.Reserved && target.Bound;
		AuthoritySeatWire oldWire = target.Wire;
		if (existing < 0) {
			// Only a fresh claim stores the secret and clears the actor. SetPhaseActors must then
			// map the seat before InputEnabled turns true.
			target.Claim = key; target.Kind = AuthoritySeatKind.Human; target.Actor = 0;
		}
		// Connection is bumped on every new binding, including resumes, so a view taken under an
		// earlier binding differs from the current one.
		target.Wire = wire; target.Bound = true; target.Suspended = false; target.Connection++;
		binding = new AuthoritySeatBinding(View(chosen), retired, oldWire);
		return existing < 0 ? AuthoritySeatAdmission.Claimed : AuthoritySeatAdmission.Resumed;
	}
	/// <summary>
	/// Works on guest seats only. The claim is kept, so the same secret can later resume the seat
	/// through TryClaimGuest.
	/// </summary>
	public bool Unbind(AuthoritySeatWire wire) {
		for (int seatId = 2; seatId <= _seats.Length; seatId++) {
			Seat seat = _seats[seatId - 1];
			if (seat.Reserved && seat.Bound && seat.Wire.Equals(wire)) {
				seat.Bound = false; seat.Suspended = true; seat.Wire = default; return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Unlike Unbind, this also matches the host seat, but only seats that are bound.
	/// </summary>
	public bool SetSuspended(AuthoritySeatWire wire, bool suspended) {
		for (int index = 0; index < _seats.Length; index++) {
			Seat seat = _seats[index];
			if (seat.Reserved && seat.Bound && seat.Wire.Equals(wire)) {seat.Suspended = suspended; return true;}
		}
		return false;
	}
	/// <summary>
	/// The occupant generation must match the current one, so a release based on an old view cannot
	/// evict a newer guest.
	/// </summary>
	public bool ReleaseGuest(int seatId, int occupantGeneration) {
		Seat seat = For(seatId);
		if (seatId == 1 || seat == null || seat.Kind != AuthoritySeatKind.Human || seat.Occupant != occupantGeneration) return false;
		Release(seat);
		return true;
	}
	public bool TryReserveBot(int seatId, out AuthoritySeatView view) {
		view = default;
		Seat seat = For(seatId);
		// A seat whose occupant counter has reached int.MaxValue is not reused, matching the
		// free-seat rule in TryClaimGuest.
		if (seatId == 1 || seat == null || seat.Reserved || seat.Occupant == int.MaxValue) return false;
		seat.Kind = AuthoritySeatKind.Bot; seat.Bound = seat.Suspended = false; seat.Claim = default; seat.Wire = default; seat.Actor = 0;
		view = View(seatId - 1);
		return true;
	}
	public bool ReleaseBot(int seatId, int occupantGeneration) {
		Seat seat = For(seatId);
		if (seat == null || seat.Kind != AuthoritySeatKind.Bot || seat.Occupant != occupantGeneration) return false;
		Release(seat);
		return true;
	}
	/// <summary>
	/// Resets the seat to unreserved and suspended, and advances the occupant counter, saturating
	/// at int.MaxValue so it never wraps.
	/// </summary>
	private static void Release(Seat seat) {
		seat.Claim = default; seat.Kind = AuthoritySeatKind.None; seat.Bound = false; seat.Suspended = true; seat.Wire = default; seat.Actor = 0;
		if (seat.Occupant < int.MaxValue) seat.Occupant++;
	}
	/// <summary>
	/// Replaces the seat-to-actor map for a phase. Every entry is checked before any seat changes,
	/// so a false return leaves seats as they were.
	/// </summary>
	public bool SetPhaseActors(int phaseEpoch, IReadOnlyList<AuthoritySeatActor> actors) {
		// The epoch may stay the same or grow but never go back, and there can be at most four
		// entries.
		if (phaseEpoch < 1 || phaseEpoch < PhaseEpoch || actors == null || actors.Count > _seats.Length) return false;
		Array.Clear(_mapping, 0, _mapping.Length);
		for (int index = 0; index < actors.Count; index++) {
			AuthoritySeatActor entry = actors[index];
			Seat seat = For(entry.SeatId);
			// Each entry needs a reserved seat with the current occupant counter, a positive
			// actor, and a seat not already listed.
			if (seat == null || !seat.Reserved || seat.Occupant != entry.OccupantGeneration || entry.ActorId < 1 || _mapping[entry.SeatId - 1] != 0) return false;
			for (int duplicate = 0; duplicate < index; duplicate++) if (actors[duplicate].ActorId == entry.ActorId) return false;
			_mapping[entry.SeatId - 1] = entry.ActorId;
		}
		// Within the same epoch, actors may only be added to seats that had none; changing or
		// dropping an actor fails. Example: epoch 3 with seat 1 on actor 10; [seat 1→10, seat
		// 2→11] passes, but [seat 1→12] fails.
		if (phaseEpoch == PhaseEpoch) for (int index = 0; index < _seats.Length; index++) {
				if (_seats[index].Actor != 0 && _seats[index].Actor != _mapping[index]) return false;
			}
		// Seats not listed get actor 0.
		for (int index = 0; index < _seats.Length; index++) _seats[index].Actor = _mapping[index];
		PhaseEpoch = phaseEpoch;
		return true;
	}
}

public readonly struct AuthorityInput {
	public readonly int Sequence;
	public readonly int Tick;
	public readonly PlayerCommand Command;
	public readonly int PressSequence;
	public readonly int PressExpires;
	public readonly Buttons Pressed;
	public readonly AuthorityCastPress CastPress;
	public AuthorityInput(int sequence, int tick, PlayerCommand command, int pressSequence = 0, Buttons pressed = Buttons.None, int pressExpires = 0, AuthorityCastPress castPress = default) {
		Sequence = sequence; Tick = tick; Command = command; PressSequence = pressSequence; Pressed = pressed; PressExpires = pressExpires; CastPress = castPress;
	}
}
public readonly struct AuthorityCastPress {
	public const Buttons SpellButtons = Buttons.Primary | Buttons.Secondary | Buttons.SlotQ | Buttons.SlotE;
	public const int RetryTicks = 6;
	public readonly int Sequence;
	public readonly int Expires;
	public readonly int Room;
	public readonly PlayerCommand Command;
	public AuthorityCastPress(int sequence, int expires, int room, PlayerCommand command) {Sequence = sequence; Expires = expires; Room = room; Command = command;}
	/// <summary>
	/// A cast press needs a positive sequence, expiry and room, and must belong to this actor. It
	/// must hold only spell buttons with at least one set, have no movement or actions, and aim
	/// within ±8192 on each axis.
	/// </summary>
	internal bool ValidFor(int actor) => Sequence > 0 && Expires > 0 && Room > 0 && Command.PlayerId == actor && Command.Held != Buttons.None && (Command.Held & ~SpellButtons) == 0 && Command.Move == Vec2.Zero && (Command.Actions?.Count ?? 0) == 0 && Command.AimPoint.X >= (SimScalar)(-8192) && Command.AimPoint.X <= (SimScalar)8192 && Command.AimPoint.Y >= (SimScalar)(-8192) && Command.AimPoint.Y <= (SimScalar)8192;
}
public struct AuthorityEntity {
	public const int ImmediateDashFlag = 1 << 26;
	public const int RoomBoundId = int.MinValue, FirstOpeningId = int.MinValue + 1;
	public int Id, Tag, X, Y, DX, DY, Radius, Health, MaxHealth, TX, TY, Start, End, Aux, Speed, Root, DashX, DashY, Gold, Xp, Level, PushX, PushY, GeometryOrder;
	/// <summary>
	/// Tag packs several fields: bits 0–7 are the category, bits 8–23 a 16-bit kind, bit 24 the
	/// telegraph flag, bit 25 player blocking for live enemies, and bit 26 immediate dash for
	/// players.
	/// </summary>
	public AuthorityKind Category => (AuthorityKind)(Tag & 0xFF);
	public int Kind => (Tag >> 8) & 0xFFFF;
	public bool Telegraph => (Tag & (1 << 24)) != 0;
	public bool ImmediateDash => Category == AuthorityKind.Player && (Tag & ImmediateDashFlag) != 0;
	public bool RoomMetadata => Category == AuthorityKind.RoomBound || Category == AuthorityKind.DoorOpening;
	public bool BlocksPlayer => Category == AuthorityKind.Enemy && Health > 0 && (Tag & (1 << 25)) != 0;
	/// <summary>
	/// Q drops the low 16 bits of the raw value with an arithmetic shift and clamps to the int
	/// range. U shifts back, so raw 0x3FFFF becomes 3 and returns as 0x30000.
	/// </summary>
	public static int Q(SimScalar value) => (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value.Raw >> 16));
	public Vec2 Position => new Vec2(U(X), U(Y));
	public static SimScalar U(int value) => SimScalar.FromRaw((long)value << 16);
}
public sealed class AuthorityFrame {
	/// <summary>
	/// The arrays have a fixed size. Count and EventCount mark how many leading entries are in use,
	/// and Find scans only those.
	/// </summary>
	public const int MaxEntities = 512, MaxEvents = 128;
	public readonly AuthorityEntity[] Entities = new AuthorityEntity[MaxEntities];
	public readonly AuthorityEvent[] Events = new AuthorityEvent[MaxEvents];
	public int Epoch, Tick, Ack, EventFloor, LatestEvent, Count, EventCount, RecoveryToken, PressAck;
	public ulong InputMask;
	public bool Reset;
	public bool Find(int id, out AuthorityEntity entity) { for (int i = 0; i < Count; i++) if (Entities[i].Id == id) {entity = Entities[i]; return true;} entity = default; return false; }
}
public sealed class AuthorityReplication {
	/// <summary>
	/// Capacity is the number of past frames kept as delta baselines.
	/// </summary>
	private const int Capacity = 32, AckMagic = 0x41414843;
	private readonly AuthorityFrame[] _history = new AuthorityFrame[Capacity];
	/// <summary>
	/// A full epoch of 0 with full tick -30 makes the first encode a full frame.
	/// </summary>
	private int _next, _ackEpoch, _ackTick = -1, _fullEpoch, _fullTick = -30;
	public long FullFrames {get;private set;} public long DeltaFrames {get;private set;}
	public AuthorityReplication() {for (int i=0;i<Capacity;i++) _history[i]=new AuthorityFrame();}
	private AuthorityFrame Find(int epoch,int tick){for(int i=0;i<Capacity;i++) if(_history[i].Epoch==epoch&&_history[i].Tick==tick)return _history[i]; return null;}
	/// <summary>
	/// Overwrites the oldest ring slot with the frame's epoch, tick and live entities. Events and
	/// other fields are not kept.
	/// </summary>
	internal void Store(AuthorityFrame f){var d=_history[_next];_next=(_next+1)%Capacity;d.Epoch=f.Epoch;d.Tick=f.Tick;d.Count=f.Count;Array.Copy(f.Entities,d.Entities,f.Count);}
	/// <summary>
	/// Resets acknowledgement and full-frame tracking, so the next encode of a frame with a nonzero
	/// epoch is full.
	/// </summary>
	public void Clear() {for(int i=0;i<Capacity;i++)_history[i].Epoch=0;_next=_ackEpoch=_fullEpoch=0;_ackTick=-1;_fullTick=-30;}
	/// <summary>
	/// A delta is used only against the last acknowledged frame, and only if that frame is still
	/// stored, in the same epoch and older than this one. No reset or recovery may be pending, and
	/// the last full frame of this epoch must be under 30 ticks old. The delta is also dropped if
	/// it is not smaller than a full frame. Example: with a full frame at tick 100, tick 129 may be
	/// a delta, but tick 130 is full.
	/// </summary>
	public int Encode(AuthorityFrame frame,byte[] bytes){var b=Find(_ackEpoch,_ackTick);if(b==null||frame.Reset||frame.RecoveryToken!=0||b.Epoch!=frame.Epoch||b.Tick>=frame.Tick||_fullEpoch!=frame.Epoch||frame.Tick-_fullTick>=30)b=null;if(b!=null&&AuthorityCodec.BytesFor(frame,b)>=AuthorityCodec.BytesFor(frame))b=null;int n=AuthorityCodec.Write(frame,bytes,b);if(b==null){_fullEpoch=frame.Epoch;_fullTick=frame.Tick;FullFrames++;}else DeltaFrames++;Store(frame);return n;}
	/// <summary>
	/// A negative baseline tick means a full frame. Otherwise, the baseline epoch read at byte
	/// offset 8, with the tick, must name a frame in this history, or decoding is refused.
	/// </summary>
	internal bool Decode(byte[] bytes,int length,AuthorityFrame scratch){int tick=AuthorityCodec.BaselineTick(bytes,length);AuthorityFrame b=null;if(tick>=0){var r=new AuthorityCodec.Reader(bytes){At=8};b=Find(r.Get(),tick);if(b==null)return false;}return AuthorityCodec.Read(bytes,length,scratch,b);}
	public static bool IsAck(byte[] bytes,int length){return bytes!=null&&length>=4&&length<=bytes.Length&&new AuthorityCodec.Reader(bytes).Get()==AckMagic;}
	/// <summary>
	/// Accepts exactly 16 bytes carrying the ack magic and a second field of 11. The acked epoch
	/// and tick must not go back and must still be in history; Encode then uses that frame as its
	/// baseline.
	/// </summary>
	public bool AcceptAck(byte[] bytes,int length){if(!IsAck(bytes,length)||length!=16)return false;var r=new AuthorityCodec.Reader(bytes);r.Get();if(r.Get()!=11)return false;int epoch=r.Get(),tick=r.Get();if(epoch<1||epoch<_ackEpoch||(epoch==_ackEpoch&&tick<_ackTick)||Find(epoch,tick)==null)return false;_ackEpoch=epoch;_ackTick=tick;return true;}
	/// <summary>
	/// Writes four fields (magic, 11, epoch and tick) into 16 bytes. Returns 0 without writing when
	/// the epoch is below 1 or the buffer is too short.
	/// </summary>
	public static int WriteAck(AuthorityFrame frame,byte[] bytes){if(frame.Epoch<1||bytes==null||bytes.Length<16)return 0;var w=new AuthorityCodec.Writer(bytes);w.Put(AckMagic);w.Put(11);w.Put(frame.Epoch);w.Put(frame.Tick);return 16;}
}
