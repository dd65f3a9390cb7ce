using System.Collections.Generic;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // The part of a chip's outline still spent, drawn clockwise from twelve o'clock
    // as what has come back returns — the sweep a clock hand makes, gone the moment
    // the cooldown is over.
    public sealed class CooldownSweep : VisualElement
    {
        // From here on the whole chip is shaded rather than a sweep.
        const float FullShare = 0.995f;

        // 0 is ready, 1 is fully spent. Clamped, and repaints only on a change.
        float _fraction;
        /// <summary>
        /// Chamfer size from the --shape-cut style property; 0 when the style does not set it.
        /// </summary>
        float _cut;

        // Reused so a cooldown's return does not build garbage every time it repaints.
        readonly List<Vector2> _points = new List<Vector2>(12);
        /// <summary>
        /// Scratch for the chip's outline points, refilled by Outline on each draw.
        /// </summary>
        readonly List<Vector2> _chamfer = new List<Vector2>(8);

        static readonly CustomStyleProperty<float> CutProperty = new CustomStyleProperty<float>("--shape-cut");

        static readonly Color Shade = UiPalette.SweepShade;

        public CooldownSweep()
        {
            // The shade sits over the chip and must not catch the clicks meant for it.
            pickingMode = PickingMode.Ignore;

            generateVisualContent += Draw;
            RegisterCallback(new EventCallback<CustomStyleResolvedEvent>(OnStyle));
        }

        // The share left to serve, 0 to 1.
        public float Fraction
        {
            get { return _fraction; }
            set
            {
                value = Mathf.Clamp01(value);
                // Near-equal values skip the repaint, so setting the same cooldown each frame
                // costs nothing.
                if (Mathf.Approximately(value, _fraction)) return;
                _fraction = value;
                MarkDirtyRepaint();
            }
        }

        void OnStyle(CustomStyleResolvedEvent evt)
        {
            float cut;
            _cut = evt.customStyle.TryGetValue(CutProperty, out cut) ? cut : 0f;
            MarkDirtyRepaint();
        }

        // The shaded polygon — the whole chip's outline while nearly all is still
        // spent, nothing once the cooldown is over. Clocks are degrees with twelve
        // at zero and clockwise positive, so an interval runs forward from first
        // through last and never backwards.
        //
        // The polygon comes straight from the shape this element is drawn in.
        public static void Outline(Rect rect, float cut, float fraction,
                                   List<Vector2> into, List<Vector2> chamfer)
        {
            into.Clear();
            // A ready cooldown or an element not yet laid out gives an empty polygon, which Draw
            // skips.
            if (fraction <= 0f || rect.width <= 0f || rect.height <= 0f) return;

            ShapeElement.Points(ShapeKind.Chamfer, rect, cut, chamfer);
            // Near the top the sweep's start and end edges would almost meet, so the whole outline
            // is used.
            if (fraction >= FullShare)
            {
                into.AddRange(chamfer);
                return;
            }

            var centre = (Vector2)rect.center;
            // The hand's clock angle: fraction 0.75 puts it at 90 degrees (three o'clock) and
            // shades from there round to twelve.
            var sweep = 360f * (1f - Mathf.Clamp01(fraction));
            into.Add(centre);
            into.Add(Exit(centre, sweep, chamfer));

            // Starts at index 1 and wraps to 0 last, so every outline point is checked once in
            // order.
            for (int n = chamfer.Count, i = 1; i <= n; i++)
            {
                var point = chamfer[i % n];
                // Only corners the hand has not yet passed belong to the shade.
                if (Clock(centre, point) > sweep) into.Add(point);
            }

            // Closes the fan at twelve o'clock on the top edge, where the spent part ends.
            into.Add(new Vector2(centre.x, rect.yMin));
        }

        // The hand's clock, twelve at zero and clockwise positive, in [0, 360).
        static float Clock(Vector2 centre, Vector2 point)
        {
            // x and flipped y swapped in Atan2 so zero points up and angles grow clockwise with y
            // pointing down.
            var angle = Mathf.Atan2(point.x - centre.x, centre.y - point.y) * Mathf.Rad2Deg;
            return angle < 0f ? angle + 360f : angle;
        }

        // Where the hand meets the outline: the nearest edge the ray reaches. When
        // no edge is hit this degenerates to the centre.
        static Vector2 Exit(Vector2 centre, float clockDegrees, List<Vector2> outline)
        {
            var radians = clockDegrees * Mathf.Deg2Rad;
            // Matches Clock: 0 degrees points straight up, 90 points right.
            var ray = new Vector2(Mathf.Sin(radians), -Mathf.Cos(radians));

            const float Far = float.MaxValue;
            var among = Far;
            for (var i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var edge = outline[(i + 1) % outline.Count] - a;

                // Zero means the edge runs parallel to the ray.
                var across = ray.x * edge.y - ray.y * edge.x;
                if (Mathf.Abs(across) < 1e-6f) continue;

                var off = a - centre;
                // Ray and edge solved together: reach is the distance along the ray, part the
                // position along the edge, 0 to 1.
                var reach = (off.x * edge.y - off.y * edge.x) / across;
                var part = (off.x * ray.y - off.y * ray.x) / across;
                if (!(reach > 0f)) continue;                 // behind the centre
                // The small slack keeps a hand passing exactly through a corner from missing both
                // edges that meet there.
                if (!(part >= -1e-4f && part <= 1f + 1e-4f)) continue;

                if (reach < among) among = reach;
            }
            return among < Far ? centre + ray * among : centre;
        }

        void Draw(MeshGenerationContext context)
        {
            Outline(contentRect, _cut, _fraction, _points, _chamfer);
            // Fewer than three points cannot enclose an area.
            if (_points.Count < 3) return;

            var painter = context.painter2D;
            painter.fillColor = Shade;
            painter.BeginPath();
            painter.MoveTo(_points[0]);
            for (var i = 1; i < _points.Count; i++) painter.LineTo(_points[i]);
            painter.ClosePath();
            painter.Fill();
        }
    }
}
