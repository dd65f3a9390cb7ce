/*
 * Draws an enemy's intended route on one GameObject, either as a parabolic arc of scrolling dashes
 * or as a ground circle. Ensure lazily creates the main LineRenderer and an owned material, and
 * pushes colour or width only when they change. Arc caches a cumulative arc-length table so that
 * dashes sit at even distances along the curve and reuses its child dash renderers. Circle
 * switches back to the main line and hides the dashes. The material is destroyed with the
 * component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>A capped line object for an intended enemy route.</summary>
    public sealed class EnemyTrajectoryView : MonoBehaviour
    {
        private LineRenderer _line;
        private Material _material;
        /// <summary>
        /// Both the arc-length table and the circle use 64 segments, so 65 points.
        /// </summary>
        private const int CurveSamples = 64;
        /// <summary>
        /// Each dash is 0.22 long, dashes start 1.02 apart along the curve, and they scroll at 1.2
        /// units per second.
        /// </summary>
        private const float StrokeLength = .22f, StrokePitch = 1.02f, FlowSpeed = 1.2f;
        /// <summary>
        /// Static buffers are shared by every instance and refilled before each SetPositions call.
        /// </summary>
        private static readonly Vector3[] CirclePoints = new Vector3[CurveSamples + 1];
        private static readonly Vector3[] DashPoints = new Vector3[5];
        private readonly List<LineRenderer> _dashes = new List<LineRenderer>(32);
        private readonly float[] _lengths = new float[CurveSamples + 1];
        private Vector3 _arcFrom, _arcTo, _circleAt;
        private float _arcApex, _circleRadius, _width;
        private Color _colour;
        private bool _hasArc, _hasCircle, _hasStyle;
        /// <summary>
        /// Per-dash tint lets alpha fades vary without changing the shared material.
        /// </summary>
        private MaterialPropertyBlock _dashTint;

        // One uniform arc also supports owner preview and leg-by-leg travel from their real origins.
        public static Vector3 Point(Vector3 from, Vector3 to, float progress, float apex)
            => Vector3.Lerp(from, to, progress) + Vector3.up * (4f * apex * progress * (1f - progress));

        private void Ensure(Color colour, float width)
        {
            if (_line == null)
            {
                _line = gameObject.AddComponent<LineRenderer>();
                _material = new Material(Shader.Find("Conflux/DangerLine"));
                _line.sharedMaterial = _material;
                _line.useWorldSpace = true;
                _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _line.receiveShadows = false;
                _line.numCapVertices = 3;
            }
            // The first call always applies the style; later calls update only what changed.
            if (!_hasStyle || !_colour.Equals(colour)) { _material.color = colour; _colour = colour; }
            if (!_hasStyle || _width != width) { _line.startWidth = _line.endWidth = width; _width = width; }
            _hasStyle = true;
        }

        // A high frequency pattern streams along the whole curve, without one object per returned point.
        public void Arc(Vector3 from, Vector3 to, float apex, Color colour, float width = .045f, float start = 0, float end = 1)
        {
            Ensure(colour, width);
            // Arcs are drawn only with dashes; the main line is used for circles.
            _line.enabled = false;
            if (_dashTint == null) _dashTint = new MaterialPropertyBlock();
            // The arc-length table is rebuilt only when endpoints or apex change.
            if (!_hasArc || !_arcFrom.Equals(from) || !_arcTo.Equals(to) || _arcApex != apex)
            {
                _hasArc = true; _arcFrom = from; _arcTo = to; _arcApex = apex;
                _lengths[0] = 0;
                Vector3 point = from;
                for (int i = 1; i <= CurveSamples; i++)
                {
                    // Point adds a parabola of height 4·apex·p(1−p) to the straight line, peaking
                    // at exactly apex when p is 0.5.
                    Vector3 next = Point(from, to, i / (float)CurveSamples, apex);
                    _lengths[i] = _lengths[i - 1] + Vector3.Distance(point, next);
                    point = next;
                }
            }
            float length = _lengths[CurveSamples];
            // Enough dashes to cover the curve: a 5-unit arc needs ceil(5 / 1.02) = 5.
            int dashes = Mathf.CeilToInt(length / StrokePitch);
            // Dash objects are only ever added; any beyond the current count are disabled below.
            while (_dashes.Count < dashes)
            {
                var dash = new GameObject("Flow dash").AddComponent<LineRenderer>();
                dash.transform.SetParent(transform, false);
                dash.sharedMaterial = _material;
                dash.useWorldSpace = true;
                dash.positionCount = 5;
                dash.numCapVertices = 3;
                dash.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                dash.receiveShadows = false;
                _dashes.Add(dash);
            }
            // The offset wraps within one pitch, so dashes appear to flow from start to end.
            float offset = Mathf.Repeat(Time.time * FlowSpeed, StrokePitch);
            // The dash preserves its phase through a whole-route reveal threshold.
            bool complete = start <= 0 && end >= 1;
            int segment = 0;
            for (int i = 0; i < _dashes.Count; i++)
            {
                var dash = _dashes[i];
                float dashStart = i * StrokePitch + offset, dashEnd = dashStart + StrokeLength;
                // A dash shows only if it lies fully on the curve and, for a partial reveal,
                // inside the start-to-end progress range.
                dash.enabled = i < dashes && dashEnd <= length && (complete || ProgressAt(dashStart) >= start
                    && ProgressAt(dashEnd) <= end);
                if (!dash.enabled) continue;
                dash.startWidth = width * .65f; dash.endWidth = width;
                var tint = colour;
                // Dashes within 0.75 of either end fade: one starting 0.3 in gets SmoothStep of
                // 0.4, about 0.35 of the alpha.
                tint.a *= Mathf.SmoothStep(0, 1, Mathf.Min(dashStart, length - dashEnd) / .75f);
                _dashTint.SetColor("_Color", tint);
                dash.SetPropertyBlock(_dashTint);
                // Five points per dash follow the curve; segment carries over between dashes
                // because their distances only increase.
                for (int p = 0; p < 5; p++)
                    DashPoints[p] = Point(from, to, ProgressForward(Mathf.Lerp(dashStart, dashEnd, p / 4f),
                        ref segment), apex);
                dash.SetPositions(DashPoints);
            }
        }

        private float ProgressAt(float distance)
        {
            int low = 0, high = CurveSamples;
            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (_lengths[middle] < distance) low = middle; else high = middle;
            }
            // A binary search finds the segment holding the distance, then the result interpolates
            // within it and divides by 64 to give 0 to 1 progress.
            return (low + Mathf.InverseLerp(_lengths[low], _lengths[high], distance)) / CurveSamples;
        }

        private float ProgressForward(float distance, ref int segment)
        {
            while (segment < CurveSamples - 1 && _lengths[segment + 1] < distance) segment++;
            // The forward-only scan stops at the final segment, and InverseLerp clamps distances
            // beyond the end.
            return (segment + Mathf.InverseLerp(_lengths[segment], _lengths[segment + 1], distance)) / CurveSamples;
        }

        public void Circle(Vector3 at, float radius, Color colour, float width = .075f)
        {
            Ensure(colour, width);
            _line.enabled = true;
            // Dashes are hidden so a circle never shows stale arc strokes.
            foreach (var dash in _dashes) if (dash != null) dash.enabled = false;
            // An unchanged circle need not reupload its points every frame.
            if (_hasCircle && _circleAt.Equals(at) && _circleRadius == radius) return;
            _hasCircle = true; _circleAt = at; _circleRadius = radius;
            _line.positionCount = CirclePoints.Length;
            for (int i = 0; i <= CurveSamples; i++)
            {
                // Each of the 64 steps turns PI/32, ending at a full turn, so the last point
                // closes the loop.
                float angle = i * Mathf.PI / 32;
                CirclePoints[i] = at + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius;
            }
            _line.SetPositions(CirclePoints);
        }

        private void OnDestroy()
        {
            if (_material != null)
            {
                // Destroy is meant for play mode; edit mode needs DestroyImmediate.
                if (Application.isPlaying) Destroy(_material); else DestroyImmediate(_material);
            }
        }
    }
}
