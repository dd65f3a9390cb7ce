using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    public sealed partial class CalloutIcon
    {
        private partial struct Pen
        {
            /// <summary>
            /// A point in unit coordinates placed in the icon's box: (0, 0) is its top left,
            /// (1, 1) its bottom right.
            /// </summary>
            private Vector2 P(Vector2 unit)
                => new Vector2(_box.x + unit.x * _box.width, _box.y + unit.y * _box.height);

            /// <summary>
            /// Strokes a polyline whose width is given in units of the box; on the dark pass it
            /// is widened by the edge on each side, which gives the ink outline under the tint.
            /// </summary>
            public void Line(float width, bool closed, params Vector2[] points)
            {
                // As with Fill, an ink mark has no dark-pass outline.
                if (Ink && Dark) return;
                Trace(points, closed);
                Stroke(width);
            }

            /// <summary>
            /// A circle of the given radius stroked at the given width, both in units of the box.
            /// </summary>
            public void Ring(Vector2 centre, float radius, float width)
            {
                if (Ink && Dark) return;
                _p.BeginPath();
                _p.Arc(P(centre), radius * _box.width, Angle.Degrees(0f), Angle.Degrees(360f));
                Stroke(width);
            }

            /// <summary>
            /// A filled disc; on the dark pass it also gets the ink outline, as Fill does.
            /// </summary>
            public void Dot(Vector2 centre, float radius)
            {
                if (Ink && Dark) return;
                _p.BeginPath();
                _p.Arc(P(centre), radius * _box.width, Angle.Degrees(0f), Angle.Degrees(360f));
                _p.fillColor = Colour;
                _p.Fill();
                if (!Dark) return;
                _p.lineWidth = _edge * 2f;
                _p.strokeColor = Colour;
                _p.Stroke();
            }

            private void Stroke(float width)
            {
                _p.lineJoin = Join;
                _p.lineCap = Cap;
                _p.lineWidth = width * _box.width + (Dark ? _edge * 2f : 0f);
                _p.strokeColor = Colour;
                _p.Stroke();
            }
        }
    }
}
