// Stands in for the Unity engine: the UI Toolkit element tree, its classes, callbacks, focus and capture.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IEventHandler { }

    public enum PickingMode { Position, Ignore }

    [Flags]
    public enum UsageHints { DynamicTransform = 1, GroupTransform = 2, DynamicColor = 4 }

    public class VisualElement : IEventHandler
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        readonly List<(Type type, Delegate callback, Action<EventBase> invoke, TrickleDown phase)> _callbacks = new List<(Type, Delegate, Action<EventBase>, TrickleDown)>();
        VisualElement _parent;
        Panel _panel;
        bool _enabledSelf = true;
        internal bool _repaint = true;
        internal bool _styleResolved;
        // Not laid out yet: no size, as in the engine.
        internal Rect _layout = new Rect(0f, 0f, float.NaN, float.NaN);
        internal bool _laidOut;
        bool _detaching;

        public VisualElement()
        {
            style = new InlineStyle();
            resolvedStyle = new ResolvedStyle(this);
            schedule = new Scheduler(this);
            styleSheets = new VisualElementStyleSheetSet();
            hierarchy = new Hierarchy(this);
        }

        public string name { get; set; } = string.Empty;
        public object userData { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public UsageHints usageHints { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public InlineStyle style { get; }
        public IResolvedStyle resolvedStyle { get; }
        public ICustomStyle customStyle { get; } = new CustomStyle();
        public IVisualElementScheduler schedule { get; }
        public VisualElementStyleSheetSet styleSheets { get; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        // ---- the tree ----

        public readonly struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }

            public VisualElement parent => _owner._parent;
            public int childCount => _owner._children.Count;
            public void Add(VisualElement child) => Insert(_owner._children.Count, child);
            public void Insert(int index, VisualElement child) => _owner.InsertChild(index, child);
            /// <summary>
            /// An element that is not a child of this one is silently ignored in this stub, whereas
            /// Unity throws an ArgumentException.
            /// </summary>
            public void Remove(VisualElement child) { if (child != null && child._parent == _owner) _owner.RemoveChild(child); }
        }

        public Hierarchy hierarchy { get; }
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;
        public IPanel panel => _panel;
        internal Panel Panel => _panel;
        internal List<VisualElement> ChildList => _children;

        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? _children[index] : contentContainer[index];

        public void Add(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Add(child);
            else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement child)
        {
            if (contentContainer == this) hierarchy.Insert(index, child);
            else contentContainer.Insert(index, child);
        }

        public void Clear()
        {
            VisualElement container = contentContainer;
            for (int i = container._children.Count - 1; i >= 0; i--) container.RemoveChild(container._children[i]);
        }

        public void RemoveFromHierarchy() => _parent?.RemoveChild(this);

        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();

        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);

        // Whether the element is this one or below it.
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e._parent)
                if (e == this) return true;
            return false;
        }

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        public void PlaceBehind(VisualElement sibling)
        {
            if (sibling?._parent == null || sibling == this) return;
            sibling._parent.InsertChild(sibling._parent._children.IndexOf(sibling), this);
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = _parent; e != null; e = e._parent)
                if (e is T t) return t;
            return null;
        }

        void InsertChild(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child.Contains(this)) throw new ArgumentException("An element cannot be added below itself.");
            if (child._parent == this)
            {
                int old = _children.IndexOf(child);
                _children.RemoveAt(old);
                if (old < index) index--;
                _children.Insert(Math.Min(index, _children.Count), child);
                return;
            }
            child.RemoveFromHierarchy();
            _children.Insert(index, child);
            child._parent = this;
            if (_panel != null) child.Attach(_panel);
        }

        void RemoveChild(VisualElement child)
        {
            child.Detach();
            _children.Remove(child);
            child._parent = null;
        }

        internal void Attach(Panel panel)
        {
            _panel = panel;
            _styleResolved = false;
            _repaint = true;
            panel.Attached(this);
            using (var e = AttachToPanelEvent.GetPooled()) { e.destinationPanel = panel; Dispatch(e, this); }
            foreach (VisualElement child in _children.ToArray())
                if (child._parent == this && _panel == panel) child.Attach(panel);
        }

        internal void Detach()
        {
            if (_panel == null || _detaching) return;
            _detaching = true;
            Panel panel = _panel;
            using (var e = DetachFromPanelEvent.GetPooled()) Dispatch(e, this);
            foreach (VisualElement child in _children.ToArray()) child.Detach();
            panel.Detached(this);
            _panel = null;
            _laidOut = false;
            _detaching = false;
        }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        public bool ClassListContains(string className) => _classes.Contains(className);

        // ---- state ----

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledSelf => _enabledSelf;

        public bool enabledInHierarchy
        {
            get
            {
                for (VisualElement e = this; e != null; e = e._parent)
                    if (!e._enabledSelf) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            _enabledSelf = value;
            EnableInClassList("unity-disabled", !value);
        }

        public void MarkDirtyRepaint() => _repaint = true;

        // Shown: in a panel, and neither it nor an ancestor has display None.
        internal bool Displayed
        {
            get
            {
                for (VisualElement e = this; e != null; e = e._parent)
                    if (e.resolvedStyle.display == DisplayStyle.None) return false;
                return _panel != null;
            }
        }

        // ---- geometry ----

        public Rect layout => _layout;

        // The box inside padding and border, as the layout places the children.
        public Rect contentRect
        {
            get
            {
                Vector4 inset = LayoutEngine.Inset(this, _parent != null ? _parent._layout.width : _layout.width);
                return new Rect(inset.x, inset.y, Mathf.Max(0f, _layout.width - inset.x - inset.z), Mathf.Max(0f, _layout.height - inset.y - inset.w));
            }
        }

        // The world position of this element's top-left corner: its layout and translate, up the tree.
        internal Vector2 Origin
        {
            get
            {
                Vector2 at = Vector2.zero;
                for (VisualElement e = this; e != null; e = e._parent)
                {
                    at += new Vector2(e._layout.x, e._layout.y) + e.TranslateOffset() - e.ScrollShift;
                }
                return at;
            }
        }

        // How far a scrolled content container is moved by its scroll view.
        internal virtual Vector2 ScrollShift => Vector2.zero;

        internal Vector2 TranslateOffset()
        {
            StyleTranslate t = style.translate;
            if (t.keyword != StyleKeyword.Undefined) return Vector2.zero;
            return new Vector2(t.value.x.Resolve(_layout.width), t.value.y.Resolve(_layout.height));
        }

        /// <summary>
        /// Only the layout position, translate and scroll shift go into this rect, so scale, rotate
        /// and transform origin are ignored; Unity's worldBound applies the whole transform.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                Vector2 at = Origin;
                return new Rect(at.x, at.y, _layout.width, _layout.height);
            }
        }

        public virtual bool ContainsPoint(Vector2 localPoint)
            => localPoint.x >= 0f && localPoint.y >= 0f && localPoint.x <= _layout.width && localPoint.y <= _layout.height;

        // ---- focus ----

        public FocusController focusController => _panel?.focusController;

        public void Focus()
        {
            if (_panel == null || !focusable || !enabledInHierarchy || !Displayed) return;
            _panel.focusController.SetFocus(this);
        }

        public void Blur()
        {
            if (_panel != null && _panel.focusController.focusedElement == this) _panel.focusController.SetFocus(null);
        }

        // ---- pointer capture ----

        public void CapturePointer(int pointerId) => _panel?.Capture(pointerId, this);
        public void ReleasePointer(int pointerId) { if (HasPointerCapture(pointerId)) _panel.Capture(pointerId, null); }
        public bool HasPointerCapture(int pointerId) => _panel != null && _panel.GetCapturingElement(pointerId) == this;

        // ---- callbacks ----

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            foreach (var c in _callbacks)
                if (c.type == typeof(TEventType) && c.phase == useTrickleDown && c.callback.Equals(callback)) return;
            _callbacks.Add((typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            for (int i = 0; i < _callbacks.Count; i++)
                if (_callbacks[i].type == typeof(TEventType) && _callbacks[i].phase == useTrickleDown && _callbacks[i].callback.Equals(callback))
                {
                    _callbacks.RemoveAt(i);
                    return;
                }
        }

        public void AddManipulator(Manipulator manipulator) => manipulator.target = this;

        // Runs this element's callbacks for the event in one phase.
        internal void Invoke(EventBase e, TrickleDown phase)
        {
            if (e.isImmediatePropagationStopped) return;
            if (e.IsInput && !enabledInHierarchy) return;
            Type type = e.GetType();
            (Type type, Delegate callback, Action<EventBase> invoke, TrickleDown phase)[] snapshot = null;
            foreach (var c in _callbacks)
                if (c.type == type && c.phase == phase) { snapshot = _callbacks.ToArray(); break; }
            if (snapshot == null) return;
            e.currentTarget = this;
            foreach (var c in snapshot)
            {
                if (c.type != type || c.phase != phase) continue;
                try { c.invoke(e); }
                catch (Exception x) { Debug.LogException(x); }
                if (e.isImmediatePropagationStopped) return;
            }
        }

        // The text the element shows (for the screen dump) and the text its size is measured from.
        internal virtual string ShownText => null;
        internal virtual string MeasuredText => null;

        // What the element itself does with an event after its callbacks (controls override it).
        internal virtual void DefaultAction(EventBase e) { }

        // Sends an event to a target: trickle down from the root, the target, then bubble up.
        internal static void Dispatch(EventBase e, VisualElement target)
        {
            e.target = target;
            var path = new List<VisualElement>();
            for (VisualElement p = target._parent; p != null; p = p._parent) path.Add(p);
            if (e.TricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, TrickleDown.TrickleDown);
            if (!e.isPropagationStopped)
            {
                target.Invoke(e, TrickleDown.TrickleDown);
                target.Invoke(e, TrickleDown.NoTrickleDown);
            }
            if (e.Bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, TrickleDown.NoTrickleDown);
            e.currentTarget = null;
            if (!e.IsInput || target.enabledInHierarchy)
                for (VisualElement p = target; p != null; p = p._parent)
                {
                    p.DefaultAction(e);
                    if (!e.Bubbles) break;
                }
        }
    }

    public static class VisualElementExtensions
    {
        /// <summary>
        /// These are a pure offset by Origin, in the same way as worldBound, while Unity also
        /// applies each element's scale and rotation.
        /// </summary>
        public static Vector2 LocalToWorld(this VisualElement element, Vector2 p) => p + element.Origin;
        public static Vector2 WorldToLocal(this VisualElement element, Vector2 p) => p - element.Origin;
        public static Rect WorldToLocal(this VisualElement element, Rect r) => new Rect(r.position - element.Origin, r.size);
    }

    public static class PointerCaptureHelper
    {
        public static void CapturePointer(IEventHandler handler, int pointerId) => (handler as VisualElement)?.CapturePointer(pointerId);
        public static void ReleasePointer(IEventHandler handler, int pointerId) => (handler as VisualElement)?.ReleasePointer(pointerId);
        public static bool HasPointerCapture(IEventHandler handler, int pointerId) => handler is VisualElement v && v.HasPointerCapture(pointerId);
    }

    public static class PointerId
    {
        public const int mousePointerId = 0;
        public const int maxPointers = 32;
    }

    // Style sheets are kept and not applied: the project's USS files are not part of it.
    public class StyleSheet : ScriptableObject { }

    /// <summary>
    /// This set has only Add and Contains, whereas Unity's set also offers Remove, Clear and a
    /// count.
    /// </summary>
    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> _sheets = new List<StyleSheet>();
        public void Add(StyleSheet sheet) { if (sheet != null && !_sheets.Contains(sheet)) _sheets.Add(sheet); }
        public bool Contains(StyleSheet sheet) => _sheets.Contains(sheet);
    }
}
