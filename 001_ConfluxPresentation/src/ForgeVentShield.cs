/*
 * Draws a partial dome shield around a sim-space point that rises or sinks over 0.2 seconds and
 * flares briefly when struck. Step moves a shared rise value toward 1 or 0 each frame, builds the
 * shell and its edge band on the first frame it is visible, then places, squashes and tints both
 * through one property block. The two meshes come from a single spherical-grid routine. The dome
 * is open on the side opposite the facing direction. Destroy releases the generated meshes.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    public sealed class ForgeVentShield
    {
        /// <summary>
        /// Half the covered azimuth span; the gap of ForgeStaggerArcDegrees is centred on 180°,
        /// directly behind facing. For example, a 60° arc gives 150, so the shell spans -150° to
        /// 150°.
        /// </summary>
        public static float HalfArc => 180f - (float)Tuning.ForgeStaggerArcDegrees * 0.5f;

        private readonly Transform _parent;
        private Transform _shell;
        private MeshRenderer _shellRenderer;
        private MeshRenderer _edgeRenderer;
        private MaterialPropertyBlock _block;
        private Mesh _shellMesh;
        private Mesh _edgeMesh;
        /// <summary>
        /// Ranges from 0 to 1; at 0 the shell is hidden and hits are ignored.
        /// </summary>
        private float _rise;
        /// <summary>
        /// Negative infinity keeps the pulse at 0 until the first hit.
        /// </summary>
        private float _flashAt = float.NegativeInfinity;

        const int Rings = 12;
        const int ArcSegments = 48;
        const int EdgeRings = 12;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int BaseId = Shader.PropertyToID("_Base");
        private static readonly int SpecId = Shader.PropertyToID("_Spec");
        private static readonly int CapId = Shader.PropertyToID("_Cap");
        private static readonly int FresnelId = Shader.PropertyToID("_FresnelPower");

        public ForgeVentShield(Transform parent)
        {
            _parent = parent;
        }

        public void Struck()
        {
            if (_rise > 0f)
                _flashAt = Time.time;
        }

        public void Step(bool up, Vec2 centre, Vec2 facing, float dt)
        {
            // A step of dt/0.2 makes a full rise or fall take 0.2 seconds.
            _rise = Mathf.MoveTowards(_rise, up ? 1f : 0f, dt / .2f);
            if (_rise <= 0f)
            {
                if (_shell != null)
                    _shell.gameObject.SetActive(false);
                return;
            }

            // Build returns early once the shell exists; without a parent or material it builds
            // nothing, so Step retries on later frames.
            Build();
            if (_shell == null)
                return;

            _shell.gameObject.SetActive(true);
            float y = Mathf.SmoothStep(0f, 1f, _rise);
            float radius = 13f;
            _shell.position = SimSpace.ToWorld(centre, .04f);
            _shell.rotation = Quaternion.LookRotation(SimSpace.ToWorld(facing, 0f), Vector3.up);
            // OnDome produces radius 0.5, so a scale of 13 gives a world radius of 6.5. The height
            // scale is floored at 0.01 so it never reaches zero.
            _shell.localScale = new Vector3(radius, radius * Mathf.Max(y, .01f), radius);

            // Pulse is 1 at the hit and falls linearly to 0 after 0.18 s; halfway through it is
            // 0.5, giving a gain of 2.5.
            float pulse = Mathf.Clamp01(1f - (Time.time - _flashAt) / .18f);
            float gain = 1f + 3f * pulse;

            Color ember = ForgeLook.ShieldEmber;
            Apply(_shellRenderer, new Color(ember.r * gain, ember.g * gain, ember.b * gain, ember.a * y), .20f + .45f * pulse, .9f * (1f + pulse), .25f + .30f * pulse);

            Color edge = ForgeLook.ShieldEdge;
            Apply(_edgeRenderer, new Color(edge.r * gain, edge.g * gain, edge.b * gain, edge.a * y), 1f, 0f, 0f);
        }

        private void Apply(MeshRenderer renderer, Color color, float baseOpacity, float spec, float cap)
        {
            // The one block is shared by both renderers, so every property is rewritten on each
            // call.
            renderer.GetPropertyBlock(_block);
            _block.SetColor(ColorId, color);
            _block.SetFloat(FlashId, 0f);
            _block.SetFloat(BaseId, baseOpacity);
            _block.SetFloat(FresnelId, 2.4f);
            _block.SetFloat(SpecId, spec);
            _block.SetFloat(CapId, cap);
            renderer.SetPropertyBlock(_block);
        }

        private void Build()
        {
            if (_shell != null || _parent == null)
                return;
            var material = Resources.Load<Material>("WardenNovaDome");
            if (material == null)
                return;

            _shellMesh = ShellMesh(HalfArc);
            _edgeMesh = EdgeMesh(HalfArc);
            _shellRenderer = Part("ForgeVentShield", _shellMesh, material, _parent);
            _shell = _shellRenderer.transform;
            // Parenting the edge to the shell lets it inherit the shell's position, rotation and
            // squash.
            _edgeRenderer = Part("ForgeVentShieldEdge", _edgeMesh, material, _shell);
            _block = new MaterialPropertyBlock();
        }

        private static MeshRenderer Part(string name, Mesh mesh, Material material, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        public void Destroy()
        {
            if (_shellMesh != null) Object.Destroy(_shellMesh);
            if (_edgeMesh != null) Object.Destroy(_edgeMesh);
        }

        /// <summary>
        /// Azimuth 0° points along +z and 90° along +x; elevation 90° is the top.
        /// </summary>
        private static Vector3 OnDome(float azimuth, float elevation)
        {
            float az = azimuth * Mathf.Deg2Rad;
            float el = elevation * Mathf.Deg2Rad;
            return new Vector3(
                Mathf.Sin(az) * Mathf.Cos(el),
                Mathf.Sin(el),
                Mathf.Cos(az) * Mathf.Cos(el)) * .5f;
        }

        public static Mesh ShellMesh(float halfArc)
        {
            var corners = new System.Collections.Generic.List<Vector3>();
            var faces = new System.Collections.Generic.List<int>();
            Patch(corners, faces, -halfArc, halfArc, 0f, 90f, ArcSegments, Rings);
            return Finish("ForgeVentShell", corners, faces);
        }

        public static Mesh EdgeMesh(float halfArc)
        {
            var corners = new System.Collections.Generic.List<Vector3>();
            var faces = new System.Collections.Generic.List<int>();
            const float band = 2.5f;
            // Two 2.5° strips run up the cut edges, and one 2.5° ring runs along the base of the
            // whole arc.
            Patch(corners, faces, halfArc - band, halfArc, 0f, 90f, 1, EdgeRings);
            Patch(corners, faces, -halfArc, -halfArc + band, 0f, 90f, 1, EdgeRings);
            Patch(corners, faces, -halfArc, halfArc, 0f, 2.5f, ArcSegments, 1);
            return Finish("ForgeVentShellEdge", corners, faces);
        }

        private static void Patch(System.Collections.Generic.List<Vector3> corners, System.Collections.Generic.List<int> faces, float fromAzimuth, float toAzimuth, float fromElevation, float toElevation, int across, int up)
        {
            // Vertex indices are offset by the current count, so several patches can share one
            // vertex list and one index list. With across 1 and up 12, a patch adds 26 vertices
            // and 24 triangles.
            int start = corners.Count;
            for (int j = 0; j <= up; j++)
            {
                float elevation = Mathf.Lerp(fromElevation, toElevation, j / (float)up);
                for (int i = 0; i <= across; i++)
                    corners.Add(OnDome(Mathf.Lerp(fromAzimuth, toAzimuth, i / (float)across), elevation));
            }
            for (int j = 0; j < up; j++)
                for (int i = 0; i < across; i++)
                {
                    int a = start + j * (across + 1) + i;
                    int b = a + 1;
                    int d = a + across + 1;
                    int c = d + 1;
                    // Each grid cell becomes two triangles, a-d-b and b-d-c, with the same
                    // winding.
                    faces.Add(a);
                    faces.Add(d);
                    faces.Add(b);
                    faces.Add(b);
                    faces.Add(d);
                    faces.Add(c);
                }
        }

        private static Mesh Finish(string name, System.Collections.Generic.List<Vector3> corners, System.Collections.Generic.List<int> faces)
        {
            var normals = new Vector3[corners.Count];
            // Every vertex lies on a sphere centred at the origin, so its normalized position is
            // its outward normal.
            for (int i = 0; i < normals.Length; i++)
                normals[i] = corners[i].normalized;
            var mesh = new Mesh
            {
                name = name,
                hideFlags = HideFlags.DontSave,
            };
            mesh.SetVertices(corners);
            mesh.SetNormals(normals);
            mesh.SetTriangles(faces, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
