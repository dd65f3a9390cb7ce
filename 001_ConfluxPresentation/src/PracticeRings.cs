/*
 * Builds glowing concentric rings around the practice floor's ring centre, each with an engraved
 * metre label, and shows them only while the run is on that floor. Meshes and child renderers are
 * made once, on first showing; after that each LateUpdate only enables or disables them and moves
 * the set when the layout changes. Colours go through a MaterialPropertyBlock on each renderer, so
 * the shared materials stay untouched and Strength brightens or dims every ring at once. Annulus
 * builds the ring geometry, and Text lays out a label from a font's glyph table and atlas.
 */
using System.Globalization;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.TextCore.Text;

namespace Conflux.Presentation
{
    /// Distance rings on the practice floor, nothing off it
    public sealed class PracticeRings : MonoBehaviour
    {
        /// <summary>
        /// Full width of each band in metres; Annulus puts half of it on each side of the radius,
        /// and Paint passes it to the shader.
        /// </summary>
        public const float BandWidth = 0.9f;
        public const float LineWidth = 0.16f;
        /// <summary>
        /// Small height above the floor so the rings do not lie in the floor's plane.
        /// </summary>
        public const float Lift = 0.01f;
        /// <summary>
        /// Slices in a full ring; a half ring uses half as many.
        /// </summary>
        const int Segments = 200;
        /// <summary>
        /// Cap height of the labels in metres; Text also uses this value as a ratio to the point
        /// size when the font has no cap line.
        /// </summary>
        public const float TextHeight = 0.7f;
        public const float TextGap = 0.3f;
        /// <summary>
        /// Labels glow at this fraction of the ring strength.
        /// </summary>
        public const float NumberStrength = 0.8f;

        /// <summary>
        /// A red above 1 makes this an HDR colour. Lava multiplies Core, Molten and Glow by the
        /// strength but passes Crust unscaled.
        /// </summary>
        public static readonly Color Core = new Color(1.3f, 0.8f, 0.3f, 1f);
        public static readonly Color Molten = new Color(0.85f, 0.18f, 0.04f, 1f);
        public static readonly Color Crust = new Color(0.06f, 0.02f, 0.01f, 0.75f);
        public static readonly Color Glow = new Color(0.47f, 0.09f, 0.02f, 0.45f);
        static readonly int CoreId = Shader.PropertyToID("_Core");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int CrustId = Shader.PropertyToID("_Crust");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int BandWidthId = Shader.PropertyToID("_BandWidth");
        static readonly int LineWidthId = Shader.PropertyToID("_LineWidth");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        [SerializeField] SimRunner _runner;
        [SerializeField] Material _material;
        [SerializeField] Material _engrave;
        [SerializeField] FontAsset _font;
        [SerializeField] bool _half = true;
        [SerializeField] float _strength = 1f;

        [System.NonSerialized] MeshRenderer[] _rings;
        [System.NonSerialized] MeshRenderer[] _numbers;
        [System.NonSerialized] Mesh[] _meshes;
        [System.NonSerialized] Mesh[] _textMeshes;
        [System.NonSerialized] RoomLayout _placedFor;
        [System.NonSerialized] MaterialPropertyBlock _block;

        /// <summary>
        /// How many rings fit at the step up to the maximum, rounded to a whole number. With a step
        /// of 2 and a maximum of 10, Count is 5 and Radius gives 2, 4, 6, 8 and 10 for rings 0 to
        /// 4.
        /// </summary>
        public static int Count => Mathf.RoundToInt((float)(Tuning.PracticeRingMax / Tuning.PracticeRingStep));

        /// Each ring's radius.
        public static float Radius(int ring) => (float)(Tuning.PracticeRingStep * (SimScalar)(ring + 1));

        /// The radius in metres - what the player reads off the ring.
        public static string Label(int ring) => Radius(ring).ToString("0", CultureInfo.InvariantCulture) + " m";

        /// Where the metres go on a half ring: just inside the band, short of the spine
        /// where the two leaves meet.
        public static Vector3 LabelOffset(int ring)
        {
            // The label sits on the -z side, where a half ring is drawn, and is pulled 0.73 m in
            // from the radius. For a 5 m ring its centre lands at z = -4.27, while the band's
            // inner edge is at -4.55.
            return new Vector3(0f, 0f, -(Radius(ring) - 0.08f - TextGap - 0.35f));
        }

        /// Show only on the practice floor.
        public static bool Showing(RunState run)
        {
            // The same test PracticeProps uses for its props.
            return run?.Practice != null && run.Layout != null;
        }

        public float Strength
        {
            get { return _strength; }
            set
            {
                _strength = value;
                // Repaints at once; before the rings exist Paint does nothing, and Make paints
                // them later.
                Paint();
            }
        }

        public bool Half
        {
            get { return _half; }
            set
            {
                if (_half == value)
                {
                    return;
                }
                _half = value;
                // Before the rings are made only the flag changes, and Make reads it then.
                if (_meshes == null)
                {
                    return;
                }
                for (var i = 0; i < _meshes.Length; i++)
                {
                    // Old ring meshes are destroyed as they are replaced; label meshes and all
                    // renderers are kept.
                    Destroy(_meshes[i]);
                    _meshes[i] = Annulus(Radius(i), BandWidth, Segments, _half);
                    _rings[i].GetComponent<MeshFilter>().sharedMesh = _meshes[i];
                }
            }
        }

        void LateUpdate()
        {
            var run = _runner != null ? _runner.Run : null;
            var showing = Showing(run);

            // Rings are built on the first frame the floor shows, then kept and only toggled.
            if (showing && _rings == null)
            {
                Make();
            }
            if (showing && run.Layout != _placedFor)
            {
                // Moved only when the layout differs from the last one, lifted by Lift above floor
                // height.
                _placedFor = run.Layout;
                transform.SetPositionAndRotation(
                    SimSpace.ToWorld(PracticeArena.RingCentre(run.Layout), Lift),
                    Quaternion.identity);
            }
            if (!showing)
            {
                // Forgetting the layout makes the next showing reposition the rings even if the
                // layout is the same.
                _placedFor = null;
            }
            if (_rings == null)
            {
                return;
            }
            for (var i = 0; i < _rings.Length; i++)
            {
                // Enabled state is set only when it changes. A label slot can be null when there
                // was no font or the label could not be drawn.
                if (_rings[i] != null && _rings[i].enabled != showing)
                {
                    _rings[i].enabled = showing;
                }
                if (_numbers[i] != null && _numbers[i].enabled != showing)
                {
                    _numbers[i].enabled = showing;
                }
            }
        }

        void Make()
        {
            var count = Count;
            _rings = new MeshRenderer[count];
            _numbers = new MeshRenderer[count];
            _meshes = new Mesh[count];
            _textMeshes = new Mesh[count];
            for (var i = 0; i < count; i++)
            {
                _meshes[i] = Annulus(Radius(i), BandWidth, Segments, _half);
                _rings[i] = Flat("Ring " + Label(i), _meshes[i], _material, Vector3.zero);
                // With no font, or when Text returns null, the ring gets no label.
                _textMeshes[i] = _font != null ? Text(_font, Label(i), TextHeight) : null;
                if (_textMeshes[i] != null)
                {
                    // The label sits 0.002 m above the ring so it draws over the band instead of
                    // competing with it for depth.
                    _numbers[i] = Flat("Number " + Label(i), _textMeshes[i], _engrave,
                        LabelOffset(i) + new Vector3(0f, 0.002f, 0f));
                }
            }
            Paint();
        }

        MeshRenderer Flat(string name, Mesh mesh, Material material, Vector3 at)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            // Children keep their local placement, so moving this object moves every ring and
            // label.
            go.transform.SetParent(transform, false);
            go.transform.localPosition = at;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Created hidden; LateUpdate enables them while the floor shows.
            renderer.enabled = false;
            return renderer;
        }

        void Paint()
        {
            if (_rings == null)
            {
                return;
            }
            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }
            foreach (var ring in _rings)
            {
                if (ring == null)
                {
                    continue;
                }
                // GetPropertyBlock refills the shared block with this renderer's values, so one
                // block can serve every renderer in turn.
                ring.GetPropertyBlock(_block);
                Lava(_block, _strength);
                _block.SetFloat(BandWidthId, BandWidth);
                _block.SetFloat(LineWidthId, LineWidth);
                ring.SetPropertyBlock(_block);
            }
            // Labels need the font atlas bound as _MainTex; without it they are left unpainted.
            if (_font == null || _font.atlasTexture == null)
            {
                return;
            }
            foreach (var number in _numbers)
            {
                if (number == null)
                {
                    continue;
                }
                number.GetPropertyBlock(_block);
                Lava(_block, _strength * NumberStrength);
                _block.SetTexture(MainTexId, _font.atlasTexture);
                number.SetPropertyBlock(_block);
            }
        }

        static void Lava(MaterialPropertyBlock block, float strength)
        {
            block.SetColor(CoreId, Scaled(Core, strength));
            block.SetColor(ColorId, Scaled(Molten, strength));
            // Crust keeps its fixed colour, so the dark rim holds however strong the glow is.
            block.SetColor(CrustId, Crust);
            block.SetColor(GlowId, Scaled(Glow, strength));
        }

        static Color Scaled(Color c, float k)
        {
            // Alpha is kept, so strength changes brightness only, not coverage.
            return new Color(c.r * k, c.g * k, c.b * k, c.a);
        }

        void OnDestroy()
        {
            // Meshes made in code are not freed along with the ring GameObjects, so both arrays
            // are destroyed here; the child objects are destroyed with this one.
            foreach (var set in new[] { _meshes, _textMeshes })
            {
                if (set == null)
                {
                    continue;
                }
                foreach (var mesh in set)
                {
                    if (mesh != null)
                    {
                        Destroy(mesh);
                    }
                }
            }
        }

        /// A flat annulus in the xz plane.
        public static Mesh Annulus(float radius, float width, int segments, bool half = false)
        {
            if (half)
            {
                // A half ring keeps the slice size of a full one: 200 becomes 100, and never fewer
                // than 1.
                segments = Mathf.Max(1, segments / 2);
            }
            var mesh = new Mesh
            {
                name = "Practice Ring " + radius.ToString("0", CultureInfo.InvariantCulture),
            };
            // Each step holds an outer and an inner vertex; 100 segments give 202 vertices and 600
            // triangle indices.
            var vertices = new Vector3[(segments + 1) * 2];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[segments * 6];
            var outer = radius + width * 0.5f;
            var inner = radius - width * 0.5f;
            // A half ring starts at angle PI and sweeps to 2 PI, so sin is never positive and
            // every vertex has z ≤ 0; a full ring starts at 0.
            var span = half ? Mathf.PI : Mathf.PI * 2f;
            for (var i = 0; i <= segments; i++)
            {
                var angle = (half ? Mathf.PI : 0f) + span * i / segments;
                var around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // U is the arc length in metres from the first vertex, so one U unit means the
                // same length on every ring; V is 0 on the outer edge and 1 on the inner.
                var along = radius * span * i / segments;
                vertices[i * 2] = around * outer;
                vertices[i * 2 + 1] = around * inner;
                uvs[i * 2] = new Vector2(along, 0f);
                uvs[i * 2 + 1] = new Vector2(along, 1f);

                // The last pair closes the strip and has no slice after it.
                if (i == segments)
                {
                    break;
                }
                var v = i * 2;
                var t = i * 6;
                // Two triangles per slice: outer, inner, next outer; then inner, next inner, next
                // outer. With this winding RecalculateNormals points the normals along +y.
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v + 1;
                triangles[t + 4] = v + 3;
                triangles[t + 5] = v + 2;
            }
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// One line of text as a flat mesh in local xz.
        public static Mesh Text(FontAsset font, string text, float capHeight)
        {
            var atlas = font.atlasTexture;
            if (atlas == null)
            {
                return null;
            }

            var face = font.faceInfo;
            // Scale maps the font's cap height, in font units, to capHeight metres; with no cap
            // line, 0.7 of the point size is used instead.
            var cap = face.capLine > 0f ? face.capLine : face.pointSize * TextHeight;
            var scale = capHeight / cap;
            // Padding widens every quad and its UV rectangle on each side, so the glyph's padded
            // margin in the atlas is drawn too.
            float padding = font.atlasPadding;

            var vertices = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var triangles = new System.Collections.Generic.List<int>();
            var pen = 0f;

            foreach (var c in text)
            {
                // Any character without an entry makes the whole label null, and Make then leaves
                // that ring unlabelled.
                var character = font.characterTable.Find(ch => ch.unicode == c);
                if (character == null)
                {
                    return null;
                }
                var glyph = font.glyphTable.Find(g => g.index == character.glyphIndex);
                if (glyph == null)
                {
                    return null;
                }
                var metrics = glyph.metrics;
                var rect = glyph.glyphRect;
                // Glyphs with an empty rectangle, such as a space, add no quad but still advance
                // the pen.
                if (rect.width > 0 && rect.height > 0)
                {
                    // Glyph width runs along local x and glyph height along z, so the text lies
                    // flat and reads with its top toward +z.
                    var left = pen + (metrics.horizontalBearingX - padding) * scale;
                    var right = left + (metrics.width + padding * 2f) * scale;
                    var top = (metrics.horizontalBearingY + padding) * scale;
                    var bottom = top - (metrics.height + padding * 2f) * scale;
                    // UVs are atlas pixel positions divided by the atlas size.
                    var u0 = (rect.x - padding) / atlas.width;
                    var u1 = (rect.x + rect.width + padding) / atlas.width;
                    var v0 = (rect.y - padding) / atlas.height;
                    var v1 = (rect.y + rect.height + padding) / atlas.height;

                    var first = vertices.Count;
                    vertices.Add(new Vector3(left, 0f, bottom));
                    uvs.Add(new Vector2(u0, v0));
                    vertices.Add(new Vector3(left, 0f, top));
                    uvs.Add(new Vector2(u0, v1));
                    vertices.Add(new Vector3(right, 0f, top));
                    uvs.Add(new Vector2(u1, v1));
                    vertices.Add(new Vector3(right, 0f, bottom));
                    uvs.Add(new Vector2(u1, v0));
                    // Quads are bottom-left, top-left, top-right, then bottom-left, top-right,
                    // bottom-right; like the ring, they face +y.
                    triangles.Add(first);
                    triangles.Add(first + 1);
                    triangles.Add(first + 2);
                    triangles.Add(first);
                    triangles.Add(first + 2);
                    triangles.Add(first + 3);
                }
                pen += metrics.horizontalAdvance * scale;
            }

            // Centres the line on its total advance and moves it down by half the cap height, so
            // the span from baseline to cap line sits around the origin where Flat places it.
            var centre = new Vector3(-pen * 0.5f, 0f, -capHeight * 0.5f);
            for (var i = 0; i < vertices.Count; i++)
            {
                vertices[i] += centre;
            }

            var mesh = new Mesh { name = "Practice Number " + text };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
