using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// One room hazard on the floor: its footprint, a disc or a capsule along its segment, that
    /// fills with the hazard's warning (see <see cref="HazardLook.Warning(float, int, int)"/>),
    /// holds while live, flashes when it strikes and fades at its end. Also the floor meshes
    /// and the molten material the lava surfaces share.
    /// </summary>
    public sealed class HazardView : MonoBehaviour
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int ProgressId = Shader.PropertyToID("_Progress");
        static readonly int FillId = Shader.PropertyToID("_Fill");
        static readonly int FlashId = Shader.PropertyToID("_Flash");

        /// <summary>The crust plates' tint over the lava crust material.</summary>
        public static readonly Color LavaPlates = new Color(1f, 0.9f, 0.84f, 1f);

        /// <summary>Metres of floor one repeat of the crack texture covers.</summary>
        const float CrackTileMetres = 4f;
        const float StrikeSeconds = 0.25f;
        const float FadeSeconds = 0.3f;
        /// <summary>The footprint's height over the floor, clear of the floor's own decals.</summary>
        const float Lift = 0.03f;
        const int DiscSegments = 32;

        static readonly Dictionary<Material, Material> Molten = new Dictionary<Material, Material>();
        static readonly Dictionary<float, Mesh> Crusts = new Dictionary<float, Mesh>();
        static readonly Dictionary<float, Mesh> MoltenPatches = new Dictionary<float, Mesh>();

        MeshFilter _filter;
        MeshRenderer _renderer;
        Mesh _mesh;
        MaterialPropertyBlock _block;
        GameLoop _loop;
        Color _colour;
        int _warnedTick, _liveTick, _endTick;
        float _lip;
        float _strikeAt = -1f, _fadeAt = -1f;

        public HazardKind Kind { get; private set; }
        public float Radius { get; private set; }

        /// <summary>Draws a hazard from its warning to its end. A segment end other than the
        /// centre lays the footprint out as a capsule along it.</summary>
        public void Show(EffectLibrary effects, GameLoop loop, int id, HazardKind kind, Vec2 at, float radius,
            int warnedTick, int liveTick, float lip = 0f, int endTick = 0, Vec2 segmentEnd = default)
        {
            gameObject.SetActive(true);
            Build();
            _loop = loop;
            Kind = kind;
            Radius = radius;
            _warnedTick = warnedTick;
            _liveTick = liveTick;
            _endTick = endTick;
            _lip = lip;
            _strikeAt = _fadeAt = -1f;
            _colour = ColourOf(kind);
            _renderer.sharedMaterial = kind == HazardKind.Lava && effects != null
                ? MoltenMaterial(effects.LavaCrust)
                : effects != null && effects.Telegraph != null && effects.Telegraph.FootprintRenderer != null
                    ? effects.Telegraph.FootprintRenderer.sharedMaterial : null;
            SetStrikeFootprint(at, segmentEnd);
            Draw();
        }

        /// <summary>Lays the footprint over <paramref name="at"/>, or over the capsule from it to
        /// <paramref name="segmentEnd"/>.</summary>
        public void SetStrikeFootprint(Vec2 at, Vec2 segmentEnd)
        {
            Build();
            float radius = Mathf.Max(0.05f, Radius);
            bool segment = segmentEnd != default && segmentEnd != at;
            float length = segment ? (float)Vec2.Distance(at, segmentEnd) : 0f;
            float yaw = segment ? EffectView.FootprintYaw(segmentEnd - at) : 0f;
            transform.SetPositionAndRotation(SimSpace.ToWorld(at, 0f) + Vector3.up * (_lip + Lift),
                Quaternion.Euler(0f, yaw, 0f));
            if (_mesh != null) Release(_mesh);
            _mesh = segment ? CapsuleFloor("Hazard capsule", radius, length, (float)RoomGrid.CellSize) : Disc(radius);
            _filter.sharedMesh = _mesh;
        }

        /// <summary>The hazard landed: a flash of the full footprint, then it is gone.</summary>
        public void Strike()
        {
            if (_loop == null) return;
            _strikeAt = Time.time;
        }

        /// <summary>The hazard ended on its own: the footprint fades out, then it is gone.</summary>
        public void Fade()
        {
            if (_loop == null) return;
            if (_fadeAt < 0f) _fadeAt = Time.time;
        }

        /// <summary>Hides the view at once and hands it back to its pool.</summary>
        public void End()
        {
            _loop = null;
            gameObject.SetActive(false);
        }

        void LateUpdate()
        {
            if (_loop == null) return;
            Draw();
        }

        void OnDestroy()
        {
            if (_mesh != null) Release(_mesh);
        }

        void Draw()
        {
            float tick = _loop.WarningTick;
            float warning = HazardLook.Warning(tick, _warnedTick, _liveTick);
            float alpha = warning < 1f ? Mathf.Lerp(0.35f, 0.8f, warning) : 0.8f;
            if (_endTick > 0) alpha *= HazardLook.PatchFade(tick, _endTick);
            float flash = 0f;
            if (_strikeAt >= 0f)
            {
                float since = Time.time - _strikeAt;
                if (since >= StrikeSeconds) { End(); return; }
                flash = 1f - since / StrikeSeconds;
                alpha = Mathf.Max(alpha, flash);
            }
            if (_fadeAt >= 0f)
            {
                float since = Time.time - _fadeAt;
                if (since >= FadeSeconds) { End(); return; }
                alpha *= 1f - since / FadeSeconds;
            }
            _renderer.enabled = alpha > 0.002f;
            _renderer.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(_colour.r, _colour.g, _colour.b, _colour.a * alpha));
            _block.SetFloat(ProgressId, warning);
            _block.SetFloat(FillId, warning);
            _block.SetFloat(FlashId, flash);
            _renderer.SetPropertyBlock(_block);
        }

        void Build()
        {
            if (_renderer != null) return;
            _block = new MaterialPropertyBlock();
            _filter = gameObject.AddComponent<MeshFilter>();
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
        }

        /// <summary>A kind's ramp colour: lava's own, the frost rim, the storm mark, an enemy
        /// blast's red, a patch's, or the lava ember for the rest.</summary>
        static Color ColourOf(HazardKind kind)
        {
            switch (kind)
            {
                case HazardKind.Lava:
                    return HazardLook.Lava;
                case HazardKind.Strike:
                    return HazardLook.StrikeMark;
                case HazardKind.DeathBlast:
                case HazardKind.OrbitalDrop:
                case HazardKind.RiftEruption:
                    return HazardLook.EnemyBlast;
                case HazardKind.EliteFrostPatch:
                case HazardKind.EliteFrostTrail:
                    return HazardLook.FrostRim;
                case HazardKind.EliteStormTrail:
                    return HazardLook.StrikeMark;
                default:
                    return HazardLook.Patch(kind);
            }
        }

        static void Release(Object asset)
        {
            if (Application.isPlaying) Destroy(asset);
            else DestroyImmediate(asset);
        }

        /// <summary>The lava's molten body over a crust material: one run-time copy per source,
        /// drawn first of the lava layers. Null for a null source.</summary>
        public static Material MoltenMaterial(Material crust)
        {
            if (crust == null) return null;
            if (Molten.TryGetValue(crust, out Material molten) && molten != null) return molten;
            molten = new Material(crust)
            {
                name = "LavaMolten (run time)",
                hideFlags = HideFlags.DontSave,
            };
            // Under the crust (queue 2987) and the glow (2988), so both draw over the molten body.
            molten.renderQueue = 2986;
            molten.SetColor("_Char", GrateView.IdleMolten);
            molten.SetColor("_Color", Color.white);
            Molten[crust] = molten;
            return molten;
        }

        /// <summary>A square floor patch <paramref name="half"/> each way of its centre, a grid of
        /// eight by eight cells with one UV square over it. Shared: callers that change it copy it.</summary>
        public static Mesh CrustPatch(float half)
        {
            if (Crusts.TryGetValue(half, out Mesh mesh) && mesh != null) return mesh;
            const int cells = 8;
            var vertices = new Vector3[(cells + 1) * (cells + 1)];
            var uv = new Vector2[vertices.Length];
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                {
                    float u = x / (float)cells, v = z / (float)cells;
                    vertices[z * (cells + 1) + x] = new Vector3((u * 2f - 1f) * half, 0f, (v * 2f - 1f) * half);
                    uv[z * (cells + 1) + x] = new Vector2(u, v);
                }
            var triangles = new List<int>(cells * cells * 6);
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int a = z * (cells + 1) + x, b = a + 1, c = a + cells + 1, d = c + 1;
                    Up(triangles, vertices, a, c, d);
                    Up(triangles, vertices, a, d, b);
                }
            mesh = Finish(new Mesh { name = "CrustPatch", hideFlags = HideFlags.DontSave }, vertices, uv, triangles);
            Crusts[half] = mesh;
            return mesh;
        }

        /// <summary>The grate tray's molten bed: the bevelled square of <paramref name="half"/>,
        /// fanned from its centre. Shared.</summary>
        public static Mesh MoltenPatch(float half)
        {
            if (MoltenPatches.TryGetValue(half, out Mesh mesh) && mesh != null) return mesh;
            Vector2[] outline = DangerLook.BevelOutline(half, DangerLook.GrateBevel);
            var vertices = new Vector3[outline.Length + 1];
            var uv = new Vector2[vertices.Length];
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < outline.Length; i++)
            {
                vertices[i + 1] = new Vector3(outline[i].x, 0f, outline[i].y);
                uv[i + 1] = new Vector2(outline[i].x / (2f * half) + 0.5f, outline[i].y / (2f * half) + 0.5f);
            }
            var triangles = new List<int>(outline.Length * 3);
            for (int i = 0; i < outline.Length; i++)
                Up(triangles, vertices, 0, i + 1, (i + 1) % outline.Length + 1);
            mesh = Finish(new Mesh { name = "MoltenPatch", hideFlags = HideFlags.DontSave }, vertices, uv, triangles);
            MoltenPatches[half] = mesh;
            return mesh;
        }

        /// <summary>Maps the crack texture over a patch of <paramref name="half"/> metres each way:
        /// its UVs take a window of the texture, offset by <paramref name="seed"/>, so one seed
        /// always shows the same cracks. Returns the window's span in texture repeats.</summary>
        public static float CrackWindow(Mesh mesh, float half, uint seed)
        {
            float window = Mathf.Max(0.25f, 2f * half / CrackTileMetres);
            // Two halves of the seed give the window's corner in the texture.
            var offset = new Vector2((seed & 0xffff) / 65536f, (seed >> 16) / 65536f);
            Vector3[] vertices = mesh.vertices;
            var uv = new Vector2[vertices.Length];
            float span = Mathf.Max(0.001f, 2f * half);
            for (int i = 0; i < vertices.Length; i++)
                uv[i] = offset + new Vector2(vertices[i].x / span + 0.5f, vertices[i].z / span + 0.5f) * window;
            mesh.uv = uv;
            return window;
        }

        /// <summary>A flat capsule on the floor, <b>freshly built</b>: its spine runs along +X from
        /// 0 to <paramref name="length"/>, its caps round off <paramref name="radius"/> past either
        /// end, and its cells are at most <paramref name="cellSize"/> across.</summary>
        public static Mesh CapsuleFloor(string name, float radius, float length, float cellSize)
        {
            radius = Mathf.Max(0.01f, radius);
            length = Mathf.Max(0f, length);
            float step = Mathf.Max(0.05f, cellSize);
            int across = Mathf.Max(1, Mathf.CeilToInt(2f * radius / step));
            int capSteps = Mathf.Max(4, Mathf.CeilToInt(radius * Mathf.PI * 0.5f / step));
            int spineSteps = Mathf.Max(1, Mathf.CeilToInt(length / step));
            // Columns across the capsule, tip to tip; each column runs from -width to +width in z.
            var columns = new List<Vector2>();
            for (int k = 1; k <= capSteps; k++)
            {
                float angle = Mathf.PI - k * Mathf.PI * 0.5f / capSteps;
                columns.Add(new Vector2(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle)));
            }
            for (int k = 1; k <= spineSteps; k++) columns.Add(new Vector2(length * k / spineSteps, radius));
            for (int k = 1; k < capSteps; k++)
            {
                float angle = Mathf.PI * 0.5f - k * Mathf.PI * 0.5f / capSteps;
                columns.Add(new Vector2(length + radius * Mathf.Cos(angle), radius * Mathf.Sin(angle)));
            }
            var vertices = new List<Vector3> { new Vector3(-radius, 0f, 0f) };
            foreach (Vector2 column in columns)
                for (int j = 0; j <= across; j++)
                    vertices.Add(new Vector3(column.x, 0f, (j * 2f / across - 1f) * column.y));
            vertices.Add(new Vector3(length + radius, 0f, 0f));
            Vector3[] points = vertices.ToArray();
            var triangles = new List<int>();
            int last = points.Length - 1, row = across + 1;
            for (int j = 0; j < across; j++)
            {
                Up(triangles, points, 0, 1 + j, 2 + j);
                Up(triangles, points, last, last - row + j, last - row + j + 1);
            }
            for (int c = 0; c + 1 < columns.Count; c++)
                for (int j = 0; j < across; j++)
                {
                    int a = 1 + c * row + j, b = a + 1, d = a + row, e = d + 1;
                    Up(triangles, points, a, d, e);
                    Up(triangles, points, a, e, b);
                }
            var uv = new Vector2[points.Length];
            float total = length + 2f * radius;
            for (int i = 0; i < points.Length; i++)
                uv[i] = new Vector2((points[i].x + radius) / total, points[i].z / (2f * radius) + 0.5f);
            return Finish(new Mesh { name = name }, points, uv, triangles);
        }

        /// <summary>A frost trail's UVs on a capsule floor: one texture repeat per diameter
        /// along the trail, one across it.</summary>
        public static void FitFrostTrailUv(Mesh mesh, float radius, float length)
        {
            float diameter = Mathf.Max(0.02f, 2f * radius);
            Vector3[] vertices = mesh.vertices;
            var uv = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
                uv[i] = new Vector2((vertices[i].x + radius) / diameter, vertices[i].z / diameter + 0.5f);
            mesh.uv = uv;
        }

        static Mesh Disc(float radius)
        {
            var vertices = new Vector3[DiscSegments + 1];
            var uv = new Vector2[vertices.Length];
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < DiscSegments; i++)
            {
                float angle = i * 2f * Mathf.PI / DiscSegments;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                uv[i + 1] = new Vector2(Mathf.Cos(angle) * 0.5f + 0.5f, Mathf.Sin(angle) * 0.5f + 0.5f);
            }
            var triangles = new List<int>(DiscSegments * 3);
            for (int i = 0; i < DiscSegments; i++)
                Up(triangles, vertices, 0, i + 1, (i + 1) % DiscSegments + 1);
            return Finish(new Mesh { name = "Hazard disc", hideFlags = HideFlags.DontSave }, vertices, uv, triangles);
        }

        /// <summary>Adds a triangle wound to face up off the floor.</summary>
        static void Up(List<int> triangles, IReadOnlyList<Vector3> vertices, int a, int b, int c)
        {
            Vector3 ab = vertices[b] - vertices[a], ac = vertices[c] - vertices[a];
            bool up = ab.z * ac.x - ab.x * ac.z >= 0f;
            triangles.Add(a);
            triangles.Add(up ? b : c);
            triangles.Add(up ? c : b);
        }

        static Mesh Finish(Mesh mesh, Vector3[] vertices, Vector2[] uv, List<int> triangles)
        {
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
