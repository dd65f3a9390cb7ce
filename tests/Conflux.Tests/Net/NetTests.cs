/*
 * Covers the network and verification parts of a run, using BotRun, a deterministic bot-driven
 * solo run, as the shared fixture. The tests record a run and replay it through RunVerifier. They
 * restore a joiner's world from a JoinEnvelope and step it in lockstep with the host. They encode
 * an authority frame as a delta against an acknowledged baseline, read a joiner's identity from a
 * listening greeting, and feed sequenced inputs to AuthorityHost. Throughout, matching state is
 * judged by equal WorldHash values.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Conflux.Net;
using Conflux.Sim;
using Xunit;

namespace Conflux.Tests.Net
{
    /// <summary>A solo run as the game starts it: seat 1 leads, seats 2 to 4 are bots. The bot
    /// party plays seat 1 too and walks it to the first door once a room is cleared.</summary>
    sealed class BotRun
    {
        /// <summary>
        /// Seat classes in order: index i is seat i+1. The same array feeds StartRun, the bot
        /// loadouts and the recording header.
        /// </summary>
        public static readonly ClassId[] Classes = { ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller, ClassId.Pyromancer };
        public readonly Simulation Sim;
        public readonly BotParty Bots = new BotParty();
        public SimWorld World => Sim.World;
        public RunState Run => Sim.World.Run;

        /// <summary>
        /// Uses the seed as both world seed and run seed. Every seat, seat 1 included, gets a bot
        /// in the party, but only the seats after the first are marked as bot actors.
        /// </summary>
        public BotRun(int seed)
        {
            Sim = new Simulation(RoomShape.Empty, seed);
            var run = Sim.StartRun(seed, Classes);
            for (int i = 0; i < run.Players.Count; i++)
            {
                Bots.Add(run.Players[i].PlayerId, BotLoadout.Resolve(seed, i + 1, 1, Classes[i]));
                if (i > 0) run.SetBotActor(run.Players[i].PlayerId);
            }
        }

        public IReadOnlyList<PlayerCommand> Commands()
        {
            // The door index is 0 only when the room is cleared, its doors are unlocked and an
            // offer exists; otherwise it is -1.
            int door = Run.Phase == RoomPhase.Cleared && !Run.DoorsLocked && Run.Offer.Count > 0 ? 0 : -1;
            // No outside commands are passed in, so the bot party produces the whole command list.
            return Bots.Commands(World, Array.Empty<PlayerCommand>(), door);
        }

        /// <summary>Steps as GameLoop.StepWith does, feeding the world's attached recorder.</summary>
        public void Step(IReadOnlyList<PlayerCommand> commands)
        {
            // The recorder is looked up on every step, so with none attached only the simulation
            // steps. With one attached, the recorder sees the commands before the step and the
            // world after it.
            var recorder = RunRecorder.For(World);
            recorder?.Step(commands);
            Sim.Step(commands);
            recorder?.Stepped(World);
        }

        public void Step() => Step(Commands());
    }

    public class NetTests
    {
        [Fact]
        public void RecordedRunVerifiesAndAChangedRecordingFails()
        {
            var game = new BotRun(7);
            // Seat 1 is recorded as human and seats 2 to 4 as bots, each paired with its player
            // id.
            var seats = new RunRecordingSeat[4];
            for (int i = 0; i < seats.Length; i++)
                seats[i] = new RunRecordingSeat(i + 1, game.Run.Players[i].PlayerId, i > 0 ? RunSeatKind.Bot : RunSeatKind.Human, "");
            // The fingerprint "content" is the value the verifier's predicate accepts later.
            var header = new RunRecordingHeader
            {
                GameVersion = "test", Fingerprint = "content", RunId = "run", WorldSeed = 7, RunSeed = 7,
                Classes = BotRun.Classes, StartHash = WorldHash.Of(game.World), Seats = seats
            };
            var file = new MemoryStream();
            // From here on, every BotRun.Step writes to the in-memory file.
            RunRecorder.Attach(game.World, new RunRecorder(header, new RunRecordingStreamSink(file, true)));
            while (game.Run.Room < 4) game.Step();
            // The smoke run's end: the host abandons, and the step that ends the run seals the file.
            var lead = game.Commands();
            // The lead's commands are copied with seat 1's actions replaced by a single Abandon;
            // the move, aim, held buttons and recasts are kept.
            var abandon = new List<PlayerCommand>(lead);
            abandon[0] = new PlayerCommand(lead[0].PlayerId, lead[0].Move, lead[0].AimPoint, lead[0].Held, new[] { PlayerAction.Abandon() }, lead[0].Recasts);
            game.Step(abandon);
            Assert.True(game.Run.Over);
            byte[] recording = file.ToArray();

            // Replays the recording, accepting only the fingerprint "content".
            var verdict = RunVerifier.Verify(new MemoryStream(recording), f => f == "content");
            Assert.True(verdict.Kind == RunVerdictKind.Verified, verdict.Detail);
            Assert.Equal(RunEndReason.RunOver, verdict.EndReason);
            Assert.True(verdict.RunOver);
            // The recording loop stopped once Run.Room reached 4, so the last cleared room is room
            // 3 of floor 1.
            Assert.Equal((1, 3), (verdict.ClearedFloor, verdict.ClearedRoom));
            // Every tick since the run started was replayed.
            Assert.Equal(game.World.Tick - game.Run.StartTick, verdict.ReplayedTicks);
            Assert.Equal(RunVerdictKind.FingerprintMismatch, RunVerifier.Verify(new MemoryStream(recording), f => f == "other").Kind);

            var flipped = (byte[])recording.Clone();
            // One bit flipped mid-file is reported as Corrupt before any replay; no fingerprint
            // predicate is given.
            flipped[flipped.Length / 2] ^= 0x10;
            Assert.Equal(RunVerdictKind.Corrupt, RunVerifier.Verify(new MemoryStream(flipped), null).Kind);

            // A step of the second chunk forged and written back with sound framing: only the
            // replay can tell.
            var reader = new RunRecordingReader(new MemoryStream(recording));
            Assert.Equal(RunRecordingReadStatus.Ok, reader.ReadHeader(out var read));
            var forged = new MemoryStream();
            var sink = new RunRecordingStreamSink(forged, true);
            sink.WriteHeader(RunRecordingFormat.EncodeHeader(read));
            RunRecordingFrame frame;
            // Each frame is copied back in turn. When Next stops returning Ok, the end reason,
            // tick and hash on frame are written back unchanged.
            for (int chunk = 0; reader.Next(out frame) == RunRecordingReadStatus.Ok; chunk++)
            {
                // Step kind, command count, then player 1's command: magic, size, id, Move.X.
                if (chunk == 1) BinaryPrimitives.WriteInt64LittleEndian(frame.Chunk.AsSpan(2 + 12), SimScalar.One.Raw);
                sink.WriteChunk(frame.Chunk, frame.Chunk.Length);
            }
            sink.WriteEnd(frame.EndReason, frame.EndTick, frame.EndHash);
            var refused = RunVerifier.Verify(new MemoryStream(forged.ToArray()), null);
            Assert.Equal(RunVerdictKind.CheckpointMismatch, refused.Kind);
            // The forged chunk ends at StartTick + 2·ChunkTicks, so the first checkpoint that
            // disagrees is the one closing it.
            Assert.Equal(game.Run.StartTick + 2 * RunRecordingFormat.ChunkTicks, refused.FirstMismatchTick);
        }

        [Fact]
        public void JoinEnvelopeRestoresEachRoomsWorldAndItStepsOnAsTheHosts()
        {
            var game = new BotRun(7);
            var session = new Session(1, true);
            var net = new NetLoop(session, new TickBarrier(3));
            void JoinAndStepAlong()
            {
                // As RunWire admits a run joiner and JoinClient restores what it was sent.
                byte[] envelope = JoinEnvelope.Write(session, net, game.World, game.Run.Arena.PlayerSpawn, 2, -1);
                Assert.True(JoinEnvelope.TryRead(envelope, envelope.Length, out var read));
                // An envelope one byte short is refused.
                Assert.False(JoinEnvelope.TryRead(envelope, envelope.Length - 1, out _));
                var joined = new Simulation(RoomShape.Empty, 0);
                // The blank world's hash is taken first, to show that a failed snapshot read
                // leaves the world untouched.
                ulong blank = WorldHash.Of(joined.World);
                Assert.False(WorldSnapshot.TryRead(joined.World, envelope, read.WorldOffset, read.WorldBytes - 1, out _));
                Assert.Equal(blank, WorldHash.Of(joined.World));
                Assert.True(WorldSnapshot.TryRead(joined.World, envelope, read.WorldOffset, read.WorldBytes, out int consumed));
                Assert.Equal(read.WorldBytes, consumed);
                Assert.Equal(WorldHash.Of(game.World), WorldHash.Of(joined.World));
                // For 60 steps the host and the joiner take the same commands, and their hashes
                // must stay equal after each step.
                for (int i = 0; i < 60; i++)
                {
                    var commands = game.Commands();
                    game.Step(commands);
                    joined.Step(commands);
                    Assert.Equal(WorldHash.Of(game.World), WorldHash.Of(joined.World));
                }
            }
            // Rooms 1 to 4 each get two joins: one 240 steps into the room, and one after the room
            // is cleared with its doors unlocked.
            for (int room = 1; room <= 4; room++)
            {
                while (game.Run.Room < room) game.Step();
                // Mid-fight behind sealed doors, then once the doors have opened.
                for (int i = 0; i < 240; i++) game.Step();
                JoinAndStepAlong();
                while (game.Run.Phase != RoomPhase.Cleared || game.Run.DoorsLocked) game.Step();
                JoinAndStepAlong();
            }
        }

        [Fact]
        public void DeltaAgainstTheAcknowledgedBaselineDecodesToTheFrame()
        {
            var game = new BotRun(7);
            // Running 300 steps first gives the world bodies to capture.
            for (int i = 0; i < 300; i++) game.Step();
            var limits = AuthorityGameLimits.Default;
            var projection = new AuthorityGameProjection(limits);
            var acked = new AuthorityGameFrame(limits);
            var current = new AuthorityGameFrame(limits);
            Assert.True(projection.TryCapture(game.World, 1, 1, 1, acked, out var failure), failure.ToString());
            for (int i = 0; i < 3; i++) game.Step();
            Assert.True(projection.TryCapture(game.World, 1, 1, 2, current, out failure), failure.ToString());
            // More than eight records leave the delta something to shrink.
            Assert.True(current.RecordCount > 8);

            var codec = new AuthorityGameDeltaCodec(limits);
            var wire = new byte[codec.MaximumWireBytes];
            // The guest holds the acknowledged frame as it decoded it from a keyframe.
            var held = new AuthorityGameFrame(limits);
            // The guest's baseline comes from decoding a keyframe (no baseline) of the
            // acknowledged frame.
            Assert.True(codec.TryEncode(acked, null, 0, wire, out int length, out failure));
            Assert.True(codec.TryDecode(wire, length, null, held, out failure), failure.ToString());
            // The current frame is also encoded as a keyframe, only to measure its length against
            // the delta.
            Assert.True(codec.TryEncode(current, null, 0, wire, out int keyframe, out failure));
            Assert.True(codec.TryEncode(current, acked, acked.Sequence, wire, out length, out failure));
            // The delta must be smaller than half the keyframe.
            Assert.True(length < keyframe / 2, $"delta {length} of keyframe {keyframe}");

            var decoded = new AuthorityGameFrame(limits);
            Assert.True(codec.TryDecode(wire, length, held, decoded, out failure), failure.ToString());
            Assert.Equal((current.Epoch, current.MetadataRevision, current.Sequence, current.Tick, current.RecordCount),
                (decoded.Epoch, decoded.MetadataRevision, decoded.Sequence, decoded.Tick, decoded.RecordCount));
            for (int i = 0; i < current.RecordCount; i++)
            {
                var (want, got) = (current.Record(i), decoded.Record(i));
                Assert.Equal((want.Kind, want.Id, want.Order), (got.Kind, got.Id, got.Order));
                Assert.True(current.Payload(i).SequenceEqual(decoded.Payload(i)));
            }

            // The delta names the acknowledged sequence; any other frame is no baseline for it.
            Assert.False(codec.TryDecode(wire, length, decoded, new AuthorityGameFrame(limits), out failure));
            Assert.Equal(AuthorityGameFailure.BaselineMismatch, failure);
        }

        [Fact]
        public void ListeningGreetingCarriesTheJoinersIdentity()
        {
            // The non-ASCII auth id makes the text have to round-trip exactly.
            var identity = new JoinEnvelope.Identity("player-ßø", ClassId.Stormcaller);
            byte[] greeting = PartyVersion.ListeningFrame("1.2.3", identity);
            byte[] plain = PartyVersion.ListeningFrame("1.2.3");
            Assert.True(PartyVersion.TryReadIdentity(greeting, greeting.Length, out var read));
            Assert.Equal((identity.AuthId, identity.Class), (read.AuthId, read.Class));
            // A host that reads only the version still reads it past the identity.
            Assert.Equal(PartyVersion.ReadListening(plain, plain.Length), PartyVersion.ReadListening(greeting, greeting.Length));
            // Reading the identity fails for a greeting one byte short, and for a plain greeting
            // that carries no identity.
            Assert.False(PartyVersion.TryReadIdentity(greeting, greeting.Length - 1, out _));
            Assert.False(PartyVersion.TryReadIdentity(plain, plain.Length, out _));
        }

        [Fact]
        public void AuthorityHostPreparesEachSeatsInputOnceAndLeavesBotsToTheirParty()
        {
            var game = new BotRun(7);
            // Past the room's opening, where nobody moves yet.
            for (int i = 0; i < 150; i++) game.Step();
            var host = new AuthorityHost(game.Sim, false, 0b1110);
            int tick = host.Tick;
            var player = game.World.Players[0];
            SimScalar x = player.Position.X;
            var right = new PlayerCommand(1, new Vec2(SimScalar.One, SimScalar.Zero), player.Position + new Vec2((SimScalar)5, SimScalar.Zero), Buttons.Primary);
            // The same dash press rides on two samples; it must land once.
            Assert.True(host.Submit(1, new AuthorityInput(1, tick + 1, right, 1, Buttons.Dash, tick + 6)));
            Assert.True(host.Submit(1, new AuthorityInput(2, tick + 2, right, 1, Buttons.Dash, tick + 6)));
            // Sequence 2 is already taken, so reusing it is refused.
            Assert.False(host.Submit(1, new AuthorityInput(2, tick + 3, right)));
            // A tick past InputHorizon is refused.
            Assert.False(host.Submit(1, new AuthorityInput(3, tick + AuthorityHost.InputHorizon + 1, right)));
            // Input for seat 2 is refused by this host. That makes three rejections in all.
            Assert.False(host.Submit(2, new AuthorityInput(1, tick + 1, new PlayerCommand(2, Vec2.Zero, Vec2.Zero, Buttons.Primary))));
            Assert.Equal(3, host.RejectedInputs);

            var commands = host.PrepareCommands();
            Assert.Equal(Buttons.Primary | Buttons.Dash, commands[0].Held);
            // Preparing again before a step returns the same commands, so preparing does not spend
            // the dash.
            Assert.Equal(Buttons.Primary | Buttons.Dash, host.PrepareCommands()[0].Held);
            Assert.Equal(SimScalar.One, commands[0].Move.X);
            for (int i = 1; i < 4; i++) Assert.Equal((Vec2.Zero, Buttons.None), (commands[i].Move, commands[i].Held));
            // ObserveStep takes the events of one prepared step; observing again with no new
            // preparation throws.
            host.ObserveStep(game.Sim.Step(commands));
            Assert.Throws<InvalidOperationException>(() => host.ObserveStep(Array.Empty<SimEvent>()));

            // After the observed step the dash is gone and only Primary is still held: the press
            // landed once.
            Assert.Equal(Buttons.Primary, host.PrepareCommands()[0].Held);
            host.ObserveStep(game.Sim.Step(host.PrepareCommands()));
            // Seat 1's highest taken sequence is 2.
            Assert.Equal(2, host.Acknowledged(1));
            Assert.True(game.World.Players[0].Position.X > x);

            // Stepping with no input for the next tick counts one missing input. After three steps
            // the world stands at tick + 3.
            host.Step();
            Assert.Equal(1, host.MissingInputs);
            Assert.Equal(tick + 3, game.World.Tick);
        }
    }
}
