using UnityEngine;

namespace Conflux.UI
{
    public sealed partial class TreeGraph
    {
        /// Zooms by a factor about a point of the view, keeping the content
        /// under that point in place; the zoom stays within MinZoom..MaxZoom.
        public void ZoomBy(float factor, Vector2 at)
        {
            float zoom = Mathf.Clamp(Zoom * factor, MinZoom, MaxZoom);
            if (Mathf.Approximately(zoom, Zoom)) return;
            // A zoom of the player's own stops the view from following the framed box.
            _followFrame = false;
            _offset = at - (at - _offset) * (zoom / Zoom);
            Zoom = zoom;
            Apply();
        }

        /// Re-applies the view: while the framed box is followed it is framed
        /// again, otherwise the offset is clamped to the content. The bottom
        /// inset is not part of the view.
        private void Apply()
        {
            var view = new Vector2(contentRect.width, contentRect.height - _bottomInset);
            // Before the first layout there is no view to clamp or frame against.
            if (!ValidSize(view))
            {
                ApplyTransform();
                return;
            }
            if (_followFrame)
            {
                FrameOn(_frameBox, new Rect(Vector2.zero, view));
                return;
            }
            _offset = ClampOffset(_offset, _bounds, Zoom, view);
            ApplyTransform();
        }
    }
}
