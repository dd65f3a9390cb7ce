namespace Conflux.UI;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Places an element at a screen point, with the element's pivot on that point. When the point
/// leaves the safe band, the element smoothly pins inside the band, shrinks a little, and shows
/// an arrow aimed at the point. It also slides clear of the given blocker rectangles.
/// </summary>
public sealed class EdgePin
{
    /// <summary>How large it is, fully pinned. Unpinned it is as large as it says it is.</summary>
    public const float PinnedScale = 0.8f;

    /// <summary>The margin kept from the edges of the safe band and from every blocker.</summary>
    public const float EdgeClear = 12f;

    /// <summary>The smoothing time for the pin and for the dodge.</summary>
    public const float MergeSeconds = 0.15f;

    /// <summary>How far outside the element the arrow's own edge stops.</summary>
    public const float ArrowGap = 4f;

    /// <summary>
    /// Fraction of the element's own size that sits on the point: (0, 0) is its top-left corner and
    /// (0.5, 1) its bottom centre.
    /// </summary>
    readonly Vector2 pivot;
    float pin = -1f;            // -1 until it has been placed, so that a merge starts from the target
    float pinVelocity;
    Vector2 dodge;              // how far it has been nudged off its own line this frame
    Vector2 dodgeVelocity;

    public EdgePin(VisualElement element, Vector2 pivot)
    {
        Element = element;
        this.pivot = pivot;

        element.style.position = Position.Absolute;
        element.style.left = 0;
        element.style.top = 0;

        // It is scaled about its pivot, so the pivot stays on the point it is placed at.
        element.style.transformOrigin = new TransformOrigin(Length.Percent(pivot.x * 100f), Length.Percent(pivot.y * 100f));

        Arrow = new ShapeElement(ShapeKind.Arrow);
        Arrow.AddToClassList("edge-arrow");
        Arrow.style.display = DisplayStyle.None;
        element.Add(Arrow);
    }

    /// <summary>The element being placed.</summary>
    public VisualElement Element { get; }

    /// <summary>The arrow, a child of the element, aimed at its point while it is pinned.</summary>
    public VisualElement Arrow { get; }

    /// <summary>0 — standing at its point; 1 — fully pinned inside the safe band.</summary>
    public float Pin => Mathf.Max(0f, pin);

    /// <summary>
    /// Screen position of the pivot after the last Place, at the current pin and dodge.
    /// TryGetPinnedBounds builds its rectangle from it.
    /// </summary>
    public Vector2 Placed { get; private set; }

    /// <summary>
    /// Where it is actually on screen right now, at its pinned scale, and only <em>if</em> it is
    /// pinned and shown at all.
    /// </summary>
    internal bool TryGetPinnedBounds(out Rect bounds)
    {
        bounds = default;

        // A pin at or below 0.01 counts as unpinned, so a panel that is barely leaving the band
        // does not block others.
        if (Pin <= 0.01f || Element.panel == null
            || Element.style.display == DisplayStyle.None || Element.style.visibility == Visibility.Hidden)
        {
            return false;
        }

        // The layout size is unscaled, so it is multiplied by the scale at the current pin. For
        // example, 200x100 at pin 1 gives 160x80.
        var size = Element.layout.size * ScaleAt(Pin);

        // The negated comparisons also reject NaN sizes from an element that has not been laid out
        // yet.
        if (!(size.x > 0f) || !(size.y > 0f))
        {
            return false;
        }

        // The pivot is taken off Placed to reach the top-left corner. For example, size 160x80,
        // pivot (0.5, 1) and Placed (400, 300) give a rect at (320, 220).
        bounds = new Rect(Placed - size * pivot, size);
        return true;
    }

    /// <summary>Called whenever it is shown again, so that it merges again.</summary>
    public void Reset()
    {
        pin = -1f;
        pinVelocity = 0f;
        dodge = Vector2.zero;
        dodgeVelocity = Vector2.zero;
    }

    /// <summary>
    /// <c>1</c> when the point is outside the view, so that it is pinned fully; <c>0</c> otherwise.
    /// </summary>
    public static float PinTarget(Vector2 anchor, Rect view) => view.Contains(anchor) ? 0f : 1f;

    /// <summary>How large it is at a given pin, so that it is the same size everywhere it stands.</summary>
    public static float ScaleAt(float pin) => Mathf.Lerp(1f, PinnedScale, Mathf.Clamp01(pin));

    /// <summary>The arrow fades in with the pin.</summary>
    public static float ArrowAlphaAt(float pin) => Mathf.Clamp01(pin);

    /// <param name="anchor">The screen point to put its pivot on when unpinned.</param>
    /// <param name="safe">The band to keep the face inside, in the same space.</param>
    /// <param name="blockers">Rectangles it must move clear of.</param>
    /// <param name="immediateDodge">
    /// True to take the dodge at once instead of smoothing it, and to look for the nearest free
    /// place along the edge the point left by.
    /// </param>
    public void Place(Vector2 anchor, Rect safe, IReadOnlyList<Rect> blockers, bool immediateDodge = false)
    {
        var target = Element;

        // With no band given, the parent's world rectangle is used as the band.
        if (safe.width <= 0f && target.parent != null)
        {
            safe = target.parent.worldBound;
        }

        // Without a positive, non-NaN band width nothing is pinned or clamped, and the element
        // just follows its anchor.
        var metric = safe.width > 0f && !float.IsNaN(safe.width);

        // Hidden until it is laid out, so that it does not paint an empty box in the wrong
        // place on the first frame it is shown.
        var width = target.resolvedStyle.width;
        var height = target.resolvedStyle.height;
        // Only the width must be positive; a zero height still counts as measured.
        var measured = !float.IsNaN(width) && !float.IsNaN(height) && width > 0f;
        target.style.visibility = measured ? Visibility.Visible : Visibility.Hidden;

        if (!measured)
        {
            // Near where it will be once it <em>is</em> measured.
            Placed = anchor;
            target.style.translate = new Translate(anchor.x, anchor.y);
            return;
        }

        // Fully pinned when the point is outside the band; not at all when there is no band yet.
        var target1 = metric ? PinTarget(anchor, safe) : 0f;

        // The first placement after Reset snaps straight to the target. A pin within 0.002 of it
        // also snaps, so SmoothDamp does not creep on forever.
        if (pin < 0f || Mathf.Abs(pin - target1) < 0.002f)
        {
            pin = target1;
            pinVelocity = 0f;
        }
        else
        {
            // SmoothDamp can overshoot, so the pin is clamped back into 0..1. Unscaled time keeps
            // the pin moving while the game is paused.
            pin = Mathf.Clamp01(Mathf.SmoothDamp(pin, target1, ref pinVelocity, MergeSeconds, float.PositiveInfinity, Time.unscaledDeltaTime));
        }

        var scale = ScaleAt(pin);
        var size = new Vector2(width, height) * scale;

        // Room for the arrow, which grows with the pin.
        var arrow = Mathf.Max(Arrow.resolvedStyle.width, Arrow.resolvedStyle.height);
        // Example: arrow 16 px, gap 4, pin 1, scale 0.8 gives 16 px. The band then loses 32 px on
        // each axis.
        var leave = float.IsNaN(arrow) ? 0f : pin * (ArrowGap + arrow) * scale;

        if (metric)
        {
            // The band shrinks so that the arrow stays inside it too.
            safe = new Rect(safe.x + leave, safe.y + leave, safe.width - 2 * leave, safe.height - 2 * leave);
        }

        var desiredPlace = metric ? Inside(anchor, size, safe, pivot) : anchor;
        // The dodge is stored as an offset from the in-band place rather than as a position, so it
        // follows the anchor as the anchor moves.
        var desiredDodge = metric ? Clamp(anchor, size, safe, blockers, pivot, immediateDodge) - desiredPlace : Vector2.zero;

        // 0.25 is half a pixel squared. A tail smaller than that is dropped rather than smoothed.
        if (immediateDodge || (desiredDodge == Vector2.zero && dodge.sqrMagnitude < 0.25f))
        {
            // Cleared of the last blocker, or never needed. Settled, so that a new blocker is
            // decided about from where it is, not from a stale number of pixels off its line.
            dodge = desiredDodge;
            dodgeVelocity = Vector2.zero;
        }
        else
        {
            dodge = Vector2.SmoothDamp(dodge, desiredDodge, ref dodgeVelocity, MergeSeconds, float.PositiveInfinity, Time.unscaledDeltaTime);
        }

        var at = desiredPlace + dodge;

        // The smoothed dodge may leave the band on the way.
        if (metric)
        {
            // Run again because the band has already been shrunk by the arrow room. This keeps the
            // smoothed result inside it.
            at = Inside(at, size, safe, pivot);
        }

        Placed = at;
        // Translate moves the top-left corner, so the pivot's share of the unscaled size is taken
        // off. Example: width 200, pivot.x 0.5 and at.x 400 give a left of 300. Scaling about the
        // transform origin then leaves the pivot on the point.
        target.style.translate = new Translate(at.x - width * pivot.x, at.y - height * pivot.y);
        target.style.scale = new Scale(new Vector2(scale, scale));

        // Aimed at the point it is about, from its centre rather than from its top-left corner.
        PointArrow(anchor, at, new Vector2(width, height), scale);
    }

    /// <summary>No merge: it is simply at its point, as large as it says it is.</summary>
    public void Stand(Vector2 anchor)
    {
        var target = Element;
        var width = target.resolvedStyle.width;
        var height = target.resolvedStyle.height;
        var measured = !float.IsNaN(width) && !float.IsNaN(height) && width > 0f;

        target.style.visibility = measured ? Visibility.Visible : Visibility.Hidden;
        // Before measurement the element is hidden and parked with its corner on the anchor, as in
        // Place.
        target.style.translate = measured ? new Translate(anchor.x - width * pivot.x, anchor.y - height * pivot.y) : new Translate(anchor.x, anchor.y);
        target.style.scale = new Scale(Vector2.one);

        if (Arrow.style.display != DisplayStyle.None)
        {
            Arrow.style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// The arrow stands just <em>outside</em> the element's border on the side facing its point,
    /// aimed at the point, and fades with the pin.
    /// </summary>
    void PointArrow(Vector2 anchor, Vector2 at, Vector2 box, float scale)
    {
        var alpha = ArrowAlphaAt(pin);
        var width = Arrow.resolvedStyle.width;
        var height = Arrow.resolvedStyle.height;

        // The element's centre on screen.
        var at1 = at + (new Vector2(0.5f, 0.5f) - pivot) * box * scale;
        // The centre is found through the scaled box, because `at` is the pivot's screen position
        // at that scale.
        var direction = anchor - at1;
        // The arrow is hidden while the pin is faint, when the point is within a pixel of the
        // centre, and while the arrow is unmeasured.
        var shown = alpha > 0.01f && direction.sqrMagnitude > 1f && !float.IsNaN(width);
        var display = shown ? DisplayStyle.Flex : DisplayStyle.None;

        if (Arrow.style.display != display)
        {
            Arrow.style.display = display;
        }

        if (!shown)
        {
            return;
        }

        direction.Normalize();

        // In the element's own unscaled space: how far from its centre the border is in that
        // direction; the arrow starts one gap beyond it.
        var half = Mathf.Max(width, height) * 0.5f;
        // Distance from the centre to the border of the box along the direction. Example: box
        // 200x100 with direction (0.6, 0.8) gives min(166.7, 62.5) = 62.5. An axis component near
        // zero is left out.
        var reach = Mathf.Min(
            Mathf.Abs(direction.x) > 1e-4f ? box.x * 0.5f / Mathf.Abs(direction.x) : float.MaxValue,
            Mathf.Abs(direction.y) > 1e-4f ? box.y * 0.5f / Mathf.Abs(direction.y) : float.MaxValue);
        // This is in the element's unscaled space because the arrow is its child and is scaled
        // with it. Half the arrow's larger side keeps the arrow clear of the border at any
        // rotation.
        var centre = box * 0.5f + direction * (reach + ArrowGap + half);

        Arrow.style.translate = new Translate(centre.x - width * 0.5f, centre.y - height * 0.5f);
        // Degrees from +x. With screen y pointing down, a positive angle turns clockwise.
        Arrow.style.rotate = new Rotate(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
        Arrow.style.opacity = alpha;
    }

    /// <summary>Where a panel of the given size would sit for an anchor point, at a pivot.</summary>
    public static Vector2 Inside(Vector2 anchor, Vector2 size, Rect safe, Vector2 pivot)
    {
        // The pivot's allowed range leaves room for the rest of the panel plus EdgeClear on each
        // side.
        var xMin = safe.xMin + EdgeClear + size.x * pivot.x;
        // When the band is narrower than the panel, Max makes xMax equal xMin, so the panel is
        // held at the left or top limit.
        var xMax = Mathf.Max(xMin, safe.xMax - EdgeClear - size.x * (1f - pivot.x));
        var yMin = safe.yMin + EdgeClear + size.y * pivot.y;
        var yMax = Mathf.Max(yMin, safe.yMax - EdgeClear - size.y * (1f - pivot.y));
        return new Vector2(Mathf.Clamp(anchor.x, xMin, xMax), Mathf.Clamp(anchor.y, yMin, yMax));
    }

    /// <param name="preferEdge">
    /// First look for the nearest free place along the edge the point left by, and allow stepping
    /// above a blocker as well.
    /// </param>
    public static Vector2 Clamp(Vector2 anchor, Vector2 size, Rect safe, IReadOnlyList<Rect> blockers, Vector2 pivot, bool preferEdge = false)
    {
        var xMin = safe.xMin + EdgeClear + size.x * pivot.x;
        var xMax = Mathf.Max(xMin, safe.xMax - EdgeClear - size.x * (1f - pivot.x));
        var yMin = safe.yMin + EdgeClear + size.y * pivot.y;
        var yMax = Mathf.Max(yMin, safe.yMax - EdgeClear - size.y * (1f - pivot.y));

        // Which side the point left the band by, taken before it is moved inside.
        var dx = Mathf.Max(safe.xMin - anchor.x, anchor.x - safe.xMax);
        var dy = Mathf.Max(safe.yMin - anchor.y, anchor.y - safe.yMax);
        var sideEdge = dx >= dy;

        anchor = Inside(anchor, size, safe, pivot);

        if (blockers == null)
        {
            return anchor;
        }

        // The range its pivot may take inside the band.
        var allowed = Rect.MinMaxRect(xMin, yMin, xMax, yMax);

        // A null result means no free place was found, and the two-pass search below runs instead.
        if (preferEdge && ClearPinnedPosition(anchor, size, pivot, allowed, blockers, sideEdge) is { } clear)
        {
            return clear;
        }

        // Two passes, so that a correction away from one blocker cannot put it on top of
        // another without being looked at again.
        for (var round = 0; round < 2; round++)
        {
            foreach (var blocker in blockers)
            {
                // The NaN check also skips blockers that are not laid out yet.
                if (blocker.width <= 0f || blocker.height <= 0f || float.IsNaN(blocker.width))
                {
                    continue;
                }

                var rect = new Rect(anchor.x - size.x * pivot.x, anchor.y - size.y * pivot.y, size.x, size.y);

                if (!rect.Overlaps(blocker))
                {
                    continue;
                }

                var best = anchor;
                var bestDistance = float.MaxValue;

                // The nearest of: below the blocker, left of it, right of it, and (with
                // preferEdge) above it, each one within the band. With preferEdge, a place that
                // leaves the edge the point left by costs extra.
                foreach (var option in new[]
                {
                    new Vector2(anchor.x, blocker.yMax + EdgeClear + size.y * pivot.y),
                    new Vector2(blocker.xMin - EdgeClear - size.x * (1f - pivot.x), anchor.y),
                    new Vector2(blocker.xMax + EdgeClear + size.x * pivot.x, anchor.y),
                    new Vector2(anchor.x, preferEdge ? blocker.yMin - EdgeClear - size.y * (1f - pivot.y) : float.NegativeInfinity),
                })
                {
                    // Half a pixel of tolerance keeps candidates that sit exactly on a band limit
                    // despite rounding.
                    if (option.x < xMin - 0.5f || option.x > xMax + 0.5f || option.y < yMin - 0.5f || option.y > yMax + 0.5f)
                    {
                        continue;
                    }

                    var distance = (option - anchor).sqrMagnitude;

                    // The penalty is the band's diagonal squared, so any option that stays on the
                    // left edge's line beats every option that does not.
                    if (preferEdge && ((sideEdge ? option.x : option.y) == (sideEdge ? anchor.x : anchor.y)) == false)
                    {
                        distance += safe.size.sqrMagnitude;
                    }

                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = option;
                    }
                }

                // When no option fits inside the band, best is still the anchor, and the overlap
                // is left in place.
                anchor = best;
            }
        }

        return anchor;
    }

    /// <summary>
    /// The nearest place inside <paramref name="allowed"/> where it overlaps no blocker, preferring
    /// places that stay on the edge the point left by.
    ///
    /// The candidates are the places just clear of each side of every blocker, moved out by
    /// <see cref="EdgeClear"/>, so it finds the nearest free place without sampling.
    /// </summary>
    static Vector2? ClearPinnedPosition(Vector2 anchor, Vector2 size, Vector2 pivot, Rect allowed, IReadOnlyList<Rect> blockers, bool sideEdge)
    {
        Vector2? best;
        float bestDistance;
        var before = size * pivot;

        bool Free(Vector2 at)
        {
            var rect = new Rect(at - before, size);

            foreach (var blocker in blockers)
            {
                if (blocker.width > 0f && blocker.height > 0f && rect.Overlaps(blocker))
                {
                    return false;
                }
            }

            return true;
        }

        void Consider(Vector2 at)
        {
            // The limits are inclusive, so a place exactly on the allowed edge is kept.
            if (at.x < allowed.xMin || at.x > allowed.xMax || at.y < allowed.yMin || at.y > allowed.yMax)
            {
                return;
            }

            var delta = at - anchor;
            // The same band-diagonal penalty is applied for moving along the axis that leaves the
            // edge.
            var distance = delta.sqrMagnitude + ((sideEdge ? delta.x : delta.y) == 0f ? 0f : allowed.size.sqrMagnitude);

            if (distance >= bestDistance || !Free(at))
            {
                return;
            }

            best = at;
            bestDistance = distance;
        }

        var after = size - before;

        // When the current place is already free it is kept, so the panel does not jump.
        if (Free(anchor))
        {
            return anchor;
        }

        best = null;
        bestDistance = float.PositiveInfinity;

        foreach (var blocker in blockers)
        {
            if (blocker.width <= 0f || blocker.height <= 0f)
            {
                continue;
            }

            // Below, left of, right of and above the blocker.
            Consider(new Vector2(anchor.x, blocker.yMax + EdgeClear + before.y));
            Consider(new Vector2(blocker.xMin - EdgeClear - after.x, anchor.y));
            Consider(new Vector2(blocker.xMax + EdgeClear + before.x, anchor.y));
            Consider(new Vector2(anchor.x, blocker.yMin - EdgeClear - after.y));
        }

        // Null when every candidate is outside the allowed range or overlaps some blocker.
        return best;
    }
}
