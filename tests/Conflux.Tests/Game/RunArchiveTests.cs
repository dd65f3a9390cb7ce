/*
 * Checks how a finished run moves through the local run archive and gets a verdict from the run
 * service. One test plays a real run against a running service, abandons it, and waits until the
 * stored status is neither "local" nor "pending". The other tests save reports directly to see
 * which reports join the upload queue, how a rejection takes one off, and how a refresh marks a
 * run the service never received as rejected. Status is always read back as a (status, reason,
 * rank) tuple.
 */
using System;
using System.Linq;
using Conflux.Game;
using Conflux.Sim;
using Conflux.Tests.UI;
using Conflux.UI;
using Xunit;

namespace Conflux.Tests.Game
{
    [Collection("Engine")]
    public class RunArchiveTests
    {
        /// <summary>
        /// Builds a complete, abandoned report with a fresh hyphen-free GUID as its id, so reports
        /// from different tests never share a RunId; only ranked eligibility varies between calls.
        /// </summary>
        static RunReport Report(bool ranked) => new RunReport
        {
            RunId = Guid.NewGuid().ToString("N"), Version = GameVersion.Current, Outcome = "Abandoned",
            Complete = true, RankedEligible = ranked,
        };

        [Fact]
        public void AFinishedRunIsKeptUploadedAndVerified()
        {
            // The using declaration holds the service flag for the whole test and disposes it when
            // the test returns.
            using var flags = Rig.Flags("-conflux-run-service", Rig.RunService());
            Rig.Booted();
            Rig.OnFrames();
            RunLaunch.Reset();
            RunLaunch.Claim(ClassId.Pyromancer);
            RunLaunch.StartRun();
            SimRunner runner = null;
            // The runner is captured inside the scene load so its recording id can be read once
            // loading is done.
            UiScene.Load(() =>
            {
                runner = UiScene.Runner(SceneMode.Run);
                UiScene.View<ScreensView>(runner);
            });
            string id = runner.RunRecordingId;
            Assert.NotNull(id);
            Assert.True(Rig.Until(() => runner.Queue(PlayerAction.Abandon())));   // once the floor's intro lets go

            // Polls until the status is anything other than local or pending, meaning the service
            // has answered either way; false means the wait ran out.
            bool answered = Rig.Until(() => RunArchiveStore.ServiceStatus(id).status is not ("local" or "pending"));
            var (status, reason, rank) = RunArchiveStore.ServiceStatus(id);
            // On a timeout the message carries the status the run was stuck in and the cloud's
            // last error.
            Assert.True(answered, $"the run stayed {status}: {RunArchiveCloud.LastError}");
            Assert.Equal(("verified", ""), (status, reason));
            Assert.True(rank >= 1);
            Assert.Contains(RunArchiveStore.List(), r => r.RunId == id && r.Complete && r.RankedEligible);
            // A verified run no longer waits in the local pending queue.
            Assert.DoesNotContain(RunArchiveStore.Pending(), q => q.Report.RunId == id);

            // The service itself is asked as well, so the test does not rely only on the local
            // store's copy of the verdict.
            Assert.Equal("verified", Rig.Await(RunArchiveCloud.Status(id)).status);
            Assert.Contains(Rig.Await(RunArchiveCloud.Board()), entry => entry.id == id);
        }

        [Fact]
        public void OnlyAnEligibleRunJoinsTheUploadQueueAndARejectionTakesItOff()
        {
            var local = Report(false);
            // A report that is not ranked-eligible stays "local" even when saved for a Host
            // upload.
            RunArchiveStore.Save(local, RunArchiveUpload.Host);
            Assert.Equal("local", RunArchiveStore.ServiceStatus(local.RunId).status);
            var hosted = Report(true);
            RunArchiveStore.Save(hosted, RunArchiveUpload.Host);   // no recording of it on disk
            Assert.Equal("local", RunArchiveStore.ServiceStatus(hosted.RunId).status);

            var claimed = Report(true);
            // A Claim upload for an eligible report is queued, and both the upload kind and claim
            // actor 2 are kept on the queued entry.
            RunArchiveStore.Save(claimed, RunArchiveUpload.Claim, claimActor: 2);
            var queued = Assert.Single(RunArchiveStore.Pending(), q => q.Report.RunId == claimed.RunId);
            Assert.Equal((RunArchiveUpload.Claim, 2), (queued.Upload, queued.ClaimActor));
            Assert.Equal("pending", RunArchiveStore.ServiceStatus(claimed.RunId).status);

            var other = Report(true);
            other.RunId = claimed.RunId;
            other.Outcome = "Defeat";
            // Saving a second report under an existing RunId with a different outcome throws
            // instead of overwriting the first one.
            Assert.Throws<InvalidOperationException>(() => RunArchiveStore.Save(other, RunArchiveUpload.Claim));

            // The empty reason given here still reads back as a non-empty reason, and the rejected
            // run leaves the pending queue.
            RunArchiveStore.MarkRejected(claimed.RunId, "");
            Assert.Equal("rejected", RunArchiveStore.ServiceStatus(claimed.RunId).status);
            Assert.False(string.IsNullOrEmpty(RunArchiveStore.ServiceStatus(claimed.RunId).reason));
            Assert.DoesNotContain(RunArchiveStore.Pending(), q => q.Report.RunId == claimed.RunId);
        }

        [Fact]
        public void ARunTheServiceDoesNotKnowIsMarkedRejectedWhenItsStatusIsRead()
        {
            using var flags = Rig.Flags("-conflux-run-service", Rig.RunService());
            Rig.Booted();
            Rig.OnFrames();
            var report = Report(true);
            RunArchiveStore.Save(report);
            // The report is forced into pending so that the refresh asks the service about a run
            // it never received.
            RunArchiveStore.MarkStatus(report.RunId, "pending", "", 0);

            Assert.True(Rig.Await(RunArchiveUploads.RefreshVerifying()));
            var (status, reason, _) = RunArchiveStore.ServiceStatus(report.RunId);
            Assert.Equal("rejected", status);
            Assert.False(string.IsNullOrEmpty(reason));
        }
    }
}
