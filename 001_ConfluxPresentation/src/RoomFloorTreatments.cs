/*
 * Fits up to two thin floor panels beside pairs of wall anchors in a room and gives each its own
 * material copy and point light. Apply is the single entry point: Ensure creates the child object,
 * mesh, materials and lights once, and Clear resets the panel lists. A scan over anchor pairs then
 * keeps pairs that face the same way and span a fitting width, checking each footprint with
 * ClearFootprint against the room grid, the entry and the doors. Accepted panels are appended as
 * four vertices each, and the mesh is rebuilt with one submesh per panel. The OnEnable and
 * OnDisable handlers keep renderer and lights in step with Count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Up to two flush floor panels fitted between paired wall anchors of a room.
    /// Each panel is a thin UV-mapped quad with its own material and a small point light.
    /// Rooms with a service or of the fusion chamber archetype get none.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class RoomFloorTreatments : MonoBehaviour
    {
        /// <summary>
        /// Slot i of the material and light arrays belongs to the i-th accepted panel; Ensure fills
        /// both slots.
        /// </summary>
        private readonly Material[] _materials = new Material[2];
        private readonly Light[] _lights = new Light[2];
        private readonly List<Vector3> _vertices = new List<Vector3>(8);
        private readonly List<Vector2> _uv = new List<Vector2>(8);
        /// <summary>
        /// One centre per accepted panel, so its length doubles as the panel count and gates the
        /// two-panel limit.
        /// </summary>
        private readonly List<Vector2> _centres = new List<Vector2>(2);
        private Mesh _mesh;
        private GameObject _node;
        private MeshRenderer _renderer;
        public Vector2 Focus => _centres.Count == 0 ? Vector2.zero : _centres[0];
        public int Count => _centres.Count;
        /// <summary>
        /// Yaw in degrees of the first panel, which Apply sets from the panel's outward vector.
        /// </summary>
        public float FocusYaw { get; private set; }

        public void Apply(Sim.RoomLayout room, IReadOnlyList<Vector4> anchors)
        {
            // Ensure must run before Clear so the renderer and lights exist when the panel lists
            // are reset.
            Ensure();
            Clear();
            // These rooms return after Clear, leaving renderer and lights disabled and the mesh
            // unchanged.
            if (room.HasService || room.Archetype == Sim.RoomArchetype.Round) return;
            Vector4 continuity = SanctumComposition.FloorFrame(room);
            int slot = RoomComposition.InteriorSlot(room);
            Vector2 motifDirection = slot >= 0
                ? new Vector2((float)room.Dressing[slot].Direction.X, (float)room.Dressing[slot].Direction.Y)
                : Vector2.up;
            // A missing or near-zero dressing direction falls back to Vector2.up so Normalize
            // never works on a zero vector.
            if (motifDirection.sqrMagnitude < .5f) motifDirection = Vector2.up;
            motifDirection.Normalize();
            // Motif origin and axis go to world space, so panels in different rooms share one
            // pattern frame in the shader.
            Vector3 motifOrigin = transform.TransformPoint(new Vector3(continuity.x, 0, continuity.y));
            Vector3 motifAxis = transform.TransformDirection(new Vector3(motifDirection.x, 0, motifDirection.y));
            for (int entry = 0; entry < anchors.Count && Count < 2; entry++)
            {
                // Each anchor packs a position in x,y and an outward wall normal in z,w.
                Vector4 a = anchors[entry];
                Vector2 outward = new Vector2(a.z, a.w);
                Vector2 origin = new Vector2(a.x, a.y);
                // Pairs the anchor with at most the next three, trying the farthest first, so the
                // widest fitting span wins.
                for (int entrance = Mathf.Min(entry + 3, anchors.Count - 1); entrance > entry; entrance--)
                {
                    Vector4 b = anchors[entrance];
                    Vector2 across = new Vector2(b.x, b.y) - origin;
                    float length = across.magnitude;
                    // A pair qualifies only with matching normals, a span lying along the wall
                    // (perpendicular to outward) and a width from 5.5 to 9. Anchors (0,0) and
                    // (7,0) with outward (0,1) give dot 0 and length 7, so they pass.
                    if ((outward - new Vector2(b.z, b.w)).sqrMagnitude > .001f ||
                        Mathf.Abs(Vector2.Dot(across, outward)) > .01f ||
                        length < 5.5f || length > 9f)
                        continue;
                    Vector2 along = across / length;
                    float depth = room.Theme == Sim.RoomTheme.Catacomb ? 3.6f : 2.25f;
                    // The panel starts 0.08 off the wall face so it does not overlap the wall.
                    Vector2 start = origin + outward * .08f;
                    Vector2 centre = start + across * .5f + outward * depth * .5f;
                    bool distinct = true;
                    // A centre within 10 units of an earlier panel's centre (squared distance
                    // under 100) is rejected.
                    foreach (Vector2 prior in _centres) if ((prior - centre).sqrMagnitude < 100f) distinct = false;
                    if (!distinct || !ClearFootprint(room, start, along, outward, length, depth)) continue;
                    // Reading Count before appending keeps the material, light and submesh indices
                    // equal for this panel.
                    int i = Count;
                    Material m = _materials[i];
                    m.SetFloat("_Theme", (int)room.Theme);
                    m.SetVector("_Size", new Vector4(length, depth, 0, 0));
                    m.SetVector("_Motif", new Vector4(motifOrigin.x, motifOrigin.z, motifAxis.x, motifAxis.z));
                    // UVs run in world units from (0,0) to (length,depth), matching the _Size sent
                    // to the shader.
                    Add(start, Vector2.zero);
                    Add(start + outward * depth, new Vector2(0, depth));
                    Add(start + outward * depth + across, new Vector2(length, depth));
                    Add(start + across, new Vector2(length, 0));
                    _centres.Add(centre);
                    // Faces along -outward, back toward the anchored wall. Outward (0,1) gives
                    // atan2(0,-1), which is 180 degrees.
                    if (i == 0) FocusYaw = Mathf.Atan2(-outward.x, -outward.y) * Mathf.Rad2Deg;
                    Color lightColour = room.Theme == Sim.RoomTheme.Forge ? new Color(1, .34f, .06f)
                        : (room.Theme == Sim.RoomTheme.Library ? new Color(1, .8f, .38f)
                        : (room.Theme == Sim.RoomTheme.Sanctum ? new Color(.5f, .36f, .95f) : new Color(.18f, .62f, 1)));
                    Light l = _lights[i];
                    // Library lights sit a fixed 0.55 along the wall; Sanctum lights sit at 35% of
                    // the span and the rest at 27%.
                    float side = room.Theme == Sim.RoomTheme.Library ? .55f : room.Theme == Sim.RoomTheme.Sanctum ? length * .35f : length * .27f;
                    float into = room.Theme == Sim.RoomTheme.Catacomb ? .25f : room.Theme == Sim.RoomTheme.Library ? 1.55f : 1.25f;
                    Vector2 light = start + along * side + outward * into;
                    l.transform.localPosition = new Vector3(light.x, .75f, light.y);
                    l.color = lightColour;
                    l.intensity = room.Theme == Sim.RoomTheme.Catacomb ? .2f : room.Theme == Sim.RoomTheme.Forge ? 1.1f : .7f;
                    l.range = 4.5f;
                    // A disabled component leaves the light off here; OnEnable turns it back on
                    // later.
                    l.enabled = isActiveAndEnabled;
                    // Only one panel per starting anchor; the outer loop moves to the next anchor.
                    break;
                }
            }
            // The mesh is cleared even when no panel was placed, so no stale geometry is left
            // behind.
            _mesh.Clear();
            if (Count == 0) return;
            _mesh.SetVertices(_vertices); _mesh.SetUVs(0, _uv); _mesh.subMeshCount = Count;
            for (int submesh = 0; submesh < Count; submesh++)
            {
                int i = submesh * 4;
                // The corner order depends on which side of outward the span lies. The
                // cross-product sign picks the winding so every panel's triangles wind the same
                // way.
                bool outwardFacing = Vector3.Cross(_vertices[i + 1] - _vertices[i], _vertices[i + 2] - _vertices[i]).y > 0;
                _mesh.SetTriangles(outwardFacing
                    ? new[] { i, i + 1, i + 2, i, i + 2, i + 3 }
                    : new[] { i, i + 2, i + 1, i, i + 3, i + 2 }, submesh);
            }
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            // With one panel, only one material is assigned so the material count matches the
            // submesh count.
            _renderer.sharedMaterials = Count == 1 ? new[] { _materials[0] } : _materials;
            _renderer.enabled = isActiveAndEnabled;
        }

        public static bool ClearFootprint(Sim.RoomLayout room, Vector2 origin, Vector2 along, Vector2 into, float length, float depth)
        {
            // Samples on a 0.2-unit lattice that includes both edges. A 7 by 2.25 panel gives 35
            // by 12 steps, so 36 times 13 = 468 points are checked.
            int lengthSteps = Mathf.CeilToInt(length / .2f), depthSteps = Mathf.CeilToInt(depth / .2f);
            for (int n = 0; n <= lengthSteps; n++) for (int m = 0; m <= depthSteps; m++)
            {
                Vector2 p = origin + along * (length * n / lengthSteps) + into * (depth * m / depthSteps);
                // Shifts the point by the grid's column and row counts before dividing by cell
                // size to get grid indices.
                int c = Mathf.FloorToInt((p.x + room.Grid.Columns) / (float)Sim.RoomGrid.CellSize);
                int r = Mathf.FloorToInt((p.y + room.Grid.Rows) / (float)Sim.RoomGrid.CellSize);
                if (!room.Grid.IsOpen(c, r) || Near(p, room.Entry.Position)) return false;
                foreach (Sim.DoorSlot slot in room.Doors) if (Near(p, slot.Position)) return false;
            }
            return true;
        }

        /// <summary>
        /// Near means closer than 4 units, which is the square root of 16.
        /// </summary>
        private static bool Near(Vector2 p, Sim.Vec2 q) => (p - new Vector2((float)q.X, (float)q.Y)).sqrMagnitude < 16;

        /// <summary>
        /// Vertices sit 0.012 above the floor plane.
        /// </summary>
        private void Add(Vector2 p, Vector2 uv) { _vertices.Add(new Vector3(p.x, .012f, p.y)); _uv.Add(uv); }

        /// <summary>
        /// Clears only the lists and visibility; the mesh itself is rebuilt later by Apply.
        /// </summary>
        public void Clear()
        {
            _vertices.Clear(); _uv.Clear(); _centres.Clear();
            if (_renderer != null) _renderer.enabled = false;
            foreach (Light l in _lights) if (l != null) l.enabled = false;
        }

        private void Ensure()
        {
            // An existing renderer means the whole set of objects was already built.
            if (_renderer != null) return;
            _node = new GameObject("Floor treatments") { hideFlags = HideFlags.DontSave };
            _node.transform.SetParent(transform, false);
            _mesh = new Mesh { name = "Flush floor construction", hideFlags = HideFlags.HideAndDontSave };
            _mesh.MarkDynamic();
            _node.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _node.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < 2; i++)
            {
                // Each panel gets its own copy of the loaded material, so per-panel properties do
                // not change the shared asset.
                _materials[i] = new Material(Resources.Load<Material>("FloorTreatments")) { name = "Fitted floor " + i, hideFlags = HideFlags.HideAndDontSave };
                var child = new GameObject("Contained floor light " + i);
                child.transform.SetParent(_node.transform, false);
                _lights[i] = child.AddComponent<Light>();
                _lights[i].type = LightType.Point;
                _lights[i].shadows = LightShadows.None;
                _lights[i].enabled = false;
            }
        }

        private void OnDisable()
        {
            if (_renderer != null) _renderer.enabled = false;
            foreach (Light l in _lights) if (l != null) l.enabled = false;
        }

        private void OnEnable()
        {
            if (_renderer != null) _renderer.enabled = Count > 0;
            // Re-enables only the lights of panels that exist.
            for (int i = 0; i < 2; i++) if (_lights[i] != null) _lights[i].enabled = i < Count;
        }

        private void OnDestroy()
        {
            // Destroying the node also removes its light children.
            Dispose(_node);
            foreach (Material m in _materials) Dispose(m);
            Dispose(_mesh);
        }

        private static void Dispose(UnityEngine.Object obj)
        {
            if (obj == null) return;
            // Edit mode cannot use the deferred Destroy, so DestroyImmediate is used there.
            if (Application.isPlaying) Destroy(obj); else DestroyImmediate(obj);
        }
    }
}
