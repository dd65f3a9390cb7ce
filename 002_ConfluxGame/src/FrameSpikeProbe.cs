/*
 * Records one row of per-frame diagnostics into an 8192-row ring buffer and writes the rows as CSV
 * files when a run ends. LateUpdate snapshots the simulation world, wave director and authority
 * network into _previous. The next frame's Update completes that row with profiler counter values,
 * stopwatch durations gathered through Measure scopes, wall time and GC counts, and RecordFrame
 * stores it. In rolling mode, started by BeginRolling, Measure feeds the static _rolling instance
 * and two HitchWindow trackers keep the frames around the worst slow frame and the worst authority
 * state gap, which Finish exports with the ring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Conflux.Net;
using Conflux.Sim;

using UnityEngine;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine.Rendering.Universal;

namespace Conflux.Game
{
    /// <summary>
    /// An order this low makes this Update run before scripts with a higher execution order, so the
    /// probe closes the previous frame's row and clears the stopwatch slots before those scripts
    /// add Measure time for the new frame.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class FrameSpikeProbe : MonoBehaviour
    {
        /// <summary>
        /// Each value is an index into both Names and _frameTimes, so Simulation = 4 uses slot 4,
        /// which is also the "Conflux.SimTick" counter; a new member must equal its name's position
        /// in Names.
        /// </summary>
        public enum Timing { Simulation = 4, Runner = 5, View = 6, EnemyPreparation = 23, Network = 24, RoomBuild = 27, EnemyColdSpawn = 28, Audio = 29 }
        /// <summary>
        /// Adds the stopwatch ticks between construction and Dispose to the owner's slot for the
        /// current frame; a default scope has no owner, so disposing it does nothing, and that is
        /// what Measure returns when no rolling probe exists.
        /// </summary>
        public readonly struct TimingScope : IDisposable
        {
            readonly FrameSpikeProbe _owner;
            readonly int _index;
            readonly long _start;
            internal TimingScope(FrameSpikeProbe owner, Timing timing)
            { _owner = owner; _index = (int)timing; _start = Stopwatch.GetTimestamp(); }
            public void Dispose() { if (_owner != null) _owner._frameTimes[_index] += Stopwatch.GetTimestamp() - _start; }
        }
        /// <summary>
        /// Filled on first use by TypeTiming with one marker per SimEventType value.
        /// </summary>
        static ProfilerMarker[] _typeMarkers;
        public static readonly ProfilerMarker DashVisual = new ProfilerMarker("Conflux.DashVisual");
        public static readonly ProfilerMarker Simulation = new ProfilerMarker("Conflux.SimTick");
        public static readonly ProfilerMarker Runner = new ProfilerMarker("Conflux.Runner");
        public static readonly ProfilerMarker View = new ProfilerMarker("Conflux.WorldView");
        public static readonly ProfilerMarker Snapshot = new ProfilerMarker("Conflux.SnapshotMeasure");
        public static readonly ProfilerMarker Hit = new ProfilerMarker("Conflux.HitEvent");
        public static readonly ProfilerMarker Spawn = new ProfilerMarker("Conflux.SpawnEvent");
        public static readonly ProfilerMarker Death = new ProfilerMarker("Conflux.DeathEvent");
        public static readonly ProfilerMarker Fx = new ProfilerMarker("Conflux.FxEvent");
        public static readonly ProfilerMarker Attack = new ProfilerMarker("Conflux.AttackEvent");
        public static readonly ProfilerMarker Other = new ProfilerMarker("Conflux.OtherEvent");
        public static readonly ProfilerMarker Overlaps = new ProfilerMarker("Conflux.Overlaps");
        public static readonly ProfilerMarker Hazards = new ProfilerMarker("Conflux.Hazards");
        public static readonly ProfilerMarker Players = new ProfilerMarker("Conflux.Players");
        public static readonly ProfilerMarker Chains = new ProfilerMarker("Conflux.ChainEvent");
        public static readonly ProfilerMarker Reactions = new ProfilerMarker("Conflux.ReactionEvent");
        public static readonly ProfilerMarker EnemyPreparation = new ProfilerMarker("Conflux.EnemyPreparation");
        public static readonly ProfilerMarker EnemyColdSpawn = new ProfilerMarker("Conflux.EnemyColdSpawn");
        public static readonly ProfilerMarker AudioUpdate = new ProfilerMarker("Conflux.AudioUpdate");
        public static readonly ProfilerMarker AuthorityNetwork = new ProfilerMarker("Conflux.AuthorityNetwork");
        public static readonly ProfilerMarker RoomBuild = new ProfilerMarker("Conflux.RoomBuild");

        /// <summary>
        /// Maps event types onto the shared per-category markers, several types per marker; any
        /// type not listed falls to Other.
        /// </summary>
        public static ProfilerMarker EventTiming(SimEventType type)
        {
            switch (type)
            {
                case SimEventType.EnemyHit: return Hit;
                case SimEventType.EnemySpawned: return Spawn;
                case SimEventType.EnemyDied: return Death;
                case SimEventType.EffectSpawned:
                case SimEventType.RoomCleared: return Fx;
                case SimEventType.ArcStruck:
                case SimEventType.ShockSpread:
                case SimEventType.EnemyExploded: return Chains;
                case SimEventType.EffigySummoned:
                case SimEventType.EffigyEnded:
                case SimEventType.Reaction: return Reactions;
                case SimEventType.TelegraphStarted:
                case SimEventType.EnemyAttacked: return Attack;
                default: return Other;
            }
        }
        /// <summary>
        /// Builds the table on first call, sized to the largest enum value plus one so every value
        /// indexes directly even when values skip numbers; values 0, 1 and 5 would give length 6
        /// with slots 2 to 4 unused. Each marker is named "Conflux.Event." plus the value's name.
        /// </summary>
        public static ProfilerMarker TypeTiming(SimEventType type)
        {
            if (_typeMarkers == null)
            {
                var values = (SimEventType[])Enum.GetValues(typeof(SimEventType));
                int length = 0;
                foreach (var value in values) length = Math.Max(length, (int)value + 1);
                _typeMarkers = new ProfilerMarker[length];
                foreach (var value in values) _typeMarkers[(int)value] = new ProfilerMarker("Conflux.Event." + value);
            }
            return _typeMarkers[(int)type];
        }

        // Capture = 240 frames before + hitch + 60 after.
        sealed class HitchWindow
        {
            const int Before = 240, After = 60;
            readonly Row[] _saved = new Row[Before + After + 1];
            /// <summary>
            /// Absolute index of the pending peak row, or -1 when no peak is waiting for its
            /// trailing rows.
            /// </summary>
            int _trigger = -1;
            /// <summary>
            /// Highest severity so far; it starts at zero and is never lowered, so a zero severity
            /// never triggers, and a later window replaces the saved one only when it is worse.
            /// </summary>
            double _peak;
            int _count;
            public void Observe(double severity, int written, Row[] rows)
            {
                // written - 1 is the index of the row RecordFrame has just stored.
                if (severity > _peak) { _peak = severity; _trigger = written - 1; }
                // Saves once After more rows exist past the trigger: with a trigger at 1000 the
                // save happens when written reaches 1061, copying rows 760 through 1060, which is
                // 301 rows and exactly fills _saved.
                if (_trigger >= 0 && written > _trigger + After) Save(written, rows);
            }
            void Save(int written, Row[] rows)
            {
                // The window is clipped at row 0 when the peak came within Before rows of the
                // start, and at written when Export saves early. Reading rows modulo rows.Length
                // works because the window spans at most 301 rows, far fewer than the ring holds.
                int start = Math.Max(0, _trigger - Before), end = Math.Min(written, _trigger + After + 1);
                _count = end - start;
                for (int i = 0; i < _count; i++) _saved[i] = rows[(start + i) % rows.Length];
                // Clearing the trigger stops Observe from saving again until a higher peak
                // appears.
                _trigger = -1;
            }
            public void Export(string path, int written, Row[] rows)
            {
                // A peak that still lacks its After rows at export time is saved with whatever
                // trailing rows exist.
                if (_trigger >= 0) Save(written, rows);
                if (_count > 0) WriteFrames(path, _saved, 0, _count);
            }
        }

        /// <summary>
        /// One frame of data. Durations are in nanoseconds and hold -1 when their profiler counter
        /// is unavailable or has no sample yet; the gen fields are cumulative collection counts,
        /// not per-frame deltas.
        /// </summary>
        struct Row
        {
            public int frame, tick, enemies, effects, hazards, events, gen0, gen1, gen2, dashes;
            public double seconds, frameMs, wallMs;
            public int floor, room, stateSequence, recovery, guestReady;
            public int wave, waveCount, waveStartTick, spawnWarnings, enemySpawns;
            public double presentationTick, stateAgeMs;
            public long utcMs, corrections, replacedStates, roomBuild;
            public long main, render, gpu, playerLoop, simulation, runner, view, snapshot, gc;
            public long present, target, alloc, hit, spawn, death, fx, attack, other, overlap;
            public long hazardsTime, players, chains, reactions, enemyPreparation, authorityNetwork;
            public long incrementalGc, dashVisual, enemyColdSpawn, audioUpdate;
        }

        /// <summary>
        /// Ring size; once more frames are written, the oldest rows are overwritten and only the
        /// last 8192 reach frame-spikes.csv.
        /// </summary>
        const int Capacity = 8192;
        /// <summary>
        /// Profiler counter names matched against the available recorder handles; each position is
        /// the counter index used by Value and, for the stopwatch-timed entries, by Timing.
        /// </summary>
        static readonly string[] Names =
        {
            "Main Thread", "Render Thread", "GPU Frame Time", "PlayerLoop",
            "Conflux.SimTick", "Conflux.Runner", "Conflux.WorldView",
            "Conflux.SnapshotMeasure", "GC.Collect", "Gfx.WaitForPresentOnGfxThread",
            "WaitForTargetFPS", "GC Allocated In Frame", "Conflux.HitEvent",
            "Conflux.SpawnEvent", "Conflux.DeathEvent", "Conflux.FxEvent",
            "Conflux.AttackEvent", "Conflux.OtherEvent", "Conflux.Overlaps", "Conflux.Hazards",
            "Conflux.Players", "Conflux.ChainEvent", "Conflux.ReactionEvent", "Conflux.EnemyPreparation",
            "Conflux.AuthorityNetwork", "GC.CollectIncremental", "Conflux.DashVisual", "Conflux.RoomBuild",
            "Conflux.EnemyColdSpawn", "Conflux.AudioUpdate"
        };
        readonly Row[] _rows = new Row[Capacity];
        readonly ProfilerRecorder[] _counters = new ProfilerRecorder[Names.Length];
        /// <summary>
        /// Stopwatch ticks per slot, added by TimingScope during a frame and cleared on every
        /// Update.
        /// </summary>
        readonly long[] _frameTimes = new long[Names.Length];
        SimRunner _runner;
        int _written;
        Row _previous;
        /// <summary>
        /// Stopwatch timestamp of the previous Update; zero until the first Update runs.
        /// </summary>
        long _lastFrameStart;
        bool _closed;
        HitchWindow _slowFrame, _stateGap;
        internal bool HasFrames => _written > 0;
        /// <summary>
        /// The one probe that Measure feeds; set by BeginRolling and cleared by Finish or OnDestroy
        /// of that same instance.
        /// </summary>
        static FrameSpikeProbe _rolling;

        public static TimingScope Measure(Timing timing)
            => _rolling != null ? new TimingScope(_rolling, timing) : default;
        /// <summary>
        /// Adds the probe to the given object with hitch watching on and makes it the target of
        /// Measure, replacing any earlier rolling probe.
        /// </summary>
        internal static FrameSpikeProbe BeginRolling(GameObject owner)
        {
            var probe = owner.AddComponent<FrameSpikeProbe>();
            probe.Initialize(watchForHitches: true); _rolling = probe; return probe;
        }
        void Initialize(bool watchForHitches)
        {
            // The hitch windows exist only in rolling mode, and their presence is also what
            // switches Duration to stopwatch timing.
            if (watchForHitches) { _slowFrame = new(); _stateGap = new(); }
            var available = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(available);
            // Recorders are created only for names found among the available handles; a missing
            // name leaves a default recorder whose Valid is false, which Value reports as -1.
            for (int i = 0; i < Names.Length; i++)
                foreach (var handle in available)
                    if (ProfilerRecorderHandle.GetDescription(handle).Name == Names[i])
                    {
                        // Sum every sample of this counter within the frame.
                        _counters[i] = new ProfilerRecorder(handle,
                            1, // capacity: one value per recorded frame
                            ProfilerRecorderOptions.SumAllSamplesInFrame |
                            ProfilerRecorderOptions.WrapAroundWhenCapacityReached |
                            ProfilerRecorderOptions.StartImmediately);
                        break;
                    }
        }
        /// <summary>
        /// Reads the last completed frame's sum, or -1 when the recorder never started or holds no
        /// sample.
        /// </summary>
        long Value(int i) => !_counters[i].Valid || _counters[i].Count <= 0 ? -1 : _counters[i].LastValue;
        /// <summary>
        /// Converts accumulated ticks to nanoseconds: at a Frequency of 10,000,000, 25,000 ticks
        /// become 2,500,000 ns. Without hitch windows it falls back to the profiler counter with
        /// the same index.
        /// </summary>
        long Duration(Timing timing)
            => _slowFrame != null
            ? (long)(_frameTimes[(int)timing] * (1e9d / Stopwatch.Frequency))
            : Value((int)timing);

        void Update()
        {
            // After Finish nothing more is recorded.
            if (_closed) return;
            long now = Stopwatch.GetTimestamp(), startStamp = _lastFrameStart;
            _lastFrameStart = now;
            // No row is stored on the first Update or when the last LateUpdate found no runner,
            // since LateUpdate resets _previous and sets a frame number only once a loop exists;
            // the stopwatch slots are still cleared so the next row holds one frame's time.
            if (_previous.frame == 0 || startStamp == 0)
            {
                Array.Clear(_frameTimes, 0, _frameTimes.Length);
                return;
            }
            var row = _previous;
            // frameMs is the engine's unscaled delta, while wallMs is measured between consecutive
            // Update calls; a gap of 166,667 ticks at a Frequency of 10,000,000 gives about 16.67
            // ms.
            row.frameMs = Time.unscaledDeltaTime * 1000.0;
            row.wallMs = (now - startStamp) * 1000.0 / Stopwatch.Frequency;
            row.main = Value(0);
            row.render = Value(1);
            row.gpu = Value(2);
            row.playerLoop = Value(3);
            row.simulation = Duration(Timing.Simulation);
            row.runner = Duration(Timing.Runner);
            row.view = Duration(Timing.View);
            row.snapshot = Value(7);
            row.gc = Value(8);
            row.present = Value(9);
            row.target = Value(10);
            row.alloc = Value(11);
            row.hit = Value(12);
            row.spawn = Value(13);
            row.death = Value(14);
            row.fx = Value(15);
            row.attack = Value(16);
            row.other = Value(17);
            row.overlap = Value(18);
            row.hazardsTime = Value(19);
            row.players = Value(20);
            row.chains = Value(21);
            row.reactions = Value(22);
            row.enemyPreparation = Duration(Timing.EnemyPreparation);
            row.authorityNetwork = Duration(Timing.Network);
            row.incrementalGc = Value(25);
            row.dashVisual = Value(26);
            row.roomBuild = Duration(Timing.RoomBuild);
            row.enemyColdSpawn = Duration(Timing.EnemyColdSpawn);
            row.audioUpdate = Duration(Timing.Audio);
            // Cleared only after every Duration read, so all stopwatch fields in this row cover
            // the same interval.
            Array.Clear(_frameTimes, 0, _frameTimes.Length);
            // Cumulative counts, so a collection shows as a step between adjacent rows.
            row.gen0 = GC.CollectionCount(0);
            row.gen1 = GC.CollectionCount(1);
            row.gen2 = GC.CollectionCount(2);
            RecordFrame(row, Application.isFocused);
        }
        /// <summary>
        /// Stores the row at _written modulo Capacity before the hitch windows look at it, so they
        /// find it at index _written - 1.
        /// </summary>
        void RecordFrame(Row row, bool focused)
        {
            _rows[_written++ % Capacity] = row;
            if (_slowFrame != null)
            {
                // Focused and inside a run.
                bool authorityPlay = focused && row.floor > 0;
                // Severity is the wall time for frames of 100 ms or more and zero otherwise, so
                // shorter frames never become a hitch.
                _slowFrame.Observe(authorityPlay && row.wallMs >= 100 ? row.wallMs : 0, _written, _rows);
                // A state gap counts only for a ready guest whose latest authority state is at
                // least 200 ms old.
                _stateGap.Observe(authorityPlay && row.guestReady == 1 && row.stateAgeMs >= 200
                    ? row.stateAgeMs : 0, _written, _rows);
            }
        }

        /// <summary>
        /// Builds the context half of the next row from the world as it stands after this frame's
        /// updates; Update completes it with timings on the next frame.
        /// </summary>
        void LateUpdate()
        {
            // Reset first so a frame without a runner leaves frame at zero and Update skips it.
            _previous = default;
            // Only the rolling probe searches, and at most every half second of real time, so a
            // missing runner does not cost a scene search every frame.
            if (_runner == null && _rolling == this && Time.realtimeSinceStartupAsDouble >= _nextRunnerSearch)
            {
                _nextRunnerSearch = Time.realtimeSinceStartupAsDouble + .5;
                _runner = FindAnyObjectByType<SimRunner>();
            }
            if (_runner == null || _runner.Loop == null) return;
            var world = _runner.Loop.World;
            var wave = world.Director;
            var network = _runner.UsesAuthority ? RunLaunch.AuthorityNetwork : null;
            var state = network?.Client;
            var row = default(Row);
            row.frame = Time.frameCount;
            row.tick = world.Tick;
            row.seconds = Time.unscaledTimeAsDouble;
            row.enemies = world.Enemies.Count;
            row.effects = world.Effects.Count;
            row.hazards = world.Hazards.Count;
            row.events = _runner.Loop.FrameEvents.Count;
            row.utcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var run = world.Run;
            row.floor = run?.Floor ?? 0; row.room = run?.Room ?? 0;
            row.presentationTick = _runner.Loop.PresentationTick;
            // Waves are reported counting from 1, leaving 0 for no director.
            row.wave = wave == null ? 0 : wave.Wave + 1;
            row.waveCount = wave?.WaveCount ?? 0;
            row.waveStartTick = wave?.WaveStartTick ?? -1;
            // A guest reports the client's state sequence, a host the publisher's; 0 when neither
            // exists.
            row.stateSequence = state?.Sequence ?? network?.HostSession?.Publisher.Sequence ?? 0;
            row.recovery = state?.RecoveryGeneration ?? 0;
            // -1 means no authority client, 1 ready, 0 not yet ready.
            row.guestReady = state == null ? -1 : network.Ready ? 1 : 0;
            row.stateAgeMs = _runner.AuthorityStateAgeMs(Time.realtimeSinceStartupAsDouble);
            row.corrections = _runner.AuthorityCorrectionCount;
            row.replacedStates = network?.ReplacedStates ?? 0;
            // Copied before the event loop, so the counts below are added to _previous directly.
            _previous = row;
            foreach (var fx in _runner.Loop.FrameEvents)
            {
                if (fx.Type == SimEventType.PlayerDashed) _previous.dashes++;
                else if (fx.Type == SimEventType.SpawnWarning) _previous.spawnWarnings++;
                else if (fx.Type == SimEventType.EnemySpawned) _previous.enemySpawns++;
            }
        }
        double _nextRunnerSearch;

        /// <summary>
        /// Runs once: the first call releases the Measure hook, writes the counter list next to
        /// summaryPath, disposes the recorders and exports the ring and hitch windows; later calls
        /// return at once.
        /// </summary>
        public void Finish(string summaryPath)
        {
            if (_closed) return;
            _closed = true;
            if (_rolling == this) _rolling = null;
            var text = new StringBuilder();
            var directory = Path.GetDirectoryName(summaryPath);
            const bool observer = false;
            const int overruns = 0, dropped = 0;
            using (new StreamWriter(Path.Combine(directory, "sim-paths.csv")))
            { }
            text.AppendLine($"simPaths schema=1 enabled={observer} timestampFrequency={Stopwatch.Frequency} capacity=2048 rows={overruns} droppedTicks={dropped} phaseTimes=exclusive operationTimes=inclusive");
            text.AppendLine($"runtimeTimers={_slowFrame != null}");
            // One line per counter saying whether a recorder matched its name, which explains -1
            // columns in the CSV.
            for (int i = 0; i < Names.Length; i++) text.AppendLine($"{Names[i]} valid={_counters[i].Valid}");
            File.WriteAllText(Path.Combine(directory, "frame-spike-counters.txt"), text.ToString());
            DisposeCounters();
            // Writes oldest first: with 10,000 frames written, start is 1808 and count 8192, so
            // rows run from ring index 1808 around to 1807.
            WriteFrames(Path.Combine(directory, "frame-spikes.csv"), _rows, Math.Max(0, _written - Capacity), Math.Min(_written, Capacity));
            _slowFrame?.Export(Path.Combine(directory, "longest-frame.csv"), _written, _rows);
            _stateGap?.Export(Path.Combine(directory, "longest-state-gap.csv"), _written, _rows);
        }
        /// <summary>
        /// Writes the header, then count rows from start, wrapping around the array; the three
        /// format calls together must produce columns in exactly the header's order. Invariant
        /// culture keeps the decimal separator a dot so commas stay column delimiters.
        /// </summary>
        static void WriteFrames(string path, Row[] rows, int start, int count)
        {
            var text = new StringBuilder(1024 * 1024);
            text.AppendLine("frame,seconds,frameMs,tick,enemies,effects,hazards,events,gen0,gen1,gen2,mainNs,renderNs,gpuNs,playerLoopNs,simNs,runnerNs,viewNs,snapshotNs,gcNs,presentNs,targetNs,allocatedBytes,hitNs,spawnNs,deathNs,fxNs,attackNs,otherNs,overlapNs,hazardsNs,playersNs,chainsNs,reactionsNs,enemyPreparationNs,wallMs,authorityNetworkNs,incrementalGcNs,dashVisualNs,dashes,utcMs,floor,room,presentationTick,stateSequence,recovery,guestReady,stateAgeMs,corrections,replacedStates,roomBuildNs,wave,waveCount,waveStartTick,spawnWarnings,enemySpawns,enemyColdSpawnNs,audioUpdateNs");
            for (int i = 0; i < count; i++)
            {
                var row = rows[(start + i) % rows.Length];
                text.AppendFormat(CultureInfo.InvariantCulture,
                    "{0},{1:F6},{2:F6},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18},{19},{20},{21},{22},{23},{24},{25},{26},{27},{28},{29},{30},{31},{32},{33},{34},{35:F6},{36},{37},{38},{39}",
                    row.frame, row.seconds, row.frameMs, row.tick, row.enemies, row.effects,
                    row.hazards, row.events, row.gen0, row.gen1, row.gen2, row.main, row.render, row.gpu, row.playerLoop,
                    row.simulation, row.runner, row.view, row.snapshot, row.gc, row.present, row.target, row.alloc,
                    row.hit, row.spawn, row.death, row.fx, row.attack, row.other, row.overlap,
                    row.hazardsTime, row.players, row.chains, row.reactions, row.enemyPreparation, row.wallMs, row.authorityNetwork, row.incrementalGc, row.dashVisual, row.dashes);
                // Continues the same line with the context fields from utcMs through roomBuildNs.
                text.AppendFormat(CultureInfo.InvariantCulture,
                    ",{0},{1},{2},{3:F3},{4},{5},{6},{7:F3},{8},{9},{10}",
                    row.utcMs, row.floor, row.room, row.presentationTick, row.stateSequence,
                    row.recovery, row.guestReady, row.stateAgeMs, row.corrections, row.replacedStates, row.roomBuild);
                // The last segment ends the row with a newline.
                text.AppendFormat(CultureInfo.InvariantCulture,
                    ",{0},{1},{2},{3},{4},{5},{6}\n",
                    row.wave, row.waveCount, row.waveStartTick, row.spawnWarnings, row.enemySpawns, row.enemyColdSpawn, row.audioUpdate);
            }
            File.WriteAllText(path, text.ToString());
        }
        /// <summary>
        /// Clears the static hook only if it still points here, so destroying another probe leaves
        /// the active one in place; recorders are released here too when Finish was never called.
        /// </summary>
        void OnDestroy() { if (_rolling == this) _rolling = null; DisposeCounters(); }
        void DisposeCounters()
        {
            // Recorders left at their default for unmatched names are skipped.
            for (int i = 0; i < _counters.Length; i++) if (_counters[i].Valid) _counters[i].Dispose();
        }
    }
}
