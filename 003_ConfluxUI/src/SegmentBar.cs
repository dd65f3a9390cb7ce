using System.Collections.Generic;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The framed, notched resource bar: an armoured frame with corner notches and segmented
    /// capacity, a ghost trail behind the fill for damage just taken, and a ward drawn in the
    /// cells right after the health. Each track is fixed-length – the current range spans it,
    /// and a higher range repaints every segment at a finer scale in the same width rather than
    /// growing the track. It fills its parent; the parent decides the size. Reads its colours
    /// and metrics from custom style properties.
    /// </summary>
    public sealed class SegmentBar : VisualElement
    {
        public SegmentBar()
        {
            // Purely visual, so pointer events pass through to whatever lies underneath.
            pickingMode = PickingMode.Ignore;
            AddToClassList(Segment);
            // All drawing happens in Draw, so every setter that changes what shows must call
            // MarkDirtyRepaint.
            generateVisualContent += Draw;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        }

        /// <summary>Hit points behind one segment, so the same health reads as the same number
        /// of segments.</summary>
        public const float HealthPerSegment = 25f;

        /// <summary>Segment count for a health range; clamped so a tiny pool keeps readable ticks and
        /// a large range makes the cells finer rather than the track wider.</summary>
        public static int SegmentsFor(float maxHealth) =>
            Mathf.Clamp(Mathf.CeilToInt(maxHealth / HealthPerSegment), 4, 16);

        public int Segments
        {
            get => _segments;
            set
            {
                // At least one segment, so the width calculation in Draw never divides by zero.
                value = Mathf.Max(1, value);
                if (value == _segments) return;
                _segments = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>Health as 0..1 of the range the track spans.</summary>
        public float Fill
        {
            get => _fill;
            set
            {
                value = Mathf.Clamp01(value);
                // Ignores changes too small to see, avoiding a repaint every frame while values
                // sit still.
                if (Mathf.Approximately(value, _fill)) return;
                _fill = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>The recent chunk still draining behind the segments – the damage you just took.</summary>
        public float Ghost
        {
            get => _ghost;
            set
            {
                value = Mathf.Clamp01(value);
                if (Mathf.Approximately(value, _ghost)) return;
                _ghost = value;
                MarkDirtyRepaint();
            }
        }

        // ----------------------------------------------------------------------
        // Ward range: a ward widens the track rather than free-riding on the
        // health segments. The range covers at least health plus ward, so the
        // cells shrink as the range grows while the bar's width never changes.
        // ----------------------------------------------------------------------

        public float Ward
        {
            get => _ward;
            set
            {
                value = Mathf.Clamp01(value);
                if (Mathf.Approximately(value, _ward)) return;
                _ward = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>One call per frame per bar.</summary>
        public void SetHealth(float health, float maxHealth, float ward, float ghostHealth, float deltaTime)
        {
            health = Mathf.Max(0f, health);
            ward = Mathf.Max(0f, ward);

            // Grow instantly (so the bar never clips); ease down at a rate scaled by the
            // maximum so a vanished ward shrinks the range at a readable speed rather than a snap.
            float target = RangeFor(health, maxHealth, ward);
            // Grows to the target at once when the range is unset or the target is larger;
            // otherwise it shrinks by max(maxHealth, 1) × 1.5 × deltaTime per frame but never
            // below the target. For example, with maxHealth 100 and a frame of 0.1 s, the range
            // falls by 15 each frame, so a range of 160 reaches 100 in four frames.
            _range = _range <= 0f || target >= _range ? target : Mathf.Max(target, _range - Mathf.Max(maxHealth, 1f) * RangeEasePerSecond * deltaTime);

            Segments = SegmentsFor(_range);
            // The floor of 1 keeps the divisions finite when the range is zero, such as a zero
            // maximum with no health and no ward.
            float scale = Mathf.Max(_range, 1f);
            Fill = health / scale;
            Ghost = Mathf.Max(ghostHealth, 0f) / scale;
            Ward = ward / scale;
            // Set only while a ward is present, so when the ward reaches zero it still holds the
            // last nonzero fraction for ShatterWard.
            if (ward > 0f) _wardShown = Ward; // the last ward's size lingers for the break animation
        }

        /// <summary>How fast, in multiples of the maximum per second, the track range eases back
        /// down once it exceeds what is needed.</summary>
        public const float RangeEasePerSecond = 1.5f;

        /// <summary>Track range for a maximum and a ward.</summary>
        public static float RangeFor(float health, float maxHealth, float ward) => Mathf.Max(maxHealth, health + ward);

        /// <summary>The ward is gone: flash the length it last held, starting where the
        /// health ends.</summary>
        public void ShatterWard(float now) => Shatter(now, Fill, _wardShown > 0f ? _wardShown : 0.3f);

        /// <summary>Flash a chunk of the track snapping away, starting at <paramref name="from"/>
        /// and running <paramref name="length"/> of the track.</summary>
        public void Shatter(float now, float from, float length)
        {
            _shatterAt = now;
            // The lower bound of 0.08 keeps a tiny ward's break visible, and the upper bound of 1
            // keeps it within the track.
            _shatterLength = Mathf.Clamp(length, 0.08f, 1f);
            // Shifts the start back so the stretch ends at or before the track's end. For example,
            // from 0.9 with length 0.3 starts at 0.7.
            _shatterFrom = Mathf.Min(Mathf.Clamp01(from), 1f - _shatterLength);
            _shattering = true;
            MarkDirtyRepaint();
        }

        /// <summary>Advances the shatter flash while it runs; called every frame per bar.</summary>
        public void Tick(float now)
        {
            if (!_shattering) return;
            // The last repaint after the time runs out lets Draw run once with `_shattering`
            // false, which clears the fragments.
            if (now - _shatterAt >= ShatterSeconds) _shattering = false;
            MarkDirtyRepaint();
        }

        public const float ShatterSeconds = 0.4f;
        const int ShatterShards = 7;

        /// <summary>Track range for the current health and ward, eased downward.</summary>
        float _range;
        float _wardShown;
        const string Segment = "segment-bar";

        static readonly CustomStyleProperty<Color> FillProperty = new("--bar-fill");
        static readonly CustomStyleProperty<Color> GhostProperty = new("--bar-ghost");
        static readonly CustomStyleProperty<Color> WardProperty = new("--bar-ward");
        static readonly CustomStyleProperty<Color> EmptyProperty = new("--bar-empty");
        static readonly CustomStyleProperty<Color> FrameProperty = new("--bar-frame");
        static readonly CustomStyleProperty<Color> DividerProperty = new("--bar-divider");
        static readonly CustomStyleProperty<float> GapProperty = new("--bar-gap");
        static readonly CustomStyleProperty<float> InsetProperty = new("--bar-inset");
        static readonly CustomStyleProperty<float> CutProperty = new("--bar-cut");
        readonly List<Vector2> _points = new(8);

        Color _fillColour = UiPalette.Clear;
        Color _ghostColour = UiPalette.Clear;
        Color _emptyColour = UiPalette.Clear;
        Color _frameColour = UiPalette.Clear;
        Color _dividerColour = UiPalette.Clear;
        float _gap = 2f;
        float _inset = 2f;
        float _cut = 3f;

        int _segments = 4;
        float _fill = 1f;
        float _ghost = 1f;
        float _ward;
        Color _wardColour = UiPalette.Clear;
        float _shatterAt = float.NegativeInfinity;
        float _shatterFrom;
        float _shatterLength;
        bool _shattering;

        void OnStyle(CustomStyleResolvedEvent evt)
        {
            var style = evt.customStyle;
            // Each property that is missing resets to its default rather than keeping the previous
            // value, so removing a style rule takes effect.
            _fillColour = style.TryGetValue(FillProperty, out var fill) ? fill : UiPalette.Clear;
            _ghostColour = style.TryGetValue(GhostProperty, out var ghost) ? ghost : UiPalette.Clear;
            _emptyColour = style.TryGetValue(EmptyProperty, out var emptyColour) ? emptyColour : UiPalette.Clear;
            _frameColour = style.TryGetValue(FrameProperty, out var frame) ? frame : UiPalette.Clear;
            _wardColour = style.TryGetValue(WardProperty, out var ward) ? ward : UiPalette.Clear;
            _dividerColour = style.TryGetValue(DividerProperty, out var divider) ? divider : UiPalette.Clear;
            _gap = style.TryGetValue(GapProperty, out var gap) ? gap : 2f;
            _inset = style.TryGetValue(InsetProperty, out var inset) ? inset : 2f;
            _cut = style.TryGetValue(CutProperty, out var cut) ? cut : 3f;
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            // Layout may not have run yet, and a zero-size rect has nothing to draw.
            if (rect.width <= 0f || rect.height <= 0f) return;
            var painter = context.painter2D;

            // Armoured frame: the chamfered outline, corners notched in.
            if (_frameColour.a > 0f)
            {
                // Reuses one point list to avoid allocating on every repaint.
                ShapeElement.Points(ShapeKind.Chamfer, rect, _cut, _points);
                painter.BeginPath();
                painter.MoveTo(_points[0]);
                for (int i = 1; i < _points.Count; i++) painter.LineTo(_points[i]);
                painter.ClosePath();
                painter.fillColor = _frameColour;
                painter.Fill();
            }

            var inner = new Rect(rect.x + _inset, rect.y + _inset,
                rect.width - 2f * _inset, rect.height - 2f * _inset);
            // The cell width is what remains after segments − 1 gaps. A track too narrow for its
            // gaps produces zero or a negative width, and nothing past the frame is drawn.
            float segWidth = (inner.width - _gap * (_segments - 1)) / _segments;
            if (segWidth <= 0f || inner.height <= 0f) return;

            // Dividers draw as one continuous strip under the cells covered by fill or ghost,
            // so the gaps between those cells show the divider colour.
            float visual = Mathf.Max(_fill, _ghost);
            // The small epsilon stops a value like 0.5 × 4 from rounding up to an extra cell
            // through float error. The strip is only drawn for two or more cells, because a single
            // cell has no gap to show through.
            int visualSegments = Mathf.CeilToInt(visual * _segments - 1e-4f);
            if (visualSegments > 1)
                Box(painter, inner.x, inner.y, visualSegments * (segWidth + _gap) - _gap, inner.height, _dividerColour);

            for (int i = 0; i < _segments; i++)
            {
                float x = inner.x + i * (segWidth + _gap);

                // Empty segment.
                Box(painter, x, inner.y, segWidth, inner.height, _emptyColour);

                // Ghost trail behind the fill.
                float ghostPart = Mathf.Clamp01(_ghost * _segments - i);
                if (ghostPart > 0f)
                    Box(painter, x, inner.y, segWidth * ghostPart, inner.height, _ghostColour);

                // Current fill – follows the portion of this range carrying health.
                float fillPart = Mathf.Clamp01(_fill * _segments - i);
                if (fillPart > 0f)
                    Box(painter, x, inner.y, segWidth * fillPart, inner.height, _fillColour);

                // Ward: the chunk just beyond the health, in the same cells.
                if (_ward > 0f)
                {
                    float healthEnd = Mathf.Clamp01(_fill * _segments - i);
                    // The ward's end is capped at the track's end. With fill 0.6, ward 0.2 and 4
                    // cells, cell 2 runs from 0.4 to 1.0 of its width in ward colour, and cell 3
                    // from 0 to 0.2.
                    float wardEnd = Mathf.Clamp01(Mathf.Min(1f, _fill + _ward) * _segments - i);
                    if (wardEnd > healthEnd)
                        Box(painter, x + segWidth * healthEnd, inner.y, segWidth * (wardEnd - healthEnd), inner.height, _wardColour);
                }
            }

            // Shatter: fragments in the ward colour drifting apart and fading over the
            // shattered stretch of the track.
            if (_shattering)
            {
                // Timed by Time.time, not the `now` passed to Shatter or Tick, so both clocks must
                // agree or the flash will jump.
                float t = Mathf.Clamp01((Time.time - _shatterAt) / ShatterSeconds);
                for (int i = 0; i < ShatterShards; i++)
                {
                    float along = (i + 0.5f) / ShatterShards;
                    // Fragments alternate left and right, with later ones drifting further:
                    // fragment 0 moves 6 px left and fragment 1 moves 11 px right by the end.
                    float drift = (i % 2 == 0 ? -1f : 1f) * (6f + 5f * i);
                    float size = inner.height * (0.35f + 0.1f * (i % 3));
                    float x = inner.x + inner.width * (_shatterFrom + _shatterLength * along) + drift * t - size * 0.5f;
                    // Each fragment rises by (4 + 3 × (i mod 3)) × 2 px and drops by 0.3 of the
                    // height, so the net movement is upward over the flash.
                    float y = inner.y - (4f + 3f * (i % 3)) * t * 2f + inner.height * 0.3f * t;
                    var colour = _wardColour;
                    colour.a *= 1f - t; // fades as it flies - this is a flash, not a freeze
                    Box(painter, x, y, size, size, colour);
                }
            }
        }

        static void Box(Painter2D painter, float x, float y, float w, float h, Color colour)
        {
            // Transparent or empty boxes skip the path entirely. This is why a colour left unset
            // by the style, which falls back to UiPalette.Clear, draws nothing.
            if (colour.a <= 0f || w <= 0f) return;
            painter.fillColor = colour;
            painter.BeginPath();
            painter.MoveTo(new Vector2(x, y));
            painter.LineTo(new Vector2(x + w, y));
            painter.LineTo(new Vector2(x + w, y + h));
            painter.LineTo(new Vector2(x, y + h));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
