using Conflux.Presentation;

using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI;

/// <summary>The revive marker's progress dial: a full ring with the incapacitated fill painted over it,
/// starting from the top and sweeping clockwise.
///
/// A <see cref="VisualElement"/> that paints rather than a stack of arc segments. <see cref="Set"/> is the
/// whole surface.
///
/// <para><b>Why this is an element and not part of the marker.</b> The fill needs the element's own
/// rect and the painter's full circular-arc vocabulary; the marker is a container and has neither.
/// A widget draws, a container arranges.</para></summary>
public sealed class ReviveDial : VisualElement
{
    public const float Stroke = 5f;

    /// <summary>How much wider the outline track is than <see cref="Stroke"/>.</summary>
    public const float OutlineExtra = 3f;

    private bool _draining;
    /// <summary>
    /// Starts at -1 so the first Set always differs by more than the threshold and repaints, even
    /// for a fill of 0; Fill reports this as 0.
    /// </summary>
    private float _fill = -1f;

    public ReviveDial()
    {
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    /// <summary>Whether the fill is draining rather than filling, as last set.</summary>
    public bool Draining => _draining;

    /// <summary>Fill fraction, 0 to 1, as last set.</summary>
    public float Fill => Mathf.Max(0f, _fill);

    public void Set(float fill, bool draining)
    {
        fill = Mathf.Clamp01(fill);
        // Changes smaller than 0.002 are skipped to avoid a repaint per frame for invisible
        // movement; a change of draining always repaints.
        if (Mathf.Abs(fill - _fill) < 0.002f && draining == _draining)
        {
            return;
        }

        _fill = fill;
        _draining = draining;
        MarkDirtyRepaint();
    }

    private void Draw(MeshGenerationContext context)
    {
        Rect r = contentRect;
        if (r.width <= 0f || r.height <= 0f)
        {
            return;
        }

        Painter2D painter = context.painter2D;
        Vector2 centre = r.center;
        // Inset 4 pixels so the widest stroke, 8 wide and centred on the radius, stays inside the
        // content rect.
        float radius = (Mathf.Min(r.width, r.height) * 0.5f) - 4f;

        painter.lineCap = LineCap.Butt;

        // A darker copy under the track rather than a shadow filter - one geometry pass, nothing on the GPU.
        painter.lineWidth = Stroke + OutlineExtra;
        painter.strokeColor = UiPalette.Outline;
        Circle(painter, centre, radius);

        painter.lineWidth = Stroke;
        painter.strokeColor = UiPalette.BarEmpty;
        Circle(painter, centre, radius);

        float fill = Fill;
        // Same threshold as Set: a fill this small draws only the empty track.
        if (fill <= 0.002f)
        {
            return;
        }

        // Ember while the revive is lifting, stone while it drains back down.
        painter.strokeColor = Draining ? UiPalette.StoneHi : UiPalette.Ember;
        // Near-full fills draw the two-arc ring, since an arc from -90 to just under 270 degrees
        // is the degenerate case Circle avoids.
        if (fill >= 0.998f)
        {
            Circle(painter, centre, radius);
            return;
        }

        // Set after the full-ring case so the partial arc gets rounded ends while the rings keep
        // butt ends.
        painter.lineCap = LineCap.Round;
        painter.BeginPath();

        // PAINTER coordinates: y runs DOWN, so a positive sweep angle goes clockwise, and 0 is
        // the positive x axis. Degrees only; Angle is constructed visibly with its unit.
        painter.Arc(centre, radius,
            Angle.Degrees(-90f),
            Angle.Degrees(-90f + (360f * fill)),
            ArcDirection.Clockwise);
        painter.Stroke();
    }

    /// <summary>Two arcs rather than one: <see cref="Painter2D.Arc(Vector2, float, Angle, Angle, ArcDirection)"/>
    /// with identical start and end angles can draw nothing at all, and a full ring would then show
    /// nothing. 180 + 180 is unambiguous in both directions.</summary>
    private static void Circle(Painter2D painter, Vector2 centre, float radius)
    {
        painter.BeginPath();
        painter.Arc(centre, radius, Angle.Degrees(0f), Angle.Degrees(180f), ArcDirection.Clockwise);
        painter.Arc(centre, radius, Angle.Degrees(180f), Angle.Degrees(360f), ArcDirection.Clockwise);
        painter.ClosePath();
        painter.Stroke();
    }
}
