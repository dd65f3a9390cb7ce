using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The pictogram for one Callout, drawn in code and centred in the element's content
    /// box: a diamond beacon for Ping, a flag for Rally, a sight with a sword across it
    /// for Attack, a warning triangle for Careful and a U-turn arrow for Retreat.
    /// Most shapes are drawn twice: first dark, as an ink outline, then in the tint over it.
    /// </summary>
    public sealed partial class CalloutIcon : VisualElement
    {
        /// <summary>
        /// Any Callout without its own case in Draw falls back to the Ping beacon.
        /// </summary>
        private Callout _callout;
        private Color _tint = UiPalette.Bone;

        public CalloutIcon(Callout c)
        {
            _callout = c;
            // The icon sits over its slot and never takes the pointer.
            pickingMode = PickingMode.Ignore;
            AddToClassList("callout-icon");
            generateVisualContent += Draw;
        }

        public Callout Callout
        {
            get => _callout;
            set
            {
                // Equal values return early so that setting the same Callout every frame costs no
                // repaint.
                if (_callout == value) return;
                _callout = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>The colour the light pass is painted in.</summary>
        public Color Tint
        {
            get => _tint;
            set
            {
                // Like Callout, an unchanged tint skips the repaint.
                if (_tint == value) return;
                _tint = value;
                MarkDirtyRepaint();
            }
        }

        private void Draw(MeshGenerationContext context)
        {
            Rect r = contentRect;
            // The shapes are laid out in a unit square, so the box is the largest square centred
            // in the content rect; a 60x40 rect gives a 40x40 box starting 10 in from the left.
            float size = Mathf.Min(r.width, r.height);
            // Before layout the rect can be empty or NaN; nothing is drawn until it has a size.
            if (size <= 0f || float.IsNaN(size)) return;
            var box = new Rect(r.center.x - size * 0.5f, r.center.y - size * 0.5f, size, size);
            var pen = new Pen(context.painter2D, box, _tint);

            switch (_callout)
            {
                case Callout.Rally: Rally(ref pen); break;
                case Callout.Attack: Attack(ref pen); break;
                case Callout.Careful: Careful(ref pen); break;
                case Callout.Retreat: Retreat(ref pen); break;
                default: Ping(ref pen); break;
            }
        }

        /// <summary>
        /// The beacon: a diamond outline around a smaller filled diamond.
        /// </summary>
        private static void Ping(ref Pen pen)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                // The dark pass must come first so the tint pass lands on top and the ink shows
                // only as an outline.
                pen.Dark = pass == 0;
                pen.Join = LineJoin.Miter;
                pen.Line(0.10f, true,
                    new Vector2(0.50f, 0.10f), new Vector2(0.90f, 0.50f),
                    new Vector2(0.50f, 0.90f), new Vector2(0.10f, 0.50f));
                pen.Fill(
                    new Vector2(0.50f, 0.325f), new Vector2(0.675f, 0.50f),
                    new Vector2(0.50f, 0.675f), new Vector2(0.325f, 0.50f));
            }
        }

        /// <summary>
        /// The U-turn path does not depend on size, so it is built once in unit coordinates and
        /// scaled by the pen on every draw.
        /// </summary>
        private static readonly Vector2[] UTurn = BuildUTurn();

        /// <summary>
        /// A flag: its staff, the foot it stands on and a notched pennant.
        /// </summary>
        private static void Rally(ref Pen pen)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                pen.Dark = pass == 0;
                pen.Join = LineJoin.Round;
                pen.Cap = LineCap.Round;
                pen.Line(0.090f, false,
                    new Vector2(0.324f, 0.170f), new Vector2(0.324f, 0.881f));
                pen.Line(0.081f, false,
                    new Vector2(0.207f, 0.881f), new Vector2(0.459f, 0.881f));
                pen.Fill(
                    new Vector2(0.351f, 0.170f), new Vector2(0.873f, 0.197f),
                    new Vector2(0.720f, 0.368f), new Vector2(0.873f, 0.548f),
                    new Vector2(0.351f, 0.548f));
            }
        }

        /// <summary>
        /// A sight - a ring with four ticks - with a sword laid diagonally across it:
        /// blade, grip, crossguard and pommel.
        /// </summary>
        private static void Attack(ref Pen pen)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                bool dark = pass == 0;
                pen.Dark = dark;
                pen.Cap = LineCap.Butt;
                pen.Ring(new Vector2(0.5f, 0.5f), 0.29f, 0.08f);
                pen.Line(0.08f, false, new Vector2(0.5f, 0.07f), new Vector2(0.5f, 0.25f));
                pen.Line(0.08f, false, new Vector2(0.5f, 0.75f), new Vector2(0.5f, 0.93f));
                pen.Line(0.08f, false, new Vector2(0.07f, 0.5f), new Vector2(0.25f, 0.5f));
                pen.Line(0.08f, false, new Vector2(0.75f, 0.5f), new Vector2(0.93f, 0.5f));
            }

            var c = new Vector2(0.5f, 0.5f);
            // Unit vectors along the sword, from the lower left towards the upper right (Y grows
            // downwards), and across it; At(t, n) places a point t along and n across from the
            // middle.
            var along = new Vector2(Mathf.Sqrt(0.5f), -Mathf.Sqrt(0.5f));
            var across = new Vector2(Mathf.Sqrt(0.5f), Mathf.Sqrt(0.5f));
            Vector2 At(float t, float n) => c + along * t + across * n;

            for (int pass = 0; pass < 2; pass++)
            {
                pen.Dark = pass == 0;
                pen.Join = LineJoin.Miter;
                pen.Cap = LineCap.Round;
                // The blade: a point at t = 0.47 tapering from a half-width of 0.062 at t = 0.32,
                // down to the guard at t = -0.12.
                pen.Fill(
                    At(0.47f, 0.000f), At(0.32f, 0.062f),
                    At(-0.12f, 0.062f), At(-0.12f, -0.062f), At(0.32f, -0.062f)
                );
                pen.Line(0.075f, false, At(-0.15f, 0f), At(-0.29f, 0f));
                pen.Line(0.085f, false, At(-0.13f, -0.17f), At(-0.13f, 0.17f));
                pen.Dot(At(-0.34f, 0f), 0.06f);
            }
        }

        /// <summary>
        /// A warning triangle with an ink exclamation mark inside it.
        /// </summary>
        private static void Careful(ref Pen pen)
        {
            var top = new Vector2(0.5f, 0.21f);
            var bottomRight = new Vector2(0.85f, 0.88f);
            var bottomLeft = new Vector2(0.15f, 0.88f);

            // Unlike the other icons the passes are written out, because the ink marks are added
            // after the tint pass and must stay on top.
            pen.Join = LineJoin.Round;
            pen.Dark = true;
            pen.Fill(top, bottomRight, bottomLeft);
            pen.Line(0.07f, true, top, bottomRight, bottomLeft);
            pen.Dark = false;
            pen.Fill(top, bottomRight, bottomLeft);
            pen.Line(0.07f, true, top, bottomRight, bottomLeft);
            // Ink forces the ink colour on a light pass, and Fill returns early while Ink and Dark
            // are both set.
            pen.Ink = true;
            pen.Cap = LineCap.Round;
            pen.Line(0.095f, false, new Vector2(0.5f, 0.48f), new Vector2(0.5f, 0.65f));
            pen.Dot(new Vector2(0.5f, 0.775f), 0.054f);
            pen.Ink = false;
        }

        private static Vector2[] BuildUTurn()
        {
            var apex = new Vector2(0.51f, 0.43f);
            // One start point, 13 arc points for i = 0..12 and one end point make 15.
            var pts = new Vector2[15];
            // The right leg starts low at y 0.86 and rises straight into the arc's first point at
            // the apex's right.
            pts[0] = new Vector2(apex.x + 0.22f, 0.860f);
            for (int i = 0; i <= 12; i++)
            {
                float phi = Mathf.PI * i / 12f;
                // Y is negated because panel Y points down, so the half circle bows upwards over
                // the apex.
                pts[i + 1] = apex + new Vector2(Mathf.Cos(phi) * 0.22f, -Mathf.Sin(phi) * 0.22f);
            }
            // The left leg ends at y 0.53, just above the arrowhead, whose top edge lies at y
            // 0.50.
            pts[14] = new Vector2(apex.x - 0.22f, 0.530f);
            return pts;
        }

        /// <summary>
        /// A U-turn: a shaft running up, over a half circle and down again, ending in
        /// a filled arrowhead.
        /// </summary>
        private static void Retreat(ref Pen pen)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                pen.Dark = pass == 0;
                pen.Join = LineJoin.Round;
                pen.Cap = LineCap.Round;
                pen.Line(0.130f, false, UTurn);
                // The arrowhead uses a miter join for sharp corners, while the shaft keeps round
                // joins.
                pen.Join = LineJoin.Miter;
                pen.Fill(new Vector2(0.09f, 0.50f), new Vector2(0.49f, 0.50f), new Vector2(0.29f, 0.79f));
            }
        }

        /// <summary>
        /// Draws shapes given in unit coordinates into the icon's box, in ink or in the
        /// tint depending on the pass.
        /// </summary>
        private partial struct Pen
        {
            private readonly Painter2D _p;
            private readonly Rect _box;
            private readonly Color _tint;
            private readonly float _edge;

            public bool Dark;
            public bool Ink;
            public LineJoin Join;
            public LineCap Cap;

            public Pen(Painter2D painter, Rect box, Color tint)
            {
                _p = painter;
                _box = box;
                _tint = tint;
                // The outline is 4.5% of the box width, but never thinner than 1.25 px, so small
                // icons keep a visible edge; a 38 px box gives 1.71.
                _edge = Mathf.Max(1.25f, box.width * 0.045f);
                Dark = false;
                Ink = false;
                Join = LineJoin.Miter;
                Cap = LineCap.Butt;
            }

            /// <summary>
            /// The tint on the light pass, ink on the dark pass or for ink marks.
            /// </summary>
            private Color Colour => (!Ink && !Dark) ? _tint : UiPalette.Ink;

            private void Trace(Vector2[] points, bool closed)
            {
                _p.BeginPath();
                // Needs at least one point; an empty array would throw here.
                _p.MoveTo(P(points[0]));
                for (int i = 1; i < points.Length; i++) _p.LineTo(P(points[i]));
                if (closed) _p.ClosePath();
            }

            /// <summary>
            /// Fills the shape; on the dark pass it is also stroked at twice the edge
            /// width, which gives the ink outline around the shape.
            /// </summary>
            public void Fill(params Vector2[] points)
            {
                // An ink mark has no dark-pass outline; it is drawn only on the light pass.
                if (Ink && Dark) return;
                Trace(points, true);
                _p.fillColor = Colour;
                _p.Fill();

                // Only the dark pass strokes; half of the doubled width lies outside the fill, so
                // the ink edge shows around the tinted shape drawn over it.
                if (!Dark) return;
                _p.lineJoin = Join;
                _p.lineWidth = _edge * 2f;
                _p.strokeColor = Colour;
                _p.Stroke();
            }
        }
    }
}
