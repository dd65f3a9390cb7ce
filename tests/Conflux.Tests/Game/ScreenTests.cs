/*
 * Exercises the run's screen state and its pause menu. The first test drives both through key taps
 * in a live run, once the floor intro has ended. The other tests call ScreenFlow and PauseMenu
 * directly. ScreenFlow returns the current screen from each Owe and Apply call, so every assert
 * checks the screen left by one input. PauseMenu keeps the page that opened Settings, and Back
 * walks toward that page.
 */
using Conflux.Game;
using Conflux.Sim;
using Conflux.Tests.UI;
using Xunit;

namespace Conflux.Tests.Game
{
    [Collection("Engine")]
    public class ScreenTests
    {
        [Fact]
        public void InARunTheKeysOpenTheTreeAndThePauseMenuAndEscapeBacksOut()
        {
            Rig.Booted();
            RunLaunch.Reset();
            RunLaunch.Claim(ClassId.Pyromancer);
            RunLaunch.StartRun();
            SimRunner runner = null;
            UiScene.Load(() => runner = UiScene.Runner(SceneMode.Run));
            // Taps are only checked once the floor intro is no longer active at the world's
            // current tick.
            Assert.True(Rig.Until(() => !FloorIntroRules.Active(runner.Loop.World, runner.Loop.World.Tick)));

            UiScene.Tap("tab");
            Assert.Equal(RunScreen.Tree, runner.Screens.Current);
            UiScene.Tap("escape");                      // a screen closes before the menu opens
            Assert.Equal(RunScreen.None, runner.Screens.Current);
            Assert.False(runner.Overlays.Menu.IsOpen);
            // With no screen open, escape opens the menu on its main page.
            UiScene.Tap("escape");
            Assert.Equal(MenuPage.Main, runner.Overlays.Menu.Page);
            runner.Overlays.Menu.Go(MenuPage.Settings);
            runner.Overlays.Menu.Go(MenuPage.Controls);
            UiScene.Tap("escape");
            Assert.Equal(MenuPage.Settings, runner.Overlays.Menu.Page);
            // The first escape goes from Settings back to Main; the second closes the menu.
            UiScene.Tap("escape");
            UiScene.Tap("escape");
            Assert.Equal(MenuPage.Closed, runner.Overlays.Menu.Page);
        }

        [Fact]
        public void AnOwedCardPickHoldsTheScreenUntilAnsweredAndTheSummaryOutranksIt()
        {
            var flow = new ScreenFlow();
            // Owing a card pick opens the card screen, and the tree and bench inputs cannot
            // replace it.
            Assert.Equal(RunScreen.Cards, flow.Owe(PickKind.Card));
            Assert.Equal(RunScreen.Cards, flow.Apply(ScreenInput.Tree));
            Assert.Equal(RunScreen.Cards, flow.Apply(ScreenInput.Bench));
            // Leaving range closes the card screen for now, but the pick is still owed.
            Assert.Equal(RunScreen.None, flow.Apply(ScreenInput.LeftRange));
            Assert.Equal(RunScreen.Cards, flow.Apply(ScreenInput.Tree));    // the map leads back to the owed cards
            Assert.Equal(RunScreen.None, flow.Owe(PickKind.None));          // answered

            // A point pick opens the tree; a card pick owed afterwards takes precedence.
            Assert.Equal(RunScreen.Tree, flow.Owe(PickKind.Point));
            Assert.Equal(RunScreen.Cards, flow.Owe(PickKind.Card));         // the tree closed for its answer
            Assert.Equal(RunScreen.Summary, flow.Apply(ScreenInput.RunOver));
            // Once the summary is up, neither an owed pick nor Cancel moves it; only SummaryClosed
            // does.
            Assert.Equal(RunScreen.Summary, flow.Owe(PickKind.Point));
            Assert.Equal(RunScreen.Summary, flow.Apply(ScreenInput.Cancel));
            Assert.Equal(RunScreen.None, flow.Apply(ScreenInput.SummaryClosed));
        }

        [Fact]
        public void AServiceOpensOnInteractAndClosesOnInteractWalkingAwayOrANewRoom()
        {
            var flow = new ScreenFlow();
            // Interact with no service given leaves the screen unchanged.
            Assert.Equal(RunScreen.None, flow.Apply(ScreenInput.Interact));
            Assert.Equal(RunScreen.Shop, flow.Apply(ScreenInput.Interact, Service.Shop));
            Assert.Equal(RunScreen.None, flow.Apply(ScreenInput.Interact, Service.Shop));
            // Interacting at another service switches straight to it without closing first.
            Assert.Equal(RunScreen.Rack, flow.Apply(ScreenInput.Interact, Service.Rack));
            Assert.Equal(RunScreen.None, flow.Apply(ScreenInput.LeftRange));
            Assert.Equal(RunScreen.Spawner, flow.Apply(ScreenInput.Interact, Service.Spawner));
            Assert.Equal(RunScreen.None, flow.Apply(ScreenInput.RoomChanged));
            Assert.Equal(RunScreen.Bench, flow.Apply(ScreenInput.Bench));
            Assert.Equal(RunScreen.Bench, flow.Apply(ScreenInput.LeftRange));  // a glance screen is no service
        }

        [Fact]
        public void BackReturnsToThePageThatOpenedSettings()
        {
            // The menu starts from the title page, so Back can walk only as far as Title.
            var menu = new PauseMenu();
            menu.ShowTitle();
            menu.Go(MenuPage.Settings);
            menu.Go(MenuPage.Controls);
            menu.Back();
            Assert.Equal(MenuPage.Settings, menu.Page);
            menu.Back();
            Assert.Equal(MenuPage.Title, menu.Page);
            menu.Back();
            Assert.Equal(MenuPage.Title, menu.Page);                        // the title has nothing behind it

            menu.Close();
            menu.Open();
            // ConfirmLeave opened from Main returns to Main, and one more Back closes the menu.
            menu.Go(MenuPage.ConfirmLeave);
            menu.Open();                                                    // opening again keeps the page
            Assert.Equal(MenuPage.ConfirmLeave, menu.Page);
            menu.Back();
            Assert.Equal(MenuPage.Main, menu.Page);
            menu.Back();
            Assert.False(menu.IsOpen);
        }
    }
}
