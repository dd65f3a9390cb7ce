// Stands in for the Unity engine: UI Toolkit controls with values, change callbacks and what a press does to them.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        string _text = string.Empty;

        public string text
        {
            get => _text;
            set { _text = value ?? string.Empty; MarkDirtyRepaint(); }
        }

        public bool enableRichText { get; set; } = true;

        internal override string MeasuredText => _text;
        internal override string ShownText => enableRichText ? RichTag.Replace(_text, "") : _text;

        static readonly System.Text.RegularExpressions.Regex RichTag = new System.Text.RegularExpressions.Regex(
            "</?(b|i|u|s|color|size|alpha|mark|sup|sub|font|br|sprite|style|link|align|nobr|lowercase|uppercase|smallcaps|cspace|mspace|voffset|indent|line-height|margin|pos|space|width|gradient)(=[^>]*)?>");
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public static readonly string ussClassName = "unity-button";

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            _clickable = new Clickable(clickEvent);
            AddManipulator(_clickable);
        }

        readonly Clickable _clickable;

        public event Action clicked
        {
            add => _clickable.clicked += value;
            remove => _clickable.clicked -= value;
        }
    }

    /// <summary>
    /// Declares no members here, unlike Unity, where this interface declares value and
    /// SetValueWithoutNotify, so code given only this interface cannot reach the value.
    /// </summary>
    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement element) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    // A control holding a value; setting it to something new sends a ChangeEvent from the control.
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType _value;

        protected BaseField(string label) { this.label = label; }

        /// <summary>
        /// Kept only as a string that is shown before the value, unlike Unity, where the label also
        /// drives a child Label element.
        /// </summary>
        public string label { get; set; }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                TValueType old = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(old, _value)) return;
                using (var e = ChangeEvent<TValueType>.GetPooled(old, _value)) Dispatch(e, this);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
            MarkDirtyRepaint();
        }

        internal override string ShownText => string.IsNullOrEmpty(label) ? ValueText : label + ": " + ValueText;
        internal virtual string ValueText => _value?.ToString() ?? string.Empty;
        internal override string MeasuredText => ShownText;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) : base(label) { focusable = true; }

        internal override string ShownText => (value ? "[x] " : "[ ] ") + label;

        internal override void DefaultAction(EventBase e)
        {
            if (e is ClickEvent && e.target is VisualElement t && Contains(t)) value = !value;
        }
    }

    public class DropdownField : BaseField<string>
    {
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            focusable = true;
            this.choices = choices ?? new List<string>();
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
        }

        public List<string> choices { get; set; }

        // The chosen entry's place in the choices; -1 for a value that is not one of them.
        public int index
        {
            get => choices != null ? choices.IndexOf(value) : -1;
            set { if (value >= 0 && choices != null && value < choices.Count) this.value = choices[value]; }
        }
    }

    public class SliderInt : BaseField<int>
    {
        public SliderInt(string label, int start = 0, int end = 10) : base(label)
        {
            focusable = true;
            lowValue = start;
            highValue = end;
            SetValueWithoutNotify(start);
        }

        /// <summary>
        /// Setting lowValue or highValue after construction leaves the current value unchanged,
        /// unlike Unity's slider, which clamps the value into the new range.
        /// </summary>
        public int lowValue { get; set; }
        public int highValue { get; set; }
        public bool showInputField { get; set; }
        public bool fill { get; set; }

        public override void SetValueWithoutNotify(int newValue)
            => base.SetValueWithoutNotify(Math.Clamp(newValue, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue)));
    }

    public class TextField : BaseField<string>
    {
        public TextField() : base(null)
        {
            focusable = true;
            SetValueWithoutNotify(string.Empty);
        }

        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool autoCorrection { get; set; }
        public bool hideMobileInput { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }

        // Typing always goes at the end, so no caret or selection is kept.
        public void SelectRange(int cursorIndex, int selectionIndex) { }

        internal override string ValueText => "[" + value + "]";

        // Typing edits the text at the end unless a callback stopped the key on its way.
        internal override void DefaultAction(EventBase e)
        {
            if (e is not KeyDownEvent key || e.target != this || e.isPropagationStopped) return;
            if (key.keyCode == KeyCode.Backspace) { if (value.Length > 0) value = value.Substring(0, value.Length - 1); }
            else if (key.character == '\n' || key.character == '\r') { if (multiline) value += "\n"; }
            else if (key.character >= ' ' && key.character != '\u007f') value += key.character;
        }
    }

    public class RadioButton : BaseField<bool>
    {
        public RadioButton(string text) : base(null) { this.text = text; focusable = true; }

        public string text { get; set; }

        internal override string ShownText => (value ? "(*) " : "( ) ") + text;

        internal override void DefaultAction(EventBase e)
        {
            if (e is ClickEvent && GetFirstAncestorOfType<RadioButtonGroup>() is RadioButtonGroup group)
                group.value = group.IndexOf(this);
            else if (e is ClickEvent) value = true;
        }
    }

    // Its value is the index of the chosen button, -1 for none.
    public class RadioButtonGroup : BaseField<int>
    {
        public RadioButtonGroup(string label, List<string> radioButtonsChoices) : base(label)
        {
            focusable = true;
            SetValueWithoutNotify(-1);
            foreach (string choice in radioButtonsChoices ?? new List<string>()) Add(new RadioButton(choice));
        }

        public override void SetValueWithoutNotify(int newValue)
        {
            base.SetValueWithoutNotify(newValue);
            int i = 0;
            foreach (VisualElement child in Children())
                if (child is RadioButton b) b.SetValueWithoutNotify(i++ == newValue);
        }

        internal override string ShownText => label;
    }

    public class Foldout : VisualElement
    {
        readonly VisualElement _content = new VisualElement();
        bool _value = true;

        public Foldout()
        {
            focusable = true;
            hierarchy.Add(_content);
        }

        public string text { get; set; }
        public override VisualElement contentContainer => _content;

        // Open or closed; a closed foldout hides its content.
        public bool value
        {
            get => _value;
            set
            {
                // No ChangeEvent is sent, unlike Unity's Foldout, whose value change notifies
                // registered value-changed callbacks.
                _value = value;
                _content.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        internal override string ShownText => (_value ? "v " : "> ") + text;
        internal override string MeasuredText => text;

        internal override void DefaultAction(EventBase e)
        {
            if (e is ClickEvent && e.target == this) value = !value;
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public enum ScrollViewMode { Vertical, Horizontal }

    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class Scroller : VisualElement
    {
        float _value;

        // The value runs from 0 to this.
        public float highValue { get; set; }

        public float value
        {
            get => _value;
            set
            {
                // The low end is fixed at 0, unlike Unity's Scroller, which has a settable
                // lowValue.
                value = Mathf.Clamp(value, 0f, highValue);
                if (_value == value) return;
                _value = value;
                valueChanged?.Invoke(value);
            }
        }

        public event Action<float> valueChanged;
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement _content;
        ScrollViewMode _mode;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.style.flexGrow = 1f;
            contentViewport.style.overflow = Overflow.Hidden;
            _content = new ScrollContent(this) { name = "unity-content-container" };
            _content.style.flexShrink = 0f;
            contentViewport.hierarchy.Add(_content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller();
            verticalScroller = new Scroller();
            horizontalScroller.valueChanged += x => _offset.x = x;
            verticalScroller.valueChanged += y => _offset.y = y;
            mode = scrollViewMode;
        }

        Vector2 _offset;

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public ScrollViewMode mode
        {
            get => _mode;
            set
            {
                _mode = value;
                contentViewport.style.flexDirection = value == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
            }
        }

        // How far the content is scrolled, within what the viewport can show of it.
        public Vector2 scrollOffset
        {
            get => _offset;
            set
            {
                horizontalScroller.highValue = Range(_content.layout.width, contentViewport.layout.width);
                verticalScroller.highValue = Range(_content.layout.height, contentViewport.layout.height);
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
                _offset = new Vector2(horizontalScroller.value, verticalScroller.value);
            }
        }

        // How far content can scroll past its viewport; nothing before layout.
        static float Range(float content, float view) => content > view ? content - view : 0f;

        // Scrolls the least that brings the child into view.
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !_content.Contains(child)) return;
            Rect at = child.worldBound;
            Vector2 origin = _content.worldBound.position;
            float x0 = at.xMin - origin.x, y0 = at.yMin - origin.y;
            Rect view = contentViewport.layout;
            Vector2 offset = _offset;
            if (y0 < offset.y) offset.y = y0;
            else if (y0 + at.height > offset.y + view.height) offset.y = y0 + at.height - view.height;
            if (x0 < offset.x) offset.x = x0;
            else if (x0 + at.width > offset.x + view.width) offset.x = x0 + at.width - view.width;
            scrollOffset = offset;
        }

        sealed class ScrollContent : VisualElement
        {
            readonly ScrollView _owner;
            internal ScrollContent(ScrollView owner) { _owner = owner; }
            internal override Vector2 ScrollShift => _owner._offset;
        }
    }

    public enum MouseButton { LeftMouse }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button;
    }

    public interface IPointerEvent
    {
        int button { get; }
    }

    public abstract class Manipulator
    {
        VisualElement _target;

        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public abstract class PointerManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        // Whether the press is by a button that starts this manipulation (any, when no filter is set).
        protected bool CanStartManipulation(IPointerEvent e)
        {
            if (activators.Count == 0) return true;
            foreach (ManipulatorActivationFilter filter in activators)
                if ((int)filter.button == e.button) return true;
            return false;
        }
    }

    // A press and a release of the left button on the target, with the pointer still over it, is a click.
    public class Clickable : PointerManipulator
    {
        int _pointer = -1;

        public Clickable(Action handler)
        {
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
            if (handler != null) clicked += handler;
        }

        public event Action clicked;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnDown);
            target.RegisterCallback<PointerUpEvent>(OnUp);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        void OnDown(PointerDownEvent e)
        {
            if (_pointer >= 0 || !CanStartManipulation(e)) return;
            _pointer = e.pointerId;
            target.CapturePointer(e.pointerId);
        }

        void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != _pointer) return;
            _pointer = -1;
            VisualElement element = target;
            element.ReleasePointer(e.pointerId);
            if (element.enabledInHierarchy && element.ContainsPoint(element.WorldToLocal(e.position))) clicked?.Invoke();
        }

        void OnCaptureOut(PointerCaptureOutEvent e)
        {
            if (e.pointerId == _pointer) _pointer = -1;
        }
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => Q<VisualElement>(e, name, classes);
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            T found = null;
            Walk<T>(e, name, classes, x => { found = x; return false; });
            return found;
        }

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => Q<T>(e, name, className == null ? null : new[] { className });

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            var list = new List<T>();
            // Matches are collected once, when Query is called, unlike Unity, whose UQueryBuilder
            // runs the search each time ForEach or ToList is called, so elements added later are
            // not seen here.
            Walk<T>(e, name, className == null ? null : new[] { className }, x => { list.Add(x); return true; });
            return new UQueryBuilder<T>(list);
        }

        // Visits the element and everything below it, depth first; visit returns false to stop.
        static bool Walk<T>(VisualElement e, string name, string[] classes, Func<T, bool> visit) where T : VisualElement
        {
            if (e is T t && (string.IsNullOrEmpty(name) || e.name == name) && HasAll(e, classes) && !visit(t)) return false;
            foreach (VisualElement child in e.ChildList.ToArray())
                if (!Walk(child, name, classes, visit)) return false;
            return true;
        }

        static bool HasAll(VisualElement e, string[] classes)
        {
            if (classes == null) return true;
            foreach (string c in classes)
                if (!string.IsNullOrEmpty(c) && !e.ClassListContains(c)) return false;
            return true;
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> _found;

        internal UQueryBuilder(List<T> found) { _found = found; }

        public void ForEach(Action<T> action) { foreach (T t in _found) action(t); }
        public List<T> ToList() => new List<T>(_found);
    }
}
