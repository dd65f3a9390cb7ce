/*
 * Runs headless smoke checks selected by command-line flags, writes the result to a text file and
 * quits with an exit code. Boot reads the arguments after scene load. The solo path starts a real
 * run from the hub, lets it play thirty seconds, abandons it if still going, and waits for its
 * upload to leave the queue. The status path refreshes still-pending archive statuses from the
 * cloud service, then dumps every local run and the leaderboard. Both paths poll through Until and
 * catch exceptions into their output, and both write their file before Application.Quit.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>Headless smoke probes for the run service.</summary>
    public static class RunServiceProbe
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            var args = Environment.GetCommandLineArgs();
            // The two flags are checked independently, so one launch can start both probes; each
            // needs a folder argument after it.
            int solo = Array.IndexOf(args, "-conflux-smoke-solo-run");
            if (solo >= 0 && solo + 1 < args.Length)
                Solo(Path.GetFullPath(args[solo + 1]));
            int flag = Array.IndexOf(args, "-conflux-smoke-run-status");
            if (flag < 0 || flag + 1 >= args.Length) return;
            Run(Path.GetFullPath(args[flag + 1]));
        }

        private static async void Solo(string folder)
        {
            int exit = 1; string result;
            try
            {
                Directory.CreateDirectory(folder); SimRunner runner = null;
                // runner is assigned inside the predicate, so when the wait ends it holds the
                // hub's SimRunner.
                await Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Hub"
                    && (runner = UnityEngine.Object.FindFirstObjectByType<SimRunner>()) != null
                    && runner.Loop != null,
                    60, "no solo hub");
                await Task.Delay(3000);
                if (runner.UsesAuthority || RunLaunch.Party != null)
                    throw new InvalidOperationException("The hub is not solo.");
                var kit = ClassId.Pyromancer;
                var argv = Environment.GetCommandLineArgs();
                int cls = Array.IndexOf(argv, "-conflux-smoke-class");
                // An unknown or non-numeric class falls back to Pyromancer.
                if (cls >= 0 && cls + 1 < argv.Length && int.TryParse(argv[cls + 1], out var seat)
                    && Enum.IsDefined(typeof(ClassId), seat)) kit = (ClassId)seat;
                RunLaunch.Claim(kit);
                RunLaunch.StartRun(); UnityEngine.SceneManagement.SceneManager.LoadScene("DungeonRoom");
                await Until(() => (runner = UnityEngine.Object.FindFirstObjectByType<SimRunner>()) != null
                    && runner.Run != null && runner.RunRecordingId != null,
                    60, "no recorded solo run");
                string id = runner.RunRecordingId;
                // The probe sends no input for thirty seconds; a run not over by then is ended
                // with an Abandon action.
                await Task.Delay(30000);
                if (!runner.Run.Over) runner.Queue(PlayerAction.Abandon());
                // Passes only once the run is in the archive list and no longer in the pending
                // queue, within 180 seconds.
                await Until(() => RunArchiveStore.List().Any(r => r.RunId == id)
                    && RunArchiveStore.Pending().All(q => q.Report.RunId != id),
                    180, "the upload never left the queue");
                var status = RunArchiveStore.ServiceStatus(id);
                result = "run " + id + " status=" + status.status + " reason=" + status.reason
                    + " text=" + RunServiceWire.StatusText(status.status, status.reason, status.rank);
                // A rejected or not-uploaded status exits with 1; an exception leaves exit at 1 as
                // well.
                exit = status.status == "pending" || status.status == "verified" ? 0 : 1;
            }
            catch (Exception error) { result = "error " + error.GetType().Name + ": " + error.Message; }
            File.WriteAllText(Path.Combine(folder, "solo-result.txt"), result + Environment.NewLine);
            Application.Quit(exit);
        }

        /// <summary>
        /// Checks the condition after each Task.Yield against real time since startup, so the time
        /// scale does not stretch the deadline. The TimeoutException message ends up in the probe's
        /// error line.
        /// </summary>
        private static async Task Until(Func<bool> done, int seconds, string failure)
        {
            double deadline = Time.realtimeSinceStartupAsDouble + seconds;
            while (!done())
            {
                if (Time.realtimeSinceStartupAsDouble > deadline) throw new TimeoutException(failure);
                await Task.Yield();
            }
        }

        private static async void Run(string folder)
        {
            var output = new System.Text.StringBuilder(); int exit = 0;
            try
            {
                Directory.CreateDirectory(folder);
                // Runs still queued for upload are skipped when refreshing service status.
                var pending = RunArchiveStore.Pending().Select(q => q.Report.RunId).ToHashSet();
                foreach (var report in RunArchiveStore.List())
                {
                    string id = report.RunId;
                    // Only valid run ids whose local status is still pending are queried, and each
                    // answer is saved before the listing below.
                    if (pending.Contains(id) || !RunServiceWire.ValidRunId(id)
                        || RunArchiveStore.ServiceStatus(id).status != "pending") continue;
                    var status = await RunArchiveCloud.Status(id);
                    RunArchiveStore.MarkStatus(id, status.status, status.reason, status.rank);
                }
                foreach (var report in RunArchiveStore.List())
                {
                    var status = RunArchiveStore.ServiceStatus(report.RunId);
                    output.AppendLine(string.Format("run {0} status={1} reason={2} rank={3} text={4}",
                        report.RunId, status.status, status.reason, status.rank,
                        RunServiceWire.StatusText(status.status, status.reason, status.rank)));
                }
                // A trailing ? marks an unconfirmed seat; a null party prints as empty.
                foreach (var row in await RunArchiveCloud.Board())
                    output.AppendLine(string.Format("board rank={0} id={1} floor={2} room={3} ticks={4} party={5}",
                        row.rank, row.id, row.clearedFloor, row.clearedRoom, row.elapsedTicks,
                        string.Join(",", (row.party ?? Array.Empty<RunBoardSeat>())
                            .Select(p => p.name + ":" + p.kind + (p.confirmed ? "" : "?")))));
            }
            catch (Exception error)
            {
                output.AppendLine("error " + error.GetType().Name + ": " + error.Message);
                exit = 1;
            }
            File.WriteAllText(Path.Combine(folder, "run-status.txt"), output.ToString());
            Application.Quit(exit);
        }
    }
}
