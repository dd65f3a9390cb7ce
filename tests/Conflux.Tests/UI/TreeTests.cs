/*
 * Checks the skill tree screen, reached from the practice arena's kit bench. Clicking a node
 * through the real pointer path plans it, and Confirm has the runner learn the planned nodes.
 * ClickNode turns a node's drawn position into pointer coordinates, so input takes the same route
 * a mouse would. The second test plans a two-step route, removes it by clicking its first step,
 * then plans it again and learns both nodes.
 */
using System.Linq;
using Conflux.Game;
using Conflux.Sim;
using Conflux.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Conflux.Tests.UI
{
    [Collection("Engine")]
    public class TreeTests
    {
        // Clicks a node of the graph with the mouse, where the screen draws it.
        static void ClickNode(ScreensView screens, int id)
        {
            Vector2 at = screens.Tree.Graph.NodeElement(id).worldBound.center;
            // UI bounds grow downward while the pointer's y grows upward from the bottom, so y is
            // flipped against the screen height.
            InputHost.MovePointer(new Vector2(at.x, Screen.height - at.y));
            // One frame lets the move register before the click lands on the node.
            UiScene.Step();
            UiScene.Tap("leftButton");
        }

        [Fact]
        public void TreeScreenLearnsANodeThroughTheRunner()
        {
            SimRunner runner = null;
            ScreensView screens = null;
            UiScene.Load(() =>
            {
                RunLaunch.QueuePractice(true);     // the practice arena: its kit bench opens the tree
                runner = UiScene.Runner(SceneMode.Run);
                screens = UiScene.View<ScreensView>(runner);
            });
            // Tab is the Tree key in the test controls; here it opens the bench first.
            UiScene.Tap("tab");
            Assert.Equal(RunScreen.Bench, runner.Screens.Current);
            Assert.True(UIHost.Click("Skill tree"));
            UiScene.Step();
            Assert.Equal(RunScreen.Tree, runner.Screens.Current);

            RunState run = runner.Run;
            RunPlayer member = run.For(runner.PlayerId);
            // First open node the player lacks; First throws if none is reachable.
            SkillNode node = run.Tree.Nodes.First(n => !member.Learned.Contains(n.Id) && run.Tree.Reachable(n.Id, member.Learned));
            ClickNode(screens, node.Id);
            Assert.True(screens.Plan.Contains(node.Id));
            string screen = UIHost.ScreenText();
            Assert.Contains(node.Name, screen);   // the node's tooltip
            Assert.Contains(TreeScreenModel.ConfirmText(1), screen);

            Assert.True(UIHost.Click("Confirm"));
            UiScene.Step(3);
            Assert.Contains(node.Id, member.Learned);
            Assert.False(screens.Plan.Contains(node.Id));
        }

        [Fact]
        public void APlannedRouteUnplansFromItsFirstStepAndLearnsInOrder()
        {
            SimRunner runner = null;
            ScreensView screens = null;
            UiScene.Load(() =>
            {
                RunLaunch.QueuePractice(true);
                runner = UiScene.Runner(SceneMode.Run);
                screens = UiScene.View<ScreensView>(runner);
            });
            UiScene.Tap("tab");
            Assert.True(UIHost.Click("Skill tree"));
            UiScene.Step();
            RunState run = runner.Run;
            RunPlayer member = run.For(runner.PlayerId);
            // A node two steps out: not open now, open once a neighbour that is open now is held.
            SkillNode far = run.Tree.Nodes.First(n => n.Kind == NodeKind.Normal && n.ClassOnly == null
                && !run.Tree.Reachable(n.Id, member.Learned)
                && run.Tree.Links(n.Id).Any(m => run.Tree.Reachable(m, member.Learned)));

            ClickNode(screens, far.Id);
            // Planning the far node pulls in its open neighbour, so the plan holds two nodes.
            Assert.Equal(2, screens.Plan.Count);
            int first = screens.Plan.Nodes.First(id => id != far.Id);
            ClickNode(screens, first);            // the route's first step: the rest loses its way in
            Assert.Equal(0, screens.Plan.Count);

            ClickNode(screens, far.Id);
            // Planning again restores both nodes; Confirm then learns the neighbour, which makes
            // the far node reachable.
            Assert.Contains(TreeScreenModel.ConfirmText(2), UIHost.ScreenText());
            Assert.True(UIHost.Click("Confirm"));
            UiScene.Step(5);
            Assert.Contains(first, member.Learned);
            Assert.Contains(far.Id, member.Learned);
        }
    }
}
