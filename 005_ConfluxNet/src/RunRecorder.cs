using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>Captures a run as it executes - every step's commands, every seat lifecycle event -
    /// without changing that execution.
    /// <para>A failing sink (the disk disappearing mid-run) disables the recorder: the run keeps
    /// going, and <see cref="Failure"/> says why recording stopped.</para></summary>
    public sealed class RunRecorder : IDisposable
    {
        /// <summary>
        /// Keyed weakly on the world, so a discarded world does not keep its recorder alive.
        /// </summary>
        static readonly ConditionalWeakTable<SimWorld, RunRecorder> Attached =
            new ConditionalWeakTable<SimWorld, RunRecorder>();

        readonly IRunRecordingSink _sink;
        readonly RunRecordWriter _records = new RunRecordWriter();

        public bool Active { get; private set; }
        public string Failure { get; private set; }

        public RunRecorder(RunRecordingHeader header, IRunRecordingSink sink)
        {
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
            Active = true;
            // A header write that fails leaves the recorder inactive with Failure set, instead of
            // throwing from the constructor.
            Guard(() => _sink.WriteHeader(RunRecordingFormat.EncodeHeader(header)));
        }

        /// <summary>Attaches a recorder to a world so edits to that world record to it. Weak, so a
        /// recorder is never kept alive by its world.</summary>
        public static void Attach(SimWorld world, RunRecorder recorder) => Attached.AddOrUpdate(world, recorder);
        public static RunRecorder For(SimWorld world) => world != null && Attached.TryGetValue(world, out RunRecorder r) ? r : null;
        public static void Detach(SimWorld world) { if (world != null) Attached.Remove(world); }

        /// <summary>Record one step's commands: the exact vector handed to Simulation.Step.</summary>
        public void Step(IReadOnlyList<PlayerCommand> commands)
        {
            if (!Active) return;
            // Step writes only to the in-memory buffer; an overflow such as too many commands
            // stops recording.
            try { _records.Step(commands); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>Called right after a step: seals the recording once the run is over, and
        /// otherwise flushes a chunk every <see cref="RunRecordingFormat.ChunkTicks"/> ticks.</summary>
        public void Stepped(SimWorld world)
        {
            if (!Active) return;
            // Once the run is over the last chunk is sealed by Ended, so a tick that is also a
            // chunk boundary is not flushed twice.
            if (world.Run?.Over ?? false) { Ended(world); return; }
            // Flush a chunk of records as the run plays, so a long run never accumulates all of its
            // raw records on the heap.
            if (world.Tick % RunRecordingFormat.ChunkTicks == 0) Flush(world);
        }

        /// <summary>Seal a run whose game has reached its outcome: flush the last chunk, write the
        /// end frame and close. Does nothing while the run is not over.</summary>
        public void Ended(SimWorld world)
        {
            // Checked here as well because RunEdits calls this after every removal, whether or not
            // the run ended.
            if (!Active || world.Run?.Over != true) return;
            Flush(world); // the final step's partial chunk
            Guard(() => _sink.WriteEnd(RunEndReason.RunOver, world.Tick, WorldHash.Of(world)));
            Finish(world);
        }

        /// <summary>A player entered at this tick.</summary>
        public void Arrived(int actorId, ClassId cls)
        {
            if (!Active) return;
            Guard(() => _records.Arrive(actorId, cls));
        }

        public void Removed(int actorId)
        {
            if (!Active) return;
            Guard(() => _records.Remove(actorId));
        }

        public void Seat(RunRecordingSeat seat)
        {
            if (!Active) return;
            Guard(() => _records.Seat(seat));
        }

        /// <summary>End the recording as the run closed and dispose the sink. The world is detached
        /// from this recorder too, so no later use of that world records to a dead recorder.</summary>
        public void Close(SimWorld world)
        {
            if (Active)
            {
                // An empty buffer is not flushed, so a close right after a chunk boundary writes
                // no empty chunk.
                if (_records.Length > 0) Flush(world); // steps after the last flush
                Guard(() => _sink.WriteEnd(RunEndReason.Closed, world.Tick, WorldHash.Of(world)));
            }
            Finish(world);
        }

        void Flush(SimWorld world)
        {
            Guard(() =>
            {
                // The checkpoint goes at the end of the chunk, so each chunk carries the tick and
                // hash its records should reach.
                _records.Checkpoint(world.Tick, WorldHash.Of(world));
                _sink.WriteChunk(_records.Buffer, _records.Length);
                // Cleared only after a successful write; after a failure the recorder is already
                // inactive.
                _records.Clear();
            });
        }

        void Finish(SimWorld world)
        {
            // Detaches only when this recorder is still the one attached, so a newer recorder
            // attached to the same world stays.
            if (ReferenceEquals(For(world), this)) Detach(world);
            Dispose();
        }

        public void Dispose()
        {
            Active = false;
            // Disposal errors are swallowed because disposal also runs from failure handling and
            // must not throw into the run.
            try { _sink.Dispose(); } catch (Exception) { }
        }

        /// <summary>Run a sink write; a failure stops the recording and is kept in
        /// <see cref="Failure"/>, while the run itself is untouched.</summary>
        void Guard(Action write)
        {
            if (!Active) return;
            // The sink reports its own write failures through Failed rather than by throwing, so
            // it is checked after every write.
            try { write(); if (_sink.Failed) Fail("The recording sink failed."); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        void Fail(string why)
        {
            Failure = why;
            Dispose();
        }
    }
}
