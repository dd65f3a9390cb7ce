/*
 * Turns authority presentation batches into decoded simulation state objects for display.
 * AuthorityPresentationRecords maps each supported state type to a record kind, an id and its
 * serialized form, and decodes a record back into a reused or new object.
 * AuthorityPresentationResolver binds one event of a batch whose phase epoch and room generation
 * match the caller's. It lazily decodes that event's contexts into a per-slot cache and can
 * rebuild a separate SimWorld from them. AuthorityPresentationCursor wraps Bind so that, within
 * one display room, it accepts only events that come after the last one it accepted, by tick and
 * then ordinal.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
	/// <summary>
	/// Keeps the per-type mapping between state objects, record kinds, ids and serialized bytes in
	/// one place; Write, Kind, Id and Read each test the same thirteen types.
	/// </summary>
	static class AuthorityPresentationRecords
	{
		/// <summary>
		/// Serializes value at offset 0 of bytes and returns the byte count
		/// WorldSnapshot.WriteGameRecord reports; an unsupported type throws ArgumentException.
		/// </summary>
		internal static int Write(object value, byte[] bytes)
		{
			if (value is PlayerState p) return WorldSnapshot.WriteGameRecord(p, bytes, 0);
			if (value is EnemyState e) return WorldSnapshot.WriteGameRecord(e, bytes, 0);
			if (value is EffectState f) return WorldSnapshot.WriteGameRecord(f, bytes, 0);
			if (value is HostileState h) return WorldSnapshot.WriteGameRecord(h, bytes, 0);
			if (value is EffigyState y) return WorldSnapshot.WriteGameRecord(y, bytes, 0);
			if (value is HazardState z) return WorldSnapshot.WriteGameRecord(z, bytes, 0);
			if (value is OrbitState o) return WorldSnapshot.WriteGameRecord(o, bytes, 0);
			if (value is PickupState k) return WorldSnapshot.WriteGameRecord(k, bytes, 0);
			if (value is EnemyDeliveryState d) return WorldSnapshot.WriteGameRecord(d, bytes, 0);
			if (value is BossState q) return WorldSnapshot.WriteGameRecord(q, bytes, 0);
			if (value is WardenState w) return WorldSnapshot.WriteGameRecord(w, bytes, 0);
			if (value is RunPlayer u) return WorldSnapshot.WriteGameRecord(u, bytes, 0);
			if (value is RunState r) return WorldSnapshot.WriteGameRecord(r, bytes, 0);
			throw new ArgumentException("Unsupported presentation context");
		}

		/// <summary>
		/// Returns the GameRecordKind byte a record of this type carries in its context header;
		/// Read switches on the same byte to choose the type to decode.
		/// </summary>
		internal static byte Kind(object value)
		{
			if (value is PlayerState) return (byte)GameRecordKind.Player;
			if (value is EnemyState) return (byte)GameRecordKind.Enemy;
			if (value is EffectState) return (byte)GameRecordKind.Effect;
			if (value is HostileState) return (byte)GameRecordKind.Hostile;
			if (value is EffigyState) return (byte)GameRecordKind.Effigy;
			if (value is HazardState) return (byte)GameRecordKind.Hazard;
			if (value is OrbitState) return (byte)GameRecordKind.Orbit;
			if (value is PickupState) return (byte)GameRecordKind.Pickup;
			if (value is EnemyDeliveryState) return (byte)GameRecordKind.EnemyDelivery;
			if (value is BossState) return (byte)GameRecordKind.Boss;
			if (value is WardenState) return (byte)GameRecordKind.Warden;
			if (value is RunPlayer) return (byte)GameRecordKind.RunPlayer;
			if (value is RunState) return (byte)GameRecordKind.Run;
			throw new ArgumentException("Unsupported presentation context");
		}

		/// <summary>
		/// Returns the key a context header stores for this object. RunPlayer is keyed by PlayerId,
		/// and Boss, Warden and Run are singletons keyed 0, which is why the resolver's Boss and
		/// Warden properties look up id 0.
		/// </summary>
		internal static int Id(object value)
		{
			if (value is PlayerState p) return p.Id;
			if (value is EnemyState e) return e.Id;
			if (value is EffectState f) return f.Id;
			if (value is HostileState h) return h.Id;
			if (value is EffigyState y) return y.Id;
			if (value is HazardState z) return z.Id;
			if (value is OrbitState o) return o.Id;
			if (value is PickupState k) return k.Id;
			if (value is EnemyDeliveryState d) return d.Id;
			if (value is RunPlayer u) return u.PlayerId;
			if (value is BossState || value is WardenState || value is RunState) return 0;
			throw new ArgumentException("Unsupported presentation context");
		}

		/// <summary>
		/// Decodes count bytes from offset 0 into existing when it already has the right type, and
		/// otherwise into a new object, so a cache slot keeps the same instance across batches.
		/// RunPlayer decoding is given the skill tree and false, and a new RunState is built with
		/// the tree. The decoded id is then compared with the header id, so a payload whose content
		/// disagrees with its key throws instead of being returned.
		/// </summary>
		internal static object Read(byte kind, int id, byte[] bytes, int count,
			object existing, SkillTree tree)
		{
			object result;
			switch ((GameRecordKind)kind)
			{
			case GameRecordKind.Player:
			{
				PlayerState value = existing as PlayerState ?? new PlayerState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Enemy:
			{
				EnemyState value = existing as EnemyState ?? new EnemyState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Effect:
			{
				EffectState value = existing as EffectState ?? new EffectState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Hostile:
			{
				HostileState value = existing as HostileState ?? new HostileState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Effigy:
			{
				EffigyState value = existing as EffigyState ?? new EffigyState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Hazard:
			{
				HazardState value = existing as HazardState ?? new HazardState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Orbit:
			{
				OrbitState value = existing as OrbitState ?? new OrbitState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Pickup:
			{
				PickupState value = existing as PickupState ?? new PickupState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.EnemyDelivery:
			{
				EnemyDeliveryState value = existing as EnemyDeliveryState ?? new EnemyDeliveryState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Boss:
			{
				BossState value = existing as BossState ?? new BossState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.Warden:
			{
				WardenState value = existing as WardenState ?? new WardenState();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			case GameRecordKind.RunPlayer:
			{
				RunPlayer value = existing as RunPlayer ?? new RunPlayer();
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count, tree, false);
				result = value;
				break;
			}
			case GameRecordKind.Run:
			{
				RunState value = existing as RunState ?? new RunState(null, tree);
				WorldSnapshot.ReadGameRecordInto(value, bytes, 0, count);
				result = value;
				break;
			}
			// Any kind outside the thirteen, such as an unexpected header byte, throws rather than
			// yielding null.
			default:
				throw new ArgumentException("Unknown presentation context kind");
			}
			if (Id(result) != id)
				throw new ArgumentException("Presentation context key mismatch");
			return result;
		}
	}

	/// <summary>
	/// Caches decoded contexts per slot index for the batch it last used. A slot is decoded on
	/// first read and reused until Use sees a different batch or revision. Objects handed out are
	/// the cached instances, so a later decode of the same slot overwrites them in place.
	/// </summary>
	public sealed class AuthorityPresentationResolver
	{
		/// <summary>
		/// _objects holds the decoded object for each context slot, and _decoded says whether that
		/// object is valid for the current batch revision; both have limits.Contexts entries.
		/// </summary>
		readonly object[] _objects;
		readonly bool[] _decoded;
		readonly SkillTree _tree;
		/// <summary>
		/// Shared staging buffer for payload copies and for CopyEffect and CopyHostile; records are
		/// staged here one at a time.
		/// </summary>
		readonly byte[] _scratch = new byte[262144];
		/// <summary>
		/// _batch and _revision identify what the cache belongs to; _event is the bound event
		/// index, or -1 when none is bound.
		/// </summary>
		AuthorityPresentationBatch _batch;
		int _revision;
		int _event = -1;

		public AuthorityPresentationResolver() : this(AuthorityPresentationLimits.Default)
		{
		}

		/// <summary>
		/// limits.Contexts fixes how many context slots a batch may use; a null tree falls back to
		/// SkillTree.Full for decoding RunPlayer and Run records.
		/// </summary>
		public AuthorityPresentationResolver(AuthorityPresentationLimits limits,
			SkillTree tree = null)
		{
			_objects = new object[limits.Contexts];
			_decoded = new bool[limits.Contexts];
			_tree = tree ?? SkillTree.Full;
		}

		/// <summary>
		/// The event chosen by the last successful Bind. It throws when nothing is bound, including
		/// after a failed Bind or after Use switched batches.
		/// </summary>
		public AuthorityPresentationEvent Current
		{
			get
			{
				if (_event < 0)
					throw new InvalidOperationException("No presentation event bound");
				return _batch.Event(_event);
			}
		}

		/// <summary>
		/// Invalidates the cache when the batch object or its revision differs from the last one
		/// used. Decoded flags are cleared but objects are kept for reuse, and the bound event and
		/// world are dropped. Reusing the same batch at the same revision keeps earlier decodes, so
		/// repeated binds and finds do not decode again.
		/// </summary>
		void Use(AuthorityPresentationBatch batch)
		{
			if (batch.ContextCount > _objects.Length)
				throw new ArgumentException("Resolver context capacity exceeded");
			if (!ReferenceEquals(batch, _batch) || batch.Revision != _revision)
			{
				Array.Clear(_decoded, 0, _decoded.Length);
				_batch = batch;
				_revision = batch.Revision;
				_event = -1;
				_worldBound = false;
			}
		}

		/// <summary>
		/// Binds one event only if the batch is continuous, the index is in range, and the event's
		/// phase epoch and room generation equal the caller's. The binding is cleared first, so any
		/// false return leaves Current unusable and EventWorld null.
		/// </summary>
		public bool Bind(AuthorityPresentationBatch batch, int index, int phaseEpoch,
			int roomGeneration)
		{
			_event = -1;
			_worldBound = false;
			if (batch == null || batch.Discontinuity || index < 0 ||
				index >= batch.EventCount)
				return false;
			AuthorityPresentationEvent value = batch.Event(index);
			if (value.PhaseEpoch != phaseEpoch || value.RoomGeneration != roomGeneration)
				return false;
			Use(batch);
			_event = index;
			return true;
		}

		SimWorld _eventWorld;
		bool _worldBound;

		public SimWorld EventWorld => _worldBound ? _eventWorld : null;

		public bool BindWorld(AuthorityPresentationBatch batch, int index,
			int phaseEpoch, int roomGeneration, SimWorld display)
		{
			if (!Bind(batch, index, phaseEpoch, roomGeneration) || display == null)
				return false;
			// A single scratch SimWorld is created once and reused. Every collection and singleton
			// is reset before filling, so nothing from a previous event remains, and the room is
			// restored from display.Room so only entity state comes from the event.
			SimWorld world = _eventWorld ?? (_eventWorld = new SimWorld(RoomShape.Empty, 1));
			world.Players.Clear(); world.Enemies.Clear(); world.Effects.Clear();
			world.Hostiles.Clear(); world.Effigies.Clear(); world.Hazards.Clear();
			world.Orbits.Clear(); world.Pickups.Clear(); world.EnemyDeliveries.Clear();
			world.Tick = Current.Tick;
			world.Boss = null; world.Warden = null; world.Run = null;
			world.RestoreRoom(display.Room, null);
			// Each context of the event is decoded through the cache and placed by kind. RunPlayer
			// contexts have no case here and are only attached below when a Run context exists.
			for (int i = 0; i < Current.ContextCount; i++)
			{
				int c = batch.EventContext(index, i);
				switch ((GameRecordKind)batch.Context(c).Kind)
				{
				case GameRecordKind.Player: world.Players.Add((PlayerState)Read(c)); break;
				case GameRecordKind.Enemy: world.Enemies.Add((EnemyState)Read(c)); break;
				case GameRecordKind.Effect: world.Effects.Add((EffectState)Read(c)); break;
				case GameRecordKind.Hostile: world.Hostiles.Add((HostileState)Read(c)); break;
				case GameRecordKind.Effigy: world.Effigies.Add((EffigyState)Read(c)); break;
				case GameRecordKind.Hazard: world.Hazards.Add((HazardState)Read(c)); break;
				case GameRecordKind.Orbit: world.Orbits.Add((OrbitState)Read(c)); break;
				case GameRecordKind.Pickup: world.Pickups.Add((PickupState)Read(c)); break;
				case GameRecordKind.EnemyDelivery: world.EnemyDeliveries.Add((EnemyDeliveryState)Read(c)); break;
				case GameRecordKind.Boss: world.Boss = (BossState)Read(c); break;
				case GameRecordKind.Warden: world.Warden = (WardenState)Read(c); break;
				case GameRecordKind.Run: world.Run = (RunState)Read(c); break;
				}
			}
			// The run members come from this event; its layout and progress come
			// from the display world.
			if (world.Run != null)
			{
				// Run members are rebuilt from this event's RunPlayer contexts in event order,
				// while arena, layout, seeds and position fields come from display.Run. With no
				// display run, Arena and Layout become null and the other fields keep their
				// decoded values.
				RunState run = world.Run, source = display.Run;
				run.Players.Clear();
				for (int i = 0; i < Current.ContextCount; i++)
				{
					int c = batch.EventContext(index, i);
					if (batch.Context(c).Kind == (byte)GameRecordKind.RunPlayer)
						run.Players.Add((RunPlayer)Read(c));
				}
				run.Arena = source?.Arena;
				run.Layout = source?.Layout;
				if (source != null)
				{
					run.Generated = source.Generated; run.RunSeed = source.RunSeed;
					run.LayoutSeed = source.LayoutSeed;
					run.Current = source.Current; run.Floor = source.Floor; run.Room = source.Room;
				}
			}
			// Set last, so EventWorld stays null if a decode throws partway through.
			_worldBound = true;
			return true;
		}

		/// <summary>
		/// Decodes a context slot on first use for the current batch revision. The payload is
		/// copied into _scratch and header.Length bytes are decoded, reusing the slot's previous
		/// object when the kind matches; a header id that differs from the decoded id throws.
		/// </summary>
		object Read(int context)
		{
			if (!_decoded[context])
			{
				var header = _batch.Context(context);
				_batch.Payload(context).CopyTo(_scratch);
				_objects[context] = AuthorityPresentationRecords.Read(header.Kind,
					header.Id, _scratch, header.Length, _objects[context], _tree);
				_decoded[context] = true;
			}
			return _objects[context];
		}

		/// <summary>
		/// Linear search over the bound event's contexts for a header with this kind and id,
		/// decoding only the match. Returns null when nothing is bound or no context matches.
		/// Example: Boss looks for kind Boss with id 0 only among the bound event's contexts, not
		/// elsewhere in the batch.
		/// </summary>
		T Find<T>(GameRecordKind kind, int id) where T : class
		{
			if (_event < 0) return null;
			for (int i = 0; i < Current.ContextCount; i++)
			{
				int c = _batch.EventContext(_event, i);
				var header = _batch.Context(c);
				if (header.Kind == (byte)kind && header.Id == id)
					return (T)Read(c);
			}
			return null;
		}

		public PlayerState FindPlayer(int id) => Find<PlayerState>(GameRecordKind.Player, id);
		public EnemyState FindEnemy(int id) => Find<EnemyState>(GameRecordKind.Enemy, id);
		public EffectState FindEffect(int id) => Find<EffectState>(GameRecordKind.Effect, id);
		public HostileState FindHostile(int id) => Find<HostileState>(GameRecordKind.Hostile, id);
		public EffigyState FindEffigy(int id) => Find<EffigyState>(GameRecordKind.Effigy, id);
		public HazardState FindHazard(int id) => Find<HazardState>(GameRecordKind.Hazard, id);
		public OrbitState FindOrbit(int id) => Find<OrbitState>(GameRecordKind.Orbit, id);
		public PickupState FindPickup(int id) => Find<PickupState>(GameRecordKind.Pickup, id);
		public EnemyDeliveryState FindDelivery(int id) => Find<EnemyDeliveryState>(GameRecordKind.EnemyDelivery, id);
		public RunPlayer FindMember(int id) => Find<RunPlayer>(GameRecordKind.RunPlayer, id);
		public BossState Boss => Find<BossState>(GameRecordKind.Boss, 0);
		public WardenState Warden => Find<WardenState>(GameRecordKind.Warden, 0);

		/// <summary>
		/// Deep copy that writes source into _scratch and reads it back into into, or into a new
		/// object, so the copy does not share a cached instance that later decodes overwrite. A
		/// null source returns null without touching into.
		/// </summary>
		public EffectState CopyEffect(EffectState source, EffectState into = null)
		{
			if (source == null) return null;
			into = into ?? new EffectState();
			int length = WorldSnapshot.WriteGameRecord(source, _scratch, 0);
			WorldSnapshot.ReadGameRecordInto(into, _scratch, 0, length);
			return into;
		}

		/// <summary>
		/// The same write-then-read copy as CopyEffect, for hostiles.
		/// </summary>
		public HostileState CopyHostile(HostileState source, HostileState into = null)
		{
			if (source == null) return null;
			into = into ?? new HostileState();
			int length = WorldSnapshot.WriteGameRecord(source, _scratch, 0);
			WorldSnapshot.ReadGameRecordInto(into, _scratch, 0, length);
			return into;
		}

		/// <summary>
		/// Applies the same continuity, range and room checks as Bind to an ended-effect entry,
		/// then decodes its context as an EffectState. It calls Use but does not set the bound
		/// event; a new batch or revision unbinds the current one.
		/// </summary>
		public bool TryEnded(AuthorityPresentationBatch batch, int index,
			int phaseEpoch, int roomGeneration, out EffectState effect)
		{
			effect = null;
			if (batch == null || batch.Discontinuity || index < 0 ||
				index >= batch.EndedCount)
				return false;
			AuthorityPresentationEnded value = batch.Ended(index);
			if (value.PhaseEpoch != phaseEpoch || value.RoomGeneration != roomGeneration)
				return false;
			Use(batch);
			effect = (EffectState)Read(value.Context);
			return true;
		}

		/// <summary>
		/// Copies the burst label, and when HazardContext is not negative it attaches the decoded
		/// hazard; a negative context leaves Hazard as it is in the stored label.
		/// </summary>
		public bool TryBurst(AuthorityPresentationBatch batch, int index,
			int phaseEpoch, int roomGeneration, out BurstLabel label)
		{
			label = default(BurstLabel);
			if (batch == null || batch.Discontinuity || index < 0 || index >= batch.BurstCount)
				return false;
			AuthorityPresentationBurst value = batch.Burst(index);
			if (value.PhaseEpoch != phaseEpoch || value.RoomGeneration != roomGeneration)
				return false;
			Use(batch);
			label = value.Value;
			if (value.HazardContext >= 0)
				label.Hazard = (HazardState)Read(value.HazardContext);
			return true;
		}

		/// <summary>
		/// Works like TryBurst for strikes, storing the decoded hazard in Grate.
		/// </summary>
		public bool TryStrike(AuthorityPresentationBatch batch, int index,
			int phaseEpoch, int roomGeneration, out StrikeLabel label)
		{
			label = default(StrikeLabel);
			if (batch == null || batch.Discontinuity || index < 0 || index >= batch.StrikeCount)
				return false;
			AuthorityPresentationStrike value = batch.Strike(index);
			if (value.PhaseEpoch != phaseEpoch || value.RoomGeneration != roomGeneration)
				return false;
			Use(batch);
			label = value.Value;
			if (value.HazardContext >= 0)
				label.Grate = (HazardState)Read(value.HazardContext);
			return true;
		}
	}

	// Tracks consumption explicitly by current room generation and tick.
	public sealed class AuthorityPresentationCursor
	{
		/// <summary>
		/// _phase and _room are the display room being consumed; _tick and _ordinal are the last
		/// accepted event, with -1 meaning none yet.
		/// </summary>
		int _phase, _room, _tick = -1, _ordinal = -1;

		/// <summary>
		/// Both values must be at least 1. Calling again with the same room keeps progress, and a
		/// different room resets it so that room's events start fresh.
		/// </summary>
		public void SetDisplayRoom(int phaseEpoch, int roomGeneration)
		{
			if (phaseEpoch < 1 || roomGeneration < 1)
				throw new ArgumentOutOfRangeException(nameof(phaseEpoch));
			if (phaseEpoch == _phase && roomGeneration == _room)
				return;
			_phase = phaseEpoch; _room = roomGeneration;
			_tick = _ordinal = -1;
		}

		/// <summary>
		/// Marks everything up to and including throughTick as already consumed. An ordinal of
		/// int.MaxValue makes every event at throughTick compare as not newer, so the next accepted
		/// event must have a later tick.
		/// </summary>
		public void ResetBaseline(int phaseEpoch, int roomGeneration, int throughTick)
		{
			if (throughTick < 0) throw new ArgumentOutOfRangeException(nameof(throughTick));
			SetDisplayRoom(phaseEpoch, roomGeneration);
			_tick = throughTick;
			_ordinal = int.MaxValue;
		}

		/// <summary>
		/// Accepts an event only if it binds for the current room and comes strictly after the last
		/// accepted one, by tick and then ordinal. Example: after (10, 2), the events (10, 3) and
		/// (11, 0) are accepted, while (10, 2) and (9, 5) are rejected. A rejection for order still
		/// leaves the resolver bound to that event.
		/// </summary>
		public bool TryBind(AuthorityPresentationBatch batch, int index,
			AuthorityPresentationResolver resolver)
		{
			if (!resolver.Bind(batch, index, _phase, _room))
				return false;
			AuthorityPresentationEvent value = resolver.Current;
			if (value.Tick < _tick || (value.Tick == _tick && value.Ordinal <= _ordinal))
				return false;
			_tick = value.Tick; _ordinal = value.Ordinal;
			return true;
		}
	}
}
