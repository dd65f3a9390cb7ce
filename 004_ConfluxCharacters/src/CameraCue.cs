/*
 * Plays a keyed zoom-and-focus curve or takes a one-frame override, and hands CameraRig one (Zoom,
 * Focus) pair per Step. CameraRig multiplies its follow distance by Zoom and pulls its aim toward
 * Point by Focus, so (1, 0) is the neutral pair. Play arms the curve from a start time, and Step
 * samples it until elapsed reaches the last key's Time, then clears itself.
 */
using System;
using UnityEngine;

namespace Conflux.Characters
{
    /// Authored camera language for one ability. A slam can start wide and close
    /// somewhere else; an AoE can pull out and widen the view.
    public sealed class CameraCue
    {
        public readonly struct Key
        {
            public readonly float Time;
            public readonly float Zoom;
            public readonly float Focus;

            public Key(float time, float zoom, float focus)
            {
                Time = time;
                Zoom = zoom;
                Focus = focus;
            }
        }

        Key[] _keys = Array.Empty<Key>();
        float _start;
        Vector3 _point;
        bool _driven;
        float _drivenZoom;
        float _drivenFocus;

        /// False means no cue is in flight. Driven is a single frame and says
        /// nothing about whether a cue is playing.
        public bool Playing { get; private set; }
        public Vector3 Point => _point;

        public void Play(Key[] keys, Vector3 point, float now)
        {
            // Null or empty keys are ignored and leave any cue in flight running; this is also
            // what lets Step index the last key safely.
            if (keys == null || keys.Length == 0) return;
            _keys = keys;
            _point = point;
            _start = now;
            Playing = true;
        }

        public void Clear()
        {
            Playing = false;
            _driven = false;
            _keys = Array.Empty<Key>();
        }

        public void Drive(float zoom, float focus, Vector3 point)
        {
            _driven = true;
            _drivenZoom = zoom;
            _drivenFocus = focus;
            _point = point;
        }

        public static (float Zoom, float Focus) Sample(Key[] keys, float elapsed)
        {
            // The search takes the first key whose Time is at or after elapsed, so it relies on
            // ascending times, and each segment is eased by smoothstep. For example, keys (0, zoom
            // 1) and (1, zoom 0.5) at elapsed 0.25 give u 0.156 and zoom 0.92.
            if (keys == null || keys.Length == 0 || elapsed <= 0f) return (1f, 0f);
            for (var i = 1; i < keys.Length; i++)
            {
                if (elapsed > keys[i].Time) continue;
                var prev = keys[i - 1];
                var next = keys[i];
                var span = next.Time - prev.Time;
                var u = span <= 0f ? 1f : Mathf.Clamp01((elapsed - prev.Time) / span);
                u = u * u * (3f - 2f * u);
                return (Mathf.Lerp(prev.Zoom, next.Zoom, u), Mathf.Lerp(prev.Focus, next.Focus, u));
            }
            return (1f, 0f);
        }

        public (float Zoom, float Focus) Step(float now)
        {
            // A Drive value beats a playing cue for exactly one Step and is consumed here, so
            // holding it means calling Drive every frame.
            if (_driven)
            {
                _driven = false;
                return (_drivenZoom, _drivenFocus);
            }
            if (!Playing) return (1f, 0f);
            var elapsed = now - _start;
            if (elapsed >= _keys[_keys.Length - 1].Time)
            {
                Clear();
                return (1f, 0f);
            }
            return Sample(_keys, elapsed);
        }
    }
}
