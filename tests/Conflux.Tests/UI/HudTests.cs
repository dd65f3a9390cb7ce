/*
 * Drives a run scene with only the HUD view, then reads the drawn screen text. It checks three
 * things: the local player's health readout, that a basic attack puts a cooldown timer on screen,
 * and that a hit from an enemy lowers the shown health.
 */
using System;
using System.Globalization;
using System.Linq;
using Conflux.Game;
using Conflux.Sim;
using Conflux.UI;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Conflux.Tests.UI
{
    [Collection("Engine")]
    public class HudTests
    {
        // The cooldown readouts on screen: the numbers shown in seconds, above zero.
        static double[] Timers() => UIHost.ScreenText().Split('\n')
            .Select(line => double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) ? s : 0)
            .Where(s => s > 0).ToArray();

        [Fact]
        public void HudShowsTheLocalPlayersHealthAndAbilities()
        {
            SimRunner runner = null;
            UiScene.Load(() =>
            {
                runner = UiScene.Runner(SceneMode.Run);
                UiScene.View<HudView>(runner);
            });
            UiScene.Step(240);                    // past the floor's intro, which hides the HUD
            SimWorld world = runner.Loop.World;
            PlayerState player = world.FindPlayer(runner.PlayerId);
            Assert.Contains("100 / 100", UIHost.ScreenText());
            // Before any ability is used, no cooldown readout is shown.
            Assert.Empty(Timers());

            InputHost.Press("leftButton");        // the basic attack, in slot 1
            UiScene.Step(2);
            InputHost.Release("leftButton");
            UiScene.Step();
            // A ready tick beyond the current tick means slot 1 is cooling down.
            Assert.True(player.CooldownReadyTick[0] > world.Tick);
            double cooldown = (double)Builds.CooldownSeconds(world, player, 0);
            // Some frames have passed since the attack, so the shown seconds are at most the full
            // cooldown.
            Assert.Contains(Timers(), s => s <= cooldown);

            // Waits up to 1200 frames for an enemy to land a hit.
            for (int i = 0; i < 1200 && player.Health == player.MaxHealth; i++) UiScene.Step();
            Assert.True(player.Health < player.MaxHealth, "the enemies never hit the player");
            // Current health is shown rounded up and the maximum as it is: 87.3 of 100 shows "88 /
            // 100".
            Assert.Contains($"{Math.Ceiling((double)player.Health)} / {(double)player.MaxHealth}", UIHost.ScreenText());
        }
    }
}
