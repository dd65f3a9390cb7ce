/*
 * Draws a themed polygon in a UI Toolkit element. Custom USS properties are read into fields each
 * time styles resolve, and every repaint rebuilds the outline into one reused point list and
 * paints it with Painter2D. Points computes the vertices for a hex, an arrow or a cut-corner
 * rectangle. Draw calls it up to three times, for the fill, the outer stroke and an optional inner
 * stroke, each followed by Trace on the same shared list, so each Points call must come right
 * before its Trace.
 */
using System.Collections.Generic;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>A stroked, optionally filled polygon, drawn in <c>generateVisualContent</c> through a
    /// <see cref="Painter2D"/>. Fill and edge are <c>--shape-fill</c> and <c>--shape-edge</c> from the USS,
    /// so the shape itself is themed.</summary>
    public sealed class ShapeElement : VisualElement
    {
        // The style is resolved from USS custom properties (https://docs.unity3d.com/Manual/ui-custom-properties.html).
        static readonly CustomStyleProperty<Color> FillProperty = new CustomStyleProperty<Color>("--shape-fill");
        static readonly CustomStyleProperty<Color> EdgeProperty = new CustomStyleProperty<Color>("--shape-edge");
        static readonly CustomStyleProperty<float> EdgeWidthProperty = new CustomStyleProperty<float>("--shape-edge-width");
        static readonly CustomStyleProperty<float> CutProperty = new CustomStyleProperty<float>("--shape-cut");
        static readonly CustomStyleProperty<Color> Edge2Property = new CustomStyleProperty<Color>("--shape-edge2");
        static readonly CustomStyleProperty<float> Edge2WidthProperty = new CustomStyleProperty<float>("--shape-edge2-width");
        static readonly CustomStyleProperty<float> Edge2InsetProperty = new CustomStyleProperty<float>("--shape-edge2-inset");
        static readonly CustomStyleProperty<float> Edge2AlphaProperty = new CustomStyleProperty<float>("--shape-edge2-alpha");

        // width = height * sqrt(3) / 2 for a regular hexagon standing on a point.
        public const float HexWidthPerHeight = 0.8660254f;

        /// <summary>
        /// Scratch vertex buffer shared by every Points and Trace pair in Draw; its contents hold
        /// only until the next Points call, and a capacity of 8 covers the largest shape, the
        /// eight-point cut rectangle.
        /// </summary>
        readonly List<Vector2> _points = new List<Vector2>(8);

        ShapeKind _kind;
        Color _fill = UiPalette.Clear;
        Color _edge = UiPalette.Clear;
        float _edgeWidth;
        /// <summary>
        /// The default cut of 6 matches the fallback in OnStyle, so the value is the same before
        /// and after styles resolve.
        /// </summary>
        float _cut = 6f;

        // A second, inner outline: the double border of the chamfered card.
        Color _edge2 = UiPalette.Clear;
        float _edge2Width;
        float _edge2Inset;

        public ShapeElement(ShapeKind kind = ShapeKind.Chamfer)
        {
            _kind = kind;
            // Ignore keeps the shape out of picking, so pointer events reach the elements under it
            // instead.
            pickingMode = PickingMode.Ignore;
            AddToClassList("shape");
            // Draw runs whenever the element is marked dirty for repaint, which both OnStyle and
            // the Kind setter do.
            generateVisualContent += Draw;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        }

        // Exposed so a card sizes its label lanes to clear the cut corners.
        internal float Cut => _cut;

        public ShapeKind Kind
        {
            get => _kind;
            set
            {
                // An unchanged kind skips the repaint.
                if (_kind == value) return;
                _kind = value;
                MarkDirtyRepaint();
            }
        }

        void OnStyle(CustomStyleResolvedEvent evt)
        {
            ICustomStyle style = evt.customStyle;
            // Every property falls back to a default when absent, so removing one from the USS
            // resets its field rather than keeping a stale value; clear colours and zero widths
            // switch the matching fill or stroke off in Draw.
            _fill = style.TryGetValue(FillProperty, out Color fill) ? fill : UiPalette.Clear;
            _edge = style.TryGetValue(EdgeProperty, out Color edge) ? edge : UiPalette.Clear;
            _edgeWidth = style.TryGetValue(EdgeWidthProperty, out float w) ? w : 0f;
            _cut = style.TryGetValue(CutProperty, out float cut) ? cut : 6f;
            _edge2 = style.TryGetValue(Edge2Property, out Color edge2) ? edge2 : UiPalette.Clear;
            _edge2Width = style.TryGetValue(Edge2WidthProperty, out float w2) ? w2 : 0f;
            _edge2Inset = style.TryGetValue(Edge2InsetProperty, out float in2) ? in2 : 0f;
            // The multiplier scales the alpha of the colour just assigned above, e.g. an edge2
            // alpha of 0.8 times 0.5 gives 0.4; done before that assignment, it would be
            // overwritten.
            if (style.TryGetValue(Edge2AlphaProperty, out float a2)) _edge2.a *= a2;
            MarkDirtyRepaint();
        }

        // Public so the outline arithmetic is testable without a live rendering context.
        public static void Points(ShapeKind kind, Rect r, float cut, List<Vector2> into)
        {
            // The list is cleared first and every branch adds at least three points, so Trace can
            // always read the first entry.
            into.Clear();
            if (kind == ShapeKind.Hex)
            {
                // Height is limited so the width fits: a 100 by 100 rect gives h = min(100, 115.5)
                // = 100 and w = 86.6, while a 50 wide by 100 tall rect gives h = 57.7 and w = 50,
                // centred either way.
                float h = Mathf.Min(r.height, r.width / HexWidthPerHeight);
                float w = h * HexWidthPerHeight;
                Vector2 c = r.center;
                // A quarter-height slant puts the side edges from 25 to 75 down a 100-high hex,
                // between pointed top and bottom vertices.
                float slant = h * 0.25f;
                into.Add(new Vector2(c.x, c.y - h * 0.5f));
                into.Add(new Vector2(c.x + w * 0.5f, c.y - h * 0.5f + slant));
                into.Add(new Vector2(c.x + w * 0.5f, c.y + h * 0.5f - slant));
                into.Add(new Vector2(c.x, c.y + h * 0.5f));
                into.Add(new Vector2(c.x - w * 0.5f, c.y + h * 0.5f - slant));
                into.Add(new Vector2(c.x - w * 0.5f, c.y - h * 0.5f + slant));
                return;
            }
            if (kind == ShapeKind.Arrow)
            {
                // A triangle pointing right with its tip at the middle of the right edge; the cut
                // is not used.
                into.Add(new Vector2(r.xMin, r.yMin));
                into.Add(new Vector2(r.xMax, r.center.y));
                into.Add(new Vector2(r.xMin, r.yMax));
                return;
            }
            // Octagon takes its cut from 30% of the shorter side and ignores the argument; any
            // kind other than Hex, Arrow and Octagon uses the argument. The clamp keeps opposite
            // cuts from crossing: a 40 by 20 rect with a cut of 15 gets 10, and a negative cut
            // gets 0.
            float c3 = kind == ShapeKind.Octagon ? Mathf.Min(r.width, r.height) * 0.3f : cut;
            c3 = Mathf.Clamp(c3, 0f, Mathf.Min(r.width, r.height) * 0.5f);
            // Eight vertices going round from the top edge, each corner cut back by c3 along both
            // of its sides.
            into.Add(new Vector2(r.xMin + c3, r.yMin));
            into.Add(new Vector2(r.xMax - c3, r.yMin));
            into.Add(new Vector2(r.xMax, r.yMin + c3));
            into.Add(new Vector2(r.xMax, r.yMax - c3));
            into.Add(new Vector2(r.xMax - c3, r.yMax));
            into.Add(new Vector2(r.xMin + c3, r.yMax));
            into.Add(new Vector2(r.xMin, r.yMax - c3));
            into.Add(new Vector2(r.xMin, r.yMin + c3));
        }

        void Draw(MeshGenerationContext context)
        {
            Rect cr = contentRect;
            if (cr.width <= 0 || cr.height <= 0) return;
            Painter2D p = context.painter2D;

            // The fill uses the full content rect and is painted first, so both strokes draw over
            // its border.
            if (_fill.a > 0f)
            {
                Points(_kind, cr, _cut, _points);
                Trace(p);
                p.fillColor = _fill;
                p.Fill();
            }

            // Stroke insets by half so the outside of the line lands on the element edge, never past it.
            if (_edge.a > 0f && _edgeWidth > 0f)
            {
                float inset = _edgeWidth * 0.5f;
                // A 2-wide edge insets by 1 on each side, so a 100 by 40 rect becomes 98 by 38 at
                // (1, 1) and a cut of 6 becomes 5.
                Rect r = new Rect(cr.x + inset, cr.y + inset, cr.width - _edgeWidth, cr.height - _edgeWidth);
                // A cut corner insets with the corner it belongs to, or the inset outline lands off its own flat.
                Points(_kind, r, Mathf.Max(0f, _cut - inset), _points);
                Trace(p);
                p.lineWidth = _edgeWidth;
                // Miter joins keep the polygon corners sharp instead of rounded.
                p.lineJoin = LineJoin.Miter;
                p.strokeColor = _edge;
                p.Stroke();
            }

            if (_edge2.a > 0f && _edge2Width > 0f)
            {
                // The inner outline sits edge2Inset in from the edge plus half its own width: an
                // inset of 3 and a width of 2 give 4, shrinking a 100 by 40 rect to 92 by 32 and a
                // cut of 6 to 2.
                float inset = _edge2Inset + _edge2Width * 0.5f;
                Rect r = new Rect(cr.x + inset, cr.y + inset, cr.width - inset * 2f, cr.height - inset * 2f);
                Points(_kind, r, Mathf.Max(0f, _cut - inset), _points);
                Trace(p);
                p.lineWidth = _edge2Width;
                p.lineJoin = LineJoin.Miter;
                p.strokeColor = _edge2;
                p.Stroke();
            }
        }

        /// <summary>
        /// Builds a closed path from the current contents of _points; the caller then sets the
        /// colour and width and fills or strokes.
        /// </summary>
        void Trace(Painter2D painter)
        {
            painter.BeginPath();
            painter.MoveTo(_points[0]);
            for (int i = 1; i < _points.Count; i++) painter.LineTo(_points[i]);
            painter.ClosePath();
        }
    }
}
