/*
 * Keeps pooled, inactive enemy bodies under a disabled root so a spawn can reuse a prebuilt
 * instance instead of instantiating on the spot. Callers raise a per-prefab Target through
 * PrepareAt when a spawn is announced. They call WarmForWorld each frame, which refreshes a
 * Planned count from the wave director or the cleared room's offers and then builds at most one
 * body, pacing confirmed work before its due time and planned work across the remaining window.
 * Take hands out a body and lowers Target; BeginRoom drops reservations but keeps built bodies,
 * while Clear destroys them. Ready bodies never exceed 64, because each build first asks
 * MakeSpace.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Prepared enemy bodies awaiting their confirmed spawn order.</summary>
    public sealed class EnemySpawnReserve
    {
        /// <summary>
        /// One pool per distinct prefab, and several kinds may share it. Target counts announced
        /// spawns not yet taken, Planned counts foreseen ones, Candidate is scratch for
        /// ApplyCounts, and DueAt is the earliest time the confirmed shortfall must be ready, or
        /// infinity when nothing is owed.
        /// </summary>
        private sealed class Bucket
        {
            public EnemyView Prefab;
            public int Target;
            public int Planned, Candidate;
            public readonly Stack<EnemyView> Ready = new Stack<EnemyView>();
            public double DueAt = double.PositiveInfinity;
        }

        /// <summary>
        /// List order drives the round-robin _cursor; _byPrefab serves Take, and _byKind serves
        /// PrepareAt and PreparedCount.
        /// </summary>
        private readonly List<Bucket> _buckets = new List<Bucket>();
        private readonly Dictionary<EnemyView, Bucket> _byPrefab = new Dictionary<EnemyView, Bucket>();
        private readonly Dictionary<EnemyKind, Bucket> _byKind = new Dictionary<EnemyKind, Bucket>();
        /// <summary>
        /// Scratch map passed to WaveDirector.PreparationCounts and summed into buckets by
        /// ApplyCounts.
        /// </summary>
        private readonly Dictionary<EnemyKind, int> _counts = new Dictionary<EnemyKind, int>();
        private readonly Transform _root;
        private readonly Action<int> _prepared;
        /// <summary>
        /// _planTick, together with _planWorld and _planDirector, limits UpdatePlan to one run per
        /// tick; _readyCount totals all stacks for the 64 cap.
        /// </summary>
        private int _cursor, _planTick = -1, _readyCount;
        private SimWorld _planWorld;
        private WaveDirector _planDirector;
        /// <summary>
        /// Identify the cleared room whose next-room roster is already planned, so that roster is
        /// computed once per room.
        /// </summary>
        private RunState _clearedRun;
        private int _clearedRoom, _clearedFloor;
        /// <summary>
        /// Pacing key for WarmEarly: a change in world, director, wave or cleared phase restarts
        /// its schedule.
        /// </summary>
        private SimWorld _paceWorld;
        private WaveDirector _paceDirector;
        private int _paceWave;
        private bool _paceCleared;
        /// <summary>
        /// _waveWindow is the seconds left for planned work as estimated by UpdatePlan;
        /// _nextEarlyAt and _nextConfirmedAt are the earliest times the next planned or confirmed
        /// body may be built.
        /// </summary>
        private double _nextEarlyAt, _clearedReadyAt, _waveWindow, _nextConfirmedAt;
        /// <summary>
        /// Incremented for each body built, so observers can detect new preparations by comparing
        /// versions.
        /// </summary>
        internal int PreparationVersion { get; private set; }
        internal double NextPreparationAt { get; private set; }

        public EnemySpawnReserve(EnemyPrefabs table, Transform root)
        {
            _root = root;
            _root.gameObject.SetActive(false);
            foreach (var entry in table.Entries)
            {
                // These kinds get no bucket entry, so PrepareAt ignores them.
                if (entry.Prefab == null || entry.Kind.IsBoss() || entry.Kind == EnemyKind.Anvil || entry.Kind == EnemyKind.Tome) continue;
                if (!_byPrefab.TryGetValue(entry.Prefab, out var bucket))
                {
                    bucket = new Bucket { Prefab = entry.Prefab };
                    _buckets.Add(bucket);
                    _byPrefab.Add(entry.Prefab, bucket);
                }
                // A later entry for the same kind overwrites the earlier mapping.
                _byKind[entry.Kind] = bucket;
            }
        }

        public EnemySpawnReserve(EnemyPrefabs table, Transform root, Action<int> prepared) : this(table, root)
        {
            _prepared = prepared;
        }

        internal int PreparedCount(EnemyKind kind) => _byKind.TryGetValue(kind, out var bucket) ? bucket.Ready.Count : 0;

        /// <summary>The arrival frame already exists; convert it into real work before its finite finish.</summary>
        public void Prepare(EnemyKind kind) => PrepareAt(kind, Time.realtimeSinceStartupAsDouble);

        public void PrepareAt(EnemyKind kind, double now)
        {
            if (!_byKind.TryGetValue(kind, out var bucket)) return;
            // Each announcement owes one more body, capped at 32 per bucket.
            bucket.Target = Mathf.Min(32, bucket.Target + 1);
            // Due 0.2 s before the warning ends: with a 1 s warning at now = 10, the body is due
            // at 10.8. An existing earlier due time is kept.
            if (bucket.Target > bucket.Ready.Count)
                bucket.DueAt = Math.Min(bucket.DueAt, now + (double)Tuning.SpawnWarningSeconds - 0.2);
        }

        public void Clear()
        {
            // Resets reservations and pacing first, then destroys the built bodies that BeginRoom
            // alone would keep.
            BeginRoom();
            foreach (var bucket in _buckets)
            {
                bucket.Target = 0;
                while (bucket.Ready.Count > 0)
                {
                    var instance = bucket.Ready.Pop();
                    // Instances already destroyed by Unity compare equal to null and are simply
                    // dropped.
                    if (instance != null) DestroyInstance(instance);
                }
            }
            _readyCount = 0;
        }

        private static void DestroyInstance(EnemyView instance)
        {
            // Destroy is deferred and meant for play mode; the editor needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(instance.gameObject);
            else UnityEngine.Object.DestroyImmediate(instance.gameObject);
        }

        /// <summary>Room-local reservations vanish; a same-prefab body already built remains reusable.</summary>
        public void BeginRoom()
        {
            // Ready stacks are left intact, so the next room can reuse bodies of the same prefab.
            foreach (var bucket in _buckets) { bucket.Target = bucket.Planned = bucket.Candidate = 0; bucket.DueAt = double.PositiveInfinity; }
            _planWorld = null; _planDirector = null; _planTick = -1; _clearedRun = null;
            _paceWorld = null; _paceDirector = null; _nextEarlyAt = 0; _nextConfirmedAt = 0; NextPreparationAt = 0;
        }

        /// <summary>
        /// With no world, UpdatePlan and WarmEarly do nothing, and confirmed work is built without
        /// waiting for its pace time.
        /// </summary>
        public void WarmOne() => WarmForWorld(null);

        public void WarmForWorld(SimWorld world) => WarmForWorld(world, Time.realtimeSinceStartupAsDouble);

        public void WarmForWorld(SimWorld world, double now)
        {
            UpdatePlan(world);
            // A confirmed finite spawn may interrupt the page before its already scheduled work.
            int missing = 0;
            double due = double.PositiveInfinity;
            foreach (var bucket in _buckets)
                if (bucket.Target > bucket.Ready.Count) { missing += bucket.Target - bucket.Ready.Count; due = Math.Min(due, bucket.DueAt); }
            // Spreads the confirmed shortfall evenly up to the earliest due time: 3 missing bodies
            // due in 0.9 s gives one build every 0.3 s. An overdue deadline gives step 0 and a
            // build on every call.
            double step = missing > 0 ? Math.Max(0, due - now) / missing : 0;
            if (missing == 0) _nextConfirmedAt = now;
            else if (world != null && (_nextConfirmedAt = Math.Min(_nextConfirmedAt, now + step)) - now > 1e-6) return;
            // Round-robin from _cursor so no bucket starves; the first bucket short of its Target
            // is served and the call ends.
            for (int n = 0; n < _buckets.Count; n++)
            {
                var bucket = _buckets[_cursor];
                _cursor = (_cursor + 1) % _buckets.Count;
                if (bucket.Ready.Count >= bucket.Target || bucket.Prefab == null) continue;
                // A scarce favourite may spawn and die before its asset has ever become an actor.
                if (MakeSpace(true)) { Construct(bucket); _nextConfirmedAt = now + step; NextPreparationAt = _nextConfirmedAt; if (bucket.Target <= bucket.Ready.Count) bucket.DueAt = double.PositiveInfinity; }
                // Returns even when MakeSpace refused, leaving the shortfall for a later call
                // instead of falling through to planned work.
                return;
            }
            // Planned preparation runs only once every confirmed Target is met.
            WarmEarly(world, now);
        }

        private void Construct(Bucket bucket)
        {
            using var timing = FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.EnemyPreparation);
            var instance = UnityEngine.Object.Instantiate(bucket.Prefab, _root, false);
            // Kept inactive in its own right, so leaving the inactive root does not wake it before
            // Take positions it.
            instance.gameObject.SetActive(false);
            bucket.Ready.Push(instance);
            _readyCount++;
            PreparationVersion++;
            _prepared?.Invoke(_readyCount);
        }

        // Most credible foreseeable units are ready, then false wakes are trimmed; memory stays capped.
        private void WarmEarly(SimWorld world, double now)
        {
            var d = world?.Director;
            if (world == null || (world.Run?.Over ?? false)) return;
            bool cleared = world.Run != null && world.Run.Phase == RoomPhase.Cleared;
            // Outside the cleared phase, work waits for a quiet, non-boss wave with no effects,
            // hazards or live enemy wind-ups.
            if (!cleared && (d == null || d.IsBoss || d.Cleared || world.Effects.Count != 0 || world.Hazards.Count != 0)) return;
            if (!cleared)
                foreach (var enemy in world.Enemies)
                    if (enemy.Alive && enemy.WindingUp) return;
            int lead = d?.Wave ?? -1;
            if (_paceWorld != world || _paceDirector != d || _paceWave != lead || _paceCleared != cleared)
            { _paceWorld = world; _paceDirector = d; _paceWave = lead; _paceCleared = cleared; _nextEarlyAt = now; _clearedReadyAt = now + (double)Tuning.VoteCountdownSeconds - .5; }
            int plannedTotal = 0;
            // Only the planned surplus over bodies already built counts as outstanding.
            foreach (var bucket in _buckets) plannedTotal += Mathf.Max(0, bucket.Planned - bucket.Ready.Count);
            if (plannedTotal == 0) return;
            double window = _waveWindow;
            if (cleared)
            {
                window = _clearedReadyAt - now;
                // An active door countdown can shorten the budget; its remaining ticks are divided
                // by 30.0, and half a second is held back.
                if (world.Run.DoorCountdownEndTick > 0) window = Math.Min(window, (world.Run.DoorCountdownEndTick - world.Tick) / 30.0 - .5);
            }
            // Spreads outstanding work over the window with a divisor capped at 64: 4 s for 8
            // bodies builds one every 0.5 s, while 100 bodies in 4 s get steps of 0.0625 s.
            double step = Math.Max(0, window) / Mathf.Min(64, plannedTotal);
            _nextEarlyAt = Math.Min(_nextEarlyAt, now + step);
            if (now + 1e-6 < _nextEarlyAt) return;
            for (int n = 0; n < _buckets.Count; n++)
            {
                var bucket = _buckets[_cursor];
                _cursor = (_cursor + 1) % _buckets.Count;
                // Fills only up to Planned, and MakeSpace(false) never evicts bodies still wanted
                // by Target or Planned.
                if (bucket.Ready.Count >= bucket.Planned || bucket.Prefab == null) continue;
                if (MakeSpace(false)) { Construct(bucket); _nextEarlyAt = now + step; NextPreparationAt = _nextEarlyAt; }
                return;
            }
        }

        // The first future order is cached; ordinary frames between orders walk only its bounded spans.
        private void UpdatePlan(SimWorld world)
        {
            if (world == null) return;
            var d = world.Director;
            if (_planWorld == world && _planDirector == d && _planTick == world.Tick) return;
            _planWorld = world; _planDirector = d; _planTick = world.Tick;
            var clearedRun = world.Run;
            if (clearedRun != null && clearedRun.Phase == RoomPhase.Cleared && clearedRun.Generated
                && clearedRun.Practice == null && !clearedRun.Over)
            { // The next room provably has this exact roster from the moment its generated offer is known.
                // The roster depends only on run, room and floor, so it is rebuilt only when one
                // of them changes.
                if (_clearedRun == clearedRun && _clearedRoom == clearedRun.Room && _clearedFloor == clearedRun.Floor) return;
                _clearedRun = clearedRun; _clearedRoom = clearedRun.Room; _clearedFloor = clearedRun.Floor;
                foreach (var b in _buckets) b.Planned = 0;
                int room = clearedRun.Room + 1, floor = clearedRun.Floor;
                // A room number past 6 rolls over to room 1 of the next floor.
                if (room > 6) { room = 1; floor++; }
                foreach (var option in clearedRun.Offer)
                {
                    // Rest options spawn no enemies.
                    if (option.Reward == RoomReward.Rest) continue;
                    new WaveDirector(room, Array.Empty<Vec2>(), WaveDirector.RosterRandom(clearedRun.RunSeed, floor, room), floor,
                        option, false, 0).PreparationCounts(_counts, 0);
                    // Merging by maximum makes Planned cover whichever option is chosen: an option
                    // needing 3 bodies of a prefab and another needing 5 plan 5.
                    ApplyCounts(true);
                }
                return;
            }
            _clearedRun = null;
            foreach (var b in _buckets) b.Planned = 0;
            // Nothing is planned without a director, in boss rooms, or once the director reports
            // cleared.
            if (d == null || d.IsBoss || d.Cleared) return;
            // A finite summon is unknowable until actually cast on this room clock.
            d.PreparationCounts(_counts, Mathf.Min(d.Wave + 1, d.WaveCount - 1));
            ApplyCounts(false);
            double elapsed = (world.Tick - d.WaveStartTick) / 30.0;
            // Before the first wave, the window runs to the end of the spawn delay plus warning,
            // less the time already spent and a 0.2 s margin.
            if (d.Wave < 0) { _waveWindow = (double)(Tuning.RoomSpawnDelaySeconds + Tuning.SpawnWarningSeconds) - elapsed - .2; return; }
            _waveWindow = (double)Tuning.WaveTimeout - elapsed; d.PreparationValue(world, out int value, out int need);
            // When value exceeds need, a projection from elapsed time also caps the window:
            // elapsed 10 s, value 100, need 60 and a fraction of 0.5 give 10 * 10 / 40 = 2.5 s,
            // and one second is then held back.
            double rate = value - need; if (rate > 0) _waveWindow = Math.Min(_waveWindow, elapsed * Math.Max(0, need - (double)Tuning.NextWaveFraction * value) / rate); _waveWindow -= 1;
        }

        private void ApplyCounts(bool maximum)
        {
            // Kinds without a bucket are ignored, and kinds sharing a prefab add up.
            foreach (var bucket in _buckets) bucket.Candidate = 0;
            foreach (var pair in _counts)
                if (_byKind.TryGetValue(pair.Key, out var bucket)) bucket.Candidate += pair.Value;
            foreach (var bucket in _buckets)
                bucket.Planned = maximum ? Mathf.Max(bucket.Planned, bucket.Candidate) : bucket.Candidate;
        }

        private bool MakeSpace(bool confirmed)
        {
            // Below 64 bodies there is room; at the cap, one surplus body is destroyed instead.
            if (_readyCount < 64) return true;
            foreach (var bucket in _buckets)
            {
                // Confirmed work may evict bodies kept only for Planned; early work protects both
                // Target and Planned.
                int floor = confirmed ? bucket.Target : Mathf.Max(bucket.Target, bucket.Planned);
                if (bucket.Ready.Count <= floor) continue;
                var instance = bucket.Ready.Pop(); _readyCount--;
                if (instance != null) DestroyInstance(instance);
                return true;
            }
            // With no surplus body to evict, nothing is built this time.
            return false;
        }

        public EnemyView Take(EnemyView prefab, Vector3 at)
        {
            EnemyView instance = null;
            if (_byPrefab.TryGetValue(prefab, out var bucket))
            {
                // One actual or queued body never entitles the spawn to four installed bodies.
                bucket.Target = Mathf.Max(0, bucket.Target - 1);
                // Entries destroyed elsewhere are discarded until a live one is found, and each
                // pop still lowers _readyCount.
                while (bucket.Ready.Count > 0 && instance == null) { instance = bucket.Ready.Pop(); _readyCount--; }
                // DueAt is cleared once the remaining Target is covered, so it no longer speeds up
                // later work.
                if (bucket.Target <= bucket.Ready.Count) bucket.DueAt = double.PositiveInfinity;
            }
            if (instance == null)
            {
                // On a pool miss, including a prefab with no bucket, the body is instantiated
                // directly at the spawn point and measured as a cold spawn.
                using var timing = FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.EnemyColdSpawn);
                return UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
            // Detaching from the inactive root is needed before activation, or the body would stay
            // hidden in the hierarchy.
            instance.transform.SetParent(null, false);
            instance.transform.SetPositionAndRotation(at, Quaternion.identity);
            instance.gameObject.SetActive(true);
            return instance;
        }
    }
}
