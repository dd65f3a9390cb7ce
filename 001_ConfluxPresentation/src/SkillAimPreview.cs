/*
 * Draws the player's aim footprints on the ground from a growing pool of mesh renderers that share
 * one material. Callers Clear first, which hides every renderer; each Show call then claims the
 * next pooled renderer in order, creating one only when the pool is used up. Each slot keeps the
 * centre, size, yaw and floor boxes its mesh was last built for, and rebuilds the mesh only when
 * one of them differs. The drawn shape is chosen per renderer through property block values, and
 * Dispose destroys every object the pool made.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation;

/// <summary>
/// Owns the GameObjects, meshes and material it creates; they live until Dispose.
/// </summary>
public sealed class SkillAimPreview : System.IDisposable
{
    /// <summary>Snow-white colour for aim footprints.</summary>
    public static readonly Color Colour = new(1f, 0.96f, 0.86f, 0.95f);
    /// <summary>Where the pointer-aimed skills can actually reach, under the aim footprints.</summary>
    public static readonly Color RangeColour = new(1f, 1f, 1f, 0.24f);
    /// <summary>
    /// Height added above the floor, used both by GroundPoint and by every mesh cell.
    /// </summary>
    public const float Lift = 0.025f;
    readonly List<MeshRenderer> _renderers = new();
    readonly List<Mesh> _meshes = new();
    readonly List<FootprintGeometry> _geometry = new();
    readonly List<Vector3> _vertices = new();
    readonly List<Vector2> _uv = new();
    readonly List<int> _triangles = new();
    readonly List<float> _xs = new(), _zs = new();
    readonly MaterialPropertyBlock _block = new();
    Material _material;
    /// <summary>
    /// Number of pooled renderers claimed since the last Clear, which is also the index of the next
    /// one to claim.
    /// </summary>
    int _used;

    /// <summary>
    /// Each read returns a fresh array copy, so changes to it do not reach the pool.
    /// </summary>
    public Renderer[] Renderers { get { Renderer[] values = _renderers.ToArray(); return values; } }
    /// <summary>How many times a footprint mesh was rebuilt.</summary>
    public int GeometryBuildCount { get; private set; }

    /// <summary>Where a simulation point sits for a preview: the floor height under it, lifted slightly.</summary>
    public static Vector3 GroundPoint(Vec2 point)
    {
        Vector3 position = SimSpace.ToWorld(point, 0f);
        // Only the height comes from the floor; x and z stay where SimSpace places them.
        position.y = FloorHeights.At(position) + Lift;
        return position;
    }

    /// <summary>Hides every renderer and starts reusing them from the first one.</summary>
    public void Clear()
    {
        foreach (MeshRenderer renderer in _renderers) if (renderer != null) renderer.enabled = false;
        // Renderers stay in the pool, so later Show calls reuse their meshes and cached geometry.
        _used = 0;
    }

    public void ShowCapsule(Vec2 start, Vec2 end, SimScalar radius, Color colour)
    {
        var capsule = new Capsule(start, end, radius);
        TelegraphView.Layout(in capsule, out Vec2 centre, out Vec2 size, out float yaw);
        // A zero corner selects the plain filled shape (_Part 0, _Shape 0).
        ShowFootprint(centre, size, yaw, SimScalar.Zero, colour);
    }

    public void ShowRange(Vec2 caster, SimScalar range)
    {
        // A capsule with equal ends is a circle of the given radius around the caster, drawn rim
        // only.
        var circle = new Capsule(caster, caster, range);
        TelegraphView.Layout(in circle, out Vec2 centre, out Vec2 size, out float yaw);
        ShowFootprint(centre, size, yaw, SimScalar.Zero, RangeColour, rimOnly: true);
    }

    public void ShowSweptLine(Vec2 start, Vec2 end, Vec2 lineHalf, SimScalar radius, Color colour)
    {
        // A still target is a plain line, not a capsule: the round caps of a radius-zero capsule
        // would draw the skill wider at its ends than the skill is.
        if (start == end) { ShowCapsule(start - lineHalf, start + lineHalf, radius, colour); return; }
        var motion = new Capsule(start, end, radius);
        TelegraphView.Layout(in motion, out Vec2 rawCentre, out Vec2 rawSize, out float yaw);
        // The width across the motion comes from the capsule layout, while the Y extent becomes
        // the line's full length plus the radius at each end; a half line of length 1.5 with
        // radius 0.5 gives 4.
        var size = new Vec2(rawSize.X, (lineHalf.Length + radius) * (SimScalar)2);
        // Passing the radius as corner selects the rounded shape and rim drawing.
        ShowFootprint(rawCentre, size, yaw, radius, colour);
    }

    // The cut footprint rebuilds whenever the pointer lands somewhere new, and reads the floor boxes it
    // was handed; with the pointer still it is one comparison and a reused renderer.
    void ShowFootprint(Vec2 centre, Vec2 size, float yaw, SimScalar corner, Color colour,
        bool rimOnly = false)
    {
        // The material is created once and shared by every pooled renderer; per-footprint values
        // go through the property block instead.
        if (_material == null)
        {
            _material = new Material(Shader.Find("Conflux/GroundFx")) { name = "Player aim", hideFlags = HideFlags.DontSave };
            _material.SetFloat("_Pulse", 0f);
            _material.SetFloat("_Fill", 0.07f);
            _material.SetFloat("_Ring", 0.055f);
            _material.SetFloat("_DstBlend", 10f);
        }
        // Grows the pool by one when every renderer is already claimed since the last Clear,
        // keeping the renderer, mesh and geometry lists index-aligned.
        if (_used == _renderers.Count)
        {
            var host = new GameObject("Player ground aim") { hideFlags = HideFlags.DontSave };
            var footprint = new Mesh { name = "Ground aim footprint", hideFlags = HideFlags.DontSave };
            var filter = host.AddComponent<MeshFilter>();
            filter.sharedMesh = footprint;
            var meshRenderer = host.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = _material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            _renderers.Add(meshRenderer);
            _meshes.Add(footprint);
            _geometry.Add(new FootprintGeometry());
        }
        FootprintGeometry cached = _geometry[_used];
        IReadOnlyList<FloorHeights.Box> floor = FloorHeights.ActiveBoxes;
        // Comparing the floor boxes too means a change in the active floor rebuilds the mesh even
        // when the pointer has not moved.
        if (!cached.Matches(centre, size, yaw, floor))
        {
            BuildFootprint(_meshes[_used], centre, size, yaw, floor);
            cached.Record(centre, size, yaw, floor);
            GeometryBuildCount++;
        }
        MeshRenderer renderer = _renderers[_used++];
        renderer.enabled = true;
        _block.SetColor("_Color", colour);
        // Rim drawing (_Part 2) is chosen for range rings and any rounded shape; _Shape 1 marks a
        // positive corner radius.
        _block.SetFloat("_Part", rimOnly || corner > SimScalar.Zero ? 2 : 0);
        _block.SetFloat("_Shape", corner > SimScalar.Zero ? 1 : 0);
        _block.SetFloat("_Corner", (float)corner);
        _block.SetVector("_Size", new Vector4((float)size.X, (float)size.Y, 0f, 0f));
        renderer.SetPropertyBlock(_block);
    }

    // The footprint's bounding rectangle is cut at every floor box edge inside it, so each cell
    // sits at a single floor height.
    void BuildFootprint(Mesh footprint, Vec2 centre, Vec2 size, float yaw, IReadOnlyList<FloorHeights.Box> floor)
    {
        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
        Vector3 origin = SimSpace.ToWorld(centre, 0f);
        Vector3 right = rotation * Vector3.right, forward = rotation * Vector3.forward;
        var sizeX = (float)size.X;
        var sizeY = (float)size.Y;
        // The half extents are the rotated rectangle's projection on world X and Z; at yaw 90,
        // right is (0,0,−1) and forward is (1,0,0), so halfWidth becomes sizeY/2 and halfDepth
        // sizeX/2.
        var halfWidth = (Mathf.Abs(right.x) * sizeX + Mathf.Abs(forward.x) * sizeY) * 0.5f;
        var halfDepth = (Mathf.Abs(right.z) * sizeX + Mathf.Abs(forward.z) * sizeY) * 0.5f;
        _xs.Clear(); _zs.Clear();
        var minX = origin.x - halfWidth;
        var maxX = origin.x + halfWidth;
        var minZ = origin.z - halfDepth;
        var maxZ = origin.z + halfDepth;
        _xs.Add(minX); _xs.Add(maxX); _zs.Add(minZ); _zs.Add(maxZ);
        for (var i = 0; i < floor.Count; i++)
        {
            FloorHeights.Box box = floor[i];
            // Boxes that only touch or miss the rectangle add no cuts; a box's Min.y and Max.y are
            // its world z bounds.
            if (box.Max.x <= minX || box.Min.x >= maxX || box.Max.y <= minZ || box.Min.y >= maxZ)
                continue;
            Cut(_xs, box.Min.x, minX, maxX); Cut(_xs, box.Max.x, minX, maxX);
            Cut(_zs, box.Min.y, minZ, maxZ); Cut(_zs, box.Max.y, minZ, maxZ);
        }
        // Sorting turns the cut values into ordered grid lines; with no overlapping box there are
        // two per axis and one cell, while a box wholly inside adds two per axis for nine cells.
        _xs.Sort();
        _zs.Sort();
        _vertices.Clear(); _uv.Clear(); _triangles.Clear();
        Quaternion inverse = Quaternion.Inverse(rotation);
        for (var zi = 0; zi < _zs.Count - 1; zi++)
        for (var xi = 0; xi < _xs.Count - 1; xi++)
        {
            var cellMinX = _xs[xi]; var cellMaxX = _xs[xi + 1]; var cellMinZ = _zs[zi]; var cellMaxZ = _zs[zi + 1];
            // Each cell samples the floor at its midpoint, so it takes the height of whatever box
            // covers it; cells share no vertices, so height steps stay sharp.
            var height = FloorHeights.At(new Vector3((cellMinX + cellMaxX) * 0.5f, 0f,
                (cellMinZ + cellMaxZ) * 0.5f)) + Lift;
            var first = _vertices.Count;
            Vertex(cellMinX, cellMinZ, height, origin, inverse, sizeX, sizeY);
            Vertex(cellMaxX, cellMinZ, height, origin, inverse, sizeX, sizeY);
            Vertex(cellMinX, cellMaxZ, height, origin, inverse, sizeX, sizeY);
            Vertex(cellMaxX, cellMaxZ, height, origin, inverse, sizeX, sizeY);
            // Both triangles are wound clockwise seen from above, so each quad faces up under
            // Unity's winding rule.
            _triangles.Add(first); _triangles.Add(first + 2); _triangles.Add(first + 1);
            _triangles.Add(first + 1); _triangles.Add(first + 2); _triangles.Add(first + 3);
        }
        footprint.Clear();
        footprint.SetVertices(_vertices);
        footprint.SetUVs(0, _uv);
        footprint.SetTriangles(_triangles, 0);
    }

    static void Cut(List<float> cuts, float value, float min, float max)
    {
        // Only interior values are added, since the rectangle's own edges are already in the list;
        // exact duplicates are dropped so no zero-width cells appear.
        if (value > min && value < max && !cuts.Contains(value)) cuts.Add(value);
    }

    void Vertex(float x, float z, float height, Vector3 origin, Quaternion inverse, float width, float depth)
    {
        var point = new Vector3(x, height, z);
        // UVs place the point in the footprint's own rotated frame, 0 to 1 across its size;
        // bounding-box corners outside the rotated rectangle get UVs outside that range.
        Vector3 local = inverse * (point - origin);
        _vertices.Add(point);
        _uv.Add(new Vector2(local.x / width + 0.5f, local.z / depth + 0.5f));
    }

    /// <summary>Destroys every renderer's GameObject, the footprint meshes and the shared material.</summary>
    public void Dispose()
    {
        foreach (MeshRenderer renderer in _renderers)
        {
            if (renderer != null) Destroy(renderer.gameObject);
        }
        foreach (Mesh footprint in _meshes) Destroy(footprint);
        if (_material != null) Destroy(_material);
        _renderers.Clear();
        _meshes.Clear();
        _geometry.Clear();
    }

    static void Destroy(Object value)
    {
        // Outside play mode Unity requires DestroyImmediate, since Object.Destroy is deferred to
        // the player loop.
        if (Application.isPlaying) Object.Destroy(value);
        else Object.DestroyImmediate(value);
    }

    /// <summary>The floor the footprint was cut against, kept by copy so a reused box buffer still
    /// compares as changed.</summary>
    sealed class FootprintGeometry
    {
        /// <summary>
        /// False until the first Record, so a new slot never matches and always builds once.
        /// </summary>
        bool _valid;
        Vec2 _centre, _size;
        float _yaw;
        readonly List<FloorHeights.Box> _floor = new();

        public bool Matches(Vec2 centre, Vec2 size, float yaw, IReadOnlyList<FloorHeights.Box> floor)
        {
            // Any difference in placement or box count fails fast, before boxes are compared one
            // by one.
            if (!_valid || centre != _centre || size != _size || yaw != _yaw || floor.Count != _floor.Count) return false;
            for (var i = 0; i < floor.Count; i++)
                if (floor[i].Min != _floor[i].Min || floor[i].Max != _floor[i].Max
                    || floor[i].Top != _floor[i].Top) return false;
            return true;
        }

        public void Record(Vec2 centre, Vec2 size, float yaw, IReadOnlyList<FloorHeights.Box> floor)
        {
            _valid = true; _centre = centre; _size = size; _yaw = yaw;
            _floor.Clear();
            // Boxes are copied into this list so later changes in the source list show up as a
            // difference.
            for (var i = 0; i < floor.Count; i++) _floor.Add(floor[i]);
        }
    }
}
