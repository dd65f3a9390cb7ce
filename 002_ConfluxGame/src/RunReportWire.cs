/*
 * Converts a finished run's RunReport to and from a compact JSON shape, and enforces size and
 * value limits in both directions. Serialize packs eleven scalar fields into one int array and
 * flattens each damage source into six doubles. It stores each distinct build once in a shared
 * table that players point to by index. Deserialize accepts either that compact shape or a plain
 * RunReport. It rejects out-of-range input by throwing, and charges a running byte budget as it
 * rebuilds objects so the expanded result stays under the same cap.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>Typed binary wire format for a finished run's statistics archive.</summary>
    public static class RunReportWire
    {
        /// <summary>
        /// One cap used three ways: the full RunReport JSON in Serialize, the incoming text in
        /// Deserialize, and the rebuild budget. 8 × 1024 × 1024 = 8,388,608 bytes.
        /// </summary>
        public const int MaximumExpandedBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Also bounds the build table on read, at five builds per checkpoint plus five for the
        /// final party.
        /// </summary>
        private const int MaximumCheckpoints = 2000;
        /// <summary>
        /// Accepts whole seconds, or up to seven fractional digits, with a literal trailing Z, so
        /// an offset such as +02:00 fails before any parsing.
        /// </summary>
        private static readonly Regex UtcTimestamp = new Regex(
            @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?Z$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Validates the report, then builds the wire object. The indexes map and builds list are
        /// shared by the final party and every checkpoint, so a build that repeats anywhere in the
        /// run is stored once.
        /// </summary>
        public static string Serialize(RunReport report)
        {
            Require(report != null && report.Schema == 1, "Unsupported run report format.");
            CheckEndedUtc(report.EndedUtc);
            // Measured on the full RunReport JSON rather than the compact output, so the cap
            // limits the expanded size.
            Require(System.Text.Encoding.UTF8.GetByteCount(UnityEngine.JsonUtility.ToJson(report))
                    <= MaximumExpandedBytes,
                "This report exceeds the expanded archive size limit; it remains saved locally.");
            // Must precede the wire object, whose c array is sized from Checkpoints.Length.
            Require(report.Checkpoints != null && report.Checkpoints.Length <= MaximumCheckpoints,
                "Too many report checkpoints.");
            var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
            var builds = new List<WireBuild>();
            // The order is fixed and Deserialize reads it back by position: 0 Seed through 8
            // PartySize, then Complete at 9 and RankedEligible at 10 as 0 or 1. Reordering one
            // side alone silently swaps fields.
            var scalars = new[]
            {
                report.Seed, report.StartTick, report.EndTick, report.CoverageStartTick,
                report.Floor, report.Room, report.ClearedFloor, report.ClearedRoom,
                report.PartySize, report.Complete ? 1 : 0, report.RankedEligible ? 1 : 0
            };
            // The final party is encoded before any checkpoint, so its builds take the lowest
            // table indexes.
            var wire = new WireReport
            {
                q = 1,
                s = report.Schema,
                i = report.RunId,
                v = report.Version,
                o = report.Outcome,
                z = report.EndedUtc,
                m = scalars,
                p = WirePlayers(report.Players, indexes, builds),
                c = new WireCheckpoint[report.Checkpoints.Length]
            };
            for (int i = 0; i < report.Checkpoints.Length; i++)
            {
                var source = report.Checkpoints[i];
                Require(source != null, "Invalid report checkpoint.");
                wire.c[i] = new WireCheckpoint
                {
                    f = source.Floor, r = source.Room, t = source.Tick, c = source.Cleared ? 1 : 0,
                    p = WirePlayers(source.Players, indexes, builds)
                };
            }
            // Assigned only after the loop, because checkpoint players can still append builds.
            wire.b = builds.ToArray();
            return UnityEngine.JsonUtility.ToJson(wire);
        }

        /// <summary>
        /// Every length, index and number is range-checked before use. A budget starting at 1024
        /// bytes tracks the approximate expanded size, so a small compact text cannot rebuild into
        /// a report past MaximumExpandedBytes.
        /// </summary>
        public static RunReport Deserialize(string json)
        {
            Require(!string.IsNullOrEmpty(json)
                    && System.Text.Encoding.UTF8.GetByteCount(json) <= MaximumExpandedBytes,
                "Archived report is too large or empty.");
            long budget = 1024; RunReportBuild[] builds;
            var wire = UnityEngine.JsonUtility.FromJson<WireReport>(json);
            Require(wire != null, "Invalid compact report.");
            // JsonUtility leaves q at 0 when the field is absent, so a plain RunReport lands here.
            // It is parsed again in its own shape, with only identity, party size and checkpoint
            // count checks.
            if (wire.q == 0)
            {
                var compatible = UnityEngine.JsonUtility.FromJson<RunReport>(json);
                Require(compatible != null && compatible.Schema == 1
                        && !string.IsNullOrEmpty(compatible.RunId) && compatible.Players != null
                        && compatible.Players.Length <= 5 && compatible.Checkpoints != null
                        && compatible.Checkpoints.Length <= MaximumCheckpoints,
                    "Unsupported raw report.");
                CheckEndedUtc(compatible.EndedUtc);
                return compatible;
            }
            Require(wire.q == 1 && wire.s == 1,
                "Unsupported compact report version.");
            CheckEndedUtc(wire.z);
            // Exactly the eleven scalars Serialize writes, with positions 9 and 10 restricted to 0
            // or 1.
            Require(wire.m != null && wire.m.Length == 11 && Flag(wire.m[9]) && Flag(wire.m[10]),
                "Invalid compact run metadata.");
            Require(wire.i != null && wire.i.Length <= 96 && wire.v != null && wire.v.Length <= 40
                    && wire.o != null && wire.o.Length <= 40,
                "Invalid compact run identity.");
            // 10,005 = five builds per checkpoint × 2,000 checkpoints + five for the final party,
            // the most Serialize can emit.
            Require(wire.b != null && wire.b.Length <= 5 * MaximumCheckpoints + 5
                    && wire.c != null && wire.c.Length <= MaximumCheckpoints,
                "Invalid compact report dimensions.");
            builds = new RunReportBuild[wire.b.Length];
            for (int i = 0; i < builds.Length; i++)
            {
                var source = wire.b[i];
                Require(source != null, "Invalid compact build.");
                builds[i] = new RunReportBuild
                {
                    Abilities = source.a, LearnedNodes = source.n, Equipment = source.e,
                    Tiers = source.t, FacetNodes = source.f, UltimateFacet = source.u,
                    Ultimate = source.ul, TreeRevision = source.r, Kit = source.k ?? Array.Empty<int>()
                };
                // Each table entry is validated once here, before any player refers to it by
                // index.
                CheckBuild(builds[i]);
            }
            var numbers = wire.m;
            var report = new RunReport
            {
                Schema = wire.s, RunId = wire.i, Version = wire.v, Outcome = wire.o, EndedUtc = wire.z,
                Seed = numbers[0], StartTick = numbers[1], EndTick = numbers[2],
                CoverageStartTick = numbers[3], Floor = numbers[4], Room = numbers[5],
                ClearedFloor = numbers[6], ClearedRoom = numbers[7], PartySize = numbers[8],
                Complete = numbers[9] == 1, RankedEligible = numbers[10] == 1,
                Players = WirePlayers(wire.p, builds, ref budget),
                Checkpoints = new RunReportCheckpoint[wire.c.Length]
            };
            for (int i = 0; i < wire.c.Length; i++)
            {
                var source = wire.c[i];
                Require(source != null && Flag(source.c), "Invalid compact checkpoint.");
                // Each checkpoint costs 128 bytes on top of its players; 2,000 empty checkpoints
                // alone charge 256,000.
                Consume(128, ref budget);
                report.Checkpoints[i] = new RunReportCheckpoint
                {
                    Floor = source.f, Room = source.r, Tick = source.t, Cleared = source.c == 1,
                    Players = WirePlayers(source.p, builds, ref budget)
                };
            }
            return report;
        }

        /// <summary>
        /// Null arrays fail in CheckArray, and TreeRevision must be 0 or 2. An Ultimate of 0 skips
        /// the catalog lookup; any other value must appear in UltimateCatalog.All.
        /// </summary>
        private static void CheckBuild(RunReportBuild b)
        {
            CheckArray(b.Abilities, 32); CheckArray(b.LearnedNodes, 512); CheckArray(b.Equipment, 32);
            CheckArray(b.Tiers, 32); CheckArray(b.FacetNodes, 32);
            CheckArray(b.Kit ?? Array.Empty<int>(), 32);
            if (b.UltimateFacet < 0 || b.UltimateFacet > 2)
                throw new FormatException("Invalid ultimate facet.");
            if (b.TreeRevision != 0 && b.TreeRevision != 2)
                throw new FormatException("Invalid tree revision.");
            if (b.Ultimate != 0 && System.Array.IndexOf(UltimateCatalog.All, (AbilityId)b.Ultimate) < 0)
                throw new FormatException("Invalid ultimate.");
        }

        /// <summary>
        /// For example, 33 abilities or a single value of 100001 throws.
        /// </summary>
        private static void CheckArray(int[] values, int max)
        {
            Require(values != null && values.Length <= max, "Invalid compact build dimensions.");
            foreach (var value in values) Require(value >= 0 && value <= 100000, "Invalid compact build value.");
        }

        /// <summary>
        /// Every array is copied, so the returned build shares none with the table entry it came
        /// from.
        /// </summary>
        private static RunReportBuild CloneBuild(RunReportBuild b)
        {
            return new RunReportBuild
            {
                Abilities = (int[])b.Abilities.Clone(), LearnedNodes = (int[])b.LearnedNodes.Clone(),
                Equipment = (int[])b.Equipment.Clone(), Tiers = (int[])b.Tiers.Clone(),
                FacetNodes = (int[])b.FacetNodes.Clone(), UltimateFacet = b.UltimateFacet,
                Ultimate = b.Ultimate, TreeRevision = b.TreeRevision,
                Kit = (int[])(b.Kit ?? Array.Empty<int>()).Clone()
            };
        }

        private static bool Flag(int value) { return value == 0 || value == 1; }
        /// <summary>
        /// Null or empty means no finish time and passes. Otherwise the pattern fixes the shape,
        /// and TryParseExact rejects impossible values, such as month 13, that still match it.
        /// </summary>
        private static void CheckEndedUtc(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            DateTimeOffset ignored;
            Require(UtcTimestamp.IsMatch(value) && DateTimeOffset.TryParseExact(value,
                    new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" },
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out ignored),
                "Invalid run finish time; expected a UTC ISO 8601 timestamp.");
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// True only for whole numbers in [min, max]; 2.5 fails even with max 10.
        /// </summary>
        private static bool Integer(double value, int min, int max)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value)
                && value >= min && value <= max && value == Math.Truncate(value);
        }
        private static void Require(bool valid, string message)
        {
            if (!valid) throw new RunArchiveRejectedException(message);
        }

        [Serializable] private sealed class WireReport
        {
            /// <summary>
            /// 1 for the compact form; 0 when the field is missing, which is what Deserialize tests
            /// to detect a plain RunReport.
            /// </summary>
            public int q;
            public int s; public string i; public string v; public string o; public string z;
            public int[] m;
            public WirePlayer[] p;
            public WireCheckpoint[] c;
            public WireBuild[] b;
        }

        [Serializable] private sealed class WirePlayer
        {
            public int i;
            public int c;
            public int l;
            public int k;
            public int r;
            /// <summary>
            /// Index into WireReport.b.
            /// </summary>
            public int b;
            public string n;
            public float d;
            public float t;
            /// <summary>
            /// Six values per damage source: section, ability, element, reaction, spread flag and
            /// amount.
            /// </summary>
            public double[] s;
            public float[] u;
        }

        [Serializable] private sealed class WireCheckpoint
        {
            public int f;
            public int r;
            public int t;
            public int c;
            public WirePlayer[] p;
        }

        /// <summary>
        /// The arrays mirror the build's ability, node, equipment, tier, facet and kit lists; u, ul
        /// and r hold UltimateFacet, Ultimate and TreeRevision.
        /// </summary>
        [Serializable] private sealed class WireBuild
        {
            public int[] a;
            public int[] n;
            public int[] e;
            public int[] t;
            public int[] f;
            public int[] k;
            public int u;
            public int ul;
            public int r;
        }

        /// <summary>
        /// The build's JSON is the dedupe key, so builds with equal contents share one index, and
        /// CheckBuild runs only when a key is first seen. For example, two players whose builds
        /// never change over 50 checkpoints yield a table of two entries.
        /// </summary>
        private static WirePlayer[] WirePlayers(RunReportPlayer[] players,
            Dictionary<string, int> indexes, List<WireBuild> builds)
        {
            Require(players != null && players.Length <= 5, "Invalid report party.");
            var wire = new WirePlayer[players.Length];
            for (int pi = 0; pi < players.Length; pi++)
            {
                var player = players[pi];
                Require(player != null && player.Build != null && player.Sources != null
                        && player.Sources.Length <= 512 && player.StatusSeconds != null
                        && player.StatusSeconds.Length <= 64,
                    "Invalid report player data.");
                var key = UnityEngine.JsonUtility.ToJson(player.Build);
                int buildIndex;
                if (!indexes.TryGetValue(key, out buildIndex))
                {
                    CheckBuild(player.Build);
                    buildIndex = builds.Count;
                    indexes.Add(key, buildIndex);
                    // The table entry holds the player's own arrays, which are not copied before
                    // the final ToJson.
                    builds.Add(new WireBuild
                    {
                        a = player.Build.Abilities, n = player.Build.LearnedNodes,
                        e = player.Build.Equipment, t = player.Build.Tiers,
                        f = player.Build.FacetNodes, u = player.Build.UltimateFacet,
                        ul = player.Build.Ultimate, k = player.Build.Kit, r = player.Build.TreeRevision
                    });
                }

                // Three sources become 18 doubles; each Amount widens from float to double.
                var sources = new double[player.Sources.Length * 6];
                for (int s = 0; s < player.Sources.Length; s++)
                {
                    var source = player.Sources[s];
                    Require(source != null && Finite(source.Amount), "Invalid report damage source.");
                    int o = s * 6;
                    sources[o] = source.Section; sources[o + 1] = source.Ability;
                    sources[o + 2] = source.Element; sources[o + 3] = source.Reaction;
                    sources[o + 4] = source.Spread ? 1 : 0; sources[o + 5] = source.Amount;
                }
                wire[pi] = new WirePlayer
                {
                    i = player.PlayerId, n = player.Name, c = player.Class, l = player.Level,
                    d = player.Damage, t = player.DamageTaken, k = player.Kills, r = player.Revives,
                    b = buildIndex, s = sources, u = player.StatusSeconds
                };
            }
            return wire;
        }

        /// <summary>
        /// The budget is cumulative across the whole report; the first call that pushes it past the
        /// cap throws.
        /// </summary>
        private static void Consume(int bytes, ref long budget)
        {
            budget += bytes;
            Require(budget <= MaximumExpandedBytes, "Expanded report exceeds the archive size limit.");
        }

        /// <summary>
        /// Rebuilds players from the compact form. Each player is checked, gets its own copy of its
        /// build, and is charged its rebuilt JSON size plus 16 bytes.
        /// </summary>
        private static RunReportPlayer[] WirePlayers(WirePlayer[] players,
            RunReportBuild[] builds, ref long budget)
        {
            Require(players != null && players.Length <= 5, "Invalid compact party.");
            var output = new RunReportPlayer[players.Length];
            for (int pi = 0; pi < players.Length; pi++)
            {
                var player = players[pi];
                // 3072 = 512 sources × 6 values, matching the encoder's 512-source limit. The
                // multiple-of-6 rule rules out a trailing partial source.
                Require(player != null && player.b >= 0 && player.b < builds.Length
                        && player.n != null && player.n.Length <= 40
                        && player.s != null && player.s.Length <= 3072 && player.s.Length % 6 == 0
                        && player.u != null && player.u.Length <= 64
                        && Finite(player.d) && Finite(player.t),
                    "Invalid compact player or build index.");
                foreach (var seconds in player.u)
                    Require(Finite(seconds) && seconds >= 0f, "Invalid compact status duration.");
                var sources = new RunReportSource[player.s.Length / 6];
                for (int si = 0; si < sources.Length; si++)
                {
                    int o = si * 6;
                    // Section 0–2, ability 0–10000, element and reaction 0–100 and spread 0–1 must
                    // all be whole numbers. The amount must be finite and in 0–1e12 before
                    // narrowing to float.
                    Require(Integer(player.s[o], 0, 2) && Integer(player.s[o + 1], 0, 10000)
                            && Integer(player.s[o + 2], 0, 100)
                            && Integer(player.s[o + 3], 0, 100) && Integer(player.s[o + 4], 0, 1)
                            && !double.IsNaN(player.s[o + 5]) && !double.IsInfinity(player.s[o + 5])
                            && player.s[o + 5] >= 0 && player.s[o + 5] <= 1e12,
                        "Invalid compact damage source.");
                    sources[si] = new RunReportSource
                    {
                        Section = (int)player.s[o], Ability = (int)player.s[o + 1],
                        Element = (int)player.s[o + 2], Reaction = (int)player.s[o + 3],
                        Spread = player.s[o + 4] == 1, Amount = (float)player.s[o + 5]
                    };
                }
                var entry = new RunReportPlayer
                {
                    PlayerId = player.i, Name = player.n, Class = player.c, Level = player.l,
                    Damage = player.d, DamageTaken = player.t, Kills = player.k, Revives = player.r,
                    Build = builds[player.b], Sources = sources,
                    StatusSeconds = (float[])player.u.Clone()
                };
                // Measured while Build still points at the shared table entry. The clone that
                // follows keeps edits to one player's build from reaching other players that use
                // the same index.
                Consume(System.Text.Encoding.UTF8.GetByteCount(UnityEngine.JsonUtility.ToJson(entry)) + 16,
                    ref budget);
                entry.Build = CloneBuild(entry.Build);
                output[pi] = entry;
            }
            return output;
        }
    }
}
