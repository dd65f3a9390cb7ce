// Stands in for the Unity engine: the UI event system (devices to panel events) and the start program's view of the screen.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.UIElements
{
    /// Stand-in only. The frame loop updates the panels through this: the mouse and keyboard become
    /// pointer and key events each frame, and after LateUpdate scheduled items run and layout settles.
    /// The start program reads and works the screen through the public members.
    public static class UIHost
    {
        static Vector2 _mouse;

        static UIHost()
        {
            EngineHost.LateFrameTick += Panel.UpdateAll;
            InputState.Updated += RouteDevices;
        }

        // Touching this class hooks the panels into the frame loop.
        internal static void Ensure() { }

        // ---- what the start program calls ----

        /// The text of every displayed element, document by document from the back layer to the front:
        /// labels and buttons by their text, fields by label and value. Elements with display None,
        /// visibility Hidden or no opacity, or below one with display None or no opacity, are left out.
        public static string ScreenText()
        {
            var text = new StringBuilder();
            foreach (Panel panel in Panel.Ordered())
            foreach (UIDocument document in panel.Documents)
            {
                var lines = new List<string>();
                Collect(document.rootVisualElement, 0, 1f, lines);
                if (lines.Count == 0) continue;
                text.Append("== ").Append(document.gameObject.name).Append(" (layer ").Append(panel.Settings.sortingOrder)
                    .Append('/').Append(document.sortingOrder).Append(")\n");
                foreach (string line in lines) text.Append(line).Append('\n');
            }
            return text.ToString();
        }

        static void Collect(VisualElement element, int depth, float opacity, List<string> lines)
        {
            opacity *= element.resolvedStyle.opacity;
            if (element.resolvedStyle.display == DisplayStyle.None || opacity < 0.01f) return;
            string shown = element.ShownText;
            if (!string.IsNullOrWhiteSpace(shown) && element.resolvedStyle.visibility == Visibility.Visible)
            {
                string name = string.IsNullOrEmpty(element.name) ? "" : " #" + element.name;
                lines.Add(new string(' ', depth * 2) + shown.Replace("\n", " / ") + name + (element.enabledInHierarchy ? "" : " (disabled)"));
                depth++;
            }
            foreach (VisualElement child in element.ChildList) Collect(child, depth, opacity, lines);
        }

        // The displayed element with this name, or else whose text is this (ignoring case, then as a
        // part of it), searching the front layer first; null when there is none.
        static VisualElement Find(string nameOrText)
        {
            VisualElement byText = null, byPart = null;
            List<Panel> panels = Panel.Ordered();
            for (int p = panels.Count - 1; p >= 0; p--)
            for (int d = panels[p].Documents.Count - 1; d >= 0; d--)
            {
                VisualElement found = Find(panels[p].Documents[d].rootVisualElement, nameOrText, 1f, ref byText, ref byPart);
                if (found != null) return found;
            }
            return byText ?? byPart;
        }

        static VisualElement Find(VisualElement element, string key, float opacity, ref VisualElement byText, ref VisualElement byPart)
        {
            opacity *= element.resolvedStyle.opacity;
            if (element.resolvedStyle.display == DisplayStyle.None || opacity < 0.01f) return null;
            if (element.resolvedStyle.visibility == Visibility.Visible)
            {
                if (element.name == key) return element;
                string text = (element as TextElement)?.text ?? (element as Foldout)?.text ?? (element as RadioButton)?.text
                    ?? (element as BaseField<bool>)?.label;
                if (!string.IsNullOrEmpty(text))
                {
                    if (byText == null && string.Equals(text.Trim(), key, StringComparison.OrdinalIgnoreCase)) byText = element;
                    else if (byPart == null && text.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) byPart = element;
                }
            }
            for (int i = element.ChildList.Count - 1; i >= 0; i--)
            {
                VisualElement found = Find(element.ChildList[i], key, opacity, ref byText, ref byPart);
                if (found != null) return found;
            }
            return null;
        }

        /// Clicks the element found by Find, as the left mouse button would at its centre: PointerDown,
        /// PointerUp and ClickEvent to the nearest element that takes the pointer, which presses a
        /// Button (clicked), flips a Toggle, picks a radio button and focuses what can take focus.
        public static bool Click(string nameOrText)
        {
            VisualElement element = Find(nameOrText);
            if (element == null) return false;
            VisualElement target = element;
            while (target != null && target.pickingMode == PickingMode.Ignore) target = target.parent;
            if (target?.Panel == null) return false;
            Vector2 at = target.worldBound.center;
            Press(target.Panel, target, PointerId.mousePointerId, at, 0, true);
            Press(target.Panel, target, PointerId.mousePointerId, at, 0, false);
            return true;
        }

        /// Types text into the focused element: a KeyDown and KeyUp for each character.
        public static bool Type(string text)
        {
            VisualElement target = Focused();
            if (target == null) return false;
            foreach (char c in text)
            {
                KeyCode code = c >= 'a' && c <= 'z' ? KeyCode.A + (c - 'a') : c >= 'A' && c <= 'Z' ? KeyCode.A + (c - 'A')
                    : c >= '0' && c <= '9' ? KeyCode.Alpha0 + (c - '0') : c == ' ' ? KeyCode.Space : c == '\n' ? KeyCode.Return : KeyCode.None;
                SendKey(target, code, c, true);
                SendKey(target, code, c, false);
            }
            return true;
        }

        /// Sets a control's value as the player would, sending its change event: a Toggle ("true"/"false"),
        /// a DropdownField or RadioButtonGroup (a choice, or its index), a SliderInt (as a drag, ending
        /// with PointerCaptureOutEvent) or a TextField; found by name or label.
        public static bool SetValue(string nameOrLabel, string value)
        {
            VisualElement element = FindField(nameOrLabel);
            switch (element)
            {
                case Toggle toggle: toggle.value = bool.Parse(value); return true;
                case DropdownField dropdown:
                    if (dropdown.choices.Contains(value)) dropdown.value = value;
                    else dropdown.index = int.Parse(value);
                    return true;
                case RadioButtonGroup group:
                    int i = 0, chosen = -1;
                    foreach (VisualElement child in group.Children())
                        if (child is RadioButton b) { if (string.Equals(b.text, value, StringComparison.OrdinalIgnoreCase)) chosen = i; i++; }
                    group.value = chosen >= 0 ? chosen : int.Parse(value);
                    return true;
                case SliderInt slider:
                    // As a drag: the slider holds the pointer while its value moves, and lets go after.
                    slider.CapturePointer(PointerId.mousePointerId);
                    slider.value = int.Parse(value);
                    slider.ReleasePointer(PointerId.mousePointerId);
                    return true;
                case TextField text: text.value = value; return true;
            }
            return false;
        }

        // A displayed control by name or label (exact, else the first whose label starts with it), front layer first.
        static VisualElement FindField(string nameOrLabel)
        {
            VisualElement byPrefix = null;
            List<Panel> panels = Panel.Ordered();
            for (int p = panels.Count - 1; p >= 0; p--)
            for (int d = panels[p].Documents.Count - 1; d >= 0; d--)
            {
                VisualElement found = null;
                panels[p].Documents[d].rootVisualElement.Query<VisualElement>().ForEach(e =>
                {
                    if (found != null || !(e is Toggle || e is DropdownField || e is RadioButtonGroup || e is SliderInt || e is TextField) || !e.Displayed) return;
                    string label = (e as Toggle)?.label ?? (e as DropdownField)?.label ?? (e as RadioButtonGroup)?.label
                        ?? (e as SliderInt)?.label ?? (e as TextField)?.label;
                    if (e.name == nameOrLabel || string.Equals(label, nameOrLabel, StringComparison.OrdinalIgnoreCase)) found = e;
                    else if (byPrefix == null && label != null && label.StartsWith(nameOrLabel, StringComparison.OrdinalIgnoreCase)) byPrefix = e;
                });
                if (found != null) return found;
            }
            return byPrefix;
        }

        // ---- the event system ----

        static VisualElement Focused()
        {
            List<Panel> panels = Panel.Ordered();
            for (int p = panels.Count - 1; p >= 0; p--)
                if (panels[p].focusController.focusedElement is VisualElement focused) return focused;
            return null;
        }

        // The mouse and keyboard of this input update, as UI events.
        static void RouteDevices()
        {
            Mouse mouse = Mouse.current;
            Vector2 position = mouse.position.ReadValue();
            if (position != _mouse)
            {
                _mouse = position;
                PointerMove(PointerId.mousePointerId, position);
            }
            foreach ((ButtonControl control, bool down) in InputState.Transitions.ToArray())
            {
                if (control == mouse.leftButton || control == mouse.rightButton || control == mouse.middleButton)
                    Pointer(PointerId.mousePointerId, position, control == mouse.leftButton ? 0 : control == mouse.rightButton ? 1 : 2, down);
                else if (control is KeyControl key && Focused() is VisualElement focused)
                {
                    char c = key.character;
                    if (c >= 'a' && c <= 'z' && Keyboard.current.shiftKey.isPressed) c = char.ToUpperInvariant(c);
                    SendKey(focused, key.keyCode, down ? c : '\0', down);
                }
            }
        }

        static void PointerMove(int pointerId, Vector2 screenPosition)
        {
            (Panel panel, VisualElement target, Vector2 at) = Target(pointerId, screenPosition);
            Hover(pointerId, panel, target, at);
            if (target != null) Send<PointerMoveEvent>(target, pointerId, at, -1);
        }

        static void SendKey(VisualElement target, KeyCode code, char character, bool down)
        {
            if (down)
                using (var e = KeyDownEvent.GetPooled()) { e.keyCode = code; e.character = character; VisualElement.Dispatch(e, target); }
            else
                using (var e = KeyUpEvent.GetPooled()) { e.keyCode = code; e.character = character; VisualElement.Dispatch(e, target); }
        }

        // The element a pointer event goes to: the capturing one, else the front-most picked on the front-most screen panel.
        static (Panel panel, VisualElement target, Vector2 at) Target(int pointerId, Vector2 screen)
        {
            List<Panel> panels = Panel.Ordered();
            for (int p = panels.Count - 1; p >= 0; p--)
            {
                Panel panel = panels[p];
                if (panel.WorldSpace) continue;
                Vector2 at = new Vector2(screen.x, Screen.height - screen.y) / panel.Scale;
                if (panel.GetCapturingElement(pointerId) is VisualElement captured) return (panel, captured, at);
                VisualElement picked = panel.Pick(at);
                if (picked != null) return (panel, picked, at);
            }
            return (null, null, screen);
        }

        static void Pointer(int pointerId, Vector2 screen, int button, bool down)
        {
            (Panel panel, VisualElement target, Vector2 at) = Target(pointerId, screen);
            if (target != null) Press(panel, target, pointerId, at, button, down);
            else if (!down) foreach (Panel p in Panel.Ordered()) p.Pressed.Remove(pointerId);
        }

        static readonly Dictionary<int, int> Buttons = new Dictionary<int, int>();

        // A press or release on a target: focus moves on a press, a release over the pressed element clicks,
        // and a pointer with no button left down gives up its capture.
        static void Press(Panel panel, VisualElement target, int pointerId, Vector2 at, int button, bool down)
        {
            Buttons.TryGetValue(pointerId, out int held);
            held = down ? held | (1 << button) : held & ~(1 << button);
            Buttons[pointerId] = held;
            Hover(pointerId, panel, target, at);
            if (down)
            {
                VisualElement focus = target;
                while (focus != null && !(focus.focusable && focus.enabledInHierarchy)) focus = focus.parent;
                panel.focusController.SetFocus(focus);
                panel.Pressed[pointerId] = target;
                Send<PointerDownEvent>(target, pointerId, at, button, held);
                return;
            }
            Send<PointerUpEvent>(target, pointerId, at, button, held);
            if (panel.Pressed.TryGetValue(pointerId, out VisualElement pressed) && button == 0)
            {
                VisualElement common = pressed;
                while (common != null && !common.Contains(target)) common = common.parent;
                if (common != null && common.Panel == panel) Send<ClickEvent>(common, pointerId, at, button, held);
            }
            if (held == 0)
            {
                panel.Pressed.Remove(pointerId);
                panel.Capture(pointerId, null);
            }
        }

        static void Send<T>(VisualElement target, int pointerId, Vector2 at, int button, int held = -1) where T : PointerEventBase<T>, new()
        {
            using (var e = PointerEventBase<T>.GetPooled())
            {
                e.pointerId = pointerId;
                e.position = at;
                e.button = button;
                e.pressedButtons = held >= 0 ? held : Buttons.TryGetValue(pointerId, out int b) ? b : 0;
                VisualElement.Dispatch(e, target);
            }
        }

        // Leave for the elements the pointer left, Enter for those it entered (each element and its ancestors).
        static void Hover(int pointerId, Panel panel, VisualElement target, Vector2 at)
        {
            foreach (Panel p in Panel.Ordered())
            {
                VisualElement now = p == panel ? target : null;
                p.Hovered.TryGetValue(pointerId, out VisualElement before);
                if (before == now) continue;
                if (now != null) p.Hovered[pointerId] = now;
                else p.Hovered.Remove(pointerId);
                for (VisualElement e = before; e != null; e = e.parent)
                    if (now == null || !e.Contains(now)) Send<PointerLeaveEvent>(e, pointerId, at, -1);
                for (VisualElement e = now; e != null; e = e.parent)
                    if (before == null || !e.Contains(before)) Send<PointerEnterEvent>(e, pointerId, at, -1);
            }
        }
    }
}
