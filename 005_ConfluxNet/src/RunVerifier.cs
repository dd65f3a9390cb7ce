using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// What replaying the world's own log found. Everything it could say, measured off the sim as
    /// the replay ran rather than re-derived afterwards from the log's own words.
    /// </summary>
    public sealed class RunVerdict
    {
        /// <summary>The one thing that decides whether this record is worth anything.</summary>
        public RunVerdictKind Kind;

        /// <summary>Steps replayed and checked against their hashes.</summary>
        public int ReplayedTicks;

        /// <summary>
        /// Whether the replayed run had ended when the recording stopped. `Over` rather than `Won`,
        /// because a run still going on when the recording ended has not won and should not be
        /// counted as having failed.
        /// </summary>
        public bool RunOver;
        /// <summary>
        /// This stays null unless the end record was reached.
        /// </summary>
        public RunEndReason? EndReason;

        /// <summary>
        /// The furthest floor and room the replayed run cleared.
        /// </summary>
        public int ClearedFloor;
        public int ClearedRoom;

        /// <summary>Comparable between two recordings of the same seeds and classes: lower finished it sooner.</summary>
        public int ElapsedTicks;
        public ulong FinalHash;

        public RunRecordingHeader Header;

        /// <summary>The tick a mismatch or an illegal record was seen at, when one was.</summary>
        public int FirstMismatchTick = -1;
        public string Detail;

        /// <summary>Every occupancy the record ever had, in actor order: seats, arrivals, removals, rejoins.</summary>
        public List<RunOccupancy> Occupancy = new List<RunOccupancy>();
    }

    /// <summary>
    /// Reads a run recording, rebuilds the run its sequencer saw, and replays it against the rules
    /// this work was built with. It never touches a socket, never runs the service, needs no key
    /// and fabricates nothing: another computer can check what a recording says about itself while
    /// no game is running anywhere.
    ///
    /// `acceptFingerprint` decides whose rules this work trusts.
    /// </summary>
    public static class RunVerifier
    {
        public static RunVerdict Verify(System.IO.Stream recording, Func<string, bool> acceptFingerprint,
            IRunReplayObserver observer = null)
        {
            var verdict = new RunVerdict();
            Simulation sim = null;
            // A sorted map is used so that RunVerdict.Occupancy comes out in ascending actor id,
            // whatever order the records named the actors in.
            var occupancy = new SortedDictionary<int, RunOccupancy>();

            try
            {
                var reader = new RunRecordingReader(recording);
                RunRecordingReadStatus readStatus = reader.ReadHeader(out RunRecordingHeader header);
                if (readStatus != RunRecordingReadStatus.Ok)
                    return Done(verdict, ReadFailure(readStatus), sim, occupancy, "The header could not be read.");

                verdict.Header = header;
                // A null acceptFingerprint accepts every fingerprint.
                if (acceptFingerprint != null && !acceptFingerprint(header.Fingerprint))
                    return Done(verdict, RunVerdictKind.FingerprintMismatch, sim, occupancy,
                        $"Fingerprint '{header.Fingerprint}' is not this verifier's.");

                // Rebuild exactly what the sequencer did: the seed, the run, the seats' attached
                // bots — and nothing else before the first checkpoint, so the world the game
                // actually started is the world that gets checked against its own hash.
                sim = new Simulation(RoomShape.Empty, header.WorldSeed);
                sim.StartRun(header.RunSeed, header.Classes);
                SimWorld world = sim.World;
                foreach (RunRecordingSeat seat in header.Seats)
                    if (seat.Kind == RunSeatKind.Bot) world.Run.SetBotActor(seat.ActorId);
                if (WorldHash.Of(world) != header.StartHash)
                    return Done(verdict, RunVerdictKind.StartMismatch, sim, occupancy,
                        "The start world does not match the header's hash.");

                // The roster from here is whatever the run had been made of before step one.
                foreach (PlayerState player in world.Players)
                    Occupant(occupancy, player.Id).Spans.Add(new RunPresence { From = world.Run.StartTick, To = -1 });
                foreach (RunRecordingSeat seat in header.Seats)
                    Claim(occupancy, seat);

                observer?.Started(sim);

                while (true)
                {
                    readStatus = reader.Next(out RunRecordingFrame frame);
                    if (readStatus == RunRecordingReadStatus.End)
                    {
                        verdict.EndReason = frame.EndReason;
                        // The end record has to match both the tick and the hash. A log that stops
                        // early or late with a valid hash still fails here.
                        if (frame.EndTick != world.Tick || frame.EndHash != WorldHash.Of(world))
                        {
                            verdict.FirstMismatchTick = world.Tick;
                            return Done(verdict, RunVerdictKind.CheckpointMismatch, sim, occupancy,
                                "The end record does not match the replayed world.");
                        }
                        return Done(verdict, RunVerdictKind.Verified, sim, occupancy, null);
                    }
                    if (readStatus != RunRecordingReadStatus.Ok)
                        return Done(verdict, ReadFailure(readStatus), sim, occupancy,
                            $"The recording stops early ({readStatus}).");

                    // Every record-level problem arrives through an exception rather than a status,
                    // because a run's worth of records is parsed as one stream and a malformed one
                    // two chunks in has still been replayed up to that point.
                    byte[] chunk = frame.Chunk;
                    int at = 0;
                    // The step count starts again in each chunk, so the 300 limit applies to one
                    // chunk and not to the whole run.
                    int liveSteps = 0;
                    while (at < chunk.Length)
                    {
                        // TryRead moves at past the record it reads. When it fails, at still
                        // points at the unreadable record.
                        if (!RunRecordParser.TryRead(chunk, chunk.Length, ref at, out RunRecord record))
                            throw new IllegalRecordException($"An unreadable record at byte {at} of a chunk.");

                        switch (record.Kind)
                        {
                            case RunRecordKind.Step:
                                if (world.Run.Over)
                                    throw new IllegalRecordException("A step after the run is over.");
                                // This counts before stepping, so the 301st step in a chunk is
                                // refused before it changes the world.
                                if (++liveSteps > 300)
                                    throw new IllegalRecordException(
                                        $"A chunk of more than {300} steps.");

                                IReadOnlyList<SimEvent> done = sim.Step(record.Commands);
                                // Only steps advance this count. Arrivals, removals, seats and
                                // checkpoints do not.
                                verdict.ReplayedTicks++;

                                // The clear the sim itself has just decided, by event rather than
                                // by looking afterwards.
                                foreach (SimEvent e in done)
                                    if (e.Type == SimEventType.RoomCleared) Cleared(verdict, world.Run);

                                observer?.Stepped(world, done);
                                break;

                            case RunRecordKind.Arrive:
                                // This has to be read before Arrive runs, because Arrive gives the
                                // actor an entry. An actor the run already knew comes back as a
                                // rejoin, not a first arrival.
                                bool hadOccupant = world.Run.For(record.ActorId) != null;
                                // The sim's own exceptions are wrapped so that a refused arrival
                                // is reported as an illegal record at this tick rather than
                                // falling through to Corrupt.
                                try { sim.Arrive(record.ActorId, record.Class); }
                                catch (Exception e) { throw new IllegalRecordException(
                                    $"Arrival of actor {record.ActorId}: {e.Message}"); }
                                Occupant(occupancy, record.ActorId).Spans.Add(
                                    new RunPresence { From = world.Tick, To = -1, Rejoin = hadOccupant });
                                break;

                            case RunRecordKind.Remove:
                                if (!world.RemovePlayer(record.ActorId))
                                    throw new IllegalRecordException($"Removal of absent actor {record.ActorId}.");
                                Close(Occupant(occupancy, record.ActorId), world.Tick);
                                break;

                            case RunRecordKind.Seat:
                                Claim(occupancy, record.Seat);
                                break;

                            case RunRecordKind.Checkpoint:
                                if (record.Tick != world.Tick || record.Hash != WorldHash.Of(world))
                                {
                                    verdict.FirstMismatchTick = world.Tick;
                                    return Done(verdict, RunVerdictKind.CheckpointMismatch, sim, occupancy,
                                        $"Checkpoint {record.Tick} does not match the replayed world.");
                                }
                                break;
                        }
                    }
                }
            }
            catch (IllegalRecordException e)
            {
                // Sim is still null when the failure came before the world was built, and the tick
                // is then -1, the same as "no mismatch tick".
                verdict.FirstMismatchTick = sim?.World.Tick ?? -1;
                return Done(verdict, RunVerdictKind.IllegalRecord, sim, occupancy, e.Message);
            }
            catch (Exception e)
            {
                // Anything else thrown while reading or replaying makes the whole record Corrupt,
                // keeping the verdict fields gathered so far.
                return Done(verdict, RunVerdictKind.Corrupt, sim, occupancy, e.Message);
            }
        }

        /// <summary>
        /// A truncated stream counts as Incomplete and an unrecognised format as UnknownFormat.
        /// Every other read failure is Corrupt.
        /// </summary>
        private static RunVerdictKind ReadFailure(RunRecordingReadStatus status) => status switch
        {
            RunRecordingReadStatus.Truncated => RunVerdictKind.Incomplete,
            RunRecordingReadStatus.UnknownFormat => RunVerdictKind.UnknownFormat,
            _ => RunVerdictKind.Corrupt,
        };

        private static RunOccupancy Occupant(SortedDictionary<int, RunOccupancy> occupancy, int actorId)
        {
            if (!occupancy.TryGetValue(actorId, out RunOccupancy found))
                occupancy.Add(actorId, found = new RunOccupancy { ActorId = actorId });
            return found;
        }

        private static void Claim(SortedDictionary<int, RunOccupancy> occupancy, in RunRecordingSeat seat)
        {
            RunOccupancy occupant = Occupant(occupancy, seat.ActorId);
            // A later seat record for the same actor overwrites the kind and claimed player set by
            // the header.
            occupant.Kind = seat.Kind;
            occupant.ClaimedPlayerId = seat.ClaimedPlayerId;
        }

        private static void Close(RunOccupancy occupant, int tick)
        {
            var last = occupant.Spans.Count - 1;
            // Only a span still open (To of -1) is closed. A span already closed, or an occupant
            // with no spans, is left as it is, so calling this again at a later tick never moves
            // an earlier departure.
            if (last < 0 || occupant.Spans[last].To >= 0) return;
            RunPresence span = occupant.Spans[last];
            span.To = tick;
            occupant.Spans[last] = span;
        }

        /// <summary>The furthest of (floor, room): descents compare floor first.</summary>
        private static void Cleared(RunVerdict verdict, RunState run)
        {
            // Progress compares floor first, then room. For example, going from floor 2 room 5 to
            // floor 3 room 1 counts as further, while floor 2 room 3 after floor 2 room 5 does
            // not.
            if (run.Floor > verdict.ClearedFloor ||
                (run.Floor == verdict.ClearedFloor && run.Room > verdict.ClearedRoom))
            {
                verdict.ClearedFloor = run.Floor;
                verdict.ClearedRoom = run.Room;
            }
        }

        private static RunVerdict Done(RunVerdict verdict, RunVerdictKind kind, Simulation sim,
            SortedDictionary<int, RunOccupancy> occupancy, string detail)
        {
            verdict.Kind = kind;
            verdict.Detail = detail;
            // When sim is null (the header was unreadable or its fingerprint was refused),
            // occupancy, FinalHash and ElapsedTicks keep their defaults.
            if (sim != null)
            {
                SimWorld world = sim.World;
                // Anyone still present when replay stops gets their span closed at the world's
                // last tick, so no span in the verdict is left at -1.
                foreach (RunOccupancy occupant in occupancy.Values) Close(occupant, world.Tick);
                verdict.Occupancy.AddRange(occupancy.Values);
                verdict.FinalHash = WorldHash.Of(world);
                // Run may be null, and then RunOver and ElapsedTicks stay at false and 0.
                if (world.Run != null)
                {
                    verdict.RunOver = world.Run.Over;
                    verdict.ElapsedTicks = world.Run.SurvivedTicks(world.Tick);
                }
            }
            return verdict;
        }

        private sealed class IllegalRecordException : Exception
        {
            public IllegalRecordException(string message) : base(message) { }
        }
    }
}
