/*
 * Drives a run scene through one shop purchase. It stages a cleared shop room, puts the player on
 * its service point with 1000 gold and closes the level-up cards. It then opens the shop with
 * Interact and clicks Buy once, checking the offers, the equipped slot and the gold shown.
 */
using System.Linq;
using Conflux.Game;
using Conflux.Sim;
using Conflux.UI;
using UnityEngine.UIElements;
using Xunit;

namespace Conflux.Tests.UI
{
    [Collection("Engine")]
    public class ShopTests
    {
        [Fact]
        public void ShopBuysAnOfferedItem()
        {
            SimRunner runner = null;
            UiScene.Load(() =>
            {
                runner = UiScene.Runner(SceneMode.Run);
                UiScene.View<ScreensView>(runner);
            });
            // A cleared shop room, staged as the game's render and test rig does, and gold to spend.
            RoomStaging.Enter(runner, 1, 2, new RoomSpec(RoomReward.Shop));
            RoomStaging.Clear(runner);
            RunState run = runner.Run;
            RunPlayer member = run.For(runner.PlayerId);
            // Standing on the service point is what lets the Interact tap on "f" below open the
            // shop.
            runner.Loop.World.FindPlayer(runner.PlayerId).Position = run.ServicePoint;
            member.Gold = 1000;
            UiScene.Step(2);
            Assert.True(UIHost.Click("Close"));   // the level-up cards the clear brought
            UiScene.Step();
            UiScene.Tap("f");
            UiScene.Step(10);
            Assert.Equal(RunScreen.Shop, runner.Screens.Current);
            RelicId[] offers = member.RelicOffers.ToArray();
            Assert.All(offers, offer => Assert.Contains(RelicCatalog.Get(offer).Name, UIHost.ScreenText()));

            Assert.True(UIHost.Click("Buy"));
            UiScene.Step(10);
            // A bought offer is left as RelicId.None, so its index tells which offer went to its
            // slot.
            int bought = member.RelicOffers.IndexOf(RelicId.None);
            Assert.True(bought >= 0, "nothing was bought");
            Assert.Equal(offers[bought], member.Equipped[(int)RelicCatalog.Get(offers[bought]).Slot]);
            // 1000 gold less the 400 this purchase costs; the screen text must show the new total
            // too.
            Assert.Equal(600, member.Gold);
            Assert.Contains("600", UIHost.ScreenText());
        }
    }
}
