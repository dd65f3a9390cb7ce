/*
 * Drives fixed scenarios through the simulation to produce per-tick world hashes, and parses a
 * stored replay text back into those checkpoints. Setup builds a walled room with players and then
 * enemies or a boss. Commands derives deterministic inputs from tick, seed and player index, and
 * each command is round-tripped through CommandCodec before stepping. After 300 steps the world is
 * snapshotted into a second simulation, which then steps in lockstep and must hash identically on
 * every tick. ReplayContent hashes selected source files into a fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Conflux.Net;
using Conflux.Sim;

namespace Conflux.FixedValidation
{
    /// <summary>One required replay comparison point.</summary>
    public readonly struct ReplayCheckpoint
    {
        public readonly string Scenario;
        public readonly int Seed;
        public readonly int Tick;
        public readonly ulong Hash;
        public ReplayCheckpoint(string scenario, int seed, int tick, ulong hash)
        {
            Scenario = scenario;
            Seed = seed;
            Tick = tick;
            Hash = hash;
        }
    }

    /// <summary>
    /// Exercises the exact production state/action contract. One authority world evolves from tick zero
    /// without interruption; a second world is restored from the authoritative snapshot at tick 300 and,
    /// fed the same decoded commands, must keep the same canonical hash.
    /// </summary>
    public static class ProductionReplay
    {
        /// <summary>
        /// Seven scenarios times two seeds times CheckpointTicks gives 7 × 2 × 600 = 8400
        /// checkpoints, the count ReplayReport.CheckpointCount expects.
        /// </summary>
        internal static readonly string[] CheckpointScenarios =
        {
            "movement", "combat", "dense", "director", "forge", "catacomb", "library",
        };
        internal static readonly int[] CheckpointSeeds = { 5, 777 };
        public const int CheckpointTicks = 600;

        /// <summary>
        /// As an iterator, the simulation runs only while the caller enumerates, yielding one
        /// checkpoint per tick in scenario-then-seed order. Stopping early abandons the remaining
        /// work.
        /// </summary>
        public static IEnumerable<ReplayCheckpoint> Checkpoints()
        {
            for (var scenarioIndex = 0; scenarioIndex < CheckpointScenarios.Length; scenarioIndex++)
            {
                var scenario = CheckpointScenarios[scenarioIndex];
                for (var seedIndex = 0; seedIndex < CheckpointSeeds.Length; seedIndex++)
                {
                    var seed = CheckpointSeeds[seedIndex];
                    // Each scenario/seed pair starts from a freshly built world, so pairs share no
                    // simulation state.
                    var source = Setup(scenario, seed);
                    Simulation restored = null;
                    var buffer = new byte[1592];
                    for (var tick = 0; tick < CheckpointTicks; tick++)
                    {
                        var commands = Commands(source, tick, seed, scenario == "movement");
                        for (var i = 0; i < commands.Length; i++)
                        {
                            // Encoding and then decoding makes the simulation consume exactly what
                            // the codec reproduces. A failed read, or a consumed length that
                            // differs from the written length, aborts the run.
                            var written = CommandCodec.Write(in commands[i], buffer, 0);
                            if (!CommandCodec.TryRead(buffer, 0, written, out var decoded, out var decodeConsumed) || decodeConsumed != written)
                                throw new InvalidOperationException("Replay command rejected: " + scenario + "/" + seed + "/" + tick);
                            commands[i] = decoded;
                        }
                        // The source steps first and the restored world second, with the same
                        // decoded array. Restored stays null, and is skipped, until the snapshot
                        // at tick index 299.
                        source.Step(commands);
                        restored?.Step(commands);
                        var canonical = WorldHash.Of(source.World);
                        // This runs only once restored exists, so the first comparison happens at
                        // tick index 300, and a failure there reports tick 301.
                        if (restored != null && WorldHash.Of(restored.World) != canonical)
                            throw new InvalidOperationException("Replay snapshot divergence: " + scenario + "/" + seed + "/" + (tick + 1));
                        // Index 299 means 300 steps have run; both worlds continue from the state
                        // captured here.
                        if (tick == 299)
                        {
                            var capture = new byte[WorldSnapshot.BytesFor(source.World)];
                            if (WorldSnapshot.Write(source.World, capture, 0) != capture.Length) throw new InvalidOperationException("Replay snapshot size mismatch.");
                            // The restored simulation is built over the same room but with seed
                            // 999, not the run's seed. Its state comes from the snapshot, and its
                            // hash must equal the source's right after Read.
                            restored = new Simulation(source.World.Room, 999);
                            WorldSnapshot.Read(restored.World, capture, 0, out var consumedSnapshot, source.World.Run?.Arena);
                            // The consumed byte count must equal the whole capture, which catches
                            // Write and Read disagreeing on the snapshot size.
                            if (consumedSnapshot != capture.Length || WorldHash.Of(restored.World) != canonical)
                                throw new InvalidOperationException("Replay snapshot restore failed: " + scenario + "/" + seed);
                        }
                        // Ticks are reported one-based: the hash recorded for tick N is the state
                        // after N steps.
                        yield return new ReplayCheckpoint(scenario, seed, tick + 1, canonical);
                    }
                    // Drops the restored world before the next seed, so it is never stepped with
                    // another pair's commands.
                    restored = null;
                }
            }
        }

        /// <summary>
        /// Builds a longer CSV: 11 scenarios × 3 seeds × 3300 ticks. Each pair yields one row with
        /// snapshot size, a digest over every tick's hash and the final hash, and the same
        /// snapshot-and-lockstep check applies from tick 300.
        /// </summary>
        public static string Run()
        {
            var scenarios = new[]
            {
                "movement", "combat", "dense", "dense-stress", "dense-packed", "dense-mixed",
                "dense-coincident", "director", "forge", "catacomb", "library",
            };
            var seeds = new[] { 5, 11, 777 };
            const int ticks = 3300;
            const int checkpoint = 300;
            var sb = new StringBuilder("scenario,seed,ticks,snapshotBytes,stateDigest,finalHash\n");
            for (var si = 0; si < scenarios.Length; si++)
            {
                for (var ei = 0; ei < seeds.Length; ei++)
                {
                    var scenario = scenarios[si];
                    var seed = seeds[ei];
                    var sim = Setup(scenario, seed);
                    Simulation restored = null;
                    var snapshotBytes = 0;
                    // This is the FNV-1a 64-bit offset basis; the loop below folds each tick's
                    // hash into it.
                    var digest = 14695981039346656037UL;
                    var buffer = new byte[1592];

                    for (var tick = 0; tick < ticks; tick++)
                    {
                        var commands = Commands(sim, tick, seed, scenario == "movement");
                        for (var i = 0; i < commands.Length; i++)
                        {
                            var written = CommandCodec.Write(in commands[i], buffer, 0);
                            if (!CommandCodec.TryRead(buffer, 0, written, out var decoded, out var decodeConsumed) || decodeConsumed != written)
                                throw new System.Exception("Fixture command rejected: " + scenario + "/" + seed + "/" + tick);
                            commands[i] = decoded;
                        }
                        sim.Step(commands);
                        restored?.Step(commands);
                        var hash = WorldHash.Of(sim.World);
                        if (restored != null && WorldHash.Of(restored.World) != hash)
                            throw new System.Exception("Restore divergence: " + scenario + "/" + seed + "/" + (tick + 1));
                        // Feeds the 8 bytes of the tick hash, lowest byte first, through FNV-1a
                        // (xor, then multiply by the FNV prime). The digest therefore depends on
                        // every tick's hash and on their order.
                        for (var b = 0; b < 8; b++)
                        {
                            digest ^= unchecked((byte)(hash >> (8 * b)));
                            digest *= 1099511628211UL;
                        }
                        if (tick == checkpoint - 1)
                        {
                            snapshotBytes = WorldSnapshot.BytesFor(sim.World);
                            var capture = new byte[snapshotBytes];
                            if (WorldSnapshot.Write(sim.World, capture, 0) != snapshotBytes)
                                throw new System.Exception("Snapshot size contract mismatch.");
                            restored = new Simulation(sim.World.Room, 999);
                            WorldSnapshot.Read(restored.World, capture, 0, out var consumed, sim.World.Run?.Arena);
                            if (consumed != snapshotBytes || WorldHash.Of(restored.World) != hash)
                                throw new System.Exception("Initial restore mismatch: " + scenario + "/" + seed);
                        }
                    }
                    // The ticks column is the literal 3300, matching the ticks constant, and the
                    // final hash is recomputed from sim after the loop.
                    sb.Append(scenario).Append(',')
                      .Append(seed.ToString(CultureInfo.InvariantCulture)).Append(",3300,")
                      .Append(snapshotBytes.ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(digest.ToString("X16")).Append(',')
                      .Append(WorldHash.Of(sim.World).ToString("X16")).Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Four boxes along the edges enclose the play area and a fifth straddles the origin. The
        /// scenario seed is passed to Simulation.
        /// </summary>
        static Simulation Setup(string scenario, int seed)
        {
            var sim = new Simulation(new RoomShape(
                new[]
                {
                    new Box(new Vec2(-SimScalar.FromRaw(15L * 4294967296L), SimScalar.FromRaw(10L * 4294967296L)), new Vec2(SimScalar.FromRaw(15L * 4294967296L), SimScalar.FromRaw(11L * 4294967296L))),
                    new Box(new Vec2(-SimScalar.FromRaw(15L * 4294967296L), -SimScalar.FromRaw(11L * 4294967296L)), new Vec2(SimScalar.FromRaw(15L * 4294967296L), -SimScalar.FromRaw(10L * 4294967296L))),
                    new Box(new Vec2(-SimScalar.FromRaw(16L * 4294967296L), -SimScalar.FromRaw(10L * 4294967296L)), new Vec2(-SimScalar.FromRaw(15L * 4294967296L), SimScalar.FromRaw(10L * 4294967296L))),
                    new Box(new Vec2(SimScalar.FromRaw(15L * 4294967296L), -SimScalar.FromRaw(10L * 4294967296L)), new Vec2(SimScalar.FromRaw(16L * 4294967296L), SimScalar.FromRaw(10L * 4294967296L))),
                    new Box(new Vec2(-SimScalar.FromRaw(2L * 4294967296L), -SimScalar.One), new Vec2(SimScalar.FromRaw(2L * 4294967296L), SimScalar.One)),
                }), seed);

            // Scenario names starting with "dense" get four players and all others get one. The
            // players sit on one row, each shifted along x by the same step.
            var seats = scenario.StartsWith("dense") ? 4 : 1;
            for (var i = 0; i < seats; i++)
            {
                var player = sim.World.AddPlayer(new Vec2(-SimScalar.FromRaw(3L * 4294967296L) + (SimScalar)i * SimScalar.FromRaw(2L * 4294967296L), -SimScalar.FromRaw(6L * 4294967296L)), AbilityId.Bolt, AbilityId.FrostNova);
                player.Slots[2] = AbilityId.Fireball;
                player.Slots[3] = AbilityId.ArcLightning;
                if (scenario != "dense-normal")
                    player.Health = player.MaxHealth = SimScalar.FromRaw(100000L * 4294967296L);
            }

            if (scenario == "director")
            {
                sim.World.StartRoom(9, new[]
                {
                    new Vec2(-SimScalar.FromRaw(12L * 4294967296L), SimScalar.FromRaw(7L * 4294967296L)), new Vec2(SimScalar.FromRaw(12L * 4294967296L), SimScalar.FromRaw(7L * 4294967296L)),
                    new Vec2(-SimScalar.FromRaw(12L * 4294967296L), -SimScalar.FromRaw(7L * 4294967296L)), new Vec2(SimScalar.FromRaw(12L * 4294967296L), -SimScalar.FromRaw(7L * 4294967296L)),
                    new Vec2(SimScalar.Zero, SimScalar.FromRaw(8L * 4294967296L)),
                });
            }
            else if (scenario == "forge" || scenario == "catacomb" || scenario == "library")
            {
                var kind = scenario == "forge"
                    ? EnemyKind.ForgeBoss
                    : scenario == "catacomb" ? EnemyKind.CatacombBoss : EnemyKind.LibraryBoss;
                var actor = sim.World.SpawnEnemy(kind, new Vec2(SimScalar.Zero, SimScalar.FromRaw(6L * 4294967296L)), EnemyModifier.None);
                var boss = new BossState
                {
                    Kind = kind, EnemyId = actor.Id, Floor = 1, Encounter = 1,
                    Seat = actor.Position, Phase = BossPhase.Two,
                };
                // The boss AI timers are set to -1000, before the first simulated tick.
                // IntroEndTick is set only when OnAi is false.
                if (!boss.OnAi) boss.IntroEndTick = -1000;
                boss.Ai = new AiState { State = new StateId(AiStage.Idle), StateStartTick = -1000, StateEndTick = -1000 };
                sim.World.Boss = boss;
            }
            else if (scenario != "movement")
            {
                // Enemies form a grid of 13 columns with row i / 13. For example, i = 14 lands in
                // column 1, row 1, and 14 % 3 = 2 spawns a Bruiser, so two of every three enemies
                // are Bruisers.
                var count = scenario.StartsWith("dense") ? 80 : 12;
                for (var i = 0; i < count; i++)
                {
                    var kind = i % 3 == 0 ? EnemyKind.Bruiser : i % 3 == 1 ? EnemyKind.Spitter : EnemyKind.Bruiser;
                    sim.World.SpawnEnemy(kind, new Vec2(
                        -SimScalar.FromRaw(12L * 4294967296L) + (SimScalar)(i % 13) * SimScalar.FromRaw(2L * 4294967296L),
                        SimScalar.FromRaw(3L * 4294967296L) + (SimScalar)(i / 13) * SimScalar.Half), EnemyModifier.None);
                }
            }

            // Adds enemies for j = 80..399, which is 320 more, on a 27-column grid; j = 80 gives
            // column 26, row 2. Any enemy passing the central-lane test is moved up in z.
            if (scenario == "dense-packed" || scenario == "dense-mixed" || scenario == "dense-coincident")
            {
                // Keep a central player lane clear and fill the remaining cells.
                for (var j = 80; j < 400; j++)
                {
                    var x = -SimScalar.FromRaw(13L * 4294967296L) + (SimScalar)(j % 27);
                    var z = -SimScalar.FromRaw(8L * 4294967296L) + (SimScalar)(j / 27);
                    if (SimMath.Abs(x) < SimScalar.FromRaw(3L * 4294967296L) && SimMath.Abs(z) < SimScalar.FromRaw(2L * 4294967296L)) z += SimScalar.FromRaw(3L * 4294967296L);
                    var kind = j % 3 == 1 ? EnemyKind.Spitter : EnemyKind.Bruiser;
                    if (scenario == "dense-mixed")
                    {
                        // dense-mixed cycles through nine kinds by j % 9 instead of the
                        // Spitter/Bruiser split.
                        kind = (j % 9) switch
                        {
                            0 => EnemyKind.Bruiser, 1 => EnemyKind.SmallRunner, 2 => EnemyKind.Runner,
                            3 => EnemyKind.Spitter, 4 => EnemyKind.Mender, 5 => EnemyKind.Charger,
                            6 => EnemyKind.Shielder, 7 => EnemyKind.Leaper, _ => EnemyKind.Bombardier,
                        };
                    }
                    // dense-coincident puts all 320 enemies at one point, the same point where the
                    // boss scenarios spawn their boss.
                    sim.World.SpawnEnemy(
                        kind,
                        scenario == "dense-coincident" ? new Vec2(SimScalar.Zero, SimScalar.FromRaw(6L * 4294967296L)) : new Vec2(x, z),
                        EnemyModifier.None);
                }
            }
            return sim;
        }

        /// <summary>
        /// Produces one command per player, in Players order, as a pure function of tick, seed and
        /// player index, so repeated runs receive identical input.
        /// </summary>
        static PlayerCommand[] Commands(Simulation sim, int tick, int seed, bool movement)
        {
            var result = new PlayerCommand[sim.World.Players.Count];
            for (var i = 0; i < result.Length; i++)
            {
                // Direction changes every 90 ticks, and each player is one step ahead of the
                // previous one. For tick 200, i = 1: 200 / 90 = 2, plus 1 gives 3, which selects
                // (-181, 181).
                var phase = (tick / 90 + i) % 8;
                // Eight compass directions with components in 256ths.
                var mx = new[] { 256, 181, 0, -181, -256, -181, 0, 181 }[phase];
                // Diagonals use 181 because 181² + 181² = 65522, close to 256² = 65536, so
                // diagonal moves keep nearly the same length as axis moves.
                var mz = new[] { 0, 181, 256, 181, 0, -181, -256, -181 }[phase];
                var move = new Vec2((SimScalar)mx / SimScalar.FromRaw(1099511627776L), (SimScalar)mz / SimScalar.FromRaw(1099511627776L));
                // Aim changes every 45 ticks; with non-negative operands, rawX lies in -3072..3071
                // and rawZ in -2048..2047. For tick 0, seed 5, i 0: 95 % 6144 − 3072 = −2977 and
                // 35 % 4096 − 2048 = −2013.
                var rawX = (tick / 45 * 73 + seed * 19 + i * 31) % 6144 - 3072;
                var rawZ = (tick / 45 * 113 + seed * 7 + i * 67) % 4096 - 2048;
                var aim = new Vec2((SimScalar)rawX / SimScalar.FromRaw(1099511627776L), (SimScalar)rawZ / SimScalar.FromRaw(1099511627776L));
                // Primary is always held and Secondary for the first 20 of every 40 ticks. The
                // other buttons each fire on one tick of their period, and the movement scenario
                // sends no buttons.
                var buttons =
                    Buttons.Primary |
                    (tick % 40 < 20 ? Buttons.Secondary : 0) |
                    (tick % 210 == 5 ? Buttons.SlotQ : 0) |
                    (tick % 300 == 15 ? Buttons.Ultimate : 0) |
                    (tick % 180 == 0 ? Buttons.SlotE : 0);
                result[i] = new PlayerCommand(
                    sim.World.Players[i].Id,
                    move,
                    aim,
                    movement ? Buttons.None : buttons,
                    null,
                    new RecastIntents());
            }
            return result;
        }
    }

    public sealed partial class ReplayReport
    {
        public const string Fixture = "mobile-v1";
        /// <summary>
        /// Must equal the number of rows Checkpoints yields, 7 × 2 × 600.
        /// </summary>
        public const int CheckpointCount = 8400;
        public string Product { get; }
        public string Content { get; }
        public string Runtime { get; }
        public IReadOnlyList<ReplayCheckpoint> Points { get; }

        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// Strict UTF-8 without a byte order mark: invalid bytes throw instead of being replaced,
        /// and Decode turns that into a FormatException.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        static bool IsHex(char c)
        {
            return (uint)(c - '0') <= 9U || (uint)((c | 32) - 'a') <= 5U;
        }

        static string Encode(string value) => Convert.ToBase64String(Utf8.GetBytes(value));
        /// <summary>
        /// Reverses Encode, surfacing any base64 or UTF-8 error as a single FormatException with
        /// the cause attached.
        /// </summary>
        static string Decode(string value)
        {
            try { return Utf8.GetString(Convert.FromBase64String(value)); }
            catch (Exception exception) when (exception is FormatException || exception is DecoderFallbackException)
            { throw new FormatException("Invalid replay text metadata.", exception); }
        }

        /// <summary>
        /// The expected layout is index 0 magic, 1 fixture, 2 base64 product, 3 simulation revision
        /// 24, 4 content, 5 base64 runtime, 6 column header, then 8400 rows and an END footer: 8408
        /// lines in all.
        /// </summary>
        public static ReplayReport Parse(string text)
        {
            // The limit counts characters, not bytes: 2 × 1024 × 1024 = 2097152.
            if (string.IsNullOrEmpty(text) || text.Length > 2U * 1024U * 1024U)
                throw new FormatException("Replay is empty or too large.");
            // CRLF is normalised so both line-ending styles parse. A single trailing newline
            // leaves a final empty element, which is dropped below.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            string Metadata(int index, string key)
            {
                var prefix = key + ",";
                if (!lines[index].StartsWith(prefix, StringComparison.Ordinal)) throw new FormatException("Missing replay " + key);
                return lines[index].Substring(prefix.Length);
            }

            var end = lines.Length;
            if (lines[end - 1] == "") end--;
            // The length test comes first, so short input throws FormatException here before any
            // fixed index is read.
            if (end != CheckpointCount + 8 || lines[0] != "CONFLUX_REPLAY,1" || lines[1] != "fixture,mobile-v1" ||
                lines[3] != "simulation," + 24.ToString(C) ||
                lines[6] != "scenario,seed,tick,hash" ||
                lines[end - 1] != "END," + CheckpointCount.ToString(C))
                throw new FormatException("Replay header, format, simulation revision or completion footer is invalid.");

            var points = new ReplayCheckpoint[CheckpointCount];
            for (var i = 0; i < points.Length; i++)
            {
                var r = lines[i + 7].Split(',');
                // NumberStyles.None accepts digits only, so signs, spaces and negative seeds or
                // ticks are rejected. The hash must be exactly 16 hex digits, and the scenario
                // field is not checked.
                if (r.Length != 4 || !int.TryParse(r[1], NumberStyles.None, C, out var seed) ||
                    !int.TryParse(r[2], NumberStyles.None, C, out var tick) ||
                    r[3].Length != 16 ||
                    !ulong.TryParse(r[3], NumberStyles.AllowHexSpecifier, C, out var hash))
                    throw new FormatException("Malformed replay checkpoint at row " + i);
                points[i] = new ReplayCheckpoint(r[0], seed, tick, hash);
            }
            // Product and runtime are stored as base64 text and decoded, while content is taken as
            // is.
            return new ReplayReport(
                Decode(Metadata(2, "product")), Metadata(4, "content"), Decode(Metadata(5, "runtime")), points);
        }
    }

    /// <summary>Content fingerprint of all checked authority contracts, excluding the network transport.</summary>
    public static class ReplayContent
    {
        /// <summary>
        /// Hashes VERSION plus every .cs file under the Core, Sim and Net script folders, except
        /// anything under Net/Transport, with SHA-256. The result is 64 lowercase hex characters.
        /// </summary>
        public static string Fingerprint(string projectRoot)
        {
            var root = Path.GetFullPath(projectRoot);
            var files = new List<string> { "VERSION" };
            foreach (var layer in new[] { "Core", "Sim", "Net" })
            foreach (var absolute in Directory.GetFiles(Path.Combine(root, "Assets/_Project/Scripts", layer), "*.cs", SearchOption.AllDirectories))
            {
                // Separators become '/' so the same tree gives the same relative paths, exclusion
                // test and sort order on Windows and Unix.
                var relative = Path.GetRelativePath(root, absolute).Replace('\\', '/');
                if (!relative.Contains("/Net/Transport/")) files.Add(relative);
            }
            // An ordinal sort fixes the hashing order, regardless of how the file system
            // enumerates directories.
            files.Sort(StringComparer.Ordinal);
            using var sha = System.Security.Cryptography.SHA256.Create();
            foreach (var file in files)
            {
                // Each file contributes its path, a newline, its text with CRLF turned into LF,
                // and a NUL. Renaming a file or moving text between files therefore changes the
                // hash, while line-ending style does not.
                var bytes = Encoding.UTF8.GetBytes(file + "\n" + File.ReadAllText(Path.Combine(root, file)).Replace("\r\n", "\n") + "\0");
                sha.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
            }
            // Completes the SHA-256 computation after every file has been fed in.
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return BitConverter.ToString(sha.Hash!).Replace("-", "").ToLowerInvariant();
        }
    }
}
