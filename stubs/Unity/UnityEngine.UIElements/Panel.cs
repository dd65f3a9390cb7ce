// Stands in for the Unity engine: panels (one per PanelSettings), their focus and pointer capture, and the per-frame panel update.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
        IEventHandler GetCapturingElement(int pointerId);
    }

    public sealed class FocusController
    {
        public VisualElement focusedElement { get; private set; }

        // Navigation is not driven by the stand-in, so there is nothing for an ignored event to undo.
        public void IgnoreEvent(EventBase evt) { }

        internal void SetFocus(VisualElement element)
        {
            VisualElement old = focusedElement;
            if (old == element) return;
            focusedElement = element;
            if (old != null)
                using (var e = FocusOutEvent.GetPooled()) VisualElement.Dispatch(e, old);
            if (element != null)
                using (var e = FocusInEvent.GetPooled()) VisualElement.Dispatch(e, element);
        }
    }

    sealed class Panel : IPanel
    {
        // Every live panel, by the settings that made it (in the order they were made).
        static readonly Dictionary<PanelSettings, Panel> BySettings = new Dictionary<PanelSettings, Panel>();

        readonly VisualElement[] _captures = new VisualElement[PointerId.maxPointers];
        readonly HashSet<VisualElement> _attached = new HashSet<VisualElement>();
        readonly List<UIDocument> _documents = new List<UIDocument>();
        internal readonly Dictionary<int, VisualElement> Hovered = new Dictionary<int, VisualElement>();
        internal readonly Dictionary<int, VisualElement> Pressed = new Dictionary<int, VisualElement>();

        Panel(PanelSettings settings)
        {
            UIHost.Ensure();
            Settings = settings;
            visualTree = new VisualElement { name = settings.name + " root", pickingMode = PickingMode.Ignore };
            visualTree.Attach(this);
        }

        internal PanelSettings Settings { get; }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();
        internal IReadOnlyList<UIDocument> Documents => _documents;
        internal bool WorldSpace => Settings.renderMode == PanelRenderMode.WorldSpace;
        internal float Scale => Settings.scale > 0f ? Settings.scale : 1f;

        // The panels from the back to the front (equal orders in the order they were made).
        internal static List<Panel> Ordered() => BySettings.Values.OrderBy(p => p.Settings.sortingOrder).ToList();

        internal static void AddDocument(UIDocument document)
        {
            if (!BySettings.TryGetValue(document.panelSettings, out Panel panel))
                BySettings[document.panelSettings] = panel = new Panel(document.panelSettings);
            panel._documents.Remove(document);
            int at = 0;
            while (at < panel._documents.Count && panel._documents[at].sortingOrder <= document.sortingOrder) at++;
            panel._documents.Insert(at, document);
            // The documents' roots sit in the panel's tree in the documents' order.
            panel.visualTree.hierarchy.Insert(Math.Min(at, panel.visualTree.hierarchy.childCount), document.rootVisualElement);
        }

        internal static void RemoveDocument(UIDocument document, PanelSettings settings)
        {
            if (settings == null || !BySettings.TryGetValue(settings, out Panel panel)) return;
            panel._documents.Remove(document);
            panel.visualTree.hierarchy.Remove(document.rootVisualElement);
            if (panel._documents.Count == 0) BySettings.Remove(settings);
        }

        internal void Attached(VisualElement element) => _attached.Add(element);

        internal void Detached(VisualElement element)
        {
            _attached.Remove(element);
            for (int i = 0; i < _captures.Length; i++)
                if (_captures[i] == element) Capture(i, null);
            if (focusController.focusedElement == element) focusController.SetFocus(null);
            foreach (int id in new List<int>(Hovered.Keys)) if (Hovered[id] == element) Hovered.Remove(id);
            foreach (int id in new List<int>(Pressed.Keys)) if (Pressed[id] == element) Pressed.Remove(id);
        }

        public IEventHandler GetCapturingElement(int pointerId)
            => pointerId >= 0 && pointerId < _captures.Length ? _captures[pointerId] : null;

        internal void Capture(int pointerId, VisualElement element)
        {
            if (pointerId < 0 || pointerId >= _captures.Length) return;
            VisualElement old = _captures[pointerId];
            if (old == element) return;
            // Only the element losing capture gets an event in this stub. Unity also sends
            // PointerCaptureEvent to the element that gains capture.
            _captures[pointerId] = element;
            if (old != null)
                using (var e = PointerCaptureOutEvent.GetPooled()) { e.pointerId = pointerId; VisualElement.Dispatch(e, old); }
        }

        // The front-most element under a panel point that takes pointer input.
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement element, Vector2 point)
        {
            if (element.resolvedStyle.display == DisplayStyle.None) return null;
            IReadOnlyList<VisualElement> children = element.ChildList;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                VisualElement hit = Pick(children[i], point);
                if (hit != null) return hit;
            }
            if (element.pickingMode == PickingMode.Ignore || element.resolvedStyle.visibility == Visibility.Hidden) return null;
            return element.ContainsPoint(element.WorldToLocal(point)) ? element : null;
        }

        // The panel's size in its own units: the screen over the scale.
        internal Vector2 Size => new Vector2(Screen.width / Scale, Screen.height / Scale);

        // One frame of the panel: scheduled items, resolved styles, layout with geometry events, repaint.
        internal static void UpdateAll()
        {
            ScheduledItem.RunDue();
            foreach (Panel panel in Ordered()) panel.Update();
        }

        void Update()
        {
            foreach (VisualElement element in new List<VisualElement>(_attached))
            {
                if (element.Panel != this || element._styleResolved) continue;
                element._styleResolved = true;
                using (var e = CustomStyleResolvedEvent.GetPooled()) VisualElement.Dispatch(e, element);
            }
            // Geometry callbacks may change what they measure; a few passes settle it, as in the engine.
            for (int pass = 0; pass < 3 && LayoutEngine.Run(this); pass++) { }
            foreach (VisualElement element in new List<VisualElement>(_attached))
            {
                if (element.Panel != this || !element._repaint || element.generateVisualContent == null || !element.Displayed) continue;
                element._repaint = false;
                try { element.generateVisualContent(new MeshGenerationContext(element)); }
                catch (Exception x) { Debug.LogException(x); }
            }
        }
    }

    public enum PanelRenderMode { ScreenSpaceOverlay, WorldSpace }
    public enum PanelScaleMode { ConstantPixelSize }
    public enum WorldSpaceSizeMode { Dynamic }
    public enum Pivot { Center, BottomCenter }
    public enum PivotReferenceSize { BoundingBox, Layout }

    public class PanelSettings : ScriptableObject
    {
        public PanelRenderMode renderMode { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public RenderTexture targetTexture { get; set; }
        // Panels are drawn from the lowest order up.
        public float sortingOrder { get; set; }
    }

    // Holds the document's tree in the panel of its settings while enabled.
    public class UIDocument : MonoBehaviour
    {
        PanelSettings _panelSettings;
        PanelSettings _attachedTo;
        VisualElement _root;
        float _sortingOrder;
        bool _enabled;

        public PanelSettings panelSettings
        {
            get => _panelSettings;
            set { _panelSettings = value; Reattach(); }
        }

        public float sortingOrder
        {
            get => _sortingOrder;
            set
            {
                _sortingOrder = value;
                // Moves the document among the panel's others without taking it off the panel.
                if (_attachedTo != null) Panel.AddDocument(this);
            }
        }

        public WorldSpaceSizeMode worldSpaceSizeMode { get; set; }
        public Pivot pivot { get; set; }
        public PivotReferenceSize pivotReferenceSize { get; set; }

        // The document's root, filling its panel.
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _root = new VisualElement { name = gameObject.name + "-container" };
                    _root.style.position = Position.Absolute;
                    _root.style.left = 0f;
                    _root.style.top = 0f;
                    _root.style.right = 0f;
                    _root.style.bottom = 0f;
                }
                return _root;
            }
        }

        void OnEnable() { _enabled = true; Reattach(); }
        void OnDisable() { _enabled = false; Detach(); }

        void Detach()
        {
            if (_attachedTo != null) Panel.RemoveDocument(this, _attachedTo);
            _attachedTo = null;
        }

        void Reattach()
        {
            Detach();
            if (!_enabled || _panelSettings == null) return;
            _attachedTo = _panelSettings;
            Panel.AddDocument(this);
            if (_panelSettings.renderMode == PanelRenderMode.WorldSpace && GetComponent<UIRenderer>() == null)
                gameObject.AddComponent<UIRenderer>();
        }
    }

    // Draws a world-space document; its bounds follow the document root's layout, pivoted at the bottom centre.
    public class UIRenderer : MonoBehaviour
    {
        public Bounds localBounds
        {
            get
            {
                UIDocument document = GetComponent<UIDocument>();
                if (document == null) return default;
                Rect r = document.rootVisualElement.layout;
                // The bounds always rest on a bottom-centre pivot and ignore the document's pivot
                // and pivotReferenceSize settings. Unity follows those settings.
                return new Bounds(new Vector3(0f, r.height * 0.5f, 0f), new Vector3(r.width, r.height, 0f));
            }
        }
    }

    // How a world-space panel takes input; the values are kept.
    public class PanelInputConfiguration : MonoBehaviour
    {
        public enum PanelInputRedirection { Never }

        public bool processWorldSpaceInput { get; set; }
        public bool defaultEventCameraIsMainCamera { get; set; }
        public int interactionLayers { get; set; }
        public float maxInteractionDistance { get; set; }
        public PanelInputRedirection panelInputRedirection { get; set; }
        public bool autoCreatePanelComponents { get; set; }
    }

    public static class RuntimePanelUtils
    {
        // A screen point (y down) in the panel's units.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
            => panel is Panel p ? screenPosition / p.Scale : screenPosition;

        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        }
    }
}
