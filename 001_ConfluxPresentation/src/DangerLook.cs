using System;
using System.Collections.Generic;
using UnityEngine;
using Conflux.Sim;

namespace Conflux.Presentation
{
    public static class DangerLook
    {
        public static readonly Color HostileRim = new Color(1f, 0.06f, 0.1f, 1f);

        public static Color HostileRimAt(float alpha, float cancel = 0f)
        {
            // A cancel value of zero or less skips the blend. Values above 1 are clamped to a full
            // cancel colour. Alpha always replaces the blended alpha.
            Color colour = cancel > 0f
                ? Color.Lerp(HostileRim, EnemyLook.CancelColour, Mathf.Clamp01(cancel))
                : HostileRim;
            colour.a = alpha;
            return colour;
        }

        static readonly Dictionary<Material, Material> HostileLines = new Dictionary<Material, Material>();

        public static Material HostileLine(Material arc)
        {
            if (arc == null) return null;
            // A cached copy that Unity reports as destroyed compares equal to null, so it is
            // rebuilt here. Entries are keyed by the source arc material and are never removed.
            if (HostileLines.TryGetValue(arc, out var hostile) && hostile != null) return hostile;
            hostile = new Material(arc) {
                name = arc.name + " (hostile rim)",
                renderQueue = RimQueue,
                hideFlags = HideFlags.DontSave,
            };
            // The rim copy overrides these arc-material properties where the shader has them.
            if (hostile.HasProperty("_MainTex"))
                hostile.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (hostile.HasProperty("_Intensity"))
                hostile.SetFloat("_Intensity", RimLevel);
            if (hostile.HasProperty("_Core"))
                hostile.SetFloat("_Core", 0f);
            if (hostile.HasProperty("_SoftFade"))
                hostile.SetFloat("_SoftFade", 0f);
            if (hostile.HasProperty("_DstBlend"))
                hostile.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            HostileLines[arc] = hostile;
            return hostile;
        }

        public const float WarningHeight = 0.08f;

        // The decal draw order: the base decal, the decal, then player ground detail.
        public const int DecalBaseQueue = 2980;
        public const int DecalQueue = 2981;
        public const int PlayerGroundDetailQueue = 2982;

        public const int FrostSheetQueue = 2983;
        public const int FrostRimeQueue = 2984;
        public const int FrostGlossQueue = 2985;
        public const int LavaMoltenQueue = 2986;
        public const int LavaCrustQueue = 2987;
        public const int LavaGlowQueue = 2988;
        public const int PlayerGroundQueue = 2990;

        // How far the player's ground presentations are lowered (see DropToPlayerTier).
        public const int PlayerTierDrop = 10;

        // The render-queue bands: fills, particles, rim - drawn in this order.
        public const float PartFill = 1f;
        public const float PartRim = 2f;
        public const int HazardFillQueue = 2993;
        public const int EnemyFillQueue = 2995;
        public const int ParticleQueue = 3000;
        public const int RimQueue = 3010;

        // Which side of the outline the signed distance measures.
        public const float FillOutward = 0f;
        public const float FillAlong = 1f;
        public const float FillInward = 2f;
        public const float FillRim = 3f;

        // The outline shapes.
        public const float ShapeCapsule = 0f;
        public const float ShapeBox = 1f;
        public const float ShapeArena = 5f;
        public const float ShapeBand = 6f;
        public const float ShapeRingHoles = 7f;
        public const float ShapeLaneClip = 8f;
        public const float ShapeArenaShadows = 9f;
        public const float ShapePolyline = 10f;
        public const float ShapeSectorClip = 11f;
        public const float ShapePolygon = 12f;
        public const float EnemyBody = 0.55f;
        public const float EnemyBodyLevel = 0.55f;
        public const float EnemyFill = 0.9f;
        public const float HazardBody = 0.4f;
        public const float HazardBodyLevel = 0.6f;
        public const float HazardFill = 0.7f;
        public const float StripeDepth = 0.5f;
        // One hostile rim, enemies and hazards.
        public const float RimWidth = 0.1f;
        public const float RimLevel = 1.3f;
        public const float RimOpacity = 1f;
        public const float EdgeFade = 0.1f;

        /// <summary>
        /// Covers the frost, lava and player ground queues, 2983 through 2991 inclusive.
        /// </summary>
        public static bool InGroundBand(int queue) => queue >= FrostSheetQueue && queue <= 2991;

        /// <summary>
        /// Lowers a subtree's ground-band materials by PlayerTierDrop queues. The lowered
        /// material instances are shared through Queued.
        /// </summary>
        public static void DropToPlayerTier(GameObject root, List<Renderer> scratch)
        {
            // This call fills scratch with every renderer in the subtree, including inactive ones.
            // Only each renderer's sharedMaterial is examined.
            root.GetComponentsInChildren(true, scratch);
            foreach (var renderer in scratch)
            {
                var material = renderer.sharedMaterial;
                if (material == null || !InGroundBand(material.renderQueue)) continue;
                // The lowered queue always lands below FrostSheetQueue (2991 - 10 = 2981), so a
                // renderer already dropped is skipped on a second call rather than dropped twice.
                renderer.sharedMaterial = Queued(material, material.renderQueue - PlayerTierDrop);
            }
            // The list is emptied afterwards so it holds no renderer references between calls.
            scratch.Clear();
        }

        public const float CommitSeconds = 0.1f;
        public const float PopSeconds = 0.15f;
        public const float FadeSeconds = 0.2f;

        // ----- shared mechanics for the body materials -----
        // The shaders read _ConfluxFlashDim = 1 - scale.
        static readonly int FlashDimId = Shader.PropertyToID("_ConfluxFlashDim");
        /// <summary>
        /// A negative scale gives no flash. For example, flash 1.4 at scale 0.5 gives 0.5.
        /// </summary>
        public static float Flash(float flash, float flashScale) => Mathf.Clamp01(flash) * Mathf.Max(0f, flashScale);

        /// <summary>Sets the shaders' global flash dimming.</summary>
        public static void PublishFlash(float flashScale)
            => Shader.SetGlobalFloat(FlashDimId, 1f - Mathf.Clamp01(flashScale));
        // A fill's depth inside its extent (full where the extent is empty).
        public static float FillDepth(float distance, float halfExtent)
            => halfExtent <= 0f ? 1f : Mathf.Clamp01(-distance / halfExtent);
        public const float ShapeBevel = 2f;
        public const float ShapeSector = 3f;
        public const float ShapeRing = 4f;
        public static readonly float GrateBevel = (float)Tuning.GrateBevel;
        // Zero distance at the outline, positive outside.
        public static float EdgeAlpha(float distance) => Mathf.Clamp01(0.5f - distance / EdgeFade);

        public const int ArcSegments = 8;

        /// The frost cells' outline as edge segments: at each grid node touching both frost and
        /// non-frost cells, corner arms (rounded with an arc where a corner radius applies) or
        /// straight spans across the node.
        public static void FrostOutline(RoomGrid grid, IReadOnlyList<bool> frost,
            List<(Vec2 A, Vec2 B)> edges)
        {
            // Quadrant signs, bit 0 = +x, bit 1 = +y.
            Vec2 Quadrant(int w, float a, float x) => new Vec2(
                SimScalar.FromSingle((w & 1) != 0 ? a : -a),
                SimScalar.FromSingle((w & 2) != 0 ? x : -x));
            edges.Clear();
            // An undersized frost list yields an empty outline rather than an index error.
            if (grid == null || frost == null || frost.Count < grid.Columns * grid.Rows) return;
            var bevel = (float)Tuning.FrostCorner;
            var half = (float)(RoomGrid.CellSize / SimScalar.Two);
            bool Frost(int cx, int cy) =>
                cx >= 0 && cy >= 0 && cx < grid.Columns && cy < grid.Rows && frost[cy * grid.Columns + cx];
            void Corner(Vec2 v, int p, float r)
            {
                edges.Add((v + Quadrant(p, 0f, r), v + Quadrant(p, 0f, half)));
                edges.Add((v + Quadrant(p, r, 0f), v + Quadrant(p, half, 0f)));
                // With no radius the two arms already meet at the node.
                if (r <= 0f) return;
                // The quarter arc joining the two arms.
                var prev = v + Quadrant(p, 0f, r);
                for (int s = 1; s <= ArcSegments; s++)
                {
                    // The angle sweeps from pi to 3pi/2 around a centre at (r, r) in the quadrant.
                    // s = 0 would give (0, r) and s = ArcSegments gives (r, 0), so the arc meets
                    // both arm ends exactly.
                    float a = Mathf.PI + Mathf.PI / 2f * s / ArcSegments;
                    var next = v + Quadrant(p, r + r * Mathf.Cos(a), r + r * Mathf.Sin(a));
                    edges.Add((prev, next));
                    prev = next;
                }
            }
            // Nodes run one past the last cell in each direction, and Frost reports out-of-grid
            // cells as non-frost, so the room border gets an outline too.
            for (int vy = 0; vy <= grid.Rows; vy++)
            for (int vx = 0; vx <= grid.Columns; vx++)
            {
                int count = 0, masked = -1, empty = -1;
                for (int n = 0; n < 4; n++)
                {
                    // Neighbour n takes bit 0 as the column step and bit 1 as the row step, so n =
                    // 0 is the cell below-left of the node and n = 3 the one above-right. This
                    // matches the Quadrant bit layout, so a neighbour index can be passed directly
                    // as a corner quadrant.
                    if (Frost(vx - 1 + (n & 1), vy - 1 + (n >> 1))) { count++; masked = n; }
                    else empty = n;
                }
                if (count == 0 || count == 4) continue;
                Vec2 v = new Vec2(grid.X(vx), grid.Y(vy));
                if (count == 1) Corner(v, masked, bevel);
                else if (count == 3)
                {
                    // The empty cell's corner is rounded only where frost is found just inside it.
                    Vec2 probe = v + Quadrant(empty, 0.02f, 0.02f);
                    Corner(v, empty, RoomHazards.FrostAt(grid, frost, probe) ? bevel : 0f);
                }
                else
                {
                    // Two frost cells: a straight span when they share a side, two corners when diagonal.
                    bool m00 = Frost(vx - 1, vy - 1), m10 = Frost(vx, vy - 1);
                    bool m01 = Frost(vx - 1, vy);
                    // Equal bottom cells mean the frost lies wholly above or wholly below the
                    // node, so the outline runs horizontally through it. Equal left cells mean a
                    // vertical run.
                    if (m00 == m10)
                    {
                        edges.Add((v - new Vec2(SimScalar.FromSingle(half), SimScalar.FromSingle(0f)), v));
                        edges.Add((v, v + new Vec2(SimScalar.FromSingle(half), SimScalar.FromSingle(0f))));
                    }
                    else if (m00 == m01)
                    {
                        edges.Add((v - new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(half)), v));
                        edges.Add((v, v + new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(half))));
                    }
                    else
                    {
                        // In the diagonal case, m00 set means cells 0 and 3 are frost, otherwise
                        // cells 1 and 2. Each gets its own corner.
                        Corner(v, m00 ? 0 : 1, bevel);
                        Corner(v, m00 ? 3 : 2, bevel);
                    }
                }
            }
        }

        /// <summary>A point on the beveled square's outline at arc-length parameter in [0,1), starting at the east wall.</summary>
        public static Vector2 BevelSquarePoint(float half, float bevel, float along)
        {
            var vs = BevelOutline(half, bevel);
            var length = 0f;
            for (int i = 0; i < vs.Length; i++) length += (vs[(i + 1) % vs.Length] - vs[i]).magnitude;
            // Repeat wraps negative or out-of-range values, so -0.25 and 0.75 give the same point.
            var at = Mathf.Repeat(along, 1f) * length;
            for (int i = 0; i < vs.Length; i++)
            {
                var a = vs[i]; var b = vs[(i + 1) % vs.Length];
                var seg = (b - a).magnitude;
                // When the bevel is 0 or equal to half, some segments have zero length. The seg >
                // 0 test keeps those from dividing by zero.
                if (at <= seg) return seg > 0f ? Vector2.Lerp(a, b, at / seg) : a;
                at -= seg;
            }
            // Reached only if rounding leaves a sliver of length past the last segment.
            return vs[0];
        }

        /// <summary>The square's bevel octagon, CCW from the east wall.</summary>
        public static Vector2[] BevelOutline(float half, float bevel)
        {
            // The bevel is clamped to [0, half]. A bevel of 0 gives a plain square with repeated
            // corner vertices, and a bevel of half gives a diamond.
            var b = Mathf.Clamp(bevel, 0f, half);
            var m = half - b;
            return new[]
            {
                new Vector2(half, -m), new Vector2(half, m),   // east
                new Vector2(m, half), new Vector2(-m, half),   // north
                new Vector2(-half, m), new Vector2(-half, -m), // west
                new Vector2(-m, -half), new Vector2(m, -half), // south
            };
        }

        // Shared material copies drawn at another queue, cached per source and queue.
        static readonly Dictionary<(Material, int), Material> Copies = new Dictionary<(Material, int), Material>();
        public static Material Queued(Material source, int queue)
        {
            if (source == null) return null;
            // No copy is needed when the source is already at the requested queue.
            if (source.renderQueue == queue) return source;
            var key = (source, queue);
            // A destroyed cached copy is rebuilt rather than returned.
            if (Copies.TryGetValue(key, out var copy) && copy != null) return copy;
            copy = new Material(source) { name = $"{source.name} ({queue})",
                renderQueue = queue, hideFlags = HideFlags.DontSave };
            Copies[key] = copy;
            return copy;
        }
    }
}
