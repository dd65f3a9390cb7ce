// Stands in for the game's run service: the uploaded runs, kept as files, and every answer derived from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Conflux.Game;
using Conflux.Net;
using Conflux.Sim;

namespace RunService
{
    /// <summary>
    /// Each run is a folder runs/&lt;id&gt; holding the uploaded recording.cfxrun and report.json and
    /// the service's run.json (uploader, titles, claims, status, verdict). Status, board,
    /// detail and achievements are read back from those files on every request.
    /// </summary>
    internal sealed class RunStore
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };
        private readonly string _runs;
        private readonly object _gate = new object();

        public RunStore(string folder)
        {
            _runs = Path.Combine(folder, "runs");
            Directory.CreateDirectory(_runs);
        }

        /// <summary>POST /runs/{id}: the multipart recording, report and optional title.</summary>
        public Reply Upload(string id, string player, string contentType, byte[] body)
        {
            var parts = Multipart.Parse(contentType, body);
            if (!parts.TryGetValue("recording", out var recording) || recording.Length == 0 || !parts.TryGetValue("report", out var reportBytes))
                return Reply.Error(400, "An upload holds the run's recording and its report.");
            string report = Encoding.UTF8.GetString(reportBytes);
            var summary = ReadReport(report);
            if (summary == null || summary.RunId != id) return Reply.Error(400, "The report does not describe this run.");
            // RunArchiveCloud.CanPublish's test of the report.
            if (!(summary.Complete && summary.RankedEligible && summary.CoverageStartTick == summary.StartTick))
                return Reply.Error(400, "Only a complete ranked run can be published.");
            string title = parts.TryGetValue("title", out var titleBytes) ? Encoding.UTF8.GetString(titleBytes) : "";

            lock (_gate)
            {
                var record = Load(id);
                if (record != null)
                {
                    // The same upload again (its answer was lost) gets the run's status; anything else is refused.
                    bool same = record.Uploader == player && File.ReadAllText(ReportPath(id)) == report
                        && File.ReadAllBytes(RecordingPath(id)).AsSpan().SequenceEqual(recording);
                    return same ? Status(id, record) : Reply.Error(409, "Another upload already holds this run id.");
                }

                Directory.CreateDirectory(Path.Combine(_runs, id));
                File.WriteAllBytes(RecordingPath(id), recording);
                File.WriteAllText(ReportPath(id), report);
                record = new RunRecord { Uploader = player, Title = title, UploadedAt = Now() };
                Verify(record, recording);
                Save(id, record);
                return Status(id, record);
            }
        }

        /// <summary>
        /// Replays the recording with the game's own RunVerifier: a Verified replay makes the run
        /// verified with its verdict, any other kind rejects it under that kind's name, and a
        /// verifier that fails rejects it as "infrastructure".
        /// </summary>
        private static void Verify(RunRecord record, byte[] recording)
        {
            var replay = new Replay();
            RunVerdict verdict;
            try
            {
                verdict = RunVerifier.Verify(new MemoryStream(recording), null, replay);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                record.Status = "rejected";
                record.Reason = "infrastructure";
                return;
            }
            if (verdict.Kind != RunVerdictKind.Verified)
            {
                record.Status = "rejected";
                record.Reason = verdict.Kind.ToString();
                return;
            }

            // The host is the uploader's seat 1; bots are the run's companions.
            int host = verdict.Header.Seats.FirstOrDefault(s => s.SeatId == 1 && s.Kind == RunSeatKind.Human).ActorId;
            record.Status = "verified";
            record.Reason = "";
            record.Verdict = new Verdict
            {
                VerifiedAt = Now(), ClearedFloor = verdict.ClearedFloor, ClearedRoom = verdict.ClearedRoom,
                ElapsedTicks = verdict.ElapsedTicks,
                Seats = verdict.Occupancy.Select(o => new VerdictSeat
                {
                    ActorId = o.ActorId,
                    Kind = o.Kind == RunSeatKind.Bot ? "companion" : o.ActorId == host ? "host" : "guest",
                    PlayerId = o.ClaimedPlayerId ?? "",
                    Earns = replay.Sim?.World.Run?.For(o.ActorId) is { } member
                        ? AchievementCatalog.EarnedBy(member.Class, verdict.ClearedFloor, verdict.ClearedRoom).ToArray()
                        : Array.Empty<string>(),
                }).ToList(),
            };
        }

        /// <summary>Keeps the replayed simulation, whose run names each actor's class.</summary>
        private sealed class Replay : IRunReplayObserver
        {
            public Simulation Sim;

            public void Started(Simulation sim) => Sim = sim;

            public void Stepped(SimWorld world, IReadOnlyList<SimEvent> events) { }
        }

        /// <summary>POST /runs/{id}/claims: {"actorId":N,"title":"..."} - the caller's seat in a run another player uploaded.</summary>
        public Reply Claim(string id, string player, byte[] body)
        {
            int actor;
            string title;
            try
            {
                using var claim = JsonDocument.Parse(body);
                actor = claim.RootElement.GetProperty("actorId").GetInt32();
                title = claim.RootElement.TryGetProperty("title", out var given) ? given.GetString() ?? "" : "";
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return Reply.Error(400, "A claim is {\"actorId\":N} with an optional title.");
            }

            lock (_gate)
            {
                var record = Load(id);
                if (record == null) return Reply.Error(404, "This run has not reached the run service yet.");
                var summary = ReadReport(File.ReadAllText(ReportPath(id)));
                if (actor <= 0 || summary == null || !Array.Exists(summary.Players, p => p.PlayerId == actor))
                    return Reply.Error(400, "This run has no player " + actor + ".");
                if (record.Claims.Exists(c => c.ActorId == actor && c.PlayerId != player))
                    return Reply.Error(409, "Another player has claimed this seat.");
                if (record.Claims.Exists(c => c.PlayerId == player && c.ActorId != actor))
                    return Reply.Error(409, "You have claimed another seat of this run.");

                var mine = record.Claims.Find(c => c.PlayerId == player);
                if (mine == null) record.Claims.Add(new SeatClaim { ActorId = actor, PlayerId = player, Title = title, ClaimedAt = Now() });
                else mine.Title = title;
                Save(id, record);
                return Status(id, record);
            }
        }

        /// <summary>GET /runs/{id}/status.</summary>
        public Reply Status(string id)
        {
            lock (_gate)
            {
                var record = Load(id);
                return record == null ? Reply.Error(404, "This run is not on the run service.") : Status(id, record);
            }
        }

        private Reply Status(string id, RunRecord record)
        {
            int rank = record.Status == "verified" ? Ranked().FindIndex(r => r.Id == id) + 1 : 0;
            return Reply.Ok(new RunServiceStatus { status = record.Status, reason = record.Reason ?? "", rank = rank });
        }

        /// <summary>GET /board: the verified runs, best first.</summary>
        public Reply Board()
        {
            lock (_gate)
            {
                var ranked = Ranked();
                return Reply.Ok(new { entries = ranked.Select((run, i) => Entry(i + 1, run)).ToArray() });
            }
        }

        /// <summary>GET /runs/{id}: a run on the board, with its report as uploaded.</summary>
        public Reply Detail(string id)
        {
            lock (_gate)
            {
                var ranked = Ranked();
                int at = ranked.FindIndex(r => r.Id == id);
                if (at < 0) return Reply.Error(404, "This run is not on the board.");
                return Reply.Ok(new { entry = Entry(at + 1, ranked[at]), report = File.ReadAllText(ReportPath(id)) });
            }
        }

        /// <summary>GET /me/achievements: what the caller earned in the verified runs whose seat they hold.</summary>
        public Reply Achievements(string player)
        {
            lock (_gate)
            {
                var earned = new Dictionary<string, (string RunId, long At)>();
                foreach (var run in Ranked())
                {
                    long at = DateTimeOffset.Parse(run.Record.Verdict.VerifiedAt, CultureInfo.InvariantCulture).ToUnixTimeSeconds();
                    foreach (var seat in run.Record.Verdict.Seats)
                    {
                        if (Holder(run.Record, seat)?.PlayerId != player) continue;
                        foreach (string achievement in seat.Earns ?? Array.Empty<string>())
                        {
                            if (!earned.TryGetValue(achievement, out var before) || at < before.At) earned[achievement] = (run.Id, at);
                        }
                    }
                }
                return Reply.Ok(new
                {
                    achievements = earned.Select(e => new { id = e.Key, runId = e.Value.RunId, earnedAt = e.Value.At }).ToArray(),
                });
            }
        }

        /// <summary>The verified runs: furthest cleared first, then fastest, then first verified.</summary>
        private List<(string Id, RunRecord Record, RunReport Report)> Ranked()
        {
            var runs = new List<(string Id, RunRecord Record, RunReport Report)>();
            foreach (string folder in Directory.GetDirectories(_runs))
            {
                string id = Path.GetFileName(folder);
                var record = Load(id);
                if (record?.Status != "verified" || record.Verdict == null) continue;
                var report = ReadReport(File.ReadAllText(ReportPath(id)));
                if (report != null) runs.Add((id, record, report));
            }
            return runs
                .OrderByDescending(r => r.Record.Verdict.ClearedFloor)
                .ThenByDescending(r => r.Record.Verdict.ClearedRoom)
                .ThenBy(r => r.Record.Verdict.ElapsedTicks)
                .ThenBy(r => r.Record.Verdict.VerifiedAt, StringComparer.Ordinal)
                .ThenBy(r => r.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The board's entry for a run: the report's players become the party's seats.</summary>
        private static RunBoardEntry Entry(int rank, (string Id, RunRecord Record, RunReport Report) run)
        {
            var verdict = run.Record.Verdict;
            var party = new List<RunBoardSeat>();
            foreach (var player in run.Report.Players)
            {
                // Actor 0 gathers unattributed damage; it is no seat.
                if (player.PlayerId <= 0) continue;
                var seat = verdict.Seats.Find(s => s.ActorId == player.PlayerId) ?? new VerdictSeat { ActorId = player.PlayerId, Kind = "guest" };
                var holder = Holder(run.Record, seat);
                party.Add(new RunBoardSeat
                {
                    name = player.Name, kind = seat.Kind, cls = player.Class,
                    confirmed = seat.Kind == "companion" || holder != null, title = holder?.Title ?? "",
                });
            }
            return new RunBoardEntry
            {
                rank = rank, clearedFloor = verdict.ClearedFloor, clearedRoom = verdict.ClearedRoom, elapsedTicks = verdict.ElapsedTicks,
                partySize = run.Report.PartySize, id = run.Id, version = run.Report.Version, outcome = run.Report.Outcome,
                verifiedAt = verdict.VerifiedAt, party = party.ToArray(),
            };
        }

        /// <summary>
        /// Who holds a seat: the uploader holds the host seat the recording names them in; a
        /// guest seat is held by the player who claimed it, where the recording names that player
        /// or nobody. Companions are held by nobody.
        /// </summary>
        private static SeatClaim Holder(RunRecord record, VerdictSeat seat)
        {
            if (seat.Kind == "companion") return null;
            if (seat.Kind == "host")
            {
                return seat.PlayerId == record.Uploader
                    ? new SeatClaim { ActorId = seat.ActorId, PlayerId = record.Uploader, Title = record.Title } : null;
            }
            return record.Claims.Find(c => c.ActorId == seat.ActorId
                && (string.IsNullOrEmpty(seat.PlayerId) || seat.PlayerId == c.PlayerId));
        }

        /// <summary>The uploaded report as the game reads it, or null when it is no report the game reads.</summary>
        private static RunReport ReadReport(string json)
        {
            try
            {
                return RunReportWire.Deserialize(json);
            }
            catch (Exception e) when (e is RunArchiveRejectedException or FormatException or ArgumentException)
            {
                return null;
            }
        }

        private string RecordingPath(string id) => Path.Combine(_runs, id, "recording.cfxrun");
        private string ReportPath(string id) => Path.Combine(_runs, id, "report.json");
        private string RecordPath(string id) => Path.Combine(_runs, id, "run.json");

        private RunRecord Load(string id)
        {
            string path = RecordPath(id);
            return File.Exists(path) ? JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(path), Json) : null;
        }

        private void Save(string id, RunRecord record)
        {
            string path = RecordPath(id);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record, Json));
            File.Move(path + ".tmp", path, true);
        }

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        /// <summary>run.json.</summary>
        private sealed class RunRecord
        {
            public string Uploader { get; set; }
            public string Title { get; set; } = "";
            public string UploadedAt { get; set; }

            /// <summary>pending until verified; then verified or rejected.</summary>
            public string Status { get; set; } = "pending";

            /// <summary>Why a run was rejected: the RunVerdictKind's name, or "infrastructure".</summary>
            public string Reason { get; set; } = "";

            /// <summary>What replaying the recording found; set for a verified run.</summary>
            public Verdict Verdict { get; set; }

            public List<SeatClaim> Claims { get; set; } = new List<SeatClaim>();
        }

        private sealed class Verdict
        {
            public string VerifiedAt { get; set; }
            public int ClearedFloor { get; set; }
            public int ClearedRoom { get; set; }
            public int ElapsedTicks { get; set; }
            public List<VerdictSeat> Seats { get; set; } = new List<VerdictSeat>();
        }

        /// <summary>A seat as the recording has it: kind host, guest or companion, the player id it names, the achievement ids it earned.</summary>
        private sealed class VerdictSeat
        {
            public int ActorId { get; set; }
            public string Kind { get; set; }
            public string PlayerId { get; set; } = "";
            public string[] Earns { get; set; } = Array.Empty<string>();
        }

        private sealed class SeatClaim
        {
            public int ActorId { get; set; }
            public string PlayerId { get; set; }
            public string Title { get; set; } = "";
            public string ClaimedAt { get; set; }
        }
    }
}
