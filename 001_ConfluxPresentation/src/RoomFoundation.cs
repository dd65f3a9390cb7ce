/*
 * Builds one combined masonry mesh that hangs below a room's outline, with per-vertex colours
 * chosen by theme. Apply traces either a 64-segment circle, when the room shape has a bound, or
 * every wall run of the room grid. It then adds recess bays for the entry and each door.
 * ApplyCourtyard traces a centred rectangle instead. Face, Box and Quad append into four shared
 * lists that are cleared at the start of each build and written to the mesh at its end. The owner
 * creates the object, calls Apply or ApplyCourtyard, toggles it with SetVisible and calls Dispose.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One masonry shell per generated room, hung below its walls, door recesses
    /// or courtyard edge.
    /// </summary>
    internal sealed class RoomFoundation
    {
        private readonly GameObject _body;
        private readonly Mesh _mesh;
        private readonly Material _material;
        private readonly MeshRenderer _renderer;
        /// <summary>
        /// The theme is read by Face to pick how far ribs project.
        /// </summary>
        private Sim.RoomTheme _theme;
        /// <summary>
        /// Base vertex colour for stone; Face scales it brighter or darker per tier.
        /// </summary>
        private Color _stone;
        private Color _trim;
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Color> _colors = new List<Color>();
        /// <summary>
        /// All four lists grow together; each vertex has a normal and colour at the same index.
        /// </summary>
        private readonly List<int> _triangles = new List<int>();

        public RoomFoundation(Transform parent)
        {
            _body = new GameObject("Room foundations");
            _body.transform.SetParent(parent, false);
            // The mesh and material are marked DontSave so they are not written into a saved
            // scene.
            _mesh = new Mesh { name = "Room foundation shell", hideFlags = HideFlags.DontSave };
            _material = new Material(Resources.Load<Material>("RoomFoundation")) { name = "Room foundation masonry",
                hideFlags = HideFlags.DontSave };
            _body.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _body.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            // Shadows, probes and motion vectors are off; the shell is drawn with vertex colours
            // alone.
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }
        public bool Owns(Renderer renderer) => renderer == _renderer;

        /// <summary>
        /// Unity objects compare equal to null once destroyed, so this turns false if any part was
        /// destroyed elsewhere.
        /// </summary>
        public bool IsAlive => _body != null && _mesh != null && _material != null && _renderer != null;

        public void SetVisible(bool visible)
        {
            if (_renderer != null) _renderer.enabled = visible;
        }

        public void Apply(Sim.RoomLayout room)
        {
            _theme = room.Theme;
            switch (_theme)
            {
                case Sim.RoomTheme.Library: _stone = new Color(.43f, .39f, .3f); _trim = new Color(.44f, .32f, .13f); break;
                case Sim.RoomTheme.Sanctum: _stone = new Color(.22f, .18f, .2f); _trim = new Color(.34f, .25f, .12f); break;
                case Sim.RoomTheme.Forge: _stone = new Color(.23f, .25f, .28f); _trim = new Color(.3f, .2f, .13f); break;
                default: _stone = new Color(.31f, .38f, .42f); _trim = new Color(.37f, .45f, .49f); break;
            }
            // Sets _Metal to 1 for Forge rooms only.
            _material.SetFloat("_Metal", _theme == Sim.RoomTheme.Forge ? 1 : 0);
            // Every build starts from empty lists; Face only appends.
            _vertices.Clear(); _normals.Clear(); _colors.Clear(); _triangles.Clear();
            Sim.Circle? bound = room.Shape.Bound;
            if (bound != null)
            {
                Sim.Circle c = bound.Value;
                const int sides = 64;
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                    Vector3 centre = new Vector3((float)c.Centre.X, 0, (float)c.Centre.Y);
                    // Angles feed sin into x and cos into z, so angle 0 points along +z.
                    Vector3 p0 = centre + new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)) * (float)c.Radius;
                    Vector3 p1 = centre + new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1)) * (float)c.Radius;
                    // Each segment faces out from the centre along its midpoint.
                    Vector3 outward = ((p0 + p1) * .5f - centre).normalized;
                    // Every fourth of the 64 segments is ribbed, giving 16 ribbed segments around
                    // the circle.
                    Face(p0, p1, outward, i % 4 == 0);
                }
            }
            else
            {
                foreach (Sim.WallRun run in room.Grid.Runs)
                {
                    Vector3 origin; Vector3 along; Vector3 outward;
                    switch (run.Side)
                    {
                        // North runs take the top edge of their row and East runs the right edge
                        // of their column. South and West use the cell's own lower or left edge.
                        case Sim.WallSide.North: origin = new Vector3((float)room.Grid.X(run.Column), 0, (float)room.Grid.Y(run.Row + 1)); along = Vector3.right; outward = Vector3.forward; break;
                        case Sim.WallSide.South: origin = new Vector3((float)room.Grid.X(run.Column), 0, (float)room.Grid.Y(run.Row)); along = Vector3.right; outward = Vector3.back; break;
                        case Sim.WallSide.East: origin = new Vector3((float)room.Grid.X(run.Column + 1), 0, (float)room.Grid.Y(run.Row)); along = Vector3.forward; outward = Vector3.right; break;
                        default: origin = new Vector3((float)room.Grid.X(run.Column), 0, (float)room.Grid.Y(run.Row)); along = Vector3.forward; outward = Vector3.left; break;
                    }
                    // The face starts 0.75 before the run and ends past its length in cells times
                    // CellSize by a fixed SimScalar amount, so adjacent runs overlap at corners.
                    Face(origin - along * .75f, origin + along * (float)((Sim.SimScalar)run.Length * Sim.RoomGrid.CellSize + Sim.SimScalar.FromRaw(3221225472L)), outward, true);
                }
            }
            // Bays are added after the outline, for both circular and grid rooms.
            Bay(room.Entry);
            foreach (Sim.DoorSlot slot in room.Doors) Bay(slot);

            _mesh.Clear();
            // The mesh is cleared before new data is set, so a shorter vertex list never conflicts
            // with old triangle indices.
            _mesh.SetVertices(_vertices); _mesh.SetNormals(_normals); _mesh.SetColors(_colors); _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
        }

        public void ApplyCourtyard(Vector2 halfSize)
        {
            // The Library theme is used here, so courtyard ribs project the default 1.25.
            _theme = Sim.RoomTheme.Library;
            _stone = new Color(.15f, .17f, .2f); _trim = new Color(.25f, .19f, .08f);
            _material.SetFloat("_Metal", 0);
            _vertices.Clear(); _normals.Clear(); _colors.Clear(); _triangles.Clear();
            // The four edges are North, West, East and South of a rectangle centred on the local
            // origin.
            Face(new Vector3(-halfSize.x, 0, halfSize.y), new Vector3(halfSize.x, 0, halfSize.y), Vector3.forward, true);
            Face(new Vector3(-halfSize.x, 0, -halfSize.y), new Vector3(-halfSize.x, 0, halfSize.y), Vector3.left, true);
            Face(new Vector3(halfSize.x, 0, -halfSize.y), new Vector3(halfSize.x, 0, halfSize.y), Vector3.right, true);
            Face(new Vector3(-halfSize.x, 0, -halfSize.y), new Vector3(halfSize.x, 0, -halfSize.y), Vector3.back, true);
            _mesh.Clear();
            _mesh.SetVertices(_vertices); _mesh.SetNormals(_normals); _mesh.SetColors(_colors); _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
        }

        // Flush and bare openings have no recess socket.
        private void Bay(Sim.DoorSlot door)
        {
            if (door.Flush || door.Bare) return;
            Sim.Box b = door.RecessFootprint;
            Vector3 min = new Vector3((float)b.Min.X, 0, (float)b.Min.Y), max = new Vector3((float)b.Max.X, 0, (float)b.Max.Y);
            // Traces the recess box edge by edge, each facing away from the box, without ribs.
            Face(min, new Vector3(max.x, 0, min.z), Vector3.back, false);
            Face(new Vector3(min.x, 0, max.z), max, Vector3.forward, false);
            Face(min, new Vector3(min.x, 0, max.z), Vector3.left, false);
            Face(new Vector3(max.x, 0, min.z), max, Vector3.right, false);
        }

        private void Face(Vector3 start, Vector3 end, Vector3 outward, bool ribs)
        {
            // Zero-length spans give a zero along vector, which skews the rib boxes.
            Vector3 along = (end - start).normalized;
            float length = Vector3.Distance(start, end);
            const float inset = .8f;
            // Stone tiers sit 0.8 outside the wall line and hang from 0.18 to 1.2 below it.
            Vector3 stoneTop = start + outward * inset + Vector3.down * .18f;
            Vector3 endTop = end + outward * inset + Vector3.down * .18f;
            Vector3 stoneBottom = start + outward * inset + Vector3.down * 1.2f;
            Vector3 endBottom = end + outward * inset + Vector3.down * 1.2f;
            // Battered stone, a stepped skirt, then soot far below the pit threshold.
            Quad(stoneTop, endTop, endBottom, stoneBottom, _stone * 1.10f, outward);
            // The skirt steps back to 0.42 outside and reaches 2 below; the soot tier then drops
            // to 80 below.
            Quad(stoneBottom, endBottom, end + outward * .42f + Vector3.down * 2, start + outward * .42f + Vector3.down * 2, _stone, outward);
            Quad(start + outward * .42f + Vector3.down * 2, end + outward * .42f + Vector3.down * 2,
                end + outward * .42f + Vector3.down * 80, start + outward * .42f + Vector3.down * 80, _stone * .78f, outward);
            // A continuous stone sill connects those two faces.
            Quad(start + Vector3.down * .18f, end + Vector3.down * .18f, endTop, stoneTop, _stone, Vector3.up);
            if (!ribs) return;
            // One rib bay per 7 units, at least one. A 20-unit face gives 3 bays and ribs at 0,
            // 1/3, 2/3 and 1.
            int bays = Mathf.Max(1, Mathf.CeilToInt(length / 7));
            for (int i = 0; i <= bays; i++) // Endpoint ribs visually close archways and openings too.
            {
                Vector3 at = Vector3.Lerp(start, end, (float)i / bays) + outward * .85f;
                // Sanctum ribs project 0.85; all others project 1.25.
                float projection = _theme == Sim.RoomTheme.Sanctum ? .85f : 1.25f;
                // A rib, a wider tier and two trim bands.
                Box(at, along, outward, projection, 1.25f, -1.15f, -80, _stone);
                Box(at, along, outward, projection + .65f, 1.65f, -1.05f, -2.2f, _stone * 1.1f);
                Box(at, along, outward, projection + .22f, 1.4f, -4.4f, -4.8f, _trim);
                Box(at, along, outward, projection + .22f, 1.4f, -10.4f, -10.8f, _trim);
            }
        }

        private void Box(Vector3 at, Vector3 along, Vector3 outward, float width, float depth,
            float top, float bottom, Color color)
        {
            // The footprint is centred on at. Width runs along the face and depth runs outward,
            // between heights top and bottom.
            Vector3 v0 = at - along * (width * .5f) - outward * (depth * .5f), v1 = v0 + along * width,
                v2 = v1 + outward * depth, v3 = v0 + outward * depth, u = Vector3.up * top, d = Vector3.up * bottom;
            // Emits four sides and a top; the bottom is left open.
            Quad(v0 + u, v1 + u, v1 + d, v0 + d, color, -outward);
            Quad(v1 + u, v2 + u, v2 + d, v1 + d, color, along);
            Quad(v2 + u, v3 + u, v3 + d, v2 + d, color, outward);
            Quad(v3 + u, v0 + u, v0 + d, v3 + d, color, -along);
            Quad(v0 + u, v3 + u, v2 + u, v1 + u, color, Vector3.up);
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, Vector3 facing)
        {
            int index = _vertices.Count;
            // The normal comes from the first three corners. If it opposes the facing hint,
            // swapping b and d reverses the winding and the normal is flipped.
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            if (Vector3.Dot(normal, facing) < 0) { Vector3 swap = d; d = b; b = swap; normal = -normal; }
            _vertices.Add(a); _vertices.Add(b); _vertices.Add(c); _vertices.Add(d);
            // Vertices are not shared between quads, so each face keeps a flat normal.
            for (int i = 0; i < 4; i++) { _normals.Add(normal); _colors.Add(color); }
            _triangles.Add(index); _triangles.Add(index + 1); _triangles.Add(index + 2);
            _triangles.Add(index); _triangles.Add(index + 2); _triangles.Add(index + 3);
        }

        public void Dispose()
        {
            Release(_body);
            Release(_mesh);
            Release(_material);
        }

        private static void Release(Object value)
        {
            if (value == null) return;
            // Edit mode cannot use the deferred Destroy, so DestroyImmediate is used there.
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }
    }
}
