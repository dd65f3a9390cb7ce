/*
 * Builds a tabbed settings panel from UI Toolkit controls, one section shown per tab, where each
 * control's callback writes into Preferences through Change or Preview and some also push the new
 * value to display, shadow or graphics code. Refresh copies Preferences.Current back into the
 * controls without firing their callbacks, and Tick must run every frame to update diagnostics
 * text and drive the resolution countdown. A chosen resolution is applied at once, but the
 * previous size and mode are remembered. Keep stores the new size, while Revert, the timeout, a
 * window-mode change or Leave restore the old one. When MobileInputMode is enabled, the Display
 * tab is hidden, the frame cap table is swapped and the touch-only controls are shown.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>Tabbed, immediately-applying settings with resolution retention until confirmed.</summary>
    public sealed class SettingsPage : VisualElement
    {
        /// <summary>
        /// Seconds a newly chosen resolution stays on screen before Tick reverts it, unless Keep is
        /// pressed first.
        /// </summary>
        public const float KeepSeconds = 10f;
        private readonly DropdownField _shake, _window, _resolution, _frameCap;
        /// <summary>
        /// Index-aligned with FlashOrder: the hit flash dropdown index is used directly as an index
        /// into FlashOrder, so both lists must keep the same length and order.
        /// </summary>
        private static readonly List<string> FlashLabels = new List<string>
            { "Off", "Low (25%)", "Medium (50%)", "High (75%)", "Full (100%)" };
        private static readonly FlashLevel[] FlashOrder =
            { FlashLevel.Off, FlashLevel.Low, FlashLevel.Medium, FlashLevel.High, FlashLevel.Full };
        /// <summary>
        /// Cap values index-aligned with the frame cap dropdown labels; the dropdown index indexes
        /// this array directly. ApplyTouchMode swaps it together with the label list.
        /// </summary>
        private int[] _frameCaps = ProfileData.FrameCaps;
        /// <summary>
        /// Maps the shake dropdown index to a ShakeLevel; Refresh reverses this with Array.IndexOf
        /// and shows the first entry when the stored level isn't listed.
        /// </summary>
        private static readonly ShakeLevel[] ShakeOrder =
            { ShakeLevel.Off, ShakeLevel.Low, ShakeLevel.Medium, ShakeLevel.High, ShakeLevel.Full };
        /// <summary>
        /// ChooseWindowMode casts the selected index straight to WindowMode, so this order must
        /// match that enum.
        /// </summary>
        private static readonly List<string> Modes = new List<string> { "Fullscreen", "Borderless", "Windowed" };
        private readonly Toggle _shadows, _vsync;
        private readonly Label _graphicsNote;
        private readonly RadioButtonGroup _numbers, _reactions;
        private readonly Toggle _overlay;
        private readonly Label _capNote;
        private readonly VisualElement _keep;
        private readonly Label _keepText;
        /// <summary>
        /// Resolutions from DisplayOptions, index-aligned with the Resolution dropdown labels of
        /// the form "W x H".
        /// </summary>
        private readonly List<Vector2Int> _sizes;
        /// <summary>
        /// Screen size and mode from before the first pick of a pending resolution change;
        /// RevertResolution restores them.
        /// </summary>
        private Vector2Int _previousSize;
        private FullScreenMode _previousMode;
        /// <summary>
        /// Size awaiting confirmation; it appears in the countdown text and KeepResolution stores
        /// it.
        /// </summary>
        private Vector2Int _chosenSize;
        private readonly Action _controlsTab;
        private readonly VisualElement _tabs;
        private readonly ScrollView _scroll;
        private readonly VisualElement _display, _readability, _performance, _audio, _touch;
        private readonly Toggle _captureToggle;
        private readonly Label _captureStatus;
        private readonly DropdownField _flash, _effects, _outline;
        private readonly SliderInt _master, _music, _sfx, _ui;
        private readonly Toggle _muteUnfocused;
        private readonly SliderInt _touchScale, _touchOpacity, _touchAimSensitivity;
        private readonly Toggle _touchMirrored;
        private SettingsTab _tab;
        /// <summary>
        /// Unscaled time at which a pending resolution reverts. A negative value means no change is
        /// pending, and every caller checks only the sign.
        /// </summary>
        private float _keepUntil = -1f;
        /// <summary>
        /// Index-aligned with MobileCapLabels, the same way _frameCaps pairs with the desktop
        /// labels.
        /// </summary>
        private static readonly int[] MobileFrameCaps = { 30, 60, 120, 0 };
        private static readonly List<string> MobileCapLabels = new List<string> { "30", "60", "120", "60 (default)" };
        private static readonly List<string> DesktopCapLabels = new List<string> { "60", "120", "144", "Unlimited" };
        private readonly DropdownField _mobileGraphics;
        /// <summary>
        /// Layout currently built; ApplyTouchMode compares it with MobileInputMode.Enabled to
        /// detect a switch.
        /// </summary>
        private bool _touchLayout;

        public SettingsPage(Action back, Action controls)
        {
            this.Framed(ShapeKind.Chamfer);
            AddToClassList("k-panel");
            AddToClassList("m-panel"); AddToClassList("m-settings"); AddToClassList("motion");
            Add(MenuKit.Title("Settings"));
            _controlsTab = controls;
            // ShowTab and ApplyTouchMode address the tab children by position: child 0 is hidden
            // on touch, child 2 is relabelled, and highlighting compares the child position with
            // (int)tab. The SettingsTab values must therefore follow the children's order.
            _tabs = MenuKit.Tabs(SettingsTab.Display, Pick);
            Add(_tabs);
            var scroll = new ScrollView { mode = ScrollViewMode.Vertical };
            _scroll = scroll;
            scroll.AddToClassList("m-scroll");
            Add(scroll);

            // The sections live inside the scroll view in this order. ShowTab displays at most one
            // of them.
            _display = Section(scroll);
            _readability = Section(scroll);
            _performance = Section(scroll);
            _audio = Section(scroll);
            _touch = Section(scroll);
            _touch.name = "mobile-touch-settings";
            _touch.Add(MenuKit.Text("m-muted", "Adjust the on-screen controls, then try them in play."));

            _window = Choice(_display, "Window mode", Modes, ChooseWindowMode);
            _sizes = DisplayOptions.Resolutions();
            _resolution = Choice(_display, "Resolution",
                _sizes.ConvertAll(s => $"{s.x} x {s.y}"), ChooseResolution);
            // Built here but added near the end of the constructor, so the Keep/Revert bar sits
            // below the scroll view rather than inside a section.
            _keep = new VisualElement();
            _keep.AddToClassList("m-keep");
            _keep.style.display = DisplayStyle.None;
            _keepText = MenuKit.Text("m-warning", "");
            _keep.Add(_keepText);
            _keep.Add(MenuKit.Row(
                MenuKit.ButtonFor("Keep", KeepResolution, true, false),
                MenuKit.ButtonFor("Revert", RevertResolution, false, false)));

            // Clamping the index keeps ShakeOrder in range even if the label list and the array
            // differ in length.
            _shake = Choice(_readability, "Screen shake",
                new List<string> { "Off", "Low (25%)", "Medium (50%)", "High (75%)", "Full" },
                i => Preferences.Change(d =>
                    d.shake = ShakeOrder[Mathf.Clamp(i, 0, ShakeOrder.Length - 1)]));
            // The radio index 0..2 is stored as an int here, while the reaction labels cast it to
            // FloatingTextVisibility.
            _numbers = VisibilityChoice(_readability, "Damage numbers", "damage-number-visibility",
                i => Preferences.Change(d => d.damageNumberVisibility = i));
            _reactions = VisibilityChoice(_readability, "Reaction labels", "reaction-label-visibility",
                i => Preferences.Change(d => d.reactionLabelVisibility = (FloatingTextVisibility)i));
            _flash = Choice(_readability, "Hit flash", FlashLabels,
                i => Preferences.Change(d => d.hitFlash = FlashOrder[i]));
            // The index reads ProfileData.EffectPercents directly, so that table needs at least
            // one entry per label.
            _effects = Choice(_readability, "Other players' effects",
                new List<string> { "Low (25%)", "Medium (50%)", "High (75%)", "Full (100%)" },
                i => Preferences.Change(d => d.othersEffectsPercent = ProfileData.EffectPercents[i]));
            // The index is cast to EnemyOutlineColour, so the labels must follow that enum's
            // order.
            _outline = Choice(_readability, "Enemy outline",
                new List<string> { "Cream", "White", "Yellow", "Cyan", "Off" },
                i => Preferences.Change(d => d.enemyOutline = (EnemyOutlineColour)i));
            // The toggle shows the inverse of disableShadows. ApplyShadows runs after Change so
            // that it reads the updated Preferences.Current.
            _shadows = Switch(_readability, "Shadows", on =>
            { Preferences.Change(d => d.disableShadows = !on); DisplayOptions.ApplyShadows(Preferences.Current); });
            _shadows.name = "shadows";

            // The lambda reads _touchScale, which is already assigned by the time any value change
            // can fire. The label repeats the live percentage, and saving happens when the drag
            // ends, as set up in Volume.
            _touchScale = Volume(_touch, "Touch control size", v =>
            {
                Preferences.Preview(d => d.touchScalePercent = v);
                _touchScale.label = $"Touch control size ({v}%)";
            }, 75, 150);
            _touchOpacity = Volume(_touch, "Touch control opacity", v =>
            {
                Preferences.Preview(d => d.touchOpacityPercent = v);
                _touchOpacity.label = $"Touch control opacity ({v}%)";
            }, 35, 100);
            _touchAimSensitivity = Volume(_touch, "Ground aim sensitivity", v =>
            {
                Preferences.Preview(d => d.touchAimSensitivityPercent = v);
                _touchAimSensitivity.label = $"Ground aim sensitivity ({v}%)";
            }, 50, 400);
            _touchAimSensitivity.tooltip = "Adjusts ground-target drag distance. Higher values use a smaller aim wheel. Directional spell turning is unaffected.";
            _touchMirrored = Switch(_touch, "Mirror touch controls", on =>
                Preferences.Change(d => d.touchMirrored = on));
            var controlGuide = new VisualElement();
            controlGuide.AddToClassList("m-control-guide");
            controlGuide.Add(MenuKit.Text("m-control-guide-title", "Combat gestures"));
            controlGuide.Add(MenuKit.Text("m-muted", "Tap a skill to quick cast. Drag to aim, then release to cast. Release over Cancel to back out."));
            controlGuide.Add(MenuKit.Text("m-muted", "Tap Ping, then tap the ground to mark a spot. Hold on the ground to open the callout wheel, then drag and release to choose."));
            _touch.Add(controlGuide);

            // The index is cast to MobileGraphicsQuality and normalized before it is stored. Apply
            // then runs against the stored value.
            _mobileGraphics = Choice(_performance, "Graphics quality",
                new List<string> { "High", "Balanced", "Battery saver" },
                i =>
                {
                    Preferences.Change(d => d.mobileGraphicsQuality =
                        MobileGraphicsOptions.Normalize((MobileGraphicsQuality)i));
                    MobileGraphicsOptions.Apply(Preferences.Current);
                });
            _mobileGraphics.name = "mobile-graphics-quality";
            _graphicsNote = MenuKit.Text("m-muted", "Lower settings reduce scene resolution, " +
                "ambient shading and shadow quality. The HUD stays sharp. Frame cap is separate.");
            _performance.Add(_graphicsNote);
            // Refresh is called so that the frame cap's enabled state and the vsync note follow
            // the new vsync value.
            _vsync = Switch(_performance, "Vsync", on =>
            { Preferences.Change(d => d.vsync = on); DisplayOptions.ApplyFrame(Preferences.Current); Refresh(); });
            // The labels chosen here can be replaced by ApplyTouchMode. The callback reads
            // _frameCaps when it fires, so it always uses the table swapped in with those labels.
            _frameCap = Choice(_performance, "Frame cap",
                MobileInputMode.Enabled ? MobileCapLabels : DesktopCapLabels,
                i =>
                {
                    Preferences.Change(d => d.frameCap = _frameCaps[i]);
                    DisplayOptions.ApplyFrame(Preferences.Current);
                });
            _capNote = MenuKit.Text("m-muted", "Ignored while vsync is on.");
            _performance.Add(_capNote);
            _overlay = Switch(_performance, "Performance overlay",
                on => Preferences.Change(d => d.performanceOverlay = on));
            // This switch goes straight to DevelopmentDiagnostics instead of Preferences. Refresh
            // and Tick display Preferences.Current.hitchCapture, so the toggle shows whatever that
            // call leads to being stored.
            _captureToggle = Switch(_performance, "Hitch capture",
                DevelopmentDiagnostics.SetHitchCapture);
            _captureStatus = MenuKit.Text("m-muted", DevelopmentDiagnostics.FrameStatus);
            _performance.Add(_captureStatus);

            // Audio sliders use Volume's default 0..100 range.
            _master = Volume(_audio, "Master", v => Preferences.Preview(d => d.masterVolume = v));
            _music = Volume(_audio, "Music", v => Preferences.Preview(d => d.musicVolume = v));
            _sfx = Volume(_audio, "Sound effects", v => Preferences.Preview(d => d.sfxVolume = v));
            _ui = Volume(_audio, "Interface", v => Preferences.Preview(d => d.uiVolume = v));
            _muteUnfocused = Switch(_audio, "Mute when unfocused",
                on => Preferences.Change(d => d.muteWhenUnfocused = on));

            // Leave runs before navigating away, so any pending resolution is reverted and
            // preferences are saved first.
            var backButton = MenuKit.ButtonFor("Back", () => { Leave(); back?.Invoke(); }, true, false);
            backButton.Cue = UiCue.Back;
            Add(_keep);
            Add(MenuKit.Row(backButton));
            // Nothing in the constructor reads stored preferences, so the controls show their
            // first option until Refresh runs. On touch devices ApplyTouchMode sees a change from
            // the initial false layout and moves _tab to Controls.
            ApplyTouchMode();
            ShowTab(_tab);
        }

        /// <summary>
        /// On desktop the Controls tab hands off to the external controls page via the callback;
        /// under the touch layout it opens the touch section.
        /// </summary>
        private void Pick(SettingsTab tab)
        {
            if (tab == SettingsTab.Controls && !MobileInputMode.Enabled) { _controlsTab?.Invoke(); return; }
            ShowTab(tab);
        }
        public void ShowTab(SettingsTab tab)
        {
            // The touch layout has no Display tab, so a request for it becomes Controls. The
            // scroll resets only when the tab actually changes.
            if (_touchLayout && tab == SettingsTab.Display) tab = SettingsTab.Controls;
            if (_touchLayout && tab != _tab) _scroll.scrollOffset = Vector2.zero;
            // Leave reverts any pending resolution and saves. It therefore runs on every call for
            // a tab other than Display, including the call at the end of Refresh.
            if (tab != SettingsTab.Display) Leave();
            _tab = tab;
            _display.style.display = tab == SettingsTab.Display ? DisplayStyle.Flex : DisplayStyle.None;
            _readability.style.display = tab == SettingsTab.Readability ? DisplayStyle.Flex : DisplayStyle.None;
            _performance.style.display = tab == SettingsTab.Performance ? DisplayStyle.Flex : DisplayStyle.None;
            _audio.style.display = tab == SettingsTab.Audio ? DisplayStyle.Flex : DisplayStyle.None;
            // The Controls tab has a section only under the touch layout; on desktop, Pick sends
            // that tab elsewhere.
            _touch.style.display = _touchLayout && tab == SettingsTab.Controls ? DisplayStyle.Flex : DisplayStyle.None;
            var index = 0;
            // Marks the tab whose child position equals the tab's enum value.
            foreach (VisualElement child in _tabs.Children())
                child.EnableInClassList("is-on", index++ == (int)tab);
        }

        private static VisualElement Section(VisualElement parent)
        {
            var section = new VisualElement();
            parent.Add(section);
            return section;
        }

        private void ApplyTouchMode()
        {
            var touch = MobileInputMode.Enabled;
            // _tab is reset only when the layout flips, so the user's tab survives repeated
            // Refresh calls.
            if (touch != _touchLayout) _tab = touch ? SettingsTab.Controls : SettingsTab.Display;
            _touchLayout = touch;
            // The value table and label list are swapped together to keep dropdown indices
            // aligned. The frame cap selection itself is corrected later by Refresh.
            _frameCaps = touch ? MobileFrameCaps : ProfileData.FrameCaps;
            var caps = touch ? MobileCapLabels : DesktopCapLabels;
            // Choices are compared by reference, so they are reassigned only when a different list
            // object is needed.
            if (_frameCap.choices != caps) _frameCap.choices = caps;
            EnableInClassList("m-settings--touch", touch);
            _tabs[0].style.display = touch ? DisplayStyle.None : DisplayStyle.Flex;
            ((KitButton)_tabs[2]).Text = touch ? "Touch controls" : "Controls";
            _mobileGraphics.style.display = _graphicsNote.style.display =
                touch ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void Refresh()
        {
            // Runs first so that _frameCaps and _touchLayout match the current mode before the
            // frame cap lookup and the visibility choices below.
            ApplyTouchMode();
            var d = Preferences.Current;
            // The controls are filled with SetValueWithoutNotify or Set, so no change callback
            // fires and nothing is written back to Preferences.
            Set(_mobileGraphics, (int)MobileGraphicsOptions.Normalize(d.mobileGraphicsQuality));
            _shadows.SetValueWithoutNotify(!d.disableShadows);
            Set(_shake, Mathf.Max(0, Array.IndexOf(ShakeOrder, d.shake)));
            // Uses the stored window mode once the user has set one; otherwise it derives the mode
            // from the screen's current mode.
            Set(_window, (int)(d.displaySet ? d.windowMode
                : DisplayOptions.WindowModeOf(Screen.fullScreenMode)));
            // Shows the actual screen size rather than the stored width and height.
            ShowSize(new Vector2Int(Screen.width, Screen.height));
            _vsync.SetValueWithoutNotify(d.vsync);
            // Example: under touch, a stored cap of 120 is found at index 2 and shows "120". A
            // stored cap missing from the table gives -1, which Max turns into 0, so the first
            // label appears.
            Set(_frameCap, Mathf.Max(0, Array.IndexOf(_frameCaps, d.frameCap)));
            _vsync.style.display = _touchLayout ? DisplayStyle.None : DisplayStyle.Flex;
            _window.style.display = _resolution.style.display =
                _touchLayout ? DisplayStyle.None : DisplayStyle.Flex;
            // The cap is disabled while vsync is on, except in the touch layout, where the vsync
            // switch is hidden.
            _frameCap.SetEnabled(_touchLayout || !d.vsync);
            _capNote.style.display = !_touchLayout && d.vsync ? DisplayStyle.Flex : DisplayStyle.None;
            _numbers.SetValueWithoutNotify((int)d.DamageNumberVisibility);
            _reactions.SetValueWithoutNotify((int)d.reactionLabelVisibility);
            _overlay.SetValueWithoutNotify(d.performanceOverlay);
            _captureToggle.SetValueWithoutNotify(d.hitchCapture);
            Set(_flash, Mathf.Max(0, Array.IndexOf(FlashOrder, d.hitFlash)));
            Set(_effects, Mathf.Max(0, Array.IndexOf(ProfileData.EffectPercents, d.othersEffectsPercent)));
            Set(_outline, (int)d.enemyOutline);
            _master.SetValueWithoutNotify(d.masterVolume);
            _music.SetValueWithoutNotify(d.musicVolume);
            _sfx.SetValueWithoutNotify(d.sfxVolume);
            _ui.SetValueWithoutNotify(d.uiVolume);
            _muteUnfocused.SetValueWithoutNotify(d.muteWhenUnfocused);
            // Out-of-range stored values are shown clamped to the slider range. The stored value
            // itself is left unchanged.
            _touchScale.SetValueWithoutNotify(Mathf.Clamp(d.touchScalePercent, 75, 150));
            _touchOpacity.SetValueWithoutNotify(Mathf.Clamp(d.touchOpacityPercent, 35, 100));
            _touchScale.label = $"Touch control size ({_touchScale.value}%)";
            _touchOpacity.label = $"Touch control opacity ({_touchOpacity.value}%)";
            _touchAimSensitivity.SetValueWithoutNotify(Mathf.Clamp(d.touchAimSensitivityPercent, 50, 400));
            _touchAimSensitivity.label = $"Ground aim sensitivity ({Mathf.Clamp(d.touchAimSensitivityPercent, 50, 400)}%)";
            _touchMirrored.SetValueWithoutNotify(d.touchMirrored);
            ShowTab(_tab);
        }

        /// <summary>
        /// Each field is compared first so the UI is written only when the value differs.
        /// </summary>
        public void Tick()
        {
            if (_captureStatus.text != DevelopmentDiagnostics.FrameStatus)
                _captureStatus.text = DevelopmentDiagnostics.FrameStatus;
            if (_captureToggle.value != Preferences.Current.hitchCapture)
                _captureToggle.SetValueWithoutNotify(Preferences.Current.hitchCapture);
            if (_overlay.value != Preferences.Current.performanceOverlay)
                _overlay.SetValueWithoutNotify(Preferences.Current.performanceOverlay);
            // The steps below run only while a resolution confirmation is pending.
            if (_keepUntil < 0f) return;
            // Unscaled time keeps the countdown running while the game's timeScale is zero.
            // Example: choosing at t=100 sets _keepUntil to 110; at t=103.2 the remaining 6.8 is
            // rounded up to 7 s, and at t>=110 the old resolution is restored.
            var remaining = _keepUntil - Time.unscaledTime;
            if (remaining <= 0f)
            {
                RevertResolution();
                return;
            }
            _keepText.text = $"Keep {_chosenSize.x} × {_chosenSize.y}? Reverting in {Mathf.CeilToInt(remaining)} s.";
        }

        /// <summary>
        /// Called by the Back button and by ShowTab for every tab other than Display, as well as by
        /// outside code.
        /// </summary>
        public void Leave()
        {
            if (_keepUntil >= 0f) RevertResolution();
            Preferences.Save();
        }

        private void ChooseWindowMode(int index)
        {
            // A pending confirmation is reverted first. Otherwise a later timeout would restore
            // _previousMode and undo the window mode chosen here.
            if (_keepUntil >= 0f) RevertResolution();
            Preferences.Change(d =>
            {
                d.windowMode = (WindowMode)index;
                d.displaySet = true;
            });
            DisplayOptions.ApplyDisplay(Preferences.Current);
        }

        private void ChooseResolution(int index)
        {
            // Ignores indices outside _sizes, such as the -1 of an empty selection.
            if (index < 0 || index >= _sizes.Count) return;
            // The previous state is captured only when nothing is pending, so several picks in a
            // row still revert to the size in place before the first pick.
            if (_keepUntil < 0f)
            {
                _previousSize = new Vector2Int(Screen.width, Screen.height);
                _previousMode = Screen.fullScreenMode;
            }
            _chosenSize = _sizes[index];
            // Keeps the current full-screen mode; only the size changes.
            Screen.SetResolution(_chosenSize.x, _chosenSize.y, Screen.fullScreenMode);
            // Each pick restarts the full countdown.
            _keepUntil = Time.unscaledTime + KeepSeconds;
            _keep.style.display = DisplayStyle.Flex;
            // Fills the countdown text at once instead of waiting for the next frame.
            Tick();
        }

        /// <summary>
        /// Stores the size and the current window mode but doesn't save; saving happens in Leave or
        /// in Volume's drag-end handler.
        /// </summary>
        private void KeepResolution()
        {
            _keepUntil = -1f;
            _keep.style.display = DisplayStyle.None;
            Preferences.Change(d =>
            {
                d.width = _chosenSize.x;
                d.height = _chosenSize.y;
                d.windowMode = DisplayOptions.WindowModeOf(Screen.fullScreenMode);
                d.displaySet = true;
            });
        }

        private void RevertResolution()
        {
            _keepUntil = -1f;
            _keep.style.display = DisplayStyle.None;
            // ShowSize updates the dropdown without notifying, so restoring the old size doesn't
            // trigger ChooseResolution again.
            Screen.SetResolution(_previousSize.x, _previousSize.y, _previousMode);
            ShowSize(_previousSize);
        }

        /// <summary>
        /// When the size isn't in the list, the dropdown shows its "W x H" text even though that
        /// text isn't one of the choices.
        /// </summary>
        private void ShowSize(Vector2Int size)
        {
            var index = _sizes.IndexOf(size);
            if (index >= 0) Set(_resolution, index);
            else _resolution.SetValueWithoutNotify($"{size.x} x {size.y}");
        }

        /// <summary>
        /// Each dropdown starts at index 0, or -1 for an empty list. The callback passes only
        /// non-negative indices, and every control built here is non-focusable.
        /// </summary>
        private static DropdownField Choice(VisualElement parent, string label,
            List<string> options, Action<int> chosen)
        {
            var field = new DropdownField(label, options, options.Count > 0 ? 0 : -1);
            field.AddToClassList("m-choice");
            field.focusable = false;
            field.RegisterValueChangedCallback(_ =>
            {
                if (field.index >= 0) chosen(field.index);
            });
            parent.Add(field);
            return field;
        }

        /// <summary>
        /// Offers three fixed options whose indices 0..2 are passed to the callback; any other
        /// value, such as -1 for no selection, is ignored.
        /// </summary>
        private static RadioButtonGroup VisibilityChoice(VisualElement parent, string label,
            string name, Action<int> chosen)
        {
            var group = new RadioButtonGroup(label, new List<string> { "Off", "Self", "On" }) { name = name };
            group.focusable = false;
            group.AddToClassList("m-choice");
            group.AddToClassList("m-radio");
            group.Query<RadioButton>().ForEach(button => button.focusable = false);
            group.RegisterValueChangedCallback(e =>
            {
                if (e.newValue >= 0 && e.newValue <= 2) chosen(e.newValue);
            });
            parent.Add(group);
            return group;
        }

        private static Toggle Switch(VisualElement parent, string label, Action<bool> changed)
        {
            var toggle = new Toggle(label);
            toggle.AddToClassList("m-choice");
            toggle.focusable = false;
            toggle.RegisterValueChangedCallback(e => changed(e.newValue));
            parent.Add(toggle);
            return toggle;
        }

        /// <summary>
        /// Every value change calls the callback, which mostly previews, while the
        /// PointerCaptureOutEvent handler saves once a drag releases the pointer. The range
        /// defaults to 0..100.
        /// </summary>
        private static SliderInt Volume(VisualElement parent, string label, Action<int> changed,
            int low = 0, int high = 100)
        {
            var slider = new SliderInt(label, low, high) { showInputField = false };
            slider.AddToClassList("m-choice");
            slider.AddToClassList("m-slider");
            slider.fill = true;
            slider.focusable = false;
            slider.RegisterValueChangedCallback(e => changed(e.newValue));
            slider.RegisterCallback<PointerCaptureOutEvent>(_ => Preferences.Save());
            parent.Add(slider);
            return slider;
        }

        /// <summary>
        /// Silently ignores indices outside the choices, so a failed lookup never throws here.
        /// </summary>
        private static void Set(DropdownField field, int index)
        {
            if (index >= 0 && index < field.choices.Count) field.SetValueWithoutNotify(field.choices[index]);
        }
    }
}
