/*
 * Checks that the hub's menu view opens on the title page with the game's name, and that pressing
 * Enter closes the menu and removes the title from the screen.
 */
using System.Reflection;
using Conflux.Game;
using Conflux.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Conflux.Tests.UI
{
    [Collection("Engine")]
    public class MenuTests
    {
        [Fact]
        public void TitleShowsInTheHubAndEnterLeavesIt()
        {
            // A fresh play session, as the engine starts one: the title is offered again.
            typeof(MenuView).GetMethod("ResetTitleOffer", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            SimRunner runner = null;
            UiScene.Load(() =>
            {
                runner = UiScene.Runner(SceneMode.Hub);
                UiScene.View<MenuView>(runner);
            });
            // Two frames let the view read the runner's menu state and draw the title.
            UiScene.Step(2);
            Assert.Equal(MenuPage.Title, runner.Overlays.Menu.Page);
            Assert.Contains("CONFLUX", UIHost.ScreenText());

            UiScene.Tap("enter");
            // Sixty frames give the title time to close.
            UiScene.Step(60);
            Assert.Equal(MenuPage.Closed, runner.Overlays.Menu.Page);
            Assert.DoesNotContain("CONFLUX", UIHost.ScreenText());
        }
    }
}
