// Stands in for the Unity engine: an axis-aligned 2D rectangle.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        float _x, _y, _width, _height;

        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _width = width; _height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect zero => new(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);

        /// <summary>
        /// Unlike Unity, where x, y, width, height and the edge properties can all be set, these
        /// are read-only here.
        /// </summary>
        public float x => _x;
        public float y => _y;
        public float width => _width;
        public float height => _height;

        public Vector2 position => new(_x, _y);
        public Vector2 size => new(_width, _height);
        public Vector2 center => new(_x + _width / 2f, _y + _height / 2f);
        public Vector2 min => new(xMin, yMin);
        public Vector2 max => new(xMax, yMax);

        /// <summary>
        /// For a negative width this gives the smaller edge, whereas Unity's xMin is always x and
        /// xMax is x + width, so Contains and Overlaps here accept flipped rects.
        /// </summary>
        public float xMin => MathF.Min(_x, _x + _width);
        public float yMin => MathF.Min(_y, _y + _height);
        public float xMax => MathF.Max(_x, _x + _width);
        public float yMax => MathF.Max(_y, _y + _height);

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) => a._x == b._x && a._y == b._y && a._width == b._width && a._height == b._height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => this == other;
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(_x, _y, _width, _height);
        public override string ToString() => $"(x:{_x:F2}, y:{_y:F2}, width:{_width:F2}, height:{_height:F2})";
    }
}
