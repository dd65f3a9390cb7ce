// Stands in for the Unity engine: Input System action assets, maps and actions, with bindings resolved from their paths.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        // A composite's parts are named ("up"); a composite's path is its kind ("2DVector").
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public class InputActionAsset : ScriptableObject
    {
        // The live maps; not copied field by field. A copy made by Instantiate rebuilds them from the
        // asset it was copied from (_origin), so the copy's overrides and enabled state are its own.
        [NonSerialized] List<InputActionMap> _maps;
        InputActionAsset _origin;

        public InputActionAsset() { _origin = this; }

        internal List<InputActionMap> Maps
        {
            get
            {
                if (_maps != null) return _maps;
                _maps = new List<InputActionMap>();
                if (_origin != null && _origin != this)
                    foreach (InputActionMap map in _origin.Maps) _maps.Add(map.Copy());
                _origin = this;
                return _maps;
            }
        }

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            Maps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (InputActionMap map in Maps)
                if (string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return map;
            if (throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'.", nameof(nameOrId));
            return null;
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputAction> actions => _actions;
        // Whether any of its actions is enabled.
        public bool enabled => _actions.Exists(a => a.enabled);

        // Values and presses are read alike here, so the type is not kept.
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name) { actionMap = this };
            if (!string.IsNullOrEmpty(binding)) action.Bindings.Add(new InputBinding { path = binding });
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction action in _actions)
                if (string.Equals(action.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return action;
            if (throwIfNotFound) throw new ArgumentException($"No action named '{actionNameOrId}' in map '{name}'.", nameof(actionNameOrId));
            return null;
        }

        public void Enable() { foreach (InputAction action in _actions) action.Enable(); }
        public void Disable() { foreach (InputAction action in _actions) action.Disable(); }

        internal InputActionMap Copy()
        {
            var copy = new InputActionMap(name);
            foreach (InputAction action in _actions)
            {
                InputAction a = copy.AddAction(action.name);
                foreach (InputBinding binding in action.bindings) a.Bindings.Add(new InputBinding
                {
                    name = binding.name, path = binding.path, isComposite = binding.isComposite, isPartOfComposite = binding.isPartOfComposite,
                });
            }
            return copy;
        }
    }

    public sealed class InputAction
    {
        // The enabled actions, updated by each input update.
        static readonly List<InputAction> Enabled = new List<InputAction>();

        internal readonly List<InputBinding> Bindings = new List<InputBinding>();
        bool _down;
        int _pressedAt = -1;

        internal InputAction(string name) { this.name = name; }

        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => Bindings;
        public bool enabled { get; private set; }

        // The device controls the bindings' effective paths resolve to, composite parts included.
        public IReadOnlyList<InputControl> controls
        {
            get
            {
                var list = new List<InputControl>();
                foreach (InputBinding binding in Bindings)
                    if (!binding.isComposite && InputState.Find(binding.effectivePath) is InputControl control && !list.Contains(control))
                        list.Add(control);
                return list;
            }
        }

        // A composite binding ("2DVector") whose parts follow it, added with With("up", "<Keyboard>/w").
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            Bindings.Add(new InputBinding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public readonly struct CompositeSyntax
        {
            readonly InputAction _action;
            internal CompositeSyntax(InputAction action) { _action = action; }

            public CompositeSyntax With(string name, string binding)
            {
                _action.Bindings.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }

        public void Enable()
        {
            if (enabled) return;
            InputState.Ensure();
            enabled = true;
            // A button already held when the action comes on is not a press.
            _down = Held(out _);
            Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            _down = false;
            Enabled.Remove(this);
        }

        public bool IsPressed() => enabled && _down;
        public bool WasPressedThisFrame() => enabled && _pressedAt == InputState.UpdateCount;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)ReadVector2();
            if (typeof(TValue) == typeof(float)) return (TValue)(object)Actuation();
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}'.");
        }

        // The strongest of the bound values: a 2D control's value, or a 2DVector composite of its four parts.
        Vector2 ReadVector2()
        {
            Vector2 best = Vector2.zero;
            for (int i = 0; i < Bindings.Count; i++)
            {
                Vector2 v;
                if (Bindings[i].isComposite)
                {
                    v = Vector2.zero;
                    for (int j = i + 1; j < Bindings.Count && Bindings[j].isPartOfComposite; j++)
                    {
                        float amount = InputState.Find(Bindings[j].effectivePath) is ButtonControl b ? b.ReadValue() : 0f;
                        switch (Bindings[j].name?.ToLowerInvariant())
                        {
                            case "up": v.y += amount; break;
                            case "down": v.y -= amount; break;
                            case "left": v.x -= amount; break;
                            case "right": v.x += amount; break;
                        }
                    }
                    if (v.sqrMagnitude > 1f) v = v.normalized;
                }
                else if (!Bindings[i].isPartOfComposite && InputState.Find(Bindings[i].effectivePath) is Vector2Control c) v = c.ReadValue();
                else continue;
                if (v.sqrMagnitude > best.sqrMagnitude) best = v;
            }
            return best;
        }

        float Actuation()
        {
            float most = 0f;
            foreach (InputControl control in controls)
                if (control is ButtonControl b) most = Mathf.Max(most, b.ReadValue());
            return most;
        }

        // Whether a bound button is down; pressed tells whether one went down this update.
        bool Held(out bool pressed)
        {
            bool down = false;
            pressed = false;
            foreach (InputControl control in controls)
                if (control is ButtonControl b)
                {
                    down |= b.isPressed;
                    pressed |= b.wasPressedThisFrame;
                }
            return down;
        }

        // Dates this update's presses of the enabled actions (a press and release inside one update still counts).
        internal static void UpdateEnabled()
        {
            foreach (InputAction action in Enabled.ToArray())
            {
                bool down = action.Held(out bool pressed);
                if ((down || pressed) && !action._down) action._pressedAt = InputState.UpdateCount;
                action._down = down;
            }
        }
    }
}
