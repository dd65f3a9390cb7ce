// Stands in for the Unity engine: binding overrides (apply, save, load, display) and interactive rebinding.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            InputBinding binding = action.Bindings[bindingIndex];
            binding.overridePath = path;
            action.Bindings[bindingIndex] = binding;
        }

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (InputActionMap map in asset.Maps)
            foreach (InputAction action in map.actions)
                for (int i = 0; i < action.Bindings.Count; i++) action.ApplyBindingOverride(i, null);
        }

        // {"bindings":[{"action":"Player/Move","index":1,"path":"<Keyboard>/i"}]}: each overridden binding by its action and place.
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var list = new List<OverrideRecord>();
            foreach (InputActionMap map in asset.Maps)
            foreach (InputAction action in map.actions)
                for (int i = 0; i < action.Bindings.Count; i++)
                    if (action.Bindings[i].overridePath != null)
                        list.Add(new OverrideRecord { action = map.name + "/" + action.name, index = i, path = action.Bindings[i].overridePath });
            // Each override is stored by its binding's index in the action, where Unity stores the
            // binding's id, so JSON saved by one is not read the same way by the other.
            return list.Count == 0 ? string.Empty : JsonSerializer.Serialize(new OverrideSet { bindings = list });
        }

        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json)
        {
            // Existing overrides are always cleared first, since this stub has no removeExisting
            // parameter; Unity's version takes one, defaulting to true.
            asset.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(json)) return;
            OverrideSet set = JsonSerializer.Deserialize<OverrideSet>(json) ?? throw new ArgumentException("No binding overrides in the JSON.", nameof(json));
            foreach (OverrideRecord record in set.bindings ?? new List<OverrideRecord>())
            {
                int slash = record.action?.IndexOf('/') ?? -1;
                if (slash < 0) continue;
                InputAction action = asset.FindActionMap(record.action.Substring(0, slash))?.FindAction(record.action.Substring(slash + 1));
                if (action != null && record.index >= 0 && record.index < action.Bindings.Count) action.ApplyBindingOverride(record.index, record.path);
            }
        }

        sealed class OverrideSet { public List<OverrideRecord> bindings { get; set; } }
        sealed class OverrideRecord
        {
            public string action { get; set; }
            public int index { get; set; }
            public string path { get; set; }
        }

        // What a binding shows as: its control's name ("W", "Left Button"); a composite shows its parts.
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            if (bindingIndex < 0 || bindingIndex >= action.Bindings.Count) return string.Empty;
            InputBinding binding = action.Bindings[bindingIndex];
            if (binding.isComposite)
            {
                var parts = new List<string>();
                for (int j = bindingIndex + 1; j < action.Bindings.Count && action.Bindings[j].isPartOfComposite; j++)
                    parts.Add(action.GetBindingDisplayString(j));
                return string.Join("/", parts);
            }
            string path = binding.effectivePath;
            if (string.IsNullOrEmpty(path)) return string.Empty;
            return InputState.Find(path)?.displayName ?? path.Substring(path.LastIndexOf('/') + 1);
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
            => new RebindingOperation(action, Math.Max(0, bindingIndex));

        // Waits for the next key or button pressed that passes its filters and binds it; a canceling control ends it unbound.
        public sealed class RebindingOperation : IDisposable
        {
            static readonly List<RebindingOperation> Running = new List<RebindingOperation>();

            readonly InputAction _action;
            readonly int _bindingIndex;
            readonly List<string> _include = new List<string>(), _exclude = new List<string>(), _cancel = new List<string>();
            Action<RebindingOperation> _onComplete, _onCancel;
            float _wait;
            ButtonControl _candidate;
            double _matchedAt;
            bool _started, _completed, _canceled;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                _action = action;
                _bindingIndex = bindingIndex;
            }

            public RebindingOperation WithControlsHavingToMatchPath(string path) { _include.Add(path); return this; }
            public RebindingOperation WithControlsExcluding(string path) { _exclude.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { _cancel.Add(binding); return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { _wait = seconds; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                // This stub does not check whether the action is enabled; Unity throws when
                // rebinding an action that is enabled.
                if (_started) return this;
                InputState.Ensure();
                _started = true;
                Running.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!_started || _completed || _canceled) return;
                _canceled = true;
                Running.Remove(this);
                _onCancel?.Invoke(this);
            }

            public void Dispose()
            {
                Running.Remove(this);
                _started = false;
            }

            // Looks at this update's presses for each running operation.
            internal static void UpdateRunning()
            {
                foreach (RebindingOperation op in Running.ToArray()) op.Update();
            }

            void Update()
            {
                foreach ((ButtonControl control, bool down) in InputState.Transitions)
                {
                    if (!down || control is SyntheticButtonControl) continue;
                    if (_cancel.Exists(p => InputState.Matches(p, control)))
                    {
                        Cancel();
                        return;
                    }
                    if (_candidate != null) continue;
                    if (_include.Count > 0 && !_include.Exists(p => InputState.Matches(p, control))) continue;
                    if (_exclude.Exists(p => InputState.Matches(p, control))) continue;
                    _candidate = control;
                    _matchedAt = Time.unscaledTimeAsDouble;
                }
                if (_candidate == null || Time.unscaledTimeAsDouble - _matchedAt < _wait) return;
                _completed = true;
                Running.Remove(this);
                _action.ApplyBindingOverride(_bindingIndex, _candidate.path);
                _onComplete?.Invoke(this);
            }
        }
    }
}
