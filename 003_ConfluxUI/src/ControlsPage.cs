using System;
using Conflux.Game;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // One row per rebindable action, the current key on the button, press it and
    // the next keystroke is the new one. A key already used by another action is
    // never overwritten silently: the player swaps, picks again or undoes.
    public sealed class ControlsPage : VisualElement
    {
        readonly Func<LocalPlayerInput> _input;
        readonly VisualElement _tabs;
        readonly KitButton[] _keys = new KitButton[RebindSlots.All.Length];
        readonly Label _hint;
        readonly VisualElement _conflict;
        readonly Label _conflictText;
        readonly KitButton _swap;
        readonly KitButton _reset;
        readonly KitButton _back;

        // -1 while no key is listening. One at a time, and the whole list is dead
        // while one is — a second Listen would replace the first's callback.
        int _listening = -1;
        /// <summary>
        /// Bumped on every Listen and on Leave; a rebind callback carrying an older id is stale and
        /// ignored by Heard.
        /// </summary>
        int _listenId;

        // What the slot we are listening to was before we touched it — what Undo
        // restores, and what Swap hands to the other action.
        string _oldPath;

        // Non-null while a keystroke is waiting on a clash answer. The list stays
        // closed until it is answered, and nothing is saved before then.
        BindingRef? _clash;
        /// <summary>
        /// The slot whose new key clashes, so Undo and Pick again know what to restore; -1 when no
        /// clash is open.
        /// </summary>
        int _clashSlot = -1;

        public ControlsPage(Func<LocalPlayerInput> input, Action back, Action<SettingsTab> tab = null)
        {
            _input = input;
            Kit.Framed(this, ShapeKind.Chamfer);
            AddToClassList("k-panel");
            AddToClassList("m-panel");
            AddToClassList("m-controls");
            AddToClassList("motion");

            Add(MenuKit.Title("Controls"));
            // Picking the Controls tab again does nothing; only other tabs are passed on.
            _tabs = MenuKit.Tabs(SettingsTab.Controls, t => { if (t != SettingsTab.Controls) tab?.Invoke(t); });
            Add(_tabs);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("m-scroll");
            Add(scroll);

            for (var i = 0; i < _keys.Length; i++)
            {
                var slot = i;
                var key = MenuKit.ButtonFor(string.Empty, () => Listen(slot));
                key.AddToClassList("m-key");
                key.Label.AddToClassList("t-num");
                _keys[i] = key;
                var row = MenuKit.Row(MenuKit.Text("m-label", RebindSlots.All[i].Label), key);
                row.AddToClassList("m-row--setting");
                scroll.Add(row);
            }

            var mouse = new VisualElement();
            mouse.AddToClassList("m-control-guide");
            mouse.Add(MenuKit.Text("m-control-guide-title", "Combat shortcuts"));
            mouse.Add(MenuKit.Text("m-muted", "Ping. Hold the Inspect key and left-click the ground."));
            mouse.Add(MenuKit.Text("m-muted", "Callouts. Hold the Inspect key and the left mouse button to open the wheel. Point and release to choose."));
            mouse.Add(MenuKit.Text("m-muted", "HUD details. Hold the Inspect key while hovering over a skill or the room chip."));
            scroll.Add(mouse);

            _hint = MenuKit.Text("m-muted", "");
            Add(_hint);

            // Shown while a new key clashes with another action's.
            _conflict = new VisualElement();
            _conflict.style.display = DisplayStyle.None;
            _conflictText = MenuKit.Text("m-warning", "");
            _conflict.Add(_conflictText);
            _swap = MenuKit.ButtonFor("Swap", Swap, main: true);
            _conflict.Add(MenuKit.Row(_swap, MenuKit.ButtonFor("Pick again", PickAgain), MenuKit.ButtonFor("Undo", Undo)));
            Add(_conflict);

            _reset = MenuKit.ButtonFor("Reset to defaults", ResetAll);
            _back = MenuKit.ButtonFor("Back", back, main: true);
            _back.Cue = UiCue.Back;
            Add(MenuKit.Row(_reset, _back));
        }

        public void Refresh()
        {
            var map = _input()?.Map;
            for (var i = 0; i < _keys.Length; i++)
            {
                var slot = RebindSlots.All[i];
                _keys[i].Text = i == _listening
                    ? "..."
                    : map == null ? "?" : map.FindAction(slot.Action).GetBindingDisplayString(slot.Index);
                // One at a time: a second Listen replaces the first's callback.
                _keys[i].SetEnabled(_listening < 0 && _clash == null);
                _keys[i].EnableInClassList("m-key--listening", i == _listening);
                // Clears the inline opacity Tick left on a slot that just stopped listening,
                // handing it back to the stylesheet.
                if (i != _listening) _keys[i].style.opacity = StyleKeyword.Null;
            }

            // Reset and Back stay usable during a clash, since ResetAll clears the clash too; only
            // listening locks them.
            _reset.SetEnabled(_listening < 0);
            _back.SetEnabled(_listening < 0);
            _tabs.SetEnabled(_listening < 0);
        }

        // A waiting key breathes, so a listening list does not look idle.
        public void Tick()
        {
            if (_listening < 0) return;
            _keys[_listening].style.opacity = 0.55f + 0.45f * Motion.Pulse(UnityEngine.Time.unscaledTime);
        }

        // Drops any pending rebind and any unanswered clash when the page is left.
        public void Leave()
        {
            if (_listening >= 0)
            {
                _listening = -1; _listenId++;
                _hint.text = string.Empty;
                _input()?.CancelRebind();
            }
            // An open clash is rolled back, so the old key comes back and nothing half-answered is
            // kept.
            if (_clash != null) Undo();
            Refresh();
        }

        void Listen(int slot)
        {
            var input = _input();
            // Refuses while another slot listens or a clash is open, so only one callback is ever
            // pending.
            if (input == null || input.Map == null || _listening >= 0 || _clash != null) return;

            var bind = RebindSlots.All[slot];
            _listening = slot;
            var id = ++_listenId;
            // Read before BeginRebind, which replaces this binding, so Undo and Swap still have
            // the previous path.
            _oldPath = input.Map.FindAction(bind.Action).bindings[bind.Index].effectivePath;
            // No Esc hint when rebinding Cancel itself, since Esc may be the key being chosen.
            _hint.text = bind.Action == "Cancel"
                ? $"Press a key for {bind.Label}."
                : $"Press a key for {bind.Label}. Esc cancels.";

            input.BeginRebind(bind.Action, bind.Index, bound => Heard(id, slot, bound));
            Refresh();
        }

        void Heard(int id, int slot, bool bound)
        {
            // A callback from a listen that was cancelled or replaced arrives with an older id and
            // changes nothing.
            if (id != _listenId) return;
            _listening = -1;
            _hint.text = string.Empty;

            var input = _input();
            // A cancelled or failed rebind leaves the map as BeginRebind left it and saves
            // nothing.
            if (input == null || !bound) { Refresh(); return; }

            var bind = RebindSlots.All[slot];
            _clash = RebindSlots.ConflictWith(input.Map, bind.Action, bind.Index);
            if (_clash == null)
            {
                // Only a clash-free key is saved straight away; a clash waits for Swap, Pick again
                // or Undo.
                Save(input);
                Refresh();
                return;
            }

            _clashSlot = slot;
            // Read after the rebind, so this names the newly chosen key.
            var key = input.Map.FindAction(bind.Action).GetBindingDisplayString(bind.Index);
            _conflictText.text = $"{key} is already used by {RebindSlots.LabelOf(_clash.Value)}. " +
                                 "Nothing is saved until this is resolved.";
            // Re-enabled here because Swap may have disabled it during an earlier clash.
            _swap.SetEnabled(true);
            _conflict.style.display = DisplayStyle.Flex;

            Refresh();
        }

        // The pair trade places: the other action takes the key this one gives up.
        // Only offered for listed actions; an unlisted one keeps its key.
        void Swap()
        {
            var input = _input();
            if (input == null || _clash == null) return;
            // An unlisted action has no row to show its new key, so it is not changed and the
            // player must choose again.
            if (!RebindSlots.IsListed(_clash.Value))
            {
                _conflictText.text = $"That key is used by {RebindSlots.LabelOf(_clash.Value)}. Pick another key.";
                _swap.SetEnabled(false);
                return;
            }
            // The other action takes this slot's previous path, so both keep a key and no binding
            // is lost.
            _clash.Value.Action.ApplyBindingOverride(_clash.Value.Index, _oldPath);
            Resolved();
            // Saved after Resolved, so the stored overrides hold both new bindings together.
            Save(input);
        }

        void Undo()
        {
            var input = _input();
            if (input == null || _clash == null) return;

            var bind = RebindSlots.All[_clashSlot];
            // The clashing key is replaced with the previous path; nothing was saved, so stored
            // preferences already match.
            input.Map.FindAction(bind.Action).ApplyBindingOverride(bind.Index, _oldPath);
            KeyNames.Refresh(input.Map);
            Resolved();
        }

        // The other answer: Undo, then listen again on the same slot.
        void PickAgain()
        {
            // Copied first because Undo resets _clashSlot to -1 through Resolved.
            var slot = _clashSlot;
            Undo();
            Listen(slot);
        }

        void ResetAll()
        {
            var input = _input();
            if (input == null || _listening >= 0) return;
            // An empty string stands for no overrides, so the stored preference is cleared the
            // same way.
            input.ApplyOverrides(string.Empty);
            Preferences.Change(d => d.bindings = string.Empty);
            // Also closes any open clash, since its old path no longer applies after a reset.
            Resolved();
        }

        void Resolved()
        {
            _clash = null;
            _clashSlot = -1;
            _conflict.style.display = DisplayStyle.None;
            Refresh();
        }

        static void Save(LocalPlayerInput input)
        {
            // Key names are refreshed before saving so text built from them shows the new binding.
            KeyNames.Refresh(input.Map);
            Preferences.Change(d => d.bindings = input.SaveOverrides());
        }
    }
}
