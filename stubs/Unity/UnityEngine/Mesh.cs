// Stands in for the Unity engine: meshes as stored vertex and index arrays.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        Color[] _colors = Array.Empty<Color>();
        Vector4[][] _uvs = new Vector4[8][];
        List<int[]> _submeshes = new() { Array.Empty<int>() };
        Bounds _bounds;

        public Mesh() { }

        public Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// isReadable is fixed at true and UploadMeshData does nothing, so markNoLongerReadable is
        /// ignored; in Unity, UploadMeshData(true) frees the mesh's CPU copy and isReadable then
        /// reads false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                value = Math.Max(1, value);
                while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>());
                if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _colors = Array.Empty<Color>();
            _uvs = new Vector4[8][];
            _submeshes = new List<int[]> { Array.Empty<int>() };
        }

        // ---- vertex streams ----

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); }
        }

        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }

        public Color32[] colors32
        {
            get => Array.ConvertAll(_colors, c => (Color32)c);
            set => _colors = Array.ConvertAll(value ?? Array.Empty<Color32>(), c => (Color)c);
        }

        public Vector2[] uv
        {
            get => Array.ConvertAll(_uvs[0] ?? Array.Empty<Vector4>(), v => (Vector2)v);
            set => _uvs[0] = Array.ConvertAll(value ?? Array.Empty<Vector2>(), v => (Vector4)v);
        }

        static T[] Slice<T>(IList<T> source, int start, int length)
        {
            var result = new T[length];
            for (var i = 0; i < length; i++) result[i] = source[start + i];
            return result;
        }

        public void SetVertices(IList<Vector3> inVertices) => SetVertices(inVertices, 0, inVertices.Count);
        public void SetVertices(IList<Vector3> inVertices, int start, int length) => SetVertices(inVertices, start, length, MeshUpdateFlags.Default);

        public void SetVertices(IList<Vector3> inVertices, int start, int length, MeshUpdateFlags flags)
        {
            _vertices = Slice(inVertices, start, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(_vertices); }

        public void SetNormals(IList<Vector3> inNormals) => _normals = Slice(inNormals, 0, inNormals.Count);

        public void SetTangents(IList<Vector4> inTangents) => _tangents = Slice(inTangents, 0, inTangents.Count);

        public void SetColors(IList<Color> inColors) => _colors = Slice(inColors, 0, inColors.Count);
        public void SetColors(IList<Color> inColors, int start, int length) => _colors = Slice(inColors, start, length);
        public void SetColors(IList<Color32> inColors) => SetColors(inColors, 0, inColors.Count);

        public void SetColors(IList<Color32> inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            _colors = new Color[length];
            for (var i = 0; i < length; i++) _colors[i] = inColors[start + i];
        }

        public void GetColors(List<Color32> colors)
        {
            colors.Clear();
            foreach (var c in _colors) colors.Add(c);
        }

        public void SetUVs(int channel, IList<Vector2> uvs) => SetUVs(channel, uvs, 0, uvs.Count);
        public void SetUVs(int channel, IList<Vector4> uvs) => _uvs[channel] = Slice(uvs, 0, uvs.Count);

        public void SetUVs(int channel, IList<Vector2> uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            var data = new Vector4[length];
            for (var i = 0; i < length; i++) data[i] = uvs[start + i];
            _uvs[channel] = data;
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            foreach (var v in _uvs[channel] ?? Array.Empty<Vector4>()) uvs.Add(v);
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(_uvs[channel] ?? Array.Empty<Vector4>());
        }

        // ---- indices ----

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                _submeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(_submeshes[submesh]); }

        public void SetTriangles(IList<int> triangles, int submesh) =>
            SetIndices(triangles, 0, triangles.Count, MeshTopology.Triangles, submesh);

        public void SetTriangles(IList<int> triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, trianglesStart, trianglesLength, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        /// <summary>
        /// Indices are copied as given, with no check that they fall inside the vertex range or,
        /// for Triangles, that their count is a multiple of three; Unity refuses such index data
        /// with an error.
        /// </summary>
        public void SetIndices(IList<int> indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            var data = new int[indicesLength];
            for (var i = 0; i < indicesLength; i++) data[i] = indices[indicesStart + i] + baseVertex;
            _submeshes[submesh] = data;
            if (calculateBounds) RecalculateBounds();
        }

        // ---- derived data ----

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (var v in _vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            _bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            for (var s = 0; s < _submeshes.Count; s++)
            {
                var t = _submeshes[s];
                for (var i = 0; i + 2 < t.Length; i += 3)
                {
                    if (t[i] >= normals.Length || t[i + 1] >= normals.Length || t[i + 2] >= normals.Length) continue;
                    var a = _vertices[t[i]];
                    var n = Vector3.Cross(_vertices[t[i + 1]] - a, _vertices[t[i + 2]] - a);
                    normals[t[i]] += n;
                    normals[t[i + 1]] += n;
                    normals[t[i + 2]] += n;
                }
            }
            for (var i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            _normals = normals;
        }

        internal override Object CloneStandalone()
        {
            var copy = (Mesh)base.CloneStandalone();
            copy._uvs = (Vector4[][])_uvs.Clone();
            copy._submeshes = new List<int[]>(_submeshes);
            return copy;
        }
    }

    /// The engine's built-in primitive meshes, made once each.
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> _made = new();

        internal static Mesh Get(PrimitiveType type)
        {
            if (_made.TryGetValue(type, out var mesh)) return mesh;
            // Any type not matched here, Capsule included, gets the same lathed cylinder of radius
            // 0.5 from y = -1 to 1 with flat ends; Unity's Capsule primitive has rounded,
            // hemispherical ends.
            mesh = type switch
            {
                PrimitiveType.Quad => Quad(),
                PrimitiveType.Plane => Plane(),
                PrimitiveType.Cube => Cube(),
                PrimitiveType.Sphere => Lathe(Profile(16, a => new Vector2(0.5f * MathF.Sin(a * MathF.PI), -0.5f * MathF.Cos(a * MathF.PI)))),
                _ => Lathe(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) }),
            };
            mesh.name = type.ToString();
            mesh.RecalculateBounds();
            return _made[type] = mesh;
        }

        static Mesh Quad()
        {
            var m = new Mesh();
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            return m;
        }

        static Mesh Plane()
        {
            var m = new Mesh();
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (var z = 0; z <= 10; z++)
            for (var x = 0; x <= 10; x++)
            {
                v.Add(new Vector3(5f - x, 0f, 5f - z));
                uv.Add(new Vector2(x / 10f, z / 10f));
            }
            for (var z = 0; z < 10; z++)
            for (var x = 0; x < 10; x++)
            {
                var i = z * 11 + x;
                t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
            }
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return m;
        }

        static Mesh Cube()
        {
            var m = new Mesh();
            var v = new List<Vector3>();
            var t = new List<int>();
            var uv = new List<Vector2>();
            foreach (var n in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
            {
                var u = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                var r = Vector3.Cross(u, n);
                var b = v.Count;
                v.Add((n - r - u) * 0.5f); v.Add((n + r - u) * 0.5f); v.Add((n - r + u) * 0.5f); v.Add((n + r + u) * 0.5f);
                uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
                t.AddRange(new[] { b, b + 3, b + 1, b + 3, b, b + 2 });
            }
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return m;
        }

        static Vector2[] Profile(int steps, Func<float, Vector2> at)
        {
            var p = new Vector2[steps + 1];
            for (var i = 0; i <= steps; i++) p[i] = at(i / (float)steps);
            return p;
        }

        /// Revolves a (radius, height) profile about the y axis.
        static Mesh Lathe(Vector2[] profile)
        {
            const int sides = 24;
            var m = new Mesh();
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (var i = 0; i < profile.Length; i++)
            for (var s = 0; s <= sides; s++)
            {
                var a = s / (float)sides * MathF.PI * 2f;
                v.Add(new Vector3(profile[i].x * MathF.Cos(a), profile[i].y, profile[i].x * MathF.Sin(a)));
                uv.Add(new Vector2(s / (float)sides, i / (float)(profile.Length - 1)));
            }
            for (var i = 0; i < profile.Length - 1; i++)
            for (var s = 0; s < sides; s++)
            {
                var a = i * (sides + 1) + s;
                var b = a + sides + 1;
                t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return m;
        }
    }
}
