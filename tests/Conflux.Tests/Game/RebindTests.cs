/*
 * Checks how rebinding finds clashes in the player action map, and how saved override text is
 * applied, rejected and saved again.
 */
using Conflux.Game;
using Conflux.Tests.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Conflux.Tests.Game
{
    // Rebinding a listed key and swapping on a clash, as the Controls page does it, is
    // UI.SettingsTests.ControlsPageRebindsAnActionAndOffersASwapOnAClash.
    [Collection("Engine")]
    public class RebindTests
    {
        [Fact]
        public void AClashIsFoundOnACompositesPartAndAnUnlistedActionIsNamedButNotListed()
        {
            var map = UiScene.Controls().FindActionMap(LocalPlayerInput.ActionMapName);
            var dash = map.FindAction("Dash");

            // A clashes with Move's binding 3, a listed part of its composite labelled Move left.
            dash.ApplyBindingOverride(0, "<Keyboard>/A");
            var clash = RebindSlots.ConflictWith(map, "Dash", 0).Value;
            Assert.Equal(("Move", 3), (clash.Action.name, clash.Index));
            Assert.True(RebindSlots.IsListed(clash));
            Assert.Equal("Move left", RebindSlots.LabelOf(clash));

            // Tab belongs to an action that is not listed, yet LabelOf still names it.
            dash.ApplyBindingOverride(0, "<Keyboard>/tab");
            clash = RebindSlots.ConflictWith(map, "Dash", 0).Value;
            Assert.False(RebindSlots.IsListed(clash));
            Assert.Equal("Skill tree", RebindSlots.LabelOf(clash));

            // K is free in the map, so no clash is reported.
            dash.ApplyBindingOverride(0, "<Keyboard>/k");
            Assert.Null(RebindSlots.ConflictWith(map, "Dash", 0));
        }

        [Fact]
        public void SavedBindingsThatCannotBeReadLeaveTheLayoutsOwnKeys()
        {
            LocalPlayerInput input = null;
            UiScene.Load(() =>
            {
                input = new GameObject("Player").AddComponent<LocalPlayerInput>();
                UiScene.Wire(input, "_controls", UiScene.Controls());
            });
            var dash = input.Map.FindAction("Dash");

            input.ApplyOverrides("{\"bindings\":[{\"action\":\"Player/Dash\",\"index\":0,\"path\":\"<Keyboard>/k\"}]}");
            Assert.Equal("<Keyboard>/k", dash.bindings[0].effectivePath);
            // Unreadable JSON clears the earlier override as well, so Dash falls back to the
            // layout's own space and SaveOverrides has nothing to write.
            input.ApplyOverrides("{\"bindings\":[{\"action\":");
            Assert.Equal("<Keyboard>/space", dash.bindings[0].effectivePath);
            Assert.Equal(string.Empty, input.SaveOverrides());
        }
    }
}
