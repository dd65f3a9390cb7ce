/*
 * Loads a hub with three pedestals, one of them next to the spawn, and wires a HubFlow to the
 * runner, its input and the world view. It checks the class chain: the saved class is claimed on
 * arrival, and pressing f at the near pedestal claims the Stormcaller. That claim then shows in
 * the sim, in the saved preference and in the player's caster class.
 */
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Conflux.Tests.Presentation
{
    [Collection("Engine")]
    public sealed class HubFlowTests
    {
        [Fact]
        public void HubFlowClaimsTheClassOfThePedestalThroughTheRunner()
        {
            // Sets the saved class, so the first claim on arrival can be told apart from the
            // pedestal's class.
            Preferences.SetClass(ClassId.Pyromancer);
            SimRunner runner = null;
            Stage.Load(() =>
            {
                // The Stormcaller's pedestal stands by the spawn; the others and the rift are far off.
                var hub = ScriptableObject.CreateInstance<HubData>();
                hub.Configure(null, Vector2.zero,
                    new[] { new Vector2(-12f, 8f), new Vector2(0f, 12f), new Vector2(0.5f, 0f) }, new Vector2(12f, 8f));
                runner = Stage.Runner(SceneMode.Hub, hub);
                new GameObject("Hub").AddComponent<HubFlow>()
                    .Wire("_runner", runner).Wire("_input", runner.GetComponent<LocalPlayerInput>())
                    .Wire("_world", Stage.World(runner));
            });
            PlayerState me = runner.Loop.World.FindPlayer(runner.PlayerId);
            // Walking in, the saved class is claimed.
            Assert.True(Stage.StepUntil(() => me.HubClass == (int)ClassId.Pyromancer, 30));

            // The key is held for one step and then released: a single tap.
            InputHost.Press("f");
            Stage.Steps(1);
            InputHost.Release("f");
            // Waits up to 30 steps for the sim's hub class to change.
            Assert.True(Stage.StepUntil(() => me.HubClass == (int)ClassId.Stormcaller, 30));
            Assert.Equal(ClassId.Stormcaller, Preferences.Class);
            // The caster wears it.
            Assert.Equal(ClassId.Stormcaller, PlayerClasses.Of(runner.PlayerId));
        }
    }
}
