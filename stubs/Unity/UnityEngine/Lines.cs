// Stands in for the Unity engine: line and trail renderers that keep their points and settings; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();
        Gradient _gradient = new();
        AnimationCurve _width = AnimationCurve.Constant(0f, 1f, 1f);

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));

        public void SetPositions(Unity.Collections.NativeArray<Vector3> positions) => SetPositions(positions.Items);

        public Gradient colorGradient
        {
            get => Copy(_gradient);
            set => _gradient = Copy(value ?? new Gradient());
        }

        static Gradient Copy(Gradient g)
        {
            var copy = new Gradient { mode = g.mode };
            copy.SetKeys(g.colorKeys, g.alphaKeys);
            return copy;
        }

        public Color startColor
        {
            get => _gradient.Evaluate(0f);
            set => SetEnds(value, endColor);
        }

        public Color endColor
        {
            get => _gradient.Evaluate(1f);
            set => SetEnds(startColor, value);
        }

        void SetEnds(Color start, Color end) =>
            (_gradient = new Gradient()).SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });

        public AnimationCurve widthCurve
        {
            get => new(_width.keys);
            set => _width = new AnimationCurve((value ?? new AnimationCurve()).keys);
        }

        public float startWidth
        {
            get => _width.Evaluate(0f) * widthMultiplier;
            set => SetWidths(value, endWidth);
        }

        public float endWidth
        {
            get => _width.Evaluate(1f) * widthMultiplier;
            set => SetWidths(startWidth, value);
        }

        void SetWidths(float start, float end)
        {
            var m = widthMultiplier == 0f ? 1f : widthMultiplier;
            _width = AnimationCurve.Linear(0f, start / m, 1f, end / m);
        }

        /// Drops points that lie within tolerance of the line through their neighbours (Ramer-Douglas-Peucker).
        public void Simplify(float tolerance)
        {
            if (_positions.Length < 3) return;
            var keep = new bool[_positions.Length];
            keep[0] = keep[_positions.Length - 1] = true;
            Mark(0, _positions.Length - 1, tolerance, keep);
            var result = new List<Vector3>();
            for (var i = 0; i < _positions.Length; i++) if (keep[i]) result.Add(_positions[i]);
            _positions = result.ToArray();
        }

        void Mark(int first, int last, float tolerance, bool[] keep)
        {
            if (last <= first + 1) return;
            var a = _positions[first];
            var ab = _positions[last] - a;
            var far = -1f;
            var index = first;
            for (var i = first + 1; i < last; i++)
            {
                var ap = _positions[i] - a;
                var d = ab.sqrMagnitude < 1e-12f ? ap.magnitude : Vector3.Cross(ab, ap).magnitude / ab.magnitude;
                if (d > far) { far = d; index = i; }
            }
            if (far <= tolerance) return;
            keep[index] = true;
            Mark(first, index, tolerance, keep);
            Mark(index, last, tolerance, keep);
        }

        internal override bool WorldSpace => useWorldSpace;

        internal override Bounds LocalBounds
        {
            get
            {
                if (_positions.Length == 0) return default;
                var b = new Bounds(_positions[0], Vector3.zero);
                foreach (var p in _positions) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        Gradient _gradient = new();

        public bool emitting { get; set; } = true;

        public Gradient colorGradient
        {
            get
            {
                var copy = new Gradient { mode = _gradient.mode };
                copy.SetKeys(_gradient.colorKeys, _gradient.alphaKeys);
                return copy;
            }
            set
            {
                _gradient = new Gradient { mode = value.mode };
                _gradient.SetKeys(value.colorKeys, value.alphaKeys);
            }
        }

        public void Clear() { }
    }
}
