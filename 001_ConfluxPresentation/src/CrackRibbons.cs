/*
 * Builds and caches the lava crack ribbon materials and the generated textures they sample,
 * creates disabled child renderers for the strips, and turns point paths into soft-edged strip
 * meshes. Each material getter returns null when the effect library or its base material is
 * missing. Otherwise it creates its material once as a copy of the library's base and reuses it
 * from then on, generating its texture the first time it is needed. A caller creates a renderer
 * with Strip, or with Twin to reuse another strip's mesh, then refills a Builder with Clear and
 * Add for each path, writes it out with To, and sets each renderer's colour with Paint or Tint.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using SimVec2 = Conflux.Sim.Vec2;

namespace Conflux.Presentation
{
    // Soft-edged lava crack ribbons: the strip-mesh builder, the ribbon materials and the
    // self-generated masks they sample. The masks are generated rather than loaded, so
    // editing a picture cannot move them.
    internal static class CrackRibbons
    {
        // Half-width of the anti-alias fringe, as a fraction of a ribbon's own half-width.
        public const float EdgeSoft = 0.14f;

        /// <summary>
        /// Property ids are resolved once; Paint and Tint write them through a
        /// MaterialPropertyBlock rather than into the shared materials.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int CharId = Shader.PropertyToID("_Char");

        /// <summary>
        /// Materials and textures live in statics shared by every caller; they are created with
        /// DontSave and this class never destroys them.
        /// </summary>
        private static Material _glow;
        private static Material _char;
        private static Material _glint;
        private static Material _band;
        private static Material _bandRim;
        private static Texture2D _seam;
        private static Texture2D _charTex;
        private static Texture2D _glintTex;
        private static Texture2D _bandTex;
        private static Texture2D _bandRimTex;

        // `u` is the across-width coordinate, 0..1 from edge to edge. The mask is a thin
        // ridge 0.12 of the half-width in from either edge, falling to nothing 0.07 either
        // side of it.
        private static float BandEdge(float u) =>
            Mathf.Clamp01(1f - Mathf.Abs(1f - Mathf.Abs((u * 2f) - 1f) - 0.12f) / 0.07f);

        /// <summary>
        /// The library null check runs before the cache check, so a missing library yields null
        /// even after the material exists.
        /// </summary>
        public static Material Glow(EffectLibrary effects)
        {
            if (effects == null || effects.LavaGlow == null)
            {
                return null;
            }
            if (_glow != null)
            {
                return _glow;
            }

            // The texture is cached apart from the material, so it is built only once even if a
            // destroyed material has to be recreated. Red rises from 0 at the edges to 1
            // mid-ribbon, sharpened by the 1.15 power: at u = 0.75, 1 - 0.5 = 0.5 and 0.5^1.15 ≈
            // 0.45.
            if (_seam == null)
            {
                // R for width (peaks mid-ribbon), G = 1: the molten face is the lit face.
                _seam = Texture(64, 2, "MoltenSeam", (u, v) => new Color(
                    Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs((u * 2f) - 1f)), 1.15f),
                    1f, 0f, 1f));
            }

            // The copy keeps the library's shader and settings, and the property changes below
            // stay on this run-time copy only.
            _glow = new Material(effects.LavaGlow)
            {
                name = "MoltenSeamGlow (run time)",
                hideFlags = HideFlags.DontSave,
            };
            // Queue 2988 comes after the band (2984) and char (2985) layers and before the band
            // rim (3010), so the glow draws over the crust.
            _glow.renderQueue = (int)RenderQueue.Transparent - 12;
            Use(_glow, _seam);
            // These are set on the shared material, so every renderer using it sees them;
            // per-renderer colour goes through Paint or Tint instead.
            _glow.SetFloat("_Intensity", 2.4f);
            _glow.SetFloat("_Cooled", 1f);
            return _glow;
        }

        public static Material Char(EffectLibrary effects)
        {
            if (effects == null || effects.LavaCrust == null)
            {
                return null;
            }
            if (_char != null)
            {
                return _char;
            }

            if (_charTex == null)
            {
                // Crust cracks do not run in one line the way the molten seam does.
                _charTex = Texture(64, 64, "CharFissure", (u, v) =>
                {
                    // fissure is 1 mid-strip and 0 at the edges. wobble adds up to ±0.19 that
                    // changes along v, so the opaque core widens and narrows along the crack.
                    float fissure = 1f - Mathf.Abs((u * 2f) - 1f);
                    float wobble = (0.12f * Mathf.Sin(v * Mathf.PI * 6f))
                                 + (0.07f * Mathf.Sin((v * Mathf.PI * 14f) + 1.3f));
                    float line = Mathf.Clamp01(fissure + wobble);
                    // Alpha reaches 1 once line is 0.625 or more (0.625 × 1.6 = 1). With no wobble
                    // that holds where |2u − 1| ≤ 0.375, the middle 37.5% of the width. The colour
                    // channels stay black.
                    return new Color(0f, 0f, 0f,
                        Mathf.Clamp01(Mathf.SmoothStep(0f, 1f, line * 1.6f)));
                });
            }

            _char = new Material(effects.LavaCrust)
            {
                name = "CharFissure (run time)",
                hideFlags = HideFlags.DontSave,
            };
            _char.renderQueue = (int)RenderQueue.Transparent - 15;
            Use(_char, _charTex);
            _char.SetFloat("_Glow", 0f); // the crust runs no glow lines — only the molten seam above does
            _char.SetFloat("_Flow", 0f);
            // These are defaults only; Paint overrides both _Color and _Char per renderer through
            // a property block.
            _char.SetColor("_Color", new Color(0.17f, 0.12f, 0.1f, 1f));
            _char.SetColor("_Char", new Color(0.015f, 0.01f, 0.008f, 1f));
            _char.SetVector("_Drift", Vector4.zero);
            return _char;
        }

        public static Material Glint(EffectLibrary effects)
        {
            if (effects == null || effects.LavaGlow == null)
            {
                return null;
            }
            if (_glint != null)
            {
                return _glint;
            }

            if (_glintTex == null)
            {
                // Sparse bright specks along the strip, seeded so they are the same every run.
                var random = new System.Random(4127);
                // Each of the 64 specks has a 22% chance to be bright, between 0.55 and 1.0, and
                // is otherwise a dim 0.06. The second NextDouble is drawn only for bright specks,
                // so the whole pattern follows from the seed.
                var specks = new float[64];
                for (int i = 0; i < specks.Length; i++)
                {
                    specks[i] = random.NextDouble() < 0.22
                        ? 0.55f + (0.45f * (float)random.NextDouble())
                        : 0.06f;
                }
                _glintTex = Texture(16, 64, "EmberGlints", (u, v) =>
                {
                    // width falls from 1 mid-strip to 0 where |2u − 1| reaches 1/1.4 ≈ 0.71,
                    // leaving about the outer 14% on each side unlit.
                    float width = Mathf.Clamp01(1f - (Mathf.Abs((u * 2f) - 1f) * 1.4f));
                    // The texture is 64 rows tall and each row's v centre maps back to its own
                    // index, so row y takes specks[y]; the clamp only guards the index.
                    float speck = specks[Mathf.Clamp((int)(v * 64f), 0, 63)];
                    return new Color(width * speck, 0.45f, 0f, 1f);
                });
            }

            _glint = new Material(effects.LavaGlow)
            {
                name = "EmberGlints (run time)",
                hideFlags = HideFlags.DontSave,
            };
            // This uses the same queue as the glow (2988).
            _glint.renderQueue = (int)RenderQueue.Transparent - 12;
            Use(_glint, _glintTex);
            _glint.SetFloat("_Intensity", 1.6f);
            _glint.SetFloat("_Cooled", 1f);
            return _glint;
        }

        public static Material Band(EffectLibrary effects)
        {
            if (effects == null || effects.LavaCrust == null)
            {
                return null;
            }
            if (_band != null)
            {
                return _band;
            }

            // Alpha is 0.3 across the strip and rises to 1 on the two ridges at u ≈ 0.06 and 0.94.
            // At u = 0.06, |2u − 1| = 0.88 and 1 − 0.88 − 0.12 = 0, the ridge's peak.
            if (_bandTex == null)
            {
                // Alpha only: the `BandEdge` ridge over a flat 0.3 floor.
                _bandTex = Texture(64, 2, "BlastBand",
                    (u, v) => new Color(0f, 0f, 0f, Mathf.Max(0.3f, BandEdge(u))));
            }

            _band = new Material(effects.LavaCrust)
            {
                name = "BlastBand (run time)",
                hideFlags = HideFlags.DontSave,
            };
            // Below the molten glow.
            _band.renderQueue = (int)RenderQueue.Transparent - 16;
            Use(_band, _bandTex);
            _band.SetFloat("_Glow", 0f);
            _band.SetFloat("_Flow", 0f);
            _band.SetVector("_Drift", Vector4.zero);
            return _band;
        }

        public static Material BandRim(EffectLibrary effects)
        {
            if (effects == null || effects.LavaCrust == null)
            {
                return null;
            }
            if (_bandRim != null)
            {
                return _bandRim;
            }

            if (_bandRimTex == null)
            {
                // The rim keeps only the ridges with no floor, so it marks just the band's two
                // edges.
                _bandRimTex = Texture(64, 2, "BlastBandRim",
                    (u, v) => new Color(0f, 0f, 0f, BandEdge(u)));
            }

            _bandRim = new Material(effects.LavaCrust)
            {
                name = "BlastBandRim (run time)",
                hideFlags = HideFlags.DontSave,
            };
            // Queue 3010 comes after every other ribbon layer, so the rim draws over them.
            _bandRim.renderQueue = (int)RenderQueue.Transparent + 10;
            Use(_bandRim, _bandRimTex);
            _bandRim.SetFloat("_Glow", 0f);
            _bandRim.SetFloat("_Flow", 0f);
            _bandRim.SetVector("_Drift", Vector4.zero);
            return _bandRim;
        }

        /// A second strip renderer over an existing mesh. Disabled until asked for.
        public static MeshRenderer Twin(Transform parent, string name, Material material, float lift, Mesh mesh)
        {
            // The mesh is shared through sharedMesh, so rebuilding it updates both renderers; lift
            // offsets the twin along local up.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * lift;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The renderer starts disabled; the caller enables it once there is something to draw.
            r.enabled = false;
            return r;
        }

        public static void Paint(
            Renderer renderer, MaterialPropertyBlock block, Color colour, float alpha)
        {
            if (renderer == null)
            {
                return;
            }
            // The current block is read first so that properties set on this renderer elsewhere
            // survive. _Color carries the given alpha, while _Char gets the same colour fully
            // opaque.
            renderer.GetPropertyBlock(block);
            block.SetColor(ColorId, new Color(colour.r, colour.g, colour.b, alpha));
            block.SetColor(CharId, new Color(colour.r, colour.g, colour.b, 1f));
            renderer.SetPropertyBlock(block);
        }

        private static void Use(Material material, Texture2D texture)
        {
            // Tiling and offset are reset so the copy does not keep any scale or offset from the
            // base material.
            material.SetTexture("_MainTex", texture);
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
        }

        private static Texture2D Texture(int width, int height, string name, Func<float, float, Color> pixel)
        {
            // The texture is linear (last argument true) with no mipmaps. U clamps so the two
            // edges do not blend into each other, and V repeats so the pattern tiles along a
            // ribbon's length.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true)
            {
                name = name,
                wrapModeU = TextureWrapMode.Clamp,
                wrapModeV = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            var pixels = texture;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixels are sampled at texel centres: for width 64, x = 0 gives u ≈ 0.0078
                    // and x = 63 gives ≈ 0.992, so u never reaches exactly 0 or 1.
                    pixels.SetPixel(x, y, pixel((x + 0.5f) / width, (y + 0.5f) / height));
                }
            }
            // Apply uploads the SetPixel writes to the GPU once all pixels are filled.
            pixels.Apply(false);
            return texture;
        }

        /// Sets a renderer's grey heat tint and alpha.
        public static void Tint(Renderer renderer, MaterialPropertyBlock block, float heat, float alpha)
        {
            if (renderer == null)
            {
                return;
            }
            renderer.GetPropertyBlock(block);
            // Heat goes into all three channels, so 0.5 gives mid grey; unlike Paint, this leaves
            // whatever _Char the block already holds.
            block.SetColor(ColorId, new Color(heat, heat, heat, alpha));
            renderer.SetPropertyBlock(block);
        }

        // A strip renderer with its own dynamic mesh, filled by `Builder`. Disabled until asked for.
        public static MeshRenderer Strip(
            Transform parent, string name, Material material, float lift, out Mesh mesh)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * lift;

            // Each strip owns a new mesh, handed back through mesh so the caller can fill it with
            // Builder.To.
            var m = new Mesh { name = "Crack" + name, hideFlags = HideFlags.DontSave };
            mesh = m;
            // This marks the mesh as one that will be rewritten often.
            mesh.MarkDynamic();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.enabled = false;
            return r;
        }

        // Builds strip meshes: four vertices across each point, the outer two faded to zero.
        public sealed class Builder
        {
            /// <summary>
            /// The first three lists grow in step, one entry per vertex, and _triangles indexes
            /// into them. Clear keeps their capacity, so rebuilds reuse the storage.
            /// </summary>
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Color32> _colours = new List<Color32>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            /// <summary>
            /// Call this before adding a new set of paths, because Add only appends.
            /// </summary>
            public void Clear()
            {
                _vertices.Clear();
                _colours.Clear();
                _uvs.Clear();
                _triangles.Clear();
            }

            public void Add(
                IReadOnlyList<SimVec2> points, IReadOnlyList<float> halves, IReadOnlyList<float> alphas)
            {
                // halves and alphas are indexed in step with points and need at least as many
                // entries. Fewer than two points give no direction, so nothing is added.
                int c = points.Count;
                if (c < 2)
                {
                    return;
                }
                // This offsets the path's indices past vertices already added, so several paths
                // can share one mesh.
                int baseVertex = _vertices.Count;
                float acrossLength = 0f;
                for (int i = 0; i < c; i++)
                {
                    // back and forward are the neighbouring segment directions; at the first and
                    // last point the missing one copies the other.
                    var back = i > 0 ? points[i] - points[i - 1] : points[1] - points[0];
                    var forward = i < c - 1 ? points[i + 1] - points[i] : back;
                    // A segment whose squared length is at or below the raw threshold borrows the
                    // other direction instead of being normalised.
                    back = back.LengthSquared > SimScalar.FromRaw(42L) ? back.Normalized() : forward.Normalized();
                    forward = forward.LengthSquared > SimScalar.FromRaw(42L) ? forward.Normalized() : back;
                    var miter = back + forward;
                    // When the two directions nearly cancel, as in a full reversal, their sum has
                    // no usable direction, so back is used alone.
                    miter = miter.LengthSquared < SimScalar.FromRaw(4294L) ? back : miter.Normalized();
                    // Counter-clockwise normal of the miter.
                    var normal = new SimVec2(-miter.Y, miter.X);
                    // join widens the offset at bends so the edges keep their distance from both
                    // segments. A straight run gives dot 1 and join 1. A right angle gives miter
                    // (0.707, 0.707), dot ≈ 0.707 and join ≈ 1.41. Turns sharper than 120° are
                    // capped at join 2.
                    float join = 1f / UnityEngine.Mathf.Max(0.5f, (float)SimVec2.Dot(miter, back));
                    if (i > 0)
                    {
                        // This is the running path length, used below as the along-strip texture
                        // coordinate.
                        acrossLength += (float)(points[i] - points[i - 1]).Length;
                    }
                    // half is at least 0.01 and soft never exceeds it, so the inner vertices never
                    // cross the centre line.
                    float half = UnityEngine.Mathf.Max(0.01f, halves[i]);
                    float soft = UnityEngine.Mathf.Min(EdgeSoft, half);
                    // The cast truncates, so alpha 0.5 gives 127.
                    byte fade = (byte)(UnityEngine.Mathf.Clamp01(alphas[i]) * 255f);

                    for (int j = 0; j < 4; ++j)
                    {
                        // For half 0.5, soft is 0.14, the four offsets are −0.64, −0.36, 0.36 and
                        // 0.64, and u comes out 0, ≈0.22, ≈0.78 and 1.
                        float widthX = j switch
                        {
                            0 => -(half + soft),
                            1 => -half + soft,
                            2 => half - soft,
                            _ => half + soft,
                        };
                        var position = points[i] + normal * SimScalar.FromSingle(widthX * join);
                        _vertices.Add(SimSpace.ToWorld(position, 0f));
                        // Only the inner two vertices carry the point's alpha and the outer two
                        // are 0, so the fringe fades out across 2 × soft centred on the ribbon's
                        // edge.
                        _colours.Add(new Color32(255, 255, 255,
                            j == 0 || j == 3 ? (byte)0 : fade));
                        // v is half the distance travelled, so the repeating texture tiles once
                        // every 2 units of path.
                        _uvs.Add(new Vector2((widthX + half + soft) / (2f * (half + soft)), acrossLength * 0.5f));
                    }
                }
                // Each segment gets three quads, one per gap between its four columns (fringe,
                // core, fringe), and each quad is two triangles sharing the right–nextLeft edge.
                for (int i = 0; i < c - 1; ++i)
                {
                    for (int j = 0; j < 3; ++j)
                    {
                        // Column j of point i sits at baseVertex + 4i + j, so the same column on
                        // the next point is 4 further on.
                        int left = baseVertex + (i * 4) + j;
                        int right = left + 1;
                        int nextLeft = left + 4;
                        int nextRight = nextLeft + 1;
                        _triangles.Add(left);
                        _triangles.Add(nextLeft);
                        _triangles.Add(right);
                        _triangles.Add(right);
                        _triangles.Add(nextLeft);
                        _triangles.Add(nextRight);
                    }
                }
            }

            public void To(Mesh mesh)
            {
                // The mesh is replaced with everything added since the last Clear; with nothing
                // added, it is left empty.
                mesh.Clear();
                if (_vertices.Count == 0)
                {
                    return;
                }
                // Vertices go in before triangles, because SetTriangles checks its indices against
                // the current vertex count.
                mesh.SetVertices(_vertices);
                mesh.SetColors(_colours);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                // Bounds are recomputed so culling matches the new strip.
                mesh.RecalculateBounds();
            }
        }
    }
}
