using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The Callout wheel's art: four wedges around a centre disc, each with its
    /// <see cref="CalloutIcon"/>, and each wedge with its name just outside the rim.
    /// The highlighted slot is lit in its Callout's colour; the centre greys out while
    /// casting is cooling down.
    /// </summary>
    public sealed class CalloutWheel : VisualElement
    {
        /// <summary>
        /// The gap between two neighbouring wedges, and between the wedges and the centre.
        /// </summary>
        private const float Gap = 5f;

        /// <summary>The size of a wedge's icon.</summary>
        private const float WedgeIcon = 38f;

        /// <summary>The size of the centre's icon.</summary>
        private const float CentreIcon = 36f;

        /// <summary>How far outside the rim a wedge's name sits.</summary>
        private const float LabelGap = 4f;

        /// <summary>How much of its Callout's colour an unlit icon carries.</summary>
        private const float UnlitIcon = 0.72f;

        private readonly Slot _centre;
        private readonly Slot[] _wedges = new Slot[4];

        public CalloutWheel()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("callout-wheel");

            // The wheel covers a square twice its radius on a side, and every slot fills that
            // square.
            const float extent = CalloutLook.WheelRadius * 2f;
            style.position = Position.Absolute;
            style.width = extent;
            style.height = extent;

            for (int i = 0; i < Ring.Length; i++)
            {
                _wedges[i] = new Slot(Ring[i]);
                Add(_wedges[i]);
            }

            // The centre is added after the wedges so it draws above them.
            _centre = new Slot(Callout.Ping);
            Add(_centre);

            // The wheel starts hidden until Show.
            style.display = DisplayStyle.None;
        }

        /// <summary>
        /// The slot element for <paramref name="c"/>: the centre for Ping, otherwise its wedge.
        /// </summary>
        public VisualElement Wedge(Callout c)
        {
            if (c == Callout.Ping) return _centre;
            foreach (Slot wedge in _wedges)
            {
                if (wedge.Callout == c) return wedge;
            }
            // Null when c has no wedge on the ring.
            return null;
        }

        /// <summary>
        /// Opens the wheel centred at <paramref name="panelCentre"/> (already converted to
        /// panel space).
        /// </summary>
        public void Show(Vector2 panelCentre, Color tint)
        {
            // style.left and top are the wheel's corner, so the centre is moved back by one radius
            // on each axis.
            style.left = panelCentre.x - CalloutLook.WheelRadius;
            style.top = panelCentre.y - CalloutLook.WheelRadius;

            // Display is only written when it changes, sparing a restyle when Show runs every
            // frame.
            if (style.display != DisplayStyle.Flex)
                style.display = DisplayStyle.Flex;
        }

        /// <summary>Lights the slot for <paramref name="c"/>; Ping lights the centre.</summary>
        public void Highlight(Callout c)
        {
            _centre.On = c == Callout.Ping;

            foreach (Slot wedge in _wedges)
                wedge.On = wedge.Callout == c;
        }

        /// <summary>
        /// Greys the centre out while casting is cooling down.
        /// </summary>
        public void SetCooling(bool cooling)
        {
            _centre.Cooling = cooling;
        }

        public void Hide()
        {
            if (style.display != DisplayStyle.None)
                style.display = DisplayStyle.None;
        }

        /// <summary>The wedges, clockwise from the top.</summary>
        private static readonly Callout[] Ring =
        {
            Callout.Rally, Callout.Attack, Callout.Retreat, Callout.Careful,
        };

        /// <summary>
        /// One wedge, or the centre disc, covering the whole wheel and drawing only its
        /// own shape, with its icon and, for a wedge, its name.
        /// </summary>
        private sealed class Slot : VisualElement
        {
            public readonly Callout Callout;
            private readonly CalloutIcon _icon;
            private readonly Label _label;
            private readonly bool _isCentre;
            private bool _on;
            private bool _cooling;

            public Slot(Callout callout)
            {
                Callout = callout;
                // Ping is the centre slot; every other Callout is a wedge.
                _isCentre = callout == Callout.Ping;
                pickingMode = PickingMode.Ignore;
                AddToClassList("callout-wedge");
                if (_isCentre)
                    AddToClassList("callout-centre");

                style.position = Position.Absolute;
                style.left = 0f;
                style.top = 0f;
                style.right = 0f;
                style.bottom = 0f;
                generateVisualContent += Draw;

                float radius = CalloutLook.WheelRadius;
                float iconSize = _isCentre ? CentreIcon : WedgeIcon;
                Vector2 iconCentre = new Vector2(radius, radius)
                    + Direction(callout) * (_isCentre ? 0f : (InnerRadius + OuterRadius) * 0.5f);

                _icon = new CalloutIcon(callout);
                _icon.style.position = Position.Absolute;
                _icon.style.left = iconCentre.x - iconSize * 0.5f;
                _icon.style.top = iconCentre.y - iconSize * 0.5f;
                _icon.style.width = iconSize;
                _icon.style.height = iconSize;
                Add(_icon);

                if (!_isCentre)
                {
                    _label = new Label(CalloutLook.Label(callout)) { pickingMode = PickingMode.Ignore };
                    _label.AddToClassList("callout-label");
                    Vector2 dir = Direction(callout);
                    Vector2 anchor = new Vector2(radius, radius) + dir * (radius + LabelGap);
                    _label.style.position = Position.Absolute;
                    _label.style.left = anchor.x;
                    _label.style.top = anchor.y;
                    // The label is moved so it lies fully outside the rim: right of the anchor
                    // when pointing right, left of it when pointing left, and centred across the
                    // other axis.
                    _label.style.translate = new Translate(
                        Length.Percent(dir.x > 0.5f ? 0f : dir.x < -0.5f ? -100f : -50f),
                        Length.Percent(dir.y > 0.5f ? 0f : dir.y < -0.5f ? -100f : -50f));
                    Add(_label);
                }

                Refresh();
            }

            public bool On
            {
                set
                {
                    if (_on == value) return;
                    _on = value;
                    EnableInClassList("callout-wedge--on", value);
                    Refresh();
                }
            }

            public bool Cooling
            {
                set
                {
                    if (_cooling == value) return;
                    _cooling = value;
                    EnableInClassList("callout-centre--cooling", value);
                    Refresh();
                }
            }

            public void Refresh()
            {
                Color colour = CalloutLook.Colour(Callout);
                // Cooling overrides lit: a cooling slot is always grey.
                _icon.Tint = _cooling
                    ? UiPalette.Stone
                    : _on ? colour : Color.Lerp(UiPalette.Slate, colour, UnlitIcon);
                if (_label != null)
                    _label.style.color = _on ? new StyleColor(colour) : new StyleColor(StyleKeyword.Null);
                MarkDirtyRepaint();
            }

            /// <summary>
            /// 42.5 leaves Gap (5) between the wedges and the centre disc's 37.5 radius.
            /// </summary>
            private static float InnerRadius => 42.5f;

            /// <summary>
            /// 94 keeps the wedges 2 px inside WheelRadius, so the 5 px ink stroke is not clipped
            /// at the wheel's edge.
            /// </summary>
            private static float OuterRadius => 94f;

            private static Vector2 Direction(Callout c)
            {
                switch (c)
                {
                    case Callout.Rally: return new Vector2(0f, -1f);
                    case Callout.Attack: return Vector2.right;
                    case Callout.Retreat: return new Vector2(0f, 1f);
                    case Callout.Careful: return Vector2.left;
                    // Ping and any other Callout point nowhere, which puts its icon at the wheel's
                    // centre.
                    default: return Vector2.zero;
                }
            }

            private void Draw(MeshGenerationContext context)
            {
                Painter2D p = context.painter2D;
                var centre = new Vector2(CalloutLook.WheelRadius, CalloutLook.WheelRadius);
                Color colour = CalloutLook.Colour(Callout);
                Color fill, rim;
                if (_cooling)
                {
                    fill = UiPalette.StoneDim;
                    rim = UiPalette.Stone;
                }
                else if (_on)
                {
                    fill = Color.Lerp(UiPalette.Slate, colour, 0.42f);
                    rim = colour;
                }
                else
                {
                    fill = UiPalette.Slate;
                    rim = UiPalette.Stone;
                }

                if (_isCentre)
                    Disc(p, centre, 37.5f);
                else
                    Sector(p, centre, Callout);

                // The order matters: a wide ink stroke first, then the fill covers its inner half,
                // leaving a 2.5 px ink edge, then a thin rim goes on top.
                p.lineJoin = LineJoin.Round;
                p.lineWidth = 5f;
                p.strokeColor = UiPalette.Ink;
                p.Stroke();
                p.fillColor = fill;
                p.Fill();
                p.lineWidth = _on && !_cooling ? 3f : 1.5f;
                p.strokeColor = rim;
                p.Stroke();
            }

            private static void Disc(Painter2D p, Vector2 c, float radius)
            {
                p.BeginPath();
                p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.ClosePath();
            }

            /// <summary>
            /// A quarter ring facing the Callout's direction, trimmed at both sides by half
            /// the gap.
            /// </summary>
            private static void Sector(Painter2D p, Vector2 c, Callout callout)
            {
                Vector2 dir = Direction(callout);
                // Panel Y points down, so up is -90 degrees and the wedge spans 45 degrees either
                // side of its direction.
                float mid = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                float outer = OuterRadius;
                float inner = InnerRadius;
                // Trimming each end by asin(half gap / radius) leaves a straight 2.5 px gap on
                // each side of the seam at that radius; at the outer radius that is about 1.5
                // degrees, at the inner about 3.4.
                float outerTrim = Mathf.Asin(Gap * 0.5f / outer) * Mathf.Rad2Deg;
                float innerTrim = Mathf.Asin(Gap * 0.5f / inner) * Mathf.Rad2Deg;

                p.BeginPath();
                p.Arc(c, outer, Angle.Degrees(mid - 45f + outerTrim), Angle.Degrees(mid + 45f - outerTrim), ArcDirection.Clockwise);
                p.Arc(c, inner, Angle.Degrees(mid + 45f - innerTrim), Angle.Degrees(mid - 45f + innerTrim), ArcDirection.CounterClockwise);
                p.ClosePath();
            }
        }
    }
}
