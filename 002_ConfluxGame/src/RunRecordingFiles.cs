/*
 * Writes run recordings to files named by run ID and reads back archived run reports. Begin builds
 * a header, opens a ".partial" file and hands it to a sink that does its file writes on one
 * background thread. FinalizeRecording waits for that sink to finish and renames the partial file
 * to its final name only when an end record was written. A static map from final path to
 * finalization task is shared by every instance, so WaitForRecording, HasRecording, DrainOnQuit
 * and Prune all see writes in progress. The report classes are serializable data, with fallbacks
 * for reports saved before the kit block and the current skill tree existed.
 */
using Conflux.Net;
using Conflux.Sim;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Conflux.Game
{
    /// <summary>What a new recording's header holds.</summary>
    public sealed class RunRecordingStart
    {
        public RunBuildKind BuildKind;
        public int WorldSeed;
        public int RunSeed;
        /// <summary>
        /// The run ID also names the file through PathFor, so Begin throws when a writer or a
        /// finished file already uses it.
        /// </summary>
        public string RunId = "";
        public string GameVersion = "";
        public string Fingerprint = "";
        public ClassId[] Classes = Array.Empty<ClassId>();
        public RunRecordingSeat[] Seats = Array.Empty<RunRecordingSeat>();
    }

    /// <summary>Run recording files named by run ID.</summary>
    public sealed class RunRecordingFiles
    {
        public const string Extension = ".cfxrun";
        /// <summary>
        /// The suffix is appended after the extension, so "a.cfxrun" is written as
        /// "a.cfxrun.partial".
        /// </summary>
        const string PartialSuffix = ".partial";
        /// <summary>
        /// The map is keyed by final path and shared across instances; every read and write happens
        /// under a lock on the map itself.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Task<bool>> Writers
            = new System.Collections.Generic.Dictionary<string, Task<bool>>();
        readonly string _folder;
        public RunRecordingFiles(string folder) { _folder = folder ?? throw new ArgumentNullException(nameof(folder)); }
        public string PathFor(string runId) => Path.Combine(_folder, runId + Extension);

        /// <summary>Completes once the recording at this path is finalized; true when none is being written.</summary>
        public static Task<bool> WaitForRecording(string path)
        {
            // A path with no entry reports true whether it finished, was never started, or was
            // removed after a failed finalize.
            lock (Writers)
                return Writers.TryGetValue(path, out var task) ? task : Task.FromResult(true);
        }

        internal static bool HasRecording(string path)
        {
            // A write still in progress counts as present, a finished entry counts only if its
            // rename succeeded, and with no entry the answer is whether the file exists.
            lock (Writers)
                return Writers.TryGetValue(path, out var task)
                    ? !task.IsCompleted || task.Result : File.Exists(path);
        }

        /// <summary>Waits up to two seconds for every recording still being written.</summary>
        public static void DrainOnQuit()
        {
            Task[] tasks;
            // Tasks are copied under the lock so the wait below does not block the continuations
            // that remove entries.
            lock (Writers)
            {
                tasks = new Task[Writers.Count];
                int n = 0;
                foreach (var t in Writers.Values) tasks[n++] = t;
            }
            // The result of the timed wait is ignored, so quitting goes on after 2000 ms whether
            // or not every write finished.
            Task.WaitAll(tasks, 2000);
        }

        /// <summary>
        /// Only generated runs that are not practice, lockstep or stress runs are recorded.
        /// </summary>
        public static bool ShouldRecord(RunState run, bool lockstepSession, bool stress)
            => run != null && run.Generated && run.Practice == null && !lockstepSession && !stress;

        public RunRecorder Begin(Simulation sim, RunRecordingStart start)
        {
            Directory.CreateDirectory(_folder);
            // StartHash is taken from the world as it stands when Begin is called.
            var header = new RunRecordingHeader
            {
                GameVersion = start.GameVersion, Fingerprint = start.Fingerprint, RunId = start.RunId,
                BuildKind = start.BuildKind, WorldSeed = start.WorldSeed, RunSeed = start.RunSeed,
                Classes = start.Classes, StartHash = WorldHash.Of(sim.World), Seats = start.Seats
            };
            string path = PathFor(start.RunId);
            string temp = path + PartialSuffix;
            BackgroundRunRecordingSink sink;
            Task<bool> completion;
            lock (Writers)
            {
                // The check and the registration share one lock, so two Begin calls for the same
                // ID cannot both get past it. A stale partial file, by contrast, is simply
                // overwritten by FileMode.Create.
                if (Writers.ContainsKey(path) || File.Exists(path))
                    throw new IOException("A recording already uses this run ID.");
                // FileShare.Read lets other readers open the partial file while it is being
                // written.
                Stream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.Read);
                sink = new BackgroundRunRecordingSink(stream);
                Writers[path] = completion = FinalizeRecording(sink, temp, path);
            }
            // An entry is removed only if it still holds this task, so a newer writer registered
            // for the same path keeps its entry.
            completion.ContinueWith(completed =>
            {
                lock (Writers)
                    if (Writers.TryGetValue(path, out var current) && current == completed)
                        Writers.Remove(path);
            }, TaskScheduler.Default);
            var recorder = new RunRecorder(header, sink);
            RunRecorder.Attach(sim.World, recorder); return recorder;
        }

        static async Task<bool> FinalizeRecording(BackgroundRunRecordingSink sink, string temp, string path)
        {
            try
            {
                // The result is false if the sink failed or never wrote its end record; in both
                // cases the final file is not created.
                if (!await sink.Completion.ConfigureAwait(false) || !sink.EndWritten) return false;
                File.Move(temp, path); return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        public RunRecorder Replace(RunRecorder current, SimWorld currentWorld, Simulation next, RunRecordingStart start)
        {
            // The current recorder is closed only when both it and its world are given, and it is
            // closed before Begin can throw for a reused run ID.
            if (current != null && currentWorld != null) current.Close(currentWorld);
            return Begin(next, start);
        }

        /// <summary>
        /// Finished recordings outside keepRunIds and older than keepRecent are deleted, as are
        /// partial files of the same age that have no live writer. A file that cannot be deleted is
        /// skipped.
        /// </summary>
        public void Prune(System.Collections.Generic.ICollection<string> keepRunIds, TimeSpan keepRecent)
        {
            if (!Directory.Exists(_folder)) return;
            DateTime cutoff = DateTime.UtcNow - keepRecent;
            foreach (var file in Directory.GetFiles(_folder, "*" + Extension))
                if (!keepRunIds.Contains(Path.GetFileNameWithoutExtension(file)))
                    try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Holding the lock keeps Begin from registering a writer between the check below and
            // the delete.
            lock (Writers)
                foreach (var file in Directory.GetFiles(_folder, "*" + Extension + PartialSuffix))
                {
                    // For example, "dir/a.cfxrun.partial" becomes "dir/a.cfxrun", which matches
                    // the Writers key built by PathFor with the same folder.
                    string final = file.Substring(0, file.Length - PartialSuffix.Length);
                    if (!Writers.ContainsKey(final))
                        try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
        }
    }

    /// <summary>
    /// Queues each write and runs it on one dedicated thread so callers never wait for file I/O.
    /// Dispose starts closing: the thread runs every write queued before it, disposes the inner
    /// sink, then completes with true only if nothing failed.
    /// </summary>
    public sealed class BackgroundRunRecordingSink : IRunRecordingSink, IDisposable
    {
        readonly System.Collections.Generic.Queue<Action<RunRecordingStreamSink>> _queue
            = new System.Collections.Generic.Queue<Action<RunRecordingStreamSink>>();
        readonly RunRecordingStreamSink _inner;
        readonly TaskCompletionSource<bool> _completed
            = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool _closing;
        /// <summary>
        /// Volatile because the writer thread sets this flag while other threads read Failed.
        /// </summary>
        volatile bool _failed;
        public bool Failed => _failed || _inner.Failed;
        internal bool EndWritten { get; private set; }
        public Task<bool> Completion => _completed.Task;

        public BackgroundRunRecordingSink(Stream stream)
        {
            _inner = new RunRecordingStreamSink(stream, false);
            // A background thread does not keep the process alive at exit.
            var thread = new Thread(Work) { IsBackground = true, Name = "Run recording writer" };
            thread.Start();
        }

        public void WriteHeader(byte[] payload) => Enqueue(sink => sink.WriteHeader(payload));
        public void WriteChunk(byte[] raw, int length)
        {
            // The data is copied because the write runs later and the caller's buffer may be
            // reused by then.
            var copy = new byte[length]; Buffer.BlockCopy(raw, 0, copy, 0, length);
            Enqueue(sink => sink.WriteChunk(copy, copy.Length));
        }
        public void WriteEnd(RunEndReason reason, int tick, ulong hash)
            => Enqueue(sink => { sink.WriteEnd(reason, tick, hash); EndWritten = !sink.Failed; });

        void Enqueue(Action<RunRecordingStreamSink> write)
        {
            lock (_queue)
            {
                // Once closing has started, further writes are dropped without an error.
                if (_closing) return;
                _queue.Enqueue(write); Monitor.Pulse(_queue);
            }
        }

        void Work()
        {
            while (true)
            {
                Action<RunRecordingStreamSink> write;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_closing) Monitor.Wait(_queue);
                    // The loop exits only when closing has started and the queue is empty, so
                    // writes queued before Dispose are still written.
                    if (_queue.Count == 0) break;
                    write = _queue.Dequeue();
                }
                // A failed write marks the sink as failed, but the writes after it are still
                // attempted.
                try { write(_inner); } catch (Exception) { _failed = true; }
            }
            try { _inner.Dispose(); } catch (Exception) { _failed = true; }
            _completed.SetResult(!Failed);
        }

        public void Dispose()
        {
            lock (_queue)
            {
                // A second Dispose does nothing.
                if (_closing) return;
                _closing = true; Monitor.Pulse(_queue);
            }
        }
    }

    [Serializable]
    public sealed class RunReport
    {
        public int Schema = 1;
        public string RunId, Version, Outcome, EndedUtc;
        public int Seed, StartTick, EndTick, CoverageStartTick;
        public int Floor, Room, ClearedFloor, ClearedRoom;
        public int PartySize;
        public bool Complete, RankedEligible;
        public RunReportPlayer[] Players = Array.Empty<RunReportPlayer>();
        public RunReportCheckpoint[] Checkpoints = Array.Empty<RunReportCheckpoint>();

        /// <summary>The ultimate a build used; a report older than 0.28.0 without a kit falls back on its class's.</summary>
        public static AbilityId UltimateOf(RunReport report, RunReportPlayer player, RunReportBuild build)
        {
            if (build == null) return 0;
            // A kitless report from "0.27.3" takes its class's ultimate from the catalog; one from
            // "0.28.0" or later uses build.Ultimate as stored.
            if ((build.Kit == null || build.Kit.Length == 0)
                && VersionBelow(report?.Version, 0, 28, 0))
                return ClassCatalog.Get((ClassId)player.Class)?.Ultimate ?? 0;
            return (AbilityId)build.Ultimate;
        }

        /// <summary>
        /// The version is split on '.', '-' and '+' and its first three parts are compared in
        /// order. "0.27.5-beta" gives 0, 27 and 5; 27 is below 28, so the result is true. A missing
        /// part counts as 0, so "0.28" is not below 0.28.0. Null, an empty string, or a part that
        /// does not parse (such as "v0") counts as older. NumberStyles.None rejects signs and
        /// whitespace.
        /// </summary>
        static bool VersionBelow(string version, int major, int minor, int patch)
        {
            if (string.IsNullOrEmpty(version)) return true;
            var parts = version.Split('.', '-', '+');
            int[] expected = { major, minor, patch };
            for (int i = 0; i < 3; i++)
            {
                int actual = 0;
                if (i < parts.Length
                    && !int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out actual))
                    return true;
                if (actual != expected[i]) return actual < expected[i];
            }
            return false;
        }
    }

    [Serializable]
    public sealed class RunReportPlayer
    {
        public int PlayerId, Class, Level;
        public string Name;
        public float Damage, DamageTaken;
        public int Kills, Revives;
        public RunReportBuild Build = new RunReportBuild();
        public RunReportSource[] Sources = Array.Empty<RunReportSource>();
        public float[] StatusSeconds = Array.Empty<float>();
    }

    [Serializable]
    public sealed class RunReportBuild
    {
        /// <summary>
        /// The skill-tree revision these nodes were learned under; only
        /// revision 2 is read (<see cref="CurrentLearnedNodes"/>).
        /// </summary>
        public int TreeRevision;
        /// <summary>
        /// The chosen branch's in-tree position, verbatim.
        /// </summary>
        public int UltimateFacet;

        /// <summary>The archived ultimate ability, verbatim.</summary>
        public int Ultimate;

        /// <summary>
        /// Stride of the archived kit block: ability, then (facet, tier) per evolution slot.
        /// </summary>
        public const int KitStride = 5;
        /// <summary>False for a report archived under an older tree revision: its learned
        /// nodes are not shown, but the rest of the archive stays.</summary>
        public bool HasCurrentTree => TreeRevision == 2;
        /// <summary>The learned nodes to render: the archive's, or none for an older report.</summary>
        public int[] CurrentLearnedNodes =>
            HasCurrentTree ? (LearnedNodes ?? Array.Empty<int>()) : Array.Empty<int>();
        /// <summary>A player's kit block: each ability, then (facet, tier) per evolution slot.</summary>
        public static int[] KitOf(Conflux.Sim.RunPlayer member)
        {
            // Each of the four slots with an ability adds five ints: the ability, then facet and
            // tier for options slot*2 and slot*2+1. For example, slot 1 holding ability 7 with
            // facet 3 at tier 2 in option 2 and nothing in option 3 gives 7, 3, 2, 0, 0.
            var kit = new System.Collections.Generic.List<int>();
            for (int slot = 0; slot < 4; slot++)
            {
                var ability = Conflux.Sim.Kits.AbilityAt(member, slot);
                if (ability == 0) continue;
                kit.Add((int)ability);
                for (int side = 0; side < 2; side++)
                {
                    int option = slot * 2 + side;
                    bool present = member.Facets[option] != 0;
                    kit.Add(present ? (int)member.Facets[option] : 0);
                    kit.Add(present ? member.FacetTiers[option] : 0);
                }
            }
            return kit.ToArray();
        }

        /// <summary>The (facet, tier) pairs an ability carried in the kit block.</summary>
        public System.Collections.Generic.List<(Conflux.Sim.FacetId facet, int tier)> KitFacets(
            Conflux.Sim.AbilityId ability)
        {
            var result = new System.Collections.Generic.List<(Conflux.Sim.FacetId, int)>();
            if (Kit == null || ability == 0) return result;
            // Blocks are read in steps of five, so a short trailing block is ignored. Every block
            // that matches the ability is collected.
            for (int off = 0; off + KitStride <= Kit.Length; off += KitStride)
            {
                if (Kit[off] != (int)ability) continue;
                for (int side = 0; side < 2; side++)
                    if (Kit[off + 1 + 2 * side] != 0)
                        result.Add(((Conflux.Sim.FacetId)Kit[off + 1 + 2 * side],
                            Kit[off + 2 + 2 * side]));
            }
            return result;
        }
        public int[] Abilities = Array.Empty<int>();
        public int[] LearnedNodes = Array.Empty<int>();
        public int[] Equipment = Array.Empty<int>();
        public int[] Tiers = Array.Empty<int>();
        public int[] FacetNodes = Array.Empty<int>();
        /// <summary>Every ability's evolution state: ability, then facet/tier per slot, 0 = absent.</summary>
        public int[] Kit = Array.Empty<int>();
    }

    [Serializable]
    public sealed class RunReportSource
    {
        public int Section, Ability, Element, Reaction;
        public bool Spread;
        public float Amount;
    }

    [Serializable]
    public sealed class RunReportCheckpoint
    {
        public int Floor, Room, Tick;
        public bool Cleared;
        public RunReportPlayer[] Players = Array.Empty<RunReportPlayer>();
    }
}
