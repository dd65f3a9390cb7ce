/*
 * Lays out a skill tree as absolutely positioned node elements inside one content layer, draws the
 * links between them in a painter pass, and turns pointer input into hover, click,
 * background-click, pan and zoom. The camera is `_offset` plus `Zoom`, pushed to the content as a
 * translate and a scale about its top-left corner, so a layout point p shows at `_offset + p *
 * Zoom`; `NodeAt` maps view points back through the same formula. `Refresh` restyles nodes from a
 * caller-supplied state function and decides whether the line mesh must be repainted. `Frame` and
 * `FrameOn` pick a zoom and offset that fit a box. Desktop input tracks one panning pointer, while
 * mobile input tracks up to two fingers for pan and pinch.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// Draws a skill tree's nodes and their connecting lines, with pan and zoom.
    public sealed partial class TreeGraph : VisualElement
    {
        /// <summary>
        /// Side length, in content units, of the square cluster art centred on each keystone.
        /// </summary>
        private const float ClusterArtSize = 182f;
        /// <summary>
        /// Upper zoom bound: `FrameOn` clamps to it, and the view-size `Frame` caps `MinZoom` at it
        /// so the clamp range never inverts.
        /// </summary>
        public const float MaxZoom = 2.5f;
        /// <summary>
        /// Caps the fit zoom when framing a box, so a box holding only a few close nodes is not
        /// blown up past 1.6.
        /// </summary>
        public const float FrameMaxZoom = 1.6f;

        /// <summary>
        /// Pixels left clear on each side when the whole tree is fitted to the view to derive
        /// `MinZoom`.
        /// </summary>
        public const float FitMargin = 24f;
        /// <summary>
        /// Padding around a frame box, counted in median link lengths; a spacing of 60 gives a
        /// 90-unit margin.
        /// </summary>
        public const float FramePadSpacings = 1.5f;
        /// <summary>
        /// The content is never smaller than this; `FrameBox` also falls back to the centre of this
        /// area when it has nothing to frame.
        /// </summary>
        const float ContentWidth = 1000f;
        const float ContentHeight = 940f;
        /// <summary>
        /// Raised with the node id when the pointer enters a node, and with -1 when it leaves.
        /// </summary>
        public event Action<int> Hovered;
        public event Action<int> Clicked;
        /// <summary>
        /// Raised when a press on empty space ends without passing the 10-pixel drag threshold.
        /// </summary>
        public event Action BackgroundClicked;

        private readonly VisualElement _content;
        private readonly VisualElement _lines;
        /// <summary>
        /// Node id to its element; filled once by the constructor, and `Refresh` indexes it for
        /// every tree node.
        /// </summary>
        private readonly Dictionary<int, VisualElement> _nodes = new();
        /// <summary>
        /// The preview path last painted, kept in order so `SamePath` can compare it element by
        /// element.
        /// </summary>
        private readonly List<int> _drawnPath = new();
        /// <summary>
        /// Outline buffer reused by every `NodeAt` probe.
        /// </summary>
        private readonly List<Vector2> _hitOutline = new(8);
        /// <summary>
        /// Learned count at the last repaint; -1 guarantees the first `Refresh` counts as a change.
        /// </summary>
        private int _drawnLearned = -1;
        /// <summary>
        /// Per node, the last applied look stamp (state * 2 + on-path bit), so unchanged nodes are
        /// skipped.
        /// </summary>
        private readonly Dictionary<int, int> _lastLook = new();
        /// <summary>
        /// Preview edges as order-independent id pairs built by `Key`, looked up while drawing
        /// lines.
        /// </summary>
        private readonly HashSet<(int, int)> _pathEdges = new();
        /// <summary>
        /// Elements currently in the Planned state; rebuilt on every `Refresh` and scaled by
        /// `Pulse`.
        /// </summary>
        private readonly List<VisualElement> _pulsing = new();
        private TreePlan _plan;
        /// <summary>
        /// Plan version at the last repaint; a plan edited in place is detected by its version
        /// changing.
        /// </summary>
        private int _drawnPlan = -1;
        /// <summary>
        /// Gradient cache shared by all graphs, indexed by the two regions' integer values, so
        /// those values are used as ordinals below `RegionCount`.
        /// </summary>
        static readonly int RegionCount = Enum.GetValues(typeof(TreeRegion)).Length;
        static readonly Gradient[,] LearnedGradients = new Gradient[RegionCount, RegionCount];
        private readonly SkillTree _tree;
        private readonly Rect _bounds;
        /// <summary>
        /// Median link length of this tree, used to pad frame boxes.
        /// </summary>
        private readonly float _spacing;
        /// <summary>
        /// Shared empty list: the default preview and the initial learned set.
        /// </summary>
        static readonly int[] NoPath = Array.Empty<int>();
        public float Zoom { get; private set; } = 1f;
        /// The current lower zoom bound: 0.45 until a framing fits the whole tree to the view.
        public float MinZoom { get; private set; } = FallbackMinZoom;
        const float FallbackMinZoom = 0.45f;
        /// <summary>
        /// View-space position of the content's origin.
        /// </summary>
        private Vector2 _offset;
        /// <summary>
        /// Changed only through `SetBottomInset`, which reapplies the view when the value really
        /// changes.
        /// </summary>
        private float _bottomInset;
        private ICollection<int> _learned = NoPath;
        /// <summary>
        /// Set by `Frame`; cleared by any pan or pinch that actually moves the content.
        /// </summary>
        private bool _followFrame;
        private Rect _frameBox;
        private bool _dragging;
        private Vector2 _dragFrom;
        /// <summary>
        /// Pointer id of the desktop pan, or -1 when no pan is active.
        /// </summary>
        private int _panPointer = -1;
        /// <summary>
        /// Node under the first mobile finger, or -1 once a second finger lands or when nothing was
        /// hit.
        /// </summary>
        private int _touchNode = -1;
        /// <summary>
        /// Mobile pointer id to its last position; `BeginTouchNavigation` never lets it hold more
        /// than two entries.
        /// </summary>
        private readonly Dictionary<int, Vector2> _touchPoints = new();
        /// <summary>
        /// Where the current pan began; movement is measured from here against the 10-pixel
        /// threshold.
        /// </summary>
        private Vector2 _panStart;
        private bool _panMoved;
        private readonly RunIcons _runIcons;
        private ClassId? _startClass;
        /// The soft radial glow behind the hovered node, generated once and shared.
        static Texture2D _glow;

        /// <summary>
        /// Children are added in paint order: cluster art, then the line layer, then the nodes, so
        /// later layers draw over earlier ones.
        /// </summary>
        public TreeGraph(SkillTree tree, AbilityIcons abilities = null, RunIcons runIcons = null)
        {
            _tree = tree;
            _runIcons = runIcons;
            AddToClassList("tree-graph");
            style.overflow = Overflow.Hidden;

            _content = new VisualElement { pickingMode = PickingMode.Ignore };
            _content.AddToClassList("tree-content");
            _content.style.position = Position.Absolute;
            _content.style.left = 0;
            _content.style.top = 0;
            // Width and height come from `xMax`/`yMax` because the content sits at 0,0; layout
            // coordinates below zero fall left of or above its box.
            var layoutBounds = ContentRect(tree);
            _content.style.width = layoutBounds.xMax;
            _content.style.height = layoutBounds.yMax;
            // Scaling about the top-left corner is what makes the `_offset + p * Zoom` mapping
            // used by `NodeAt` hold.
            _content.style.transformOrigin = new TransformOrigin(0, 0);
            Add(_content);

            _bounds = NodeBounds(tree);
            _spacing = NodeSpacing(tree);
            // Cluster art goes first so the lines and nodes paint over its
            // empty corners rather than under it.
            foreach (var node in tree.Nodes)
                if (node.Kind == NodeKind.Keystone) AddClusterArt(node);

            _lines = new VisualElement { pickingMode = PickingMode.Ignore };
            _lines.style.position = Position.Absolute;
            _lines.style.left = _lines.style.top = _lines.style.right = _lines.style.bottom = 0;
            _lines.generateVisualContent += DrawLines;
            _content.Add(_lines);

            foreach (var node in tree.Nodes)
            {
                // Keystones and abilities get a large icon. The start node gets an empty icon slot
                // that `ShowStartClass` can fill later.
                var big = node.Kind is NodeKind.Keystone or NodeKind.Ability;
                Sprite icon = big && runIcons != null ? runIcons.Large(node) : null;
                var element = BuildNode(node, icon, out _,
                    iconSlot: node.Kind == NodeKind.Start);
                element.style.position = Position.Absolute;
                Place(element, node);
                var id = node.Id;
                element.RegisterCallback<PointerEnterEvent>(_ => Hovered?.Invoke(id));
                element.RegisterCallback<PointerLeaveEvent>(_ => Hovered?.Invoke(-1));
                // On desktop a left press on a node clicks it at once and stops propagation, so
                // the graph's own handler does not also start a pan. In mobile mode the press only
                // notes the node when no finger is down yet, and the event keeps bubbling to the
                // graph's handler.
                element.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (e.button != (int)MouseButton.LeftMouse) return;
                    if (MobileInputMode.Enabled)
                    {
                        if (_touchPoints.Count == 0)
                        {
                            _touchNode = id;
                        }
                        return;
                    }

                    Clicked?.Invoke(id);
                    e.StopPropagation();
                });
                _nodes.Add(id, element);
                _content.Add(element);
            }

            RegisterCallback<WheelEvent>(e =>
            {
                // Each wheel event scales by a fixed 0.9 or 1.1 factor, whatever the delta size,
                // and passes the cursor position to `ZoomBy`.
                ZoomBy(e.delta.y > 0 ? 0.9f : 1.1f, e.localMousePosition);
                e.StopPropagation();
            });
            RegisterCallback<PointerDownEvent>(e =>
            {
                // The pointer is captured only when `BeginTouchNavigation` accepts it, so a third
                // finger or a repeated id is ignored entirely.
                if (MobileInputMode.Enabled)
                {
                    int touchedNode = NodeAt(e.localPosition);
                    if (e.button == (int)MouseButton.LeftMouse &&
                        BeginTouchNavigation(e.pointerId, e.localPosition, touchedNode))
                    {
                        PointerCaptureHelper.CapturePointer(this, e.pointerId);
                    }
                    return;
                }

                // A second pointer pressed during an active pan is ignored.
                if (e.button != (int)MouseButton.LeftMouse || _panPointer >= 0) return;
                // Presses right on a node element were consumed by the node's handler; this
                // catches presses in the grace band just outside a node's shape.
                int hit = NodeAt(e.localPosition);
                if (hit >= 0)
                {
                    Clicked?.Invoke(hit);
                    e.StopPropagation();
                    return;
                }

                // Capturing the pointer keeps move and up events arriving even when the cursor
                // leaves the graph.
                _panPointer = e.pointerId;
                _dragging = true;
                _panMoved = false;
                _panStart = _dragFrom = e.localPosition;
                PointerCaptureHelper.CapturePointer(this, e.pointerId);
            });
            RegisterCallback<PointerMoveEvent>(e =>
            {
                if (MobileInputMode.Enabled)
                {
                    MoveTouchNavigation(e.pointerId, e.localPosition);
                    return;
                }

                if (!_dragging || e.pointerId != _panPointer) return;
                // 100 is 10 squared: a press that wanders under 10 pixels still counts as a
                // background click, although the content has already moved with it.
                _panMoved |= ((Vector2)e.localPosition - _panStart).sqrMagnitude >= 100f;
                if ((Vector2)e.localPosition != _dragFrom) _followFrame = false;
                _offset += (Vector2)e.localPosition - _dragFrom;
                _dragFrom = e.localPosition;
                Apply();
            });
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (MobileInputMode.Enabled)
                {
                    EndTouchNavigation(e.pointerId);
                    return;
                }

                if (e.pointerId != _panPointer) return;
                if (!_panMoved) BackgroundClicked?.Invoke();
                EndPan();
            });
            // Cancellation, lost capture and detachment all abandon the gesture without raising
            // any click.
            RegisterCallback<PointerCancelEvent>(e =>
            {
                if (_touchPoints.ContainsKey(e.pointerId)) CancelTouchNavigation();
                if (e.pointerId == _panPointer) EndPan();
            });
            RegisterCallback<PointerCaptureOutEvent>(e =>
            {
                if (_touchPoints.ContainsKey(e.pointerId)) CancelTouchNavigation();
                if (e.pointerId == _panPointer) EndPan();
            });
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                CancelTouchNavigation();
                EndPan();
            });
            // A resize reapplies the current view.
            RegisterCallback<GeometryChangedEvent>(_ => Apply());
        }

        /// <summary>
        /// Pan state is cleared before the capture is released, and the release happens only when
        /// this element still holds the capture.
        /// </summary>
        private void EndPan()
        {
            var pointer = _panPointer;
            _panPointer = -1;
            _dragging = false;
            _touchNode = -1;
            if (pointer >= 0 && PointerCaptureHelper.HasPointerCapture(this, pointer))
                PointerCaptureHelper.ReleasePointer(this, pointer);
        }

        /// Records which pointer owns mobile pan/pinch. A node hit is only
        /// remembered until a voluntary drag or second finger proves otherwise.
        public bool BeginTouchNavigation(int pointer, Vector2 at, int node)
        {
            // Rejects a pointer already tracked and any third finger. The first finger records the
            // node and the pan start. A second finger drops the node and marks the gesture as
            // moved, so no lift can select.
            if (_touchPoints.ContainsKey(pointer) || _touchPoints.Count >= 2)
                return false;
            if (_touchPoints.Count == 0)
            {
                _touchNode = node;
                _panStart = at;
                _panMoved = false;
            }
            else
            {
                _touchNode = -1;
                _panMoved = true;
            }
            _touchPoints.Add(pointer, at);
            return true;
        }

        /// One finger pans from its previous position. Two fingers keep their
        /// original centre fixed while scaling from the original span.
        public void MoveTouchNavigation(int pointer, Vector2 at)
        {
            if (!_touchPoints.TryGetValue(pointer, out var before)) return;

            // One finger pans by its delta from its own previous position.
            if (_touchPoints.Count == 1)
            {
                _panMoved |= (at - _panStart).sqrMagnitude >= 100f;
                if (at != before) _followFrame = false;
                _offset += at - before;
                _touchPoints[pointer] = at;
                Apply();
                return;
            }

            // The span and centre are measured before and after this finger's update. The zoom
            // factor is their ratio, anchored at the old centre, and the offset then follows the
            // centre's shift. A span going from 100 to 120 zooms by 1.2. Spans of 1 pixel or less
            // skip the zoom, which avoids dividing by a near-zero span.
            TouchSpan(out var firstCentre, out var firstSpan);
            _touchPoints[pointer] = at;
            TouchSpan(out var secondCentre, out var secondSpan);
            if (firstSpan > 1f && secondSpan > 1f)
                ZoomBy(secondSpan / firstSpan, firstCentre);
            if (secondCentre != firstCentre) _followFrame = false;
            _offset += secondCentre - firstCentre;
            Apply();
        }

        /// <summary>
        /// Requires exactly two tracked fingers, because the enumerator is advanced without
        /// checking. Centre and distance do not depend on which finger comes first.
        /// </summary>
        private void TouchSpan(out Vector2 centre, out float distance)
        {
            // Only the first two entries of a Dictionary's key/value views are
            // meaningful; dictionary order is not a finger identity ordering.
            using var iterator = _touchPoints.Values.GetEnumerator();
            iterator.MoveNext();
            Vector2 a = iterator.Current;
            iterator.MoveNext();
            Vector2 b = iterator.Current;
            centre = (a + b) * 0.5f;
            distance = Vector2.Distance(a, b);
        }

        public void EndTouchNavigation(int pointer)
        {
            // Unknown pointers are ignored. A selection happens only when the last finger lifts
            // and the gesture never panned or added a second finger. When a finger remains down,
            // the gesture is marked as moved so its later lift cannot click.
            if (!_touchPoints.Remove(pointer)) return;
            int node = _touchNode;
            bool select = !_panMoved && _touchPoints.Count == 0;
            _touchNode = -1;
            if (_touchPoints.Count > 0) _panMoved = true;
            if (PointerCaptureHelper.HasPointerCapture(this, pointer))
                PointerCaptureHelper.ReleasePointer(this, pointer);

            if (select && node >= 0)
            {
                Clicked?.Invoke(node);
            }
            else if (select)
            {
                BackgroundClicked?.Invoke();
            }
        }

        public void CancelNavigation()
        {
            CancelTouchNavigation();
            EndPan();
        }

        public void CancelTouchNavigation()
        {
            // Releasing a capture may call back into this tree, so the touch
            // state is cleared before any pointer is released.
            var pointers = new List<int>(_touchPoints.Keys);
            _touchPoints.Clear();
            _touchNode = -1;
            // Marking the gesture as moved keeps any late up event from turning into a click.
            _panMoved = true;
            foreach (var pointer in pointers)
                if (PointerCaptureHelper.HasPointerCapture(this, pointer))
                    PointerCaptureHelper.ReleasePointer(this, pointer);
        }

        public int NodeCount => _nodes.Count;
        public Vector2 Offset => _offset;

        /// The complete node content: covers negative layout coordinates
        /// instead of trusting every tree to start at zero.
        public static Rect ContentRect(SkillTree tree)
        {
            var nodes = NodeBounds(tree);
            return Rect.MinMaxRect(Mathf.Min(0f, nodes.xMin), Mathf.Min(0f, nodes.yMin),
                Mathf.Max(nodes.xMax, ContentWidth), Mathf.Max(nodes.yMax, ContentHeight));
        }
        public Rect Bounds => _bounds;
        /// <summary>
        /// Returns null for an id not in the tree.
        /// </summary>
        public VisualElement NodeElement(int id) => _nodes.TryGetValue(id, out var element) ? element : null;

        /// The starting portrait, if a run has chosen one.
        public ClassId? StartClass => _startClass;
        /// Shows a run's starting class in the portrait that is otherwise a
        /// hover-only, "not yet" node: a run is already under way, so the
        /// player may see which origin it was built from.
        public void ShowStartClass(ClassId cls)
        {
            _startClass = cls;
            var icon = _runIcons != null ? _runIcons.ForClass(cls) : null;
            var background = icon != null
                ? new StyleBackground(icon)
                : new StyleBackground(StyleKeyword.None);
            foreach (var node in _tree.Nodes)
            {
                if (node.Kind != NodeKind.Start || !_nodes.TryGetValue(node.Id, out var element)) continue;
                // The halo under the glyph mirrors it, so a shadow of the
                // wrong class would outlive the change.
                void Icon(VisualElement layer)
                {
                    if (layer == null) return;
                    layer.style.backgroundImage = background;
                }
                Icon(element.Q(className: "node-icon"));
                Icon(element.Q(className: "node-icon-shadow"));
            }
        }

        /// The node under a point, within its shape plus a touch of slack so a
        /// click that lands between spokes still finds the nearest node.
        public int NodeAt(Vector2 point, float grace = 12f)
        {
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            foreach (var node in _tree.Nodes)
            {
                var centre = _offset + new Vector2((float)node.Layout.X, (float)node.Layout.Y) * Zoom;
                var delta = point - centre;
                var radius = SizeOf(node.Kind) * Zoom * 0.5f + Mathf.Max(0f, grace);
                if (Mathf.Abs(delta.x) > radius || Mathf.Abs(delta.y) > radius) continue;
                var size = SizeOf(node.Kind) * Zoom;
                ShapeElement.Points(NodeShape(node.Kind), new Rect(centre - Vector2.one * size * 0.5f,
                    Vector2.one * size), 0f, _hitOutline);
                if (DistanceToOutlineSquared(point, _hitOutline) > Mathf.Max(0f, grace) * Mathf.Max(0f, grace))
                    continue;
                var distance = delta.sqrMagnitude;
                if (distance < bestDistance || (distance == bestDistance && (best < 0 || node.Id < best)))
                {
                    best = node.Id;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Drawing and both hit tests share this mapping, so a click follows the drawn shape.
        /// </summary>
        private static ShapeKind NodeShape(NodeKind kind) => kind == NodeKind.Keystone
            ? ShapeKind.Octagon
            : ShapeKind.Hex;

        /// Exact squared point-to-polygon distance, zero inside, not a
        /// bounding-rectangle approximation. Consequently grace is measured
        /// from the shape's edge.
        private static float DistanceToOutlineSquared(Vector2 point, List<Vector2> outline)
        {
            bool inside = true;
            float distance = float.PositiveInfinity;
            for (int j = 0, i = outline.Count - 1; j < outline.Count; i = j++)
            {
                var a = outline[i];
                var edge = outline[j] - a;
                var toPoint = point - a;
                // Vertices are clockwise after the logical→UI Y mapping.
                if (edge.x * toPoint.y - edge.y * toPoint.x < 0f) inside = false;
                float t = edge.sqrMagnitude > 0f
                    ? Mathf.Clamp01(Vector2.Dot(toPoint, edge) / edge.sqrMagnitude)
                    : 0f;
                distance = Mathf.Min(distance, (toPoint - edge * t).sqrMagnitude);
            }
            return inside ? 0f : distance;
        }

        /// The node as the tree draws it. `icon` is the glyph, or null for a
        /// plain pip.
        private static VisualElement BuildNode(SkillNode node, Sprite icon, out ShapeElement shape,
            bool iconSlot = false)
            => BuildNode(node.Kind, TreeRegions.PaletteOf(node), icon, out shape, iconSlot);

        /// <summary>
        /// Children stack as shape, glow, icon shadow, glyph, then the lock label. Keystones get an
        /// empty lock text and every other kind gets "×". The kind class is lowercased, for example
        /// `node--keystone`.
        /// </summary>
        private static VisualElement BuildNode(NodeKind kind, TreeRegion region, Sprite icon,
            out ShapeElement shape, bool iconSlot = false)
        {
            var element = new OutlinedNode(kind);
            element.AddToClassList("node");
            element.AddToClassList($"node--{kind.ToString().ToLowerInvariant()}");
            element.AddToClassList(TreeRegions.ClassOf(region));
            shape = new ShapeElement(NodeShape(kind));
            shape.AddToClassList("shape--fill");
            shape.AddToClassList("node-shape");
            element.Add(shape);
            var glow = new VisualElement { pickingMode = PickingMode.Ignore };
            glow.AddToClassList("node-glow");
            glow.style.backgroundImage = new StyleBackground(Glow);
            element.Add(glow);
            if (icon != null || iconSlot)
            {
                // The glyph with a shadow copy of it behind.
                var shadow = new VisualElement { pickingMode = PickingMode.Ignore };
                shadow.AddToClassList("node-icon-shadow");
                shadow.style.backgroundImage = icon != null
                    ? new StyleBackground(icon)
                    : new StyleBackground(StyleKeyword.None);
                element.Add(shadow);
                var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
                glyph.AddToClassList("node-icon");
                glyph.style.backgroundImage = icon != null
                    ? new StyleBackground(icon)
                    : new StyleBackground(StyleKeyword.None);
                element.Add(glyph);
            }
            var lock_ = new Label(
                kind == NodeKind.Keystone ? "" : "×")
            { pickingMode = PickingMode.Ignore };
            lock_.AddToClassList("node-lock");
            element.Add(lock_);
            return element;
        }

        /// The glow texture, generated once and shared by every node.
        private static Texture2D Glow
        {
            get
            {
                // Built lazily on first use and never rebuilt while the texture lives.
                if (_glow != null) return _glow;
                const int N = 64;
                var pixels = new byte[N * N * 4];
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        // Alpha falls linearly from 0.25 at the centre to 0 at 0.85 of the
                        // half-width. A pixel at 0.425 of the half-width gets 0.125, which is
                        // stored as 32.
                        float dx = x + 0.5f - N / 2f, dy = y + 0.5f - N / 2f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / (N / 2f);
                        float a = 0.25f * Mathf.Clamp01(1f - d / 0.85f);
                        int i = (y * N + x) * 4;
                        pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
                        pixels[i + 3] = (byte)Mathf.RoundToInt(a * 255f);
                    }
                _glow = new Texture2D(N, N, TextureFormat.RGBA32, false);
                _glow.wrapMode = TextureWrapMode.Clamp;
                _glow.filterMode = FilterMode.Bilinear;
                // Hidden and never saved with a scene. `Apply(false, true)` uploads without
                // mipmaps and drops the CPU copy, so the pixels can't be read back.
                _glow.hideFlags = HideFlags.HideAndDontSave;
                _glow.SetPixelData(pixels, 0);
                _glow.Apply(false, true);
                return _glow;
            }
        }

        /// A field guide's specimen: the node as it draws in the tree, its look
        /// chosen directly rather than driven by learnt state.
        public static VisualElement SampleNode(NodeKind kind, TreeRegion region,
            NodeState state, Sprite icon)
        {
            // Positioned relatively so it flows in an ordinary layout, and it registers no hover
            // or click callbacks.
            var node = BuildNode(kind, region, icon, out _);
            float size = SizeOf(kind);
            node.style.position = Position.Relative;
            node.style.width = size;
            node.style.height = size;
            ApplyState(node, state);
            return node;
        }

        /// <summary>
        /// Exactly one state class is switched on; every other state class is switched off so a
        /// previous look can't linger.
        /// </summary>
        private static void ApplyState(VisualElement element, NodeState s)
        {
            element.EnableInClassList("node--learned", s == NodeState.Learned);
            element.EnableInClassList("node--available", s == NodeState.Available);
            element.EnableInClassList("node--reachable", s == NodeState.Reachable);
            element.EnableInClassList("node--locked", s == NodeState.Locked);
            element.EnableInClassList("node--planned", s == NodeState.Planned);
            element.EnableInClassList("node--excluded", s == NodeState.Excluded);
            // Anything not yet taken reads as unlearned.
            element.EnableInClassList("node--unlearned", s != NodeState.Learned);
        }

        /// Frames the learned nodes and the start node; the view follows that
        /// box until the player pans.
        public void Frame(IEnumerable<int> learned, int start)
        {
            _frameBox = FrameBox(_tree, learned, start, _spacing);
            _followFrame = true;
            Apply();
        }

        public void Frame(IEnumerable<int> learned, int start, Vector2 view)
        {
            // The lower zoom bound fits the whole tree into the view.
            MinZoom = Mathf.Min(FitZoom(_bounds, view, FitMargin), MaxZoom);
            _frameBox = FrameBox(_tree, learned, start, _spacing);
            _followFrame = true;
            FrameOn(_frameBox, new Rect(Vector2.zero, view));
        }

        /// <summary>
        /// The box holds the start node and every learned node that exists in the tree; unknown ids
        /// are skipped. With neither, it is an empty rect at (500, 470), the centre of the minimum
        /// content. Otherwise it is padded on all sides by spacing × 1.5.
        /// </summary>
        public static Rect FrameBox(SkillTree tree, IEnumerable<int> learned, int start, float spacing)
        {
            bool any = false;
            var min = Vector2.zero;
            var max = Vector2.zero;
            var startNode = tree.Get(start);
            if (startNode != null)
            {
                var at = new Vector2((float)startNode.Layout.X, (float)startNode.Layout.Y);
                min = at;
                max = at;
                any = true;
            }
            if (learned is not null)
            {
                foreach (var id in learned)
                {
                    var node = tree.Get(id);
                    if (node is null) continue;
                    var at = new Vector2((float)node.Layout.X, (float)node.Layout.Y);
                    min = any ? Vector2.Min(min, at) : at;
                    max = any ? Vector2.Max(max, at) : at;
                    any = true;
                }
            }
            if (!any) return new Rect(ContentWidth * 0.5f, ContentHeight * 0.5f, 0f, 0f);

            float margin = spacing * FramePadSpacings;
            return Rect.MinMaxRect(min.x - margin, min.y - margin,
                max.x + margin, max.y + margin);
        }

        /// <summary>
        /// Example: a view of 800×600 with margin 24 leaves 752×552; bounds of 1000×940 give
        /// min(0.752, 0.587) = 0.587. The 1-pixel floors keep both divisions finite.
        /// </summary>
        public static float FitZoom(Rect bounds, Vector2 view, float margin)
        {
            float availableX = Mathf.Max(1f, view.x - 2f * margin);
            float availableY = Mathf.Max(1f, view.y - 2f * margin);
            return Mathf.Min(
                availableX / Mathf.Max(1f, bounds.width),
                availableY / Mathf.Max(1f, bounds.height));
        }

        /// Keeps at least half of the content, or half of the view, on screen
        /// along each axis.
        public static Vector2 ClampOffset(Vector2 offset, Rect bounds, float zoom, Vector2 view)
        {
            return new Vector2(
                ClampAxis(offset.x, bounds.xMin * zoom, bounds.width * zoom, view.x),
                ClampAxis(offset.y, bounds.yMin * zoom, bounds.height * zoom, view.y));
        }

        /// <summary>
        /// Example: content 2000 long in an 800 view with start 0 gives inset 400 and a range of
        /// -1600 to 400, so at least 400 pixels stay visible. Content 300 long gives inset 150 and
        /// a range of -150 to 650, so half the content stays on screen.
        /// </summary>
        private static float ClampAxis(float offset, float start, float length, float view)
        {
            float inset = Mathf.Min(length, view) * 0.5f;
            float min = inset - length - start;
            float max = view - inset - start;
            return Mathf.Clamp(offset, min, max);
        }

        public static Rect NodeBounds(SkillTree tree)
        {
            // An empty tree gets the minimum content area. Otherwise the bounds include each
            // node's half size, so they cover the drawn discs and not just the centres.
            if (tree.Nodes.Count == 0) return new Rect(0, 0, ContentWidth, ContentHeight);
            var min = Vector2.positiveInfinity;
            var max = Vector2.negativeInfinity;
            foreach (var node in tree.Nodes)
            {
                float half = SizeOf(node.Kind) * 0.5f;
                min = Vector2.Min(min, new Vector2((float)node.Layout.X - half, (float)node.Layout.Y - half));
                max = Vector2.Max(max, new Vector2((float)node.Layout.X + half, (float)node.Layout.Y + half));
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// Median straight edge length, matching the board's visual-density basis.
        // The median is measured, not declared: stored layouts must not have to
        // carry a second source of truth that can drift stale.
        private static float NodeSpacing(SkillTree tree)
        {
            var lengths = new List<float>();
            foreach (var node in tree.Nodes)
            {
                foreach (var id in tree.Links(node.Id))
                {
                    // Each link is counted once, from its lower id; links to ids the tree doesn't
                    // return are skipped.
                    var other = id > node.Id ? tree.Get(id) : null;
                    if (other is null) continue;
                    lengths.Add(Vector2.Distance(new Vector2((float)node.Layout.X, (float)node.Layout.Y),
                        new Vector2((float)other.Layout.X, (float)other.Layout.Y)));
                }
            }
            // With no links, a spacing of 60 is used.
            if (lengths.Count == 0) return 60f;
            lengths.Sort();
            // For an even count this takes the upper middle: lengths 40, 50, 70, 90 give 70.
            return lengths[lengths.Count / 2];
        }

        /// <summary>
        /// Rejects NaN and non-positive sizes; an infinite size passes.
        /// </summary>
        private static bool ValidSize(Vector2 size)
            => !float.IsNaN(size.x) && !float.IsNaN(size.y) && size.x > 0 && size.y > 0;

        private void FrameOn(Rect box, Rect view)
        {
            // A zero-width or zero-height box, such as a lone start node, falls back to zoom 1
            // before clamping.
            var fit = box.width > 0f && box.height > 0f
                ? Mathf.Min(FitZoom(box, view.size, 0f), FrameMaxZoom)
                : 1f;
            // Candidate boxes can vary in size, but the user's selected fit
            // policy must remain a stable camera lower bound.
            Zoom = Mathf.Clamp(fit, MinZoom, MaxZoom);
            // Places the box centre at the view centre. Example: view centre (400, 300), box
            // centre (500, 470), zoom 0.5 gives an offset of (150, 65).
            _offset = view.center - box.center * Zoom;
            ApplyTransform();
        }

        /// `state` is queried per node as needed; no per-page state list is built.
        public void Refresh(Func<SkillNode, NodeState> state, IReadOnlyList<int> preview,
            ICollection<int> learned, TreePlan plan)
        {
            preview ??= NoPath;
            int planVersion = plan?.Version ?? 0;
            bool pathChanged = !ReferenceEquals(learned, _learned) ||
                !ReferenceEquals(plan, _plan) ||
                learned.Count != _drawnLearned ||
                !SamePath(preview) ||
                planVersion != _drawnPlan;
            _learned = learned;
            _plan = plan;
            if (pathChanged)
            {
                _drawnLearned = learned.Count;
                _drawnPlan = planVersion;
                _drawnPath.Clear();
                _drawnPath.AddRange(preview);
                _pathEdges.Clear();
                if (preview.Count > 0)
                {
                    // Paint the edge joining the path back to the run.
                    int entry = -1;
                    foreach (var id in _tree.Links(preview[0]))
                        if (learned.Contains(id) || (plan != null && plan.Contains(id)))
                        {
                            entry = id;
                            break;
                        }
                    foreach (var id in preview)
                    {
                        if (entry >= 0) _pathEdges.Add(Key(entry, id));
                        entry = id;
                    }
                }
            }
            // Rebuilt on every call, so a node leaving the Planned state stops pulsing even when
            // its stamp is unchanged.
            _pulsing.Clear();
            foreach (var node in _tree.Nodes)
            {
                var look = state(node);
                var element = _nodes[node.Id];
                if (look == NodeState.Planned) _pulsing.Add(element);
                // A long preview is dozens of nodes; restyling and restarting
                // every animation when nothing changed state stalls hover.
                int path = _drawnPath.Contains(node.Id) ? 1 : 0;
                // State times two plus the path bit gives a distinct stamp for every state and
                // path pair.
                int stamp = (int)look * 2 + path;
                if (_lastLook.TryGetValue(node.Id, out int drawn) && drawn == stamp) continue;
                _lastLook[node.Id] = stamp;
                ApplyState(element, look);
                element.EnableInClassList("node--path", path != 0);
                // Clears the scale `Pulse` left behind once a node stops being planned.
                if (look != NodeState.Planned) element.style.scale = StyleKeyword.Null;
            }
            // Every line of an unchanged path is already painted; repainting
            // the mesh per pointer step is what stalled long previews.
            if (pathChanged) _lines.MarkDirtyRepaint();
        }

        /// Breathes the planned nodes a little above and below their size.
        public void Pulse(float time)
        {
            // Only the elements gathered by the last `Refresh` are scaled.
            float pulse = 1f + 0.12f * Motion.Pulse(time);
            for (int i = 0; i < _pulsing.Count; i++)
                _pulsing[i].style.scale = new Scale(new Vector2(pulse, pulse));
        }

        private bool SamePath(IReadOnlyList<int> path)
        {
            // Order-sensitive: the same ids in another order count as a different path.
            if (path.Count != _drawnPath.Count) return false;
            for (int i = 0; i < path.Count; i++)
                if (path[i] != _drawnPath[i]) return false;
            return true;
        }

        /// <summary>
        /// Centres the element on the node's layout point, in content units.
        /// </summary>
        private static void Place(VisualElement element, SkillNode node)
        {
            float size = SizeOf(node.Kind);
            element.style.width = size;
            element.style.height = size;
            element.style.left = (float)node.Layout.X - size * 0.5f;
            element.style.top = (float)node.Layout.Y - size * 0.5f;
        }

        /// Faint art for the node's area, centred behind a cluster hub.
        private void AddClusterArt(SkillNode node)
        {
            // Art is looked up by the node's area name; an area with no texture simply gets no
            // art.
            var texture = Resources.Load<Texture2D>("TreeClusters/" + node.Area);
            if (texture == null) return;
            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.style.position = Position.Absolute;
            art.style.width = art.style.height = ClusterArtSize;
            art.style.left = (float)node.Layout.X - ClusterArtSize * 0.5f;
            art.style.top = (float)node.Layout.Y - ClusterArtSize * 0.5f;
            art.style.backgroundImage = new StyleBackground(texture);
            art.style.opacity = 0.58f;
            _content.Add(art);
        }

        internal void SetBottomInset(float inset)
        {
            // Near-equal repeats are ignored, so reporting the same inset does not reapply the
            // view.
            if (Mathf.Approximately(_bottomInset, inset)) return;
            _bottomInset = inset;
            Apply();
        }

        private void ApplyTransform()
        {
            _content.style.translate = new Translate(_offset.x, _offset.y);
            _content.style.scale = new Scale(new Vector2(Zoom, Zoom));
        }

        /// <summary>
        /// Each link is visited once, from its lower id. Styling goes by priority: plan, then
        /// preview, then learned, then plain. A link is a plan edge when at least one end is
        /// planned and each end is planned or learned.
        /// </summary>
        private void DrawLines(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            foreach (var node in _tree.Nodes)
            {
                foreach (var id in _tree.Links(node.Id))
                {
                    if (id < node.Id) continue;
                    var from = node.Layout;
                    var otherNode = _tree.Get(id);
                    var to = otherNode.Layout;
                    // Lines run between the nodes' rims rather than through them.
                    var fromCentre = new Vector2((float)from.X, (float)from.Y);
                    var toCentre = new Vector2((float)to.X, (float)to.Y);
                    var span = toCentre - fromCentre;
                    float distance = span.magnitude;
                    float rimA = SizeOf(node.Kind) * 0.5f, rimB = SizeOf(otherNode.Kind) * 0.5f;
                    // Nodes whose rims touch or overlap get no line; this also keeps the division
                    // below from seeing a zero distance.
                    if (distance <= rimA + rimB) continue;
                    var direction = span / distance;
                    var fromRim = fromCentre + direction * rimA;
                    var toRim = toCentre - direction * rimB;

                    // Both ends are learned: the edge reads as earned.
                    bool pastA = _learned.Contains(node.Id), pastB = _learned.Contains(id);
                    bool learnedLink = pastA && pastB;
                    // A hub's spoke into its own cluster is dotted; every
                    // other edge is a cased line.
                    bool sameArea = node.Area == otherNode.Area
                        && (node.Kind == NodeKind.Keystone || otherNode.Kind == NodeKind.Keystone);
                    bool plan = _plan != null
                        && (_plan.Contains(node.Id) || _plan.Contains(id))
                        && (_plan.Contains(node.Id) || _learned.Contains(node.Id))
                        && (_plan.Contains(id) || _learned.Contains(id));
                    bool preview = _pathEdges.Contains(Key(node.Id, id));
                    if (sameArea)
                    {
                        // A dotted spoke is drawn larger (2.1) when it is learned, planned or
                        // previewed, and smaller (1.25) otherwise.
                        bool unlocked = learnedLink || plan || preview;
                        var colour = plan ? UiPalette.Ember
                            : preview ? UiPalette.Sandstone
                            : unlocked ? TreeRegions.Ink(TreeRegions.PaletteOf(node))
                            : UiPalette.StoneHi;
                        Dotted(painter, fromRim, toRim,
                            colour, plan || preview || unlocked ? 2.1f : 1.25f);
                        continue;
                    }
                    // A dark casing under every other edge.
                    Line(painter, fromRim, toRim, UiPalette.Outline, 4.8f);
                    if (plan) Dashed(painter, fromRim, toRim, UiPalette.Ember, 2.5f);
                    else if (preview) Dashed(painter, fromRim, toRim, UiPalette.Sandstone, 2f);
                    else if (learnedLink) LearnedLine(painter, fromRim, toRim,
                        TreeRegions.PaletteOf(node), TreeRegions.PaletteOf(otherNode));
                    else Line(painter, fromRim, toRim, UiPalette.Stone, 1.5f);
                }
            }
        }

        /// A learned edge between two regions: a gradient from one tint to the other.
        private static void LearnedLine(Painter2D painter, Vector2 from, Vector2 to, TreeRegion a, TreeRegion b)
        {
            // A link within one region is a solid 3-pixel line; only links between different
            // regions need a gradient.
            if (a == b)
            {
                Line(painter, from, to, TreeRegions.Ink(a), 3f);
                return;
            }

            // Gradients are cached by ordered region pair, so (a, b) and (b, a) are separate
            // entries running in opposite directions.
            var gradient = LearnedGradients[(int)a, (int)b];
            if (gradient is null)
            {
                gradient = new Gradient();
                gradient.SetKeys(new[]
                {
                    new GradientColorKey(TreeRegions.Ink(a), 0f),
                    new GradientColorKey(TreeRegions.Ink(b), 1f),
                }, new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f),
                });
                LearnedGradients[(int)a, (int)b] = gradient;
            }
            painter.strokeColor = UiPalette.GradientTint;
            painter.strokeGradient = gradient;
            painter.lineWidth = 3f;
            painter.BeginPath();
            painter.MoveTo(from);
            painter.LineTo(to);
            painter.Stroke();
            // The gradient is cleared after stroking so later strokes use plain colours.
            painter.strokeGradient = null;
        }

        private static void Line(Painter2D painter, Vector2 from, Vector2 to, Color colour, float width)
        {
            // Clears any gradient left on the shared painter so the plain colour takes effect.
            painter.strokeGradient = null;
            painter.strokeColor = colour;
            painter.lineWidth = width;
            painter.BeginPath();
            painter.MoveTo(from);
            painter.LineTo(to);
            painter.Stroke();
        }

        /// Circle pips in a dark casing for intra-cluster edges.
        private static void Dotted(Painter2D painter, Vector2 from, Vector2 to, Color colour, float radius)
        {
            // Pips start 4 units in and repeat every 7. The caller makes sure the distance is
            // positive before calling.
            var distance = Vector2.Distance(from, to);
            var direction = (to - from) / distance;
            for (float at = 4f; at < distance; at += 7f)
            {
                var centre = from + direction * at;
                // A dot one unit larger in the outline colour sits under each pip.
                Dot(painter, centre, radius + 1f, UiPalette.Outline);
                Dot(painter, centre, radius, colour);
            }
        }

        private static void Dot(Painter2D painter, Vector2 at, float radius, Color colour)
        {
            painter.fillColor = colour;
            painter.BeginPath();
            painter.Arc(at, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.Fill();
        }

        /// <summary>
        /// Dashes are 6 units long with a 4-unit gap, and the last dash is cut at the end point.
        /// The minimum guards the division.
        /// </summary>
        private static void Dashed(Painter2D painter, Vector2 from, Vector2 to, Color colour, float width)
        {
            var distance = Vector2.Distance(from, to);
            var direction = (to - from) / Mathf.Max(distance, 0.001f);
            for (float at = 0f; at < distance; at += 10f)
            {
                Line(painter, from + direction * at,
                    from + direction * Mathf.Min(at + 6f, distance), colour, width);
            }
        }

        /// <summary>
        /// Orders the pair so an edge has one key whichever end it is looked up from.
        /// </summary>
        private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        // Node diameters by kind.
        private static float SizeOf(NodeKind kind)
            => kind switch
            {
                NodeKind.Fork => 14f,
                NodeKind.Ability => 36f,
                NodeKind.Keystone => 45f,
                NodeKind.Start => 45f,
                _ => 30f
            };

        /// A node element whose hit test follows its drawn shape rather than
        /// its rectangle.
        private sealed class OutlinedNode : VisualElement
        {
            /// <summary>
            /// Hit test in the element's local coordinates, strictly inside the outline with no
            /// grace; the slack band is handled by `NodeAt`.
            /// </summary>
            private readonly NodeKind _kind;
            // Reused by every contact probe; allocating eight points per cursor
            // sample turned a large tree into avoidable garbage.
            private readonly List<Vector2> _outline = new(8);
            public OutlinedNode(NodeKind kind) => _kind = kind;
            public override bool ContainsPoint(Vector2 point)
            {
                // An element not yet laid out has no shape to hit.
                if (layout.width <= 0 || layout.height <= 0) return false;
                ShapeElement.Points(NodeShape(_kind), new Rect(Vector2.zero, layout.size), 0f, _outline);
                return DistanceToOutlineSquared(point, _outline) <= 0f;
            }
        }
    }
}
