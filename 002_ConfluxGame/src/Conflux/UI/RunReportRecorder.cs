/*
 * Turns simulation step events into a run report. RunTally sums per-player damage, kills,
 * reactions and gold. RunReportRecorder hooks GameLoop.AfterStep to feed the tally and to track
 * builds, damage taken, revives, status uptime and room checkpoints. On each step the recorder
 * saves a checkpoint if the room changed, hands events to the tally, scans them for build changes
 * and clears, samples live enemy statuses, and refreshes builds and checkpoints as needed. Once
 * the run is over the report is built and frozen, and Snapshot hands out deep copies of it.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;

namespace Conflux.UI
{
	/// <summary>Per-player damage, kill, reaction and gold tallies read from simulation events.
	/// Effect-owned damage is credited to the effect's owner.</summary>
	public sealed class RunTally
	{
		/// <summary>
		/// Looked up linearly by PlayerId, so each id appears at most once, in first-seen order.
		/// </summary>
		readonly List<Line> _lines = new List<Line>();
		/// <summary>
		/// Cached so Read(GameLoop) rebinds its delegates only when a different loop is passed.
		/// </summary>
		GameLoop _loop;
		Func<int, EffectState> _findEffect;
		Func<int, int> _findOrbitOwner;

		public IReadOnlyList<Line> Lines => _lines;
		/// <summary>Set once the run ends; no later events are counted. Cleared by
		/// <see cref="Reset"/>.</summary>
		public bool Closed { get; private set; }

		/// <summary>
		/// Clears every line and reopens the tally; the cached loop and delegates are kept.
		/// </summary>
		public void Reset()
		{
			_lines.Clear();
			Closed = false;
		}

		/// <summary>
		/// Returns the existing line or appends a zeroed one, so callers can increment without
		/// checking; id 0 is an ordinary key that collects unattributed damage.
		/// </summary>
		public Line For(int playerId)
		{
			for (int i = 0; i < _lines.Count; i++)
				if (_lines[i].PlayerId == playerId) return _lines[i];
			var line = new Line { PlayerId = playerId };
			_lines.Add(line);
			return line;
		}

		/// <summary>Reads the loop's bookkeeping events. Call once per completed step.</summary>
		public void Read(GameLoop loop)
		{
			if (!ReferenceEquals(loop, _loop))
			{
				_loop = loop;
				_findEffect = loop.FindEffect;
				// Bound only once, because LoopOrbitOwner reads _loop at call time and so follows
				// whichever loop was bound last.
				if (_findOrbitOwner == null) _findOrbitOwner = LoopOrbitOwner;
			}
			Read(loop.BookkeepingEvents, _findEffect, _findOrbitOwner);
		}

		int LoopOrbitOwner(int orbitId) => OrbitOwner(_loop?.World, orbitId);

		/// <summary>
		/// Returns 0 when the world, its orbit list or a matching orbit is missing; callers treat 0
		/// as no owner.
		/// </summary>
		public static int OrbitOwner(SimWorld world, int orbitId)
		{
			var orbits = world?.Orbits;
			if (orbits == null) return 0;
			for (int i = 0; i < orbits.Count; i++)
				if (orbits[i].Id == orbitId) return orbits[i].OwnerId;
			return 0;
		}

		public void Read(IReadOnlyList<SimEvent> events, Func<int, EffectState> findEffect,
			Func<int, int> findOrbitOwner = null, bool includeUnattributed = false)
		{
			if (Closed) return;
			// Holds the enemy named by the most recent ShockSpread and is consumed by the
			// very next EnemyHit event, whether or not that hit matched.
			int spreadTarget = 0;
			for (int i = 0; i < events.Count; i++)
			{
				var e = events[i];
				switch (e.Type)
				{
					case SimEventType.ShockSpread:
						spreadTarget = e.Subject;
						break;
					case SimEventType.EnemyHit:
						// Spread status damage carries Spread only on the immediate aftermath
						// below; never absorb it into unrelated direct damage.
						bool spread = spreadTarget != 0 && spreadTarget == e.Subject
							&& e.Group == DamageGroup.Status;
						spreadTarget = 0;
						int owner = e.Owner;
						// A hit with no direct owner that names an effect in Other is credited to
						// that effect's owner; an effect that can no longer be found leaves the
						// owner at 0.
						if (owner == 0 && e.Other != 0 && findEffect?.Invoke(e.Other) is EffectState source)
							owner = source.OwnerId;
						if (owner != 0 || includeUnattributed)
							AddHit(For(owner), in e, spread);
						break;
					case SimEventType.Reaction:
						var reacted = findEffect?.Invoke(e.Subject);
						// Subject is tried first as an effect id, then as an orbit id; a reaction
						// with no resolved owner is not counted.
						int reactionOwner = reacted?.OwnerId ?? findOrbitOwner?.Invoke(e.Subject) ?? 0;
						if (reactionOwner != 0) For(reactionOwner).Reactions++;
						break;
					case SimEventType.EnemyDied:
						// Other names the killer; 0 means none and no kill is credited.
						if (e.Other != 0) For(e.Other).Kills++;
						break;
					case SimEventType.GoldGained:
						// Rounded to a whole number before adding; Math.Round rounds halves to
						// even, so 2.5 adds 2 and 3.5 adds 4.
						For(e.Subject).Gold += (int)Math.Round((double)e.Amount);
						break;
					case SimEventType.RunEnded:
						Closed = true;
						return;
				}
			}
		}

		/// <summary>
		/// Files one hit into a breakdown bucket, and the first matching branch wins. A direct hit
		/// with an ability is split into its base share and its reaction share under Skills. For
		/// example, Amount 30 with ReactionAmount 10 adds 20 unreacted and 10 under e.Reaction, a
		/// total of 30. Spread status damage and fire status damage are tested before any ability
		/// check.
		/// </summary>
		static void AddHit(Line line, in SimEvent e, bool spread)
		{
			if (e.Group == DamageGroup.Direct && e.Ability != AbilityId.None)
			{
				line.Add(DamageSection.Skills, e.Ability, Element.None,
					ReactedState.None, spread: false, (float)(e.Amount - e.ReactionAmount));
				if (e.ReactionAmount > SimScalar.Zero)
					line.Add(DamageSection.Skills, e.Ability, Element.None,
						e.Reaction, spread: false, (float)e.ReactionAmount);
			}
			else if (e.Group == DamageGroup.Direct)
			{
				// Direct damage without an ability goes to Other, keyed by its reaction.
				line.Add(DamageSection.Other, AbilityId.None, Element.None,
					e.Reaction, spread: false, (float)e.Amount);
			}
			else if (e.Group == DamageGroup.Status && spread)
			{
				line.Add(DamageSection.Statuses, AbilityId.None, Element.Storm, ReactedState.None,
					spread: true, (float)e.Amount);
			}
			else if (e.Group == DamageGroup.Status && e.Element == Element.Fire)
			{
				line.Add(DamageSection.Statuses, AbilityId.None, Element.Fire,
					ReactedState.None, spread: false, (float)e.Amount);
			}
			else if (e.Ability == AbilityId.None)
			{
				line.Add(DamageSection.Other, AbilityId.None, Element.None,
					ReactedState.None, spread: false, (float)e.Amount,
					isStatus: e.Group == DamageGroup.Status);
			}
			else if (e.Group == DamageGroup.Status)
			{
				// Status damage from an ability is filed under its element, and the ability is
				// dropped.
				line.Add(DamageSection.Statuses, AbilityId.None, e.Element, ReactedState.None,
					spread: false, (float)e.Amount);
			}
			else
			{
				// Any remaining group that carries an ability is counted as Skills damage with no
				// reaction.
				line.Add(DamageSection.Skills, e.Ability, Element.None, ReactedState.None,
					spread: false, (float)e.Amount);
			}
		}

		/// <summary>
		/// Per-player totals. Damage is the sum of every Add amount, and Breakdown merges amounts
		/// that share the same bucket key.
		/// </summary>
		public sealed class Line
		{
			public int PlayerId;
			public float Damage;
			public int Kills;
			public int Reactions;
			public int Gold;
			public readonly List<Part> Breakdown = new List<Part>();

			/// <summary>
			/// Skills parts are keyed without a reaction, so a single part per ability gathers both
			/// unreacted and reacted damage and splits it into Direct, Reacted and ByReaction. In
			/// other sections the reaction is part of the key and only Amount grows. The bucket
			/// lookup is a linear scan over Breakdown.
			/// </summary>
			public void Add(DamageSection section, AbilityId ability, Element element,
				ReactedState reaction, bool spread, float amount, bool isStatus = false)
			{
				Damage += amount;
				var key = section == DamageSection.Skills ? ReactedState.None : reaction;
				Part part = null;
				for (int i = 0; i < Breakdown.Count && part == null; i++)
				{
					var p = Breakdown[i];
					if (p.Section == section && p.Ability == ability && p.Element == element
						&& p.Reaction == key && p.Spread == spread && p.IsStatus == isStatus)
						part = p;
				}
				if (part == null)
				{
					part = new Part { Section = section, Ability = ability, Element = element,
						Reaction = key, Spread = spread, IsStatus = isStatus };
					Breakdown.Add(part);
				}
				part.Amount += amount;
				if (section != DamageSection.Skills) return;
				if (reaction == ReactedState.None) part.Direct += amount;
				else
				{
					part.Reacted += amount;
					part.ByReaction[(int)reaction] += amount;
				}
			}
		}

		/// <summary>
		/// One breakdown bucket. For Skills parts, Amount equals Direct plus Reacted, and Reacted
		/// equals the sum of the ByReaction slots.
		/// </summary>
		public sealed class Part
		{
			public DamageSection Section;
			public AbilityId Ability;
			public Element Element;
			public ReactedState Reaction;
			public bool Spread;
			public bool IsStatus;
			public float Amount;
			public float Direct;
			public float Reacted;
			/// <summary>
			/// Indexed by the ReactedState integer value, with one slot per defined value.
			/// </summary>
			public readonly float[] ByReaction = new float[
				Enum.GetValues(typeof(ReactedState)).Length];

			/// <summary>
			/// Lists the reactions with positive damage, largest first, skipping index 0; e.g.
			/// ByReaction {0, 5, 0, 12} yields (ReactedState)3 then (ReactedState)1.
			/// </summary>
			public List<ReactedState> ReactionsByAmount()
			{
				var result = new List<ReactedState>();
				for (int i = 1; i < ByReaction.Length; i++)
					if (ByReaction[i] > 0f) result.Add((ReactedState)i);
				result.Sort((a, b) => ByReaction[(int)b].CompareTo(ByReaction[(int)a]));
				return result;
			}
		}
	}
	/// <summary>
	/// Subscribes to AfterStep in the constructor, and only Dispose unsubscribes. Across steps it
	/// keeps the current room, the last cleared room, whether the current room is cleared, and the
	/// last tick read.
	/// </summary>
	public sealed class RunReportRecorder : IDisposable
	{
		readonly GameLoop _loop;
		readonly SimWorld _world;
		readonly Func<int, string> _name;
		readonly Func<int, EffectState> _findEffect;
		readonly string _version, _id;
		readonly RunTally _tally = new RunTally();
		/// <summary>
		/// Report rows created lazily by Player; id 0 collects unattributed damage and unowned
		/// status time.
		/// </summary>
		readonly Dictionary<int, RunReportPlayer> _players = new Dictionary<int, RunReportPlayer>();
		// Latest owner per enemy and status kind; bounded by live enemies x fixed status kinds.
		readonly Dictionary<(int,StatusKind), int> _statusOwners = new Dictionary<(int,StatusKind), int>();
		readonly List<RunReportCheckpoint> _checkpoints = new List<RunReportCheckpoint>();
		/// <summary>
		/// _coverage is the tick recording began; _lastTick stops the same tick from being read
		/// twice.
		/// </summary>
		int _floor, _room, _clearedFloor, _clearedRoom, _coverage, _lastTick = -1;
		bool _roomCleared;
		/// <summary>
		/// Set once the run is over; from then on Read does nothing and Snapshot copies this
		/// report.
		/// </summary>
		RunReport _frozen;
		/// <summary>
		/// Empty until the run ends; BuildReport stamps it once, so rebuilding keeps the same end
		/// time.
		/// </summary>
		string _endedUtc = string.Empty;

		public RunReportRecorder(GameLoop loop, string version, string runId,
			Func<int, string> playerName = null, Func<int, EffectState> findEffect = null)
		{
			_loop = loop ?? throw new ArgumentNullException(nameof(loop));
			var world = _world = loop.World;
			// Rejects a missing run and any run whose Practice is set.
			if (!CanRecord(world.Run)) throw new ArgumentException(
				"A report needs a real dungeon run, outside practice.", nameof(loop));
			if (string.IsNullOrWhiteSpace(runId)) throw new ArgumentException(
				"A shared run identifier is required.", nameof(runId));
			_version = version; _id = runId; _name = playerName; _findEffect = findEffect ?? loop.FindEffect;
			// Recording may start mid-run; the starting tick is kept so the report marks itself
			// incomplete when it began after the run's StartTick.
			_coverage = world.Tick; _floor = world.Run.Floor; _room = world.Run.Room;
			CaptureBuilds();
			// Builds are captured before subscribing, so the first step already has a baseline for
			// the ultimate comparison.
			loop.AfterStep += Read;
		}

		public bool Closed => _frozen != null;

		public static bool CanRecord(RunState run) => run is { Practice: null };

		/// <summary>
		/// Each access builds a new deep copy.
		/// </summary>
		public RunReport Report => Snapshot();

		public void Dispose()
		{
			if (_loop != null) _loop.AfterStep -= Read;
		}

		/// <summary>
		/// A tick already read is dropped whole. The room-change checkpoint is saved with the old
		/// room and the previous tick before this tick's events are tallied, so this tick's damage
		/// counts toward the new room.
		/// </summary>
		public void Read(IReadOnlyList<SimEvent> events)
		{
			if (Closed || _world.Tick <= _lastTick) return;
			_lastTick = _world.Tick;
			var run = _world.Run;
			if (run == null) return;
			if (run.Floor != _floor || run.Room != _room)
			{
				// Closes the previous room with its own cleared flag, then resets status owners
				// for the new room.
				SaveCheckpoint(_floor, _room, _world.Tick - 1, _roomCleared);
				_statusOwners.Clear();
				_floor = run.Floor;
				_room = run.Room;
				_roomCleared = false;
			}
			// Unattributed hits are kept here under player 0, and reaction owners are resolved
			// against this recorder's world.
			_tally.Read(events, _findEffect,
				id => RunTally.OrbitOwner(_world, id), true);
			bool build = false, cleared = false;
			for (int i = 0; i < events.Count; i++)
			{
				var e = events[i];
				// Records who applied each status so that sampled seconds go to that player;
				// negative owners are clamped to 0.
				if (e.Type == SimEventType.StatusApplied)
					_statusOwners[(e.Subject, e.Status)] = Math.Max(0, e.Owner);
				else if (e.Type == SimEventType.EnemyStunned)
					_statusOwners[(e.Subject, StatusKind.Stun)] = Math.Max(0, e.Owner);
				// Any of these events marks the builds for recapture at the end of the step.
				switch (e.Type)
				{
					case SimEventType.NodeLearned:
					case SimEventType.ItemSet:
					case SimEventType.HitSlowed:
					case SimEventType.CardPicked:
					case SimEventType.UltimateChosen:
					case SimEventType.UltimateFacetChosen:
					case SimEventType.ClassClaimed:
					case SimEventType.AbilityEquipped:
					case SimEventType.OverkillAmplified:
					case SimEventType.PlayerHit:
					case SimEventType.DamageTrickled:
					case SimEventType.PlayerWardHit:
					case SimEventType.LifeSteal:
					case SimEventType.OrbitArmed:
					case SimEventType.ItemUpgraded:
					build = true; break;
				}
				// Negative hit amounts add nothing.
				if (e.Type == SimEventType.PlayerHit) Player(e.Subject).DamageTaken += Math.Max(0f, (float)e.Amount);
				// Revives are credited to the reviver in Other; ids of 0 or below are skipped.
				if (e.Type == SimEventType.PlayerRevived && e.Other > 0) Player(e.Other).Revives++;
				if (e.Type == SimEventType.RoomCleared || e.Type == SimEventType.DoorsOpened)
				{
					// Only the first clear event in a room counts as a new clear, so RoomCleared
					// plus DoorsOpened saves one checkpoint.
					if (!_roomCleared) cleared = true;
					_roomCleared = true;
					_clearedFloor = _floor;
					_clearedRoom = _room;
				}
				// Later events in this step are not scanned, matching the tally, which also stops
				// at RunEnded.
				if (e.Type == SimEventType.RunEnded) break;
			}
			// Re-observe only on a completed tick, never once per hit.
			if (!run.Over || AllPlayersDead()) CaptureStatuses();
			// A player with no row yet, or whose ultimate or facet differs from the last capture,
			// also forces a recapture.
			foreach (var p in run.Players)
			{
				if (!_players.TryGetValue(p.PlayerId, out var row) || row.Build.UltimateFacet != p.UltimateFacet
					|| row.Build.Ultimate != (int)p.Ultimate) build = true;
			}
			// Builds are refreshed once more when the run ends, so the final report holds the last
			// state.
			if (build || run.Over) CaptureBuilds();
			// SaveCheckpoint replaces an entry for the same room, so a clear followed by the run
			// ending in that room leaves one entry.
			if (cleared || run.Over) SaveCheckpoint(_floor, _room, _world.Tick, _roomCleared);
			// Freezing makes Closed true, so every later step returns at once.
			if (run.Over) _frozen = BuildReport();
		}

		bool AllPlayersDead()
		{
			foreach (var p in _world.Players) if (p.Alive) return false;
			return true;
		}

		/// <summary>
		/// A new row takes its name from the callback, or "Player N" when the callback is absent or
		/// returns null, and gets one StatusSeconds slot per StatusKind value.
		/// </summary>
		RunReportPlayer Player(int id)
		{
			if (_players.TryGetValue(id, out var p)) return p;
			p = new RunReportPlayer { PlayerId = id, Name = id == 0 ? "Unattributed"
				: _name?.Invoke(id) ?? $"Player {id}",
				StatusSeconds = new float[Enum.GetValues(typeof(StatusKind)).Length] };
			_players.Add(id, p);
			return p;
		}

		void CaptureBuilds()
		{
			foreach (var rp in _world.Run.Players)
			{
				var row = Player(rp.PlayerId);
				row.Class = (int)rp.Class;
				row.Level = rp.Level;
				var live = _world.FindPlayer(rp.PlayerId);
				// Uses the live player's slots when the player is in the world, otherwise the
				// slots held on the run state.
				var slots = live?.Slots ?? rp.HeldSlots;
				row.Build = new RunReportBuild {
					Abilities = Ints(slots), LearnedNodes = rp.Learned.ToArray(),
					Equipment = Ints(rp.Equipped), Tiers = (int[])rp.Tiers.Clone(),
					TreeRevision = 2, UltimateFacet = rp.UltimateFacet, Ultimate = (int)rp.Ultimate,
					Kit = RunReportBuild.KitOf(rp) };
			}
		}

		/// <summary>
		/// Converts each element with Convert.ToInt32 so enum slots are stored as plain ints.
		/// </summary>
		static int[] Ints<T>(T[] values) where T : struct
		{
			var result = new int[values.Length];
			for (int i = 0; i < values.Length; i++) result[i] = Convert.ToInt32(values[i]);
			return result;
		}

		// Overlapping statuses each count; this is not a partition.
		void CaptureStatuses()
		{
			// Called once per sampled tick; each active status adds one tick's duration to its
			// owner, and dead enemies drop their owner entries.
			int now = _world.Tick;
			foreach (var e in _world.Enemies)
			{
				if (!e.Alive)
				{
					foreach (StatusKind kind in Enum.GetValues(typeof(StatusKind)))
						_statusOwners.Remove((e.Id, kind));
					continue;
				}
				// Yields the 1-based index of the only active burn slot, -1 when several are
				// active, and 0 when none are; e.g. only slot 2 active gives 3 as the fallback
				// owner, while two active slots give -1, which is clamped to owner 0.
				int unique = 0;
				for (int i = 0; i < e.BurnTicksLeft.Length; i++)
					if (e.BurnTicksLeft[i] > 0) unique = unique == 0 ? i + 1 : -1;
				AddObservedStatus(e, StatusKind.Burn, unique != 0, Math.Max(0, unique));
				// Chill, freeze, marked and stun pass no fallback, so without a recorded applier
				// they count for player 0.
				AddObservedStatus(e, StatusKind.Chill, e.IsChilled(now));
				AddObservedStatus(e, StatusKind.Shocked, e.IsShocked(now),
					e.ShockOwnerId);
				AddObservedStatus(e, StatusKind.Volatile, e.IsVolatile(now),
					e.VolatileOwnerId);
				AddObservedStatus(e, StatusKind.Blind, e.IsBlind(now), e.BlindOwnerId);
				AddObservedStatus(e, StatusKind.Freeze, e.IsFrozen(now));
				AddObservedStatus(e, StatusKind.Brittle, e.IsBrittle(now),
					e.BrittleOwnerId);
				AddObservedStatus(e, StatusKind.Marked, e.IsMarked(now));
				AddObservedStatus(e, StatusKind.Stun, e.Stunned(now));
			}
		}

		/// <summary>
		/// An inactive status also forgets its recorded owner, so a later reapplication with no
		/// StatusApplied event falls back to the enemy's own owner field.
		/// </summary>
		void AddObservedStatus(EnemyState enemy, StatusKind status, bool active,
			int fallbackOwner = 0)
		{
			var key = (enemy.Id, status);
			if (!active) { _statusOwners.Remove(key); return; }
			int owner = _statusOwners.TryGetValue(key, out int foundOwner)
				? foundOwner : fallbackOwner;
			AddStatus(status, true, owner);
		}

		void AddStatus(StatusKind kind, bool active, int owner)
		{
			// Three consecutive active samples add 3 × TickSeconds to that player's slot for this
			// kind.
			if (active) Player(Math.Max(0, owner)).StatusSeconds[(int)kind] +=
				(float)Tuning.TickSeconds;
		}

		/// <summary>
		/// Copies the tally's damage and kills into the rows and rebuilds each row's sources from
		/// its breakdown. It returns deep copies sorted by player id, so saved checkpoints do not
		/// change when rows are updated later.
		/// </summary>
		RunReportPlayer[] Players()
		{
			foreach (var line in _tally.Lines)
			{
				var p = Player(line.PlayerId);
				p.Damage = line.Damage; p.Kills = line.Kills;
				var sources = new List<RunReportSource>();
				foreach (var part in line.Breakdown)
				{
					// Section 0 direct, 1 reacted, 2 status; reaction discriminates section 1.
					if (part.Section == DamageSection.Skills)
					{
						// Skills parts are split back out: unreacted damage becomes section 0, and
						// each reaction's share becomes section 1 with its reaction index.
						Source(sources, part, 0, part.Direct, 0);
						for (int i = 1; i < part.ByReaction.Length; i++)
							Source(sources, part, 1, part.ByReaction[i], i);
					}
					else Source(sources, part,
						part.Section == DamageSection.Statuses || part.IsStatus ? 2
						: part.Reaction != ReactedState.None ? 1 : 0,
						part.Amount, (int)part.Reaction);
				}
				p.Sources = sources.ToArray();
			}
			// Deterministic regardless of damage order or equal-damage hash layout.
			var list = new List<RunReportPlayer>(_players.Values);
			list.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
			var result = new RunReportPlayer[list.Count];
			for (int i = 0; i < result.Length; i++) result[i] = Copy(list[i]);
			return result;
		}

		static void Source(List<RunReportSource> sources, RunTally.Part part,
			int section, float amount, int reaction)
		{
			if (amount <= 0f) return; // zero-damage scaffolding never becomes a source.
			var element = part.Element;
			// Skill parts are stored as None; the element shown comes from the ability catalog
			// when the ability is known.
			if (element == Element.None && part.Ability != AbilityId.None
				&& AbilityCatalog.TryGet(part.Ability, out var def)) element = def.Element;
			sources.Add(new RunReportSource { Section = section,
				Ability = (int)part.Ability, Element = (int)element, Reaction = reaction,
				Spread = part.Spread, Amount = amount });
		}

		/// <summary>
		/// Replaces the last checkpoint when it is for the same floor and room, so each consecutive
		/// stay in a room keeps only its latest snapshot.
		/// </summary>
		void SaveCheckpoint(int floor, int room, int tick, bool cleared)
		{
			var snap = new RunReportCheckpoint { Floor = floor, Room = room, Tick = tick,
				Cleared = cleared, Players = Players() };
			if (_checkpoints.Count > 0 && _checkpoints[_checkpoints.Count - 1].Floor == floor
				&& _checkpoints[_checkpoints.Count - 1].Room == room)
				_checkpoints[_checkpoints.Count - 1] = snap;
			else _checkpoints.Add(snap);
		}

		/// <summary>
		/// Outcome is "In progress" before the run ends, "Defeat" if every player is dead, and
		/// "Abandoned" otherwise. Complete is true only when recording began at or before the run's
		/// StartTick.
		/// </summary>
		RunReport BuildReport()
		{
			var run = _world.Run;
			if (run.Over && _endedUtc.Length == 0)
				_endedUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
			return new RunReport { RunId = _id, Version = _version,
				Outcome = !run.Over ? "In progress" : AllPlayersDead() ? "Defeat" : "Abandoned",
				EndedUtc = _endedUtc, Seed = run.RunSeed, StartTick = run.StartTick,
				EndTick = run.Over ? run.EndTick : _world.Tick, CoverageStartTick = _coverage,
				Complete = _coverage <= run.StartTick, Floor = run.Floor, Room = run.Room,
				ClearedFloor = _clearedFloor, ClearedRoom = _clearedRoom, PartySize = run.Players.Count,
				Players = Players(), Checkpoints = _checkpoints.ToArray() };
		}

		/// <summary>
		/// Copies the frozen report once the run is over; before that it builds a new report from
		/// the current state.
		/// </summary>
		public RunReport Snapshot() => Copy(_frozen ?? BuildReport());

		/// <summary>
		/// Deep copies the report and every checkpoint, so callers never share arrays with the
		/// recorder's state.
		/// </summary>
		internal static RunReport Copy(RunReport report)
		{
			var result = new RunReport { Schema = report.Schema, RunId = report.RunId, Version = report.Version,
				Outcome = report.Outcome, EndedUtc = report.EndedUtc, Seed = report.Seed, StartTick = report.StartTick,
				EndTick = report.EndTick, CoverageStartTick = report.CoverageStartTick, Complete = report.Complete,
				RankedEligible = report.RankedEligible, Floor = report.Floor, Room = report.Room,
				ClearedFloor = report.ClearedFloor, ClearedRoom = report.ClearedRoom, PartySize = report.PartySize,
				Players = Copy(report.Players), Checkpoints = new RunReportCheckpoint[report.Checkpoints.Length] };
			for (int i = 0; i < result.Checkpoints.Length; i++)
			{
				var cp = report.Checkpoints[i];
				result.Checkpoints[i] = new RunReportCheckpoint { Floor = cp.Floor, Room = cp.Room, Tick = cp.Tick,
					Cleared = cp.Cleared, Players = Copy(cp.Players) };
			}
			return result;
		}

		static RunReportPlayer[] Copy(RunReportPlayer[] players)
		{
			var result = new RunReportPlayer[players.Length];
			for (int i = 0; i < result.Length; i++) result[i] = Copy(players[i]);
			return result;
		}

		/// <summary>
		/// A null Kit becomes an empty array; every other build array and StatusSeconds is cloned.
		/// </summary>
		static RunReportPlayer Copy(RunReportPlayer p)
		{
			var b = p.Build;
			var sources = new RunReportSource[p.Sources.Length];
			for (int i = 0; i < sources.Length; i++)
			{
				var s = p.Sources[i];
				sources[i] = new RunReportSource { Section = s.Section, Ability = s.Ability,
					Element = s.Element, Reaction = s.Reaction, Spread = s.Spread, Amount = s.Amount };
			}
			return new RunReportPlayer { PlayerId = p.PlayerId, Name = p.Name, Class = p.Class, Level = p.Level,
				Damage = p.Damage, DamageTaken = p.DamageTaken, Kills = p.Kills, Revives = p.Revives, Sources = sources,
				StatusSeconds = (float[])p.StatusSeconds.Clone(),
				Build = new RunReportBuild { Abilities = (int[])b.Abilities.Clone(), LearnedNodes = (int[])b.LearnedNodes.Clone(),
					Equipment = (int[])b.Equipment.Clone(), Tiers = (int[])b.Tiers.Clone(), FacetNodes = (int[])b.FacetNodes.Clone(),
					UltimateFacet = b.UltimateFacet, Ultimate = b.Ultimate, TreeRevision = b.TreeRevision, Kit = (int[])(b.Kit ?? Array.Empty<int>()).Clone() } };
		}
	}
}
