/*
 * Drives the menu view in a run scene through its settings pages. The tests check that a
 * readability option is stored in Preferences and in the profile file, and that a key rebind takes
 * effect on the live input map and is saved. A key clash can be swapped, undone or refused, Escape
 * cancels listening, and Reset clears the saved overrides. A new resolution reverts after its
 * countdown unless kept.
 */
using System;
using Conflux.Game;
using Conflux.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Conflux.Tests.UI
{
    [Collection("Engine")]
    public class SettingsTests
    {
        /// <summary>
        /// Each test loads a fresh scene and walks Escape → Main → Settings, checking the page at
        /// each step.
        /// </summary>
        static SimRunner OpenSettings()
        {
            SimRunner runner = null;
            UiScene.Load(() =>
            {
                runner = UiScene.Runner(SceneMode.Run);
                UiScene.View<MenuView>(runner);
            });
            // In a run, Escape opens the main menu page.
            UiScene.Tap("escape");
            Assert.Equal(MenuPage.Main, runner.Overlays.Menu.Page);
            Assert.True(UIHost.Click("Settings"));
            UiScene.Step();
            Assert.Equal(MenuPage.Settings, runner.Overlays.Menu.Page);
            return runner;
        }

        [Fact]
        public void SettingsPageChangesASettingThatPreferencesKeeps()
        {
            OpenSettings();
            Assert.True(UIHost.Click("Readability"));
            UiScene.Step();
            Assert.True(UIHost.SetValue("Screen shake", "Low (25%)"));
            UiScene.Step();
            Assert.Equal(ShakeLevel.Low, Preferences.Current.shake);
            // Reads the profile back from disk, so the change is proven written, not only held in
            // memory.
            var saved = new ProfileStore(ProfileStore.DefaultPath(Environment.GetCommandLineArgs())).Load();
            Assert.Equal(ShakeLevel.Low, saved.shake);
        }

        // The key an action has in the bindings Preferences keeps.
        static string Saved(string action)
        {
            // A fresh asset starts with the default keys, then the saved overrides from
            // Preferences are applied on top.
            InputActionAsset asset = UiScene.Controls();
            asset.LoadBindingOverridesFromJson(Preferences.Current.bindings);
            return asset.FindActionMap(LocalPlayerInput.ActionMapName).FindAction(action).bindings[0].effectivePath;
        }

        [Fact]
        public void ControlsPageRebindsAnActionAndOffersASwapOnAClash()
        {
            SimRunner runner = OpenSettings();
            Assert.True(UIHost.Click("Controls"));
            UiScene.Step();
            Assert.Equal(MenuPage.Controls, runner.Overlays.Menu.Page);
            var map = runner.Input.Map;

            // The controls page labels each row with its current key.
            Assert.True(UIHost.Click("F"));       // Interact's key
            UiScene.Step();
            UiScene.Tap("g");
            UiScene.Step(10);
            Assert.Equal("<Keyboard>/g", map.FindAction("Interact").bindings[0].effectivePath);
            Assert.Equal("<Keyboard>/g", Saved("Interact"));

            Assert.True(UIHost.Click("G"));
            UiScene.Step();
            UiScene.Tap("q");                     // Ability 2's key
            UiScene.Step(10);
            // A clash pauses the rebind and asks first, and nothing is saved yet.
            Assert.Contains("Q is already used by Ability 2", UIHost.ScreenText());
            Assert.Equal("<Keyboard>/g", Saved("Interact"));
            Assert.True(UIHost.Click("Swap"));
            UiScene.Step();
            Assert.Equal("<Keyboard>/q", map.FindAction("Interact").bindings[0].effectivePath);
            // Swap gives the clashing action the key the changed action had before.
            Assert.Equal("<Keyboard>/g", map.FindAction("SlotQ").bindings[0].effectivePath);
            Assert.Equal("<Keyboard>/q", Saved("Interact"));
            Assert.Equal("<Keyboard>/g", Saved("SlotQ"));
            Assert.DoesNotContain("already used", UIHost.ScreenText());

            Assert.True(UIHost.Click("Reset to defaults"));
            UiScene.Step();
            Assert.Equal("<Keyboard>/f", map.FindAction("Interact").bindings[0].effectivePath);
            // Reset clears the saved overrides to an empty string.
            Assert.Equal(string.Empty, Preferences.Current.bindings);
        }

        [Fact]
        public void AClashCanBeUndoneAndAnUnlistedActionKeepsItsKeyAndEscapeCancels()
        {
            SimRunner runner = OpenSettings();
            Assert.True(UIHost.Click("Controls"));
            UiScene.Step();
            var map = runner.Input.Map;

            Assert.True(UIHost.Click("F"));       // Interact onto Ability 2's key, then undone
            UiScene.Step();
            UiScene.Tap("q");
            UiScene.Step(10);
            Assert.True(UIHost.Click("Undo"));
            UiScene.Step();
            Assert.Equal("<Keyboard>/f", map.FindAction("Interact").bindings[0].effectivePath);
            Assert.Equal("<Keyboard>/f", Saved("Interact"));
            Assert.DoesNotContain("already used", UIHost.ScreenText());

            Assert.True(UIHost.Click("F"));       // onto the skill tree's key, which has no row to swap into
            UiScene.Step();
            UiScene.Tap("tab");
            UiScene.Step(10);
            // The skill tree has no row on this page, so Swap is refused and the clashing key
            // stays where it was.
            Assert.True(UIHost.Click("Swap"));
            UiScene.Step();
            Assert.Contains("That key is used by Skill tree. Pick another key.", UIHost.ScreenText());
            Assert.Equal("<Keyboard>/tab", map.FindAction("Tree").bindings[0].effectivePath);
            Assert.True(UIHost.Click("Pick again"));
            UiScene.Step();
            UiScene.Tap("g");
            UiScene.Step(10);
            Assert.Equal("<Keyboard>/g", Saved("Interact"));

            Assert.True(UIHost.Click("G"));       // Escape ends the listening and changes nothing
            UiScene.Step();
            UiScene.Tap("escape");
            UiScene.Step(10);
            Assert.Equal("<Keyboard>/g", map.FindAction("Interact").bindings[0].effectivePath);
            Assert.Equal(MenuPage.Controls, runner.Overlays.Menu.Page);
            Assert.DoesNotContain("Press a key", UIHost.ScreenText());
        }

        [Fact]
        public void AResolutionRevertsUnlessKept()
        {
            OpenSettings();
            Assert.True(UIHost.SetValue("Resolution", "1280 x 720"));
            UiScene.Step();
            Assert.Equal(1280, Screen.width);
            Assert.Contains("Keep 1280 × 720?", UIHost.ScreenText());
            // Steps one frame past the keep countdown's length in frames.
            UiScene.Step(Mathf.CeilToInt(SettingsPage.KeepSeconds / EngineHost.FrameSeconds) + 1);
            // Without Keep, the screen returns to 1920 × 1080 and Preferences keeps the old width.
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));
            Assert.DoesNotContain("Keep 1280", UIHost.ScreenText());
            Assert.NotEqual(1280, Preferences.Current.width);

            Assert.True(UIHost.SetValue("Resolution", "1280 x 720"));
            UiScene.Step();
            Assert.True(UIHost.Click("Keep"));
            UiScene.Step(Mathf.CeilToInt(SettingsPage.KeepSeconds / EngineHost.FrameSeconds) + 1);
            Assert.Equal((1280, 720), (Screen.width, Screen.height));
            Assert.Equal((1280, 720), (Preferences.Current.width, Preferences.Current.height));
            // Puts the screen back to 1920 × 1080, since the screen is shared by the other
            // Engine-collection tests.
            Screen.SetResolution(1920, 1080, Screen.fullScreenMode);
        }
    }
}
