// Stands in for the Unity engine: line and trail renderers that keep their points and settings; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Line points live in an array that positionCount resizes, and they feed the renderer's local
    /// bounds; TrailRenderer keeps no points, so its Clear, which in Unity removes them, does
    /// nothing.
    /// </summary>
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));

        public void SetPositions(Unity.Collections.NativeArray<Vector3> positions) => SetPositions(positions.Items);

        /// Thinning the points only matters to drawing, and nothing reads them back after it.
        public void Simplify(float tolerance) { }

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
        public bool emitting { get; set; } = true;
        public Gradient colorGradient { get; set; } = new();

        public void Clear() { }
    }
}
