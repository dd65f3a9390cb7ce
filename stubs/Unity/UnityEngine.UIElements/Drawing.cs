// Stands in for the Unity engine: what an element's generateVisualContent draws with; kept as counts, nothing is drawn.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Vertex and index writes are only counted against what Allocate asked for, and Painter2D
    /// keeps its settings but draws nothing, unlike Unity, which fills a mesh from both.
    /// </summary>
    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshWriteData
    {
        readonly int _vertices, _indices;
        int _nextVertex, _nextIndex;

        internal MeshWriteData(int vertexCount, int indexCount) { _vertices = vertexCount; _indices = indexCount; }

        // The part of the atlas that the texture occupies: all of it here.
        public Rect uvRegion => new Rect(0f, 0f, 1f, 1f);

        public void SetNextVertex(Vertex vertex)
        {
            if (_nextVertex >= _vertices) throw new ArgumentOutOfRangeException(nameof(vertex), "More vertices than were allocated.");
            _nextVertex++;
        }

        public void SetNextIndex(ushort index)
        {
            if (_nextIndex >= _indices) throw new ArgumentOutOfRangeException(nameof(index), "More indices than were allocated.");
            if (index >= _vertices) throw new ArgumentOutOfRangeException(nameof(index), "An index past the allocated vertices.");
            _nextIndex++;
        }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
            => new MeshWriteData(vertexCount, indexCount);
    }

    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }

    // Vector drawing: keeps the pen settings; nothing is drawn.
    public class Painter2D
    {
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public Gradient strokeGradient { get; set; }
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Fill() { }
        public void Stroke() { }
    }
}
