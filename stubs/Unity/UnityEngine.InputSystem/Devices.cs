// Stands in for the Unity engine: the Input System's devices (keyboard, mouse as the pointer) and their controls.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(InputDevice device, string name, string displayName)
        {
            this.device = device;
            this.name = name;
            this.displayName = displayName ?? DisplayNameOf(name);
        }

        public InputDevice device { get; }
        public string name { get; }
        public string displayName { get; }
        // The binding path that names this control, such as "<Keyboard>/w".
        public string path => "<" + device.layout + ">/" + name;

        // "leftButton" shows as "Left Button", "w" as "W".
        static string DisplayNameOf(string name)
        {
            var text = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c)) text.Append(' ');
                text.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }
            return text.ToString();
        }
    }

    public abstract class InputDevice
    {
        readonly Dictionary<string, InputControl> _controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        // The layout that binding paths name the device by: "Keyboard", "Mouse".
        internal abstract string layout { get; }

        internal T Add<T>(T control) where T : InputControl
        {
            _controls[control.name] = control;
            return control;
        }

        public InputControl this[string controlName] => _controls.TryGetValue(controlName, out InputControl c) ? c : null;

        // Whether the device answers to a layout name in a path ("<Pointer>" takes the mouse).
        internal virtual bool Is(string layoutName) => string.Equals(layoutName, layout, StringComparison.OrdinalIgnoreCase);
    }

    public class Pointer : InputDevice
    {
        internal Pointer() { position = Add(new Vector2Control(this, "position")); }

        public Vector2Control position { get; }

        internal override string layout => "Pointer";
    }

    public class Mouse : Pointer
    {
        static Mouse _current;

        Mouse()
        {
            leftButton = Add(new ButtonControl(this, "leftButton"));
            rightButton = Add(new ButtonControl(this, "rightButton"));
            middleButton = Add(new ButtonControl(this, "middleButton"));
            forwardButton = Add(new ButtonControl(this, "forwardButton", "Forward"));
            backButton = Add(new ButtonControl(this, "backButton", "Back"));
        }

        public static Mouse current
        {
            get
            {
                InputState.Ensure();
                return _current ??= new Mouse();
            }
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        internal override string layout => "Mouse";
        internal override bool Is(string layoutName) => base.Is(layoutName) || string.Equals(layoutName, "Pointer", StringComparison.OrdinalIgnoreCase);
    }

    public class Keyboard : InputDevice
    {
        static Keyboard _current;
        readonly List<KeyControl> _keys = new List<KeyControl>();
        readonly List<SyntheticButtonControl> _synthetic = new List<SyntheticButtonControl>();

        Keyboard()
        {
            for (char c = 'a'; c <= 'z'; c++) Key(c.ToString(), KeyCode.A + (c - 'a'), c);
            for (char c = '0'; c <= '9'; c++) Key(c.ToString(), KeyCode.Alpha0 + (c - '0'), c);
            Key("space", KeyCode.Space, ' ');
            Key("enter", KeyCode.Return, '\n');
            Key("tab", KeyCode.Tab, '\t');
            Key("backspace", KeyCode.Backspace, '\0');
            escapeKey = Key("escape", KeyCode.Escape, '\0');
            Key("backquote", KeyCode.BackQuote, '`');
            Key("minus", KeyCode.Minus, '-');
            Key("equals", KeyCode.Equals, '=');
            Key("comma", KeyCode.Comma, ',');
            Key("period", KeyCode.Period, '.');
            Key("slash", KeyCode.Slash, '/');
            Key("semicolon", KeyCode.Semicolon, ';');
            Key("quote", KeyCode.Quote, '\'');
            Key("leftBracket", KeyCode.LeftBracket, '[');
            Key("rightBracket", KeyCode.RightBracket, ']');
            Key("backslash", KeyCode.Backslash, '\\');
            KeyControl leftShift = Key("leftShift", KeyCode.LeftShift, '\0'), rightShift = Key("rightShift", KeyCode.RightShift, '\0');
            Key("leftCtrl", KeyCode.LeftControl, '\0');
            Key("rightCtrl", KeyCode.RightControl, '\0');
            KeyControl leftAlt = Key("leftAlt", KeyCode.LeftAlt, '\0'), rightAlt = Key("rightAlt", KeyCode.RightAlt, '\0');
            Key("upArrow", KeyCode.UpArrow, '\0');
            Key("downArrow", KeyCode.DownArrow, '\0');
            Key("leftArrow", KeyCode.LeftArrow, '\0');
            Key("rightArrow", KeyCode.RightArrow, '\0');
            Key("home", KeyCode.Home, '\0');
            Key("end", KeyCode.End, '\0');
            Key("pageUp", KeyCode.PageUp, '\0');
            Key("pageDown", KeyCode.PageDown, '\0');
            Key("delete", KeyCode.Delete, '\0');
            Key("numpadEnter", KeyCode.KeypadEnter, '\n');
            for (int i = 1; i <= 12; i++) Key("f" + i, KeyCode.F1 + (i - 1), '\0');
            f3Key = (KeyControl)this["f3"];
            shiftKey = Synthetic("shift", () => leftShift.isPressed || rightShift.isPressed);
            altKey = Synthetic("alt", () => leftAlt.isPressed || rightAlt.isPressed);
            anyKey = Synthetic("anyKey", () => _keys.Exists(k => k.isPressed));
        }

        KeyControl Key(string name, KeyCode code, char character)
        {
            KeyControl key = Add(new KeyControl(this, name, code, character));
            _keys.Add(key);
            return key;
        }

        SyntheticButtonControl Synthetic(string name, Func<bool> source)
        {
            SyntheticButtonControl control = Add(new SyntheticButtonControl(this, name, source));
            _synthetic.Add(control);
            return control;
        }

        public static Keyboard current
        {
            get
            {
                InputState.Ensure();
                return _current ??= new Keyboard();
            }
        }

        public IReadOnlyList<KeyControl> allKeys => _keys;
        public ButtonControl anyKey { get; }
        public ButtonControl altKey { get; }
        public ButtonControl shiftKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl f3Key { get; }

        internal override string layout => "Keyboard";

        // The combined keys follow the keys they stand for.
        internal void RefreshSynthetic()
        {
            foreach (SyntheticButtonControl control in _synthetic) control.Refresh();
        }
    }

    // The frame loop's input update: queued device changes become this frame's state.
    static class InputState
    {
        static readonly List<Action> Queue = new List<Action>();

        static InputState() { EngineHost.FrameTick += Update; }

        // Counts input updates; a control's press or release is "this frame" when dated with the current count.
        internal static int UpdateCount { get; private set; }

        // The presses and releases of this update, in order (the UI stand-in turns them into events).
        internal static readonly List<(ButtonControl control, bool down)> Transitions = new List<(ButtonControl, bool)>();

        // Runs after the devices and actions are updated (UI event dispatch hooks in here).
        internal static event Action Updated;

        // Touching this class hooks the input update into the frame loop.
        internal static void Ensure() { }

        internal static void Enqueue(Action change) => Queue.Add(change);

        static void Update()
        {
            UpdateCount++;
            Transitions.Clear();
            Action[] changes = Queue.ToArray();
            Queue.Clear();
            Keyboard keyboard = Keyboard.current;
            foreach (Action change in changes)
            {
                change();
                keyboard.RefreshSynthetic();
            }
            InputAction.UpdateEnabled();
            InputActionRebindingExtensions.RebindingOperation.UpdateRunning();
            Updated?.Invoke();
        }

        // A control named by a path ("<Keyboard>/w") or by its name alone ("w", "leftButton").
        internal static InputControl Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string layout = null, name = path;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close < 0) return null;
                layout = path.Substring(1, close - 1);
                name = path.Substring(close + 1).TrimStart('/');
            }
            foreach (InputDevice device in new InputDevice[] { Keyboard.current, Mouse.current })
                if ((layout == null || device.Is(layout)) && device[name] is InputControl control) return control;
            return null;
        }

        // Whether a control falls under a path: "<Keyboard>" takes every key, "<Pointer>/position" one control.
        internal static bool Matches(string path, InputControl control)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return false;
            int close = path.IndexOf('>');
            if (close < 0 || !control.device.Is(path.Substring(1, close - 1))) return false;
            string name = path.Substring(close + 1).TrimStart('/');
            return name.Length == 0 || string.Equals(name, control.name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// Stand-in only: the start program sets the devices' state through this. Changes are queued and
    /// become the state of the next frame's input update, so a press shows as wasPressedThisFrame there.
    public static class InputHost
    {
        // Presses a key or mouse button, by path ("<Keyboard>/w", "<Mouse>/leftButton") or name ("w", "escape", "leftButton").
        public static void Press(string control)
        {
            ButtonControl button = Find(control);
            InputState.Enqueue(() => button.Set(1f));
        }

        public static void Release(string control)
        {
            ButtonControl button = Find(control);
            InputState.Enqueue(() => button.Set(0f));
        }

        // Moves the mouse pointer to a screen position in pixels, origin bottom-left.
        public static void MovePointer(Vector2 screenPosition) => InputState.Enqueue(() => Mouse.current.position.Set(screenPosition));

        // The combined keys (anyKey, alt, shift) follow the real ones and are not pressed themselves.
        static ButtonControl Find(string control)
            => InputState.Find(control) is ButtonControl button && button is not SyntheticButtonControl ? button
                : throw new ArgumentException("No key or button is named " + control + ".", nameof(control));
    }
}
