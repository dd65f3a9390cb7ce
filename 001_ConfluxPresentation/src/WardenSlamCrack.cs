using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace Conflux.Presentation
{
    /// <summary>
    /// The Warden's slam strike: a crack of jagged fissures fanning out from
    /// the caster, growing outward from the centre, glowing hot and then
    /// settling to dark stone before it fades. Collider-free; dies on a
    /// timer; the material clone is destroyed WITH the instance.
    /// </summary>
    public sealed class WardenSlamCrack : MonoBehaviour
    {
        public const float GrowSeconds = 0.2f;
        public const float GlowSeconds = 0.8f;
        public const float FadeFromSeconds = 1f;
        public const float Seconds = 1.5f;

        // The widest visible crack.
        private const float HalfWidth = 0.15f;

        /// <summary>
        /// How far past the reach the growth tip runs, so points near the rim still fade fully in.
        /// </summary>
        private const float Head = 0.5f;

        private UnityEngine.Mesh _mesh;
        private UnityEngine.Material _material;
        private UnityEngine.Color[] _colours;
        private float[] _radius;
        private UnityEngine.Color _dark;
        private UnityEngine.Color _glow;
        private float _reach;
        private float _born;
        public WardenSlamCrack() {}
        private struct Line { public List<UnityEngine.Vector2> Points; public float Width; }
        /// <summary>
        /// TEST SEAM: the crack walk alone — one polyline per surviving
        /// fissure, ground metres from the caster (for tests), no GPU work.
        /// </summary>
        public static List<List<UnityEngine.Vector2>> Trace(Conflux.Sim.Vec2 facing, float reach, float halfDegrees, int seed)
        {
            var paths = new List<List<UnityEngine.Vector2>>();
            foreach (var line in Fissures(facing, reach, halfDegrees, seed)) paths.Add(line.Points);
            return paths;
        }
        private static List<Line> Fissures(Conflux.Sim.Vec2 facing, float reach, float halfDegrees, int seed)
        {
            // A fixed seed always gives the same fissures, which the Trace tests depend on.
            var rng = new System.Random(seed);
            float Between(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
            float face = Mathf.Atan2((float)facing.Y, (float)facing.X), half = halfDegrees * Mathf.Deg2Rad;
            bool Survives(Vector2 p)
            {
                // p must be inside the reach and within the cast fan. Inside
                // r=0.6 it always survives; further out only if it still
                // clears the fan's edge by the crack's half width.
                float r = p.magnitude;
                // Points within 5 cm of the reach are dropped; the 6 cm clamp below stays just
                // inside this.
                if (r > reach - 0.05f) return false;
                float delta = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg, face * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                if (delta >= half) return false;
                // r·sin(half − delta) is the point's distance to the fan's edge, so outer segments
                // keep the whole crack width inside the fan.
                return r < 0.6f || r * Mathf.Sin(half - delta) >= HalfWidth;
            }
            var lines = new List<Line>();
            void Fissure(Vector2 start, float heading, float length, float width, int depth, int edge = 0)
            {
                var pts = new List<Vector2> { start };
                var at = start; var f = 0f;
                while (f < length)
                {
                    float step = Between(0.5f, 0.9f);
                    float h = heading + Between(-0.3f, 0.3f);
                    if (edge != 0) // MARCH the edge: chord to the wall at where the step lands.
                    {
                        // Edge strokes aim at the wall point one step further out, so they follow
                        // the fan's edge instead of drifting across it.
                        float nr = at.magnitude + step;
                        float wallAngle = face + edge * Arc(nr);
                        var w = new Vector2(Mathf.Cos(wallAngle), Mathf.Sin(wallAngle)) * nr;
                        h = Mathf.Atan2(w.y - at.y, w.x - at.x) + Between(-0.04f, 0.04f);
                    }
                    var q = at + new Vector2(Mathf.Cos(h), Mathf.Sin(h)) * step;
                    bool parked = false;
                    if (q.magnitude > reach - 0.06f)
                    {
                        q = q.normalized * (reach - 0.06f);
                        parked = true; // clamped to the reach — stop HERE
                    }
                    if (!Survives(q)) break;
                    pts.Add(q); at = q; f += step;
                    if (parked) break;
                    // Only main strokes branch, once they are past 1.4 m and at least 1 m short of
                    // their end; branches are thinner and never branch again.
                    if (depth == 0 && f > 1.4f && f < length - 1f && rng.NextDouble() < 0.4) Fissure(q, h + (rng.NextDouble() < 0.5 ? -1f : 1f) * Between(0.4f, 0.75f), Between(1.2f, 2.8f), width * 0.55f, 1);
                }
                // A stroke whose first step failed is a single point and is dropped, since it
                // cannot form a strip.
                if (pts.Count >= 2) lines.Add(new Line { Points = pts, Width = width });
            }
            // Arc pulls the edge strokes inward by a margin that shrinks with radius, but never
            // below floor, so narrow fans still keep the edge strokes inside.
            float floor = Mathf.Max(0f, Mathf.Min(0.6f * half, half - Mathf.Asin(0.35f)));
            float Arc(float r) { return Mathf.Max(floor, half - Mathf.Asin(Mathf.Min(0.9f, 0.21f / Mathf.Max(r, 0.01f)))); }
            var cardinals = new[] { -1f, -0.42f, 0f, 0.42f, 1f };
            for (int i = 0; i < cardinals.Length; i++)
            {
                // The outer strokes MARCH ALONG the fan's edge; the inner ones
                // aim at their share of the fan with a little jitter.
                int card = Mathf.Abs(cardinals[i]) > 0.99f ? cardinals[i] < 0f ? -1 : 1 : 0;
                float angle = face + (card != 0
                    ? card * Arc(0.3f)                                        // start ON the edge at the start radius
                    : cardinals[i] * half + Between(-0.05f, 0.05f));
                Fissure(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.3f, angle,
                    Between(reach * 1.05f, reach * 1.2f), HalfWidth, 0, card);
            }
            return lines;
        }
        /// <summary>
        /// One mesh of tapered strips along the fissures, vertex-coloured
        /// between dark stone and a cool edge-glow, on a clone of the source
        /// material that the instance removes when it is destroyed.
        /// </summary>
        public static WardenSlamCrack Create(UnityEngine.Material source, UnityEngine.Vector3 centre, Conflux.Sim.Vec2 facing, float reach, float halfDegrees, UnityEngine.Color dark, UnityEngine.Color glow, int seed)
        {
            if (source == null) return null; // no asset to clone: the strike still lands as a game event, just unanimated.
            var shards = Fissures(facing, reach, halfDegrees, seed);
            var verts = new List<Vector3>();
            var heights = new List<float>();
            var tris = new List<int>();
            foreach (var spine in shards)
            {
                var pts = spine.Points;
                int first = verts.Count;
                for (int i = 0; i < pts.Count; i++)
                {
                    var tangent = (pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
                    var side = new Vector2(-tangent.y, tangent.x);
                    // Strips taper to 35% of their width at the tip; every kept line has at least
                    // two points, so the divisor is never zero.
                    float width = spine.Width * Mathf.Lerp(1f, 0.35f, i / (pts.Count - 1f));
                    verts.Add(new Vector3(pts[i].x + side.x * width, 0f, pts[i].y + side.y * width));
                    verts.Add(new Vector3(pts[i].x - side.x * width, 0f, pts[i].y - side.y * width));
                    // Both vertices at a point store its distance from the caster, which Apply
                    // uses for growth and cooling.
                    heights.Add(pts[i].magnitude); heights.Add(pts[i].magnitude);
                    if (i == 0) continue;
                    int a = first + (i - 1) * 2, b = first + i * 2;
                    tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            }
            var parent = new GameObject("WardenSlamCrack") { transform = { position = centre } };
            var beam = parent.AddComponent<WardenSlamCrack>();
            beam._mesh = new Mesh { name = "WardenSlamCrack" };
            beam._mesh.SetVertices(verts);
            beam._mesh.SetTriangles(tris, 0);
            beam._colours = new Color[verts.Count];
            beam._radius = heights.ToArray();
            beam._dark = dark;
            beam._glow = glow;
            beam._reach = reach;
            beam._born = Time.time;
            parent.AddComponent<MeshFilter>().sharedMesh = beam._mesh;
            var renderer = (Renderer)parent.AddComponent<MeshRenderer>();
            // Colours ride the vertex stream on a white base.
            beam._material = new Material(source) { mainTexture = Texture2D.whiteTexture };
            beam._material.SetColor("_Color", Color.white);
            NovaClear.Mark(beam._material);
            renderer.sharedMaterial = beam._material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            beam.Apply(0f);
            return beam;
        }
        /// <summary>GROWTH: the crack EXTENDS from its caster; Tip is how far
        /// it has reached at this age, and Reveal fades each point in as the
        /// tip passes it.</summary>
        public static float Tip(float age, float reach) { float c = Mathf.Clamp01(age / GrowSeconds); return reach * (1f - (1f - c) * (1f - c)); }
        /// <summary>
        /// A point goes from hidden to fully shown over the 0.5 m behind the tip; aiming the tip
        /// 0.5 m past the reach lets the outermost points finish appearing.
        /// </summary>
        public static float Reveal(float age, float radius, float reach) { return Mathf.Clamp01((Tip(age, reach + 0.5f) - radius) / 0.5f); }
        private void Update()
        {
            float age = Time.time - _born;
            if (age >= Seconds) { Destroy(gameObject); return; }
            Apply(age);
        }
        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
        }
        private void Apply(float age)
        {
            float fade = 1f - WardenLook.Edge(FadeFromSeconds / Seconds, 1f, age / Seconds);
            for (int i = 0; i < _colours.Length; i++)
            {
                float r = _radius[i];
                float bright = Reveal(age, r, _reach);
                // Cooling starts when growth reaches the point, so the outer parts of the crack
                // stay hot longer.
                float since = age - GrowSeconds * (r / _reach);
                float flame = 1f - WardenLook.Edge(0f, GlowSeconds, since); flame *= flame;
                // Alpha is stripped from both colours because the vertex alpha carries only reveal
                // times fade.
                Color body = Color.Lerp(new Color(_dark.r, _dark.g, _dark.b), new Color(_glow.r, _glow.g, _glow.b) * (1f + 1.4f * flame), flame);
                _colours[i] = new Color(body.r, body.g, body.b, bright * fade);
            }
            _mesh.colors = _colours;
        }
    }
}
