/*
 * Plays a run until the bots defeat at least two enemies, then abandons it through the escape
 * menu. It checks that the summary screen reports the abandonment, the kill count and the party
 * damage. Metric reads these figures from the screen text, taking each figure from the line after
 * its metric's name.
 */
using System;
using System.Globalization;
using System.Linq;
using Conflux.Game;
using Conflux.Sim;
using Conflux.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Conflux.Tests.UI
{
    [Collection("Engine")]
    public class SummaryTests
    {
        // The figure shown on the line under a metric's name.
        static string Metric(string screen, string name)
        {
            string[] lines = screen.Split('\n');
            // If the name is missing, IndexOf gives -1, so the first line is returned instead of
            // failing.
            return lines[Array.IndexOf(lines, name) + 1];
        }

        [Fact]
        public void SummaryShowsTheRunReport()
        {
            SimRunner runner = null;
            UiScene.Load(() =>
            {
                runner = UiScene.Runner(SceneMode.Run);
                UiScene.View<ScreensView>(runner);
                UiScene.View<MenuView>(runner);
            });
            RunStats stats = runner.Run.Stats;
            for (int i = 0; i < 3000 && stats.Kills.Sum() < 2; i++) UiScene.Step();   // the bots fight
            Assert.True(stats.Kills.Sum() >= 2, "the party defeated nobody");

            UiScene.Tap("escape");
            Assert.True(UIHost.Click("Abandon run"));
            UiScene.Step(5);
            Assert.True(runner.Run.Over);
            Assert.Equal(RunScreen.Summary, runner.Screens.Current);
            string screen = UIHost.ScreenText();
            Assert.Contains("Run abandoned", screen);
            Assert.Equal(stats.Kills.Sum().ToString(), Metric(screen, "Enemies defeated"));
            // The shown damage may be rounded, so it is parsed with invariant formatting and
            // allowed within one of the tracked total.
            Assert.InRange(double.Parse(Metric(screen, "Party damage"), NumberStyles.Number, CultureInfo.InvariantCulture), (double)stats.DamageDealt - 1, (double)stats.DamageDealt + 1);
        }
    }
}
