/*
 * Checks that RunLaunch refuses to start without a claimed class. It also checks that a run
 * started after a claim carries that class and the launch seed and has no practice. A practice
 * started after a second claim uses the new class and spends the practice flag.
 */
using System;
using Conflux.Game;
using Conflux.Sim;
using Conflux.Tests.UI;
using Xunit;

namespace Conflux.Tests.Game
{
    [Collection("Engine")]
    public class RunLaunchTests
    {
        [Fact]
        public void AClaimedClassStartsARunAndThenAPractice()
        {
            Rig.Booted();
            RunLaunch.Reset();
            RunLaunch.Claim(ClassId.Cryomancer);
            RunLaunch.StartRun();
            SimRunner runner = null;
            UiScene.Load(() => runner = UiScene.Runner(SceneMode.Run));
            // The scene is stepped a few frames before its run is read.
            UiScene.Step(3);

            var run = runner.Run;
            Assert.Null(run.Practice);
            Assert.Equal(ClassId.Cryomancer, run.For(runner.PlayerId).Class);
            Assert.Equal(RunLaunch.LastSeed, run.RunSeed);
            Assert.Equal(4, run.Players.Count);   // a solo run fills the other seats with bots

            RunLaunch.Claim(ClassId.Stormcaller);
            RunLaunch.StartPractice();
            UiScene.Load(() => runner = UiScene.Runner(SceneMode.Run));
            UiScene.Step(3);

            run = runner.Run;
            Assert.NotNull(run.Practice);
            Assert.Equal(ClassId.Stormcaller, run.For(runner.PlayerId).Class);
            Assert.False(RunLaunch.TakePractice());   // spent by the practice it started
        }

        [Fact]
        public void StartingWithoutAClaimIsRefused()
        {
            RunLaunch.Reset();
            // Reset clears the earlier claim, so StartRun throws.
            Assert.Throws<InvalidOperationException>(RunLaunch.StartRun);
        }
    }
}
