/*
 * Uploads queued run archives and polls the run service for verdicts on archived runs, on a timer
 * that starts after the first scene loads. Boot waits once, then calls Step every interval for as
 * long as the application is playing. Step refreshes achievements on its first pass only, drains
 * the pending queue when it has items, then refreshes runs whose stored service status is still
 * "pending". Drain uses a static flag so that a second caller arriving while a drain is still in
 * progress returns zero counts instead of sending the same items again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>Uploads queued archives without ever failing game play.</summary>
    public static class RunArchiveUploads
    {
        /// <summary>
        /// Milliseconds: ten seconds before the first pass, then ten minutes between passes.
        /// </summary>
        const int FirstDelayMs = 10000;
        const int IntervalMs = 600000;
        static bool _draining;

        /// <summary>
        /// When set, these replace the build check and the cloud status call; otherwise
        /// RunArchiveCloud is used.
        /// </summary>
        internal static Func<bool> AllowsOverride;
        internal static Func<string, Task<RunServiceStatus>> StatusOverride;
        static bool Allowed => AllowsOverride != null ? AllowsOverride() : RunArchiveCloud.AllowsBuild;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static async void Boot()
        {
            // If uploads are not allowed at boot, no loop is started for the rest of the session.
            if (!Allowed) return;
            await Task.Delay(FirstDelayMs);
            bool first = true;
            while (Application.isPlaying)
            {
                // Failures are only logged, so one bad pass does not end the loop; the next pass
                // still runs after the interval.
                try { await Step(first); }
                catch (Exception e) { Debug.LogWarning("Queued run uploads failed: " + e.Message); }
                await Task.Delay(IntervalMs);
                first = false;
            }
        }

        internal static async Task Step(bool first)
        {
            if (!Allowed) return;
            // Achievements are refreshed on the first pass only; later passes skip straight to the
            // queue.
            if (first) await AchievementSync.Refresh();
            if (RunArchiveStore.Pending().Length > 0) await Drain();
            await RefreshVerifying();
        }

        public static async Task<bool> RefreshVerifying(Func<bool> cancelled = null)
        {
            // Runs still in the upload queue are skipped here because Drain records their status
            // when it sends them.
            var queued = RunArchiveStore.Pending().Select(q => q.Report.RunId).ToHashSet();
            var ids = RunArchiveStore.List().Where(r => !queued.Contains(r.RunId)
                && RunServiceWire.ValidRunId(r.RunId)
                && RunArchiveStore.ServiceStatus(r.RunId).Item1 == "pending")
                .Select(r => r.RunId).ToArray();
            bool changed = false;
            foreach (var runId in ids)
            {
                // Cancellation is checked before each request and returns whatever has changed so
                // far.
                if (cancelled != null && cancelled()) return changed;
                try
                {
                    var status = StatusOverride != null
                        ? await StatusOverride(runId) : await RunArchiveCloud.Status(runId);
                    // A run the service still reports as pending keeps its local state and is
                    // asked about again on a later pass.
                    if (status.status == "pending") continue;
                    RunArchiveStore.MarkStatus(runId, status.status, status.reason, status.rank);
                    changed = true;
                    AchievementSync.NoteStatus(status.status);
                }
                catch (RunArchiveRejectedException e)
                {
                    RunArchiveStore.MarkStatus(runId, "rejected", e.Message, 0);
                    changed = true;
                }
                catch (Exception) { return changed; }
            }
            return changed;
        }

        /// <summary>
        /// Claim items send only the run ID, claim actor and title; every other item uploads the
        /// full report.
        /// </summary>
        public static Task<RunServiceStatus> Send(RunArchiveQueued item)
            => item.Upload == RunArchiveUpload.Claim
                ? RunArchiveCloud.Claim(item.Report.RunId, item.ClaimActor, item.Title)
                : RunArchiveCloud.Upload(item.Report, item.Title);

        /// <summary>Uploads each queued run until the queue is done or the caller stops.</summary>
        public static async Task<(int uploaded, int rejected, int retry)> Drain(
            Func<bool> cancelled = null, Action<string> progress = null)
        {
            // A concurrent call returns (0, 0, 0) without touching the queue.
            if (_draining) return (0, 0, 0);
            _draining = true;
            int uploaded = 0, rejected = 0, retry = 0;
            try
            {
                foreach (var item in RunArchiveStore.Pending())
                {
                    if (cancelled != null && cancelled()) break;
                    string runId = item.Report.RunId;
                    try
                    {
                        progress?.Invoke("Uploading saved run…");
                        var status = await Send(item);
                        RunArchiveStore.MarkStatus(runId, status.status, status.reason, status.rank);
                        RunArchiveStore.MarkUploaded(runId); uploaded++;
                        AchievementSync.NoteStatus(status.status);
                    }
                    catch (RunArchiveRejectedException e)
                    { RunArchiveStore.MarkRejected(runId, e.Message); rejected++; }
                    catch (Exception) when (RunServiceWire.QueueExpired(
                        item.SavedUtcTicks, DateTime.UtcNow.Ticks))
                    {
                        string reason = item.Upload == RunArchiveUpload.Claim
                            ? "The host's run never reached the run service."
                            : "The run service did not accept this run within seven days.";
                        RunArchiveStore.MarkRejected(runId, reason);
                        rejected++;
                    }
                    catch (Exception) { retry++; }
                }
            }
            finally { _draining = false; }
            return (uploaded, rejected, retry);
        }
    }
}
