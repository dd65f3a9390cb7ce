// Stands in for the Unity engine: Input System controls (buttons, keys, 2D values) with this-frame transitions.
using System;

namespace UnityEngine.InputSystem.Controls
{
    // A button: down at half actuation or more; its presses and releases are dated by input update.
    public class ButtonControl : InputControl
    {
        float _value;
        int _pressedAt = -1, _releasedAt = -1;

        internal ButtonControl(InputDevice device, string name, string displayName = null) : base(device, name, displayName) { }

        public bool isPressed => _value >= 0.5f;
        public bool wasPressedThisFrame => _pressedAt == InputState.UpdateCount;
        public bool wasReleasedThisFrame => _releasedAt == InputState.UpdateCount;

        public float ReadValue() => _value;

        // Sets the state; a change across the press point is this update's press or release.
        internal void Set(float value)
        {
            bool was = isPressed;
            _value = value;
            if (!was && isPressed) { _pressedAt = InputState.UpdateCount; InputState.Transitions.Add((this, true)); }
            else if (was && !isPressed) { _releasedAt = InputState.UpdateCount; InputState.Transitions.Add((this, false)); }
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, string name, KeyCode keyCode, char character) : base(device, name)
        {
            this.keyCode = keyCode;
            this.character = character;
        }

        // What the key is to UI Toolkit's key events: its key code and the character it types (none for '\0').
        internal KeyCode keyCode { get; }
        internal char character { get; }
    }

    // Down while any of the buttons it watches is down.
    sealed class SyntheticButtonControl : ButtonControl
    {
        readonly Func<bool> _source;

        internal SyntheticButtonControl(InputDevice device, string name, Func<bool> source) : base(device, name) { _source = source; }

        internal void Refresh() => Set(_source() ? 1f : 0f);
    }

    public class Vector2Control : InputControl
    {
        Vector2 _value;

        internal Vector2Control(InputDevice device, string name) : base(device, name, null) { }

        public Vector2 ReadValue() => _value;

        internal void Set(Vector2 value) => _value = value;
    }
}
