using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Vec2 = Conflux.Sim.Vec2;
using Element = Conflux.Sim.Element;
using Tuning = Conflux.Sim.Tuning;
using LichTrace = Conflux.Sim.LichTrace;
using SimScalar = Conflux.Sim.SimScalar;

namespace Conflux.Presentation
{
    public sealed partial class LichView : MonoBehaviour, IBossPresence
    {
        /// <summary>
        /// Breaks her body into pieces that fly out from her breast, then hides what is left
        /// of her: renderers, crystals, light, mist, motes and hand frost.
        /// </summary>
        private void Shatter()
        {
            // _shatteredAt is the zero for every piece's age in DrawPieces.
            _shattered = true;
            _shatteredAt = Time.time;
            // The burst point sits 2.4 units above her root. Piece headings are measured from it.
            var at = transform.position + Vector3.up * 2.4f;
            Mist(at, 80, 1.8f, 3.5f);
            Glints(at, 160, 1.6f, 8f);
            // Flashes only play when _fx is set and has a heavy void impact.
            if (_fx != null)
            {
                var flash = _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Heavy);
                if (flash != null)
                {
                    foreach (var lift in new[]
                    {
                        Vector3.up * 3.2f,
                        Vector3.up * 1.6f + Vector3.left * 0.8f,
                        Vector3.up * 1.4f + Vector3.right * 0.8f,
                    })
                        WardenStrikes.ScaleParticles(Instantiate(flash, transform.position + lift, Quaternion.identity).gameObject, 2.6f);
                }
            }
            _onImpact?.Invoke(_deadSim, FeedbackRules.ShakeTier.Heavy, 1f);
            RingOfSpikes(_deadSim, 2.2f, 12, 1.4f, 1.6f);

            // Seeded from her id, so she breaks the same way every time.
            var seed = EnemyId * 7919 + 77;
            // Random stays the same for a given EnemyId, so the break pattern repeats exactly as
            // long as the draw order below is unchanged.
            var rng = new System.Random(seed);
            float F(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            // Bodies are gathered while they are still enabled. The enabled filter relies on this
            // running before the renderers are switched off below.
            var bodies = new List<Renderer>();
            if (_model != null)
                foreach (var r in _model.GetComponentsInChildren<Renderer>(false))
                    if ((r is SkinnedMeshRenderer || r is MeshRenderer)
                        && r.enabled && !r.name.StartsWith("OutlineHull") && !r.name.StartsWith("Glow"))
                        bodies.Add(r);

            foreach (var r in bodies)
            {
                Mesh mesh;
                var dispose = false;
                var local = r.transform.localToWorldMatrix;
                if (r is SkinnedMeshRenderer sk)
                {
                    mesh = new Mesh();
                    // The baked mesh is new and owned here, so it is destroyed once it has been
                    // cut, on every path.
                    sk.BakeMesh(mesh, true);   // true: baked with her own world scale applied
                    // without her own scale: the bake already carries it
                    local = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                    dispose = true;
                }
                else
                {
                    var f = r.GetComponent<MeshFilter>();
                    mesh = f != null ? f.sharedMesh : null;
                }
                if (mesh == null || mesh.vertexCount == 0)
                {
                    if (dispose) Destroy(mesh);
                    continue;
                }
                foreach (var part in ForgeBreak.Cut(mesh, local, cell: 0.55f))
                {
                    var p = new GameObject("LichPiece");
                    p.transform.SetParent(_shapes, false);
                    p.transform.position = part.Centre;
                    p.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                    var pr = (Renderer)p.AddComponent<MeshRenderer>();
                    pr.sharedMaterials = r.sharedMaterials;    // her skin, verbatim, shared not copied
                    pr.shadowCastingMode = ShadowCastingMode.On;

                    var outward = part.Centre - at;
                    outward.y = 0;
                    // A piece right under the burst point has no horizontal direction, so it gets
                    // a random heading instead.
                    outward = outward.sqrMagnitude > 1e-3f
                        ? outward.normalized
                        : Quaternion.Euler(0, F(0, 360), 0) * Vector3.forward;
                    _pieces.Add(new Piece
                    {
                        T = p.transform,
                        Mesh = part.Mesh,
                        Velocity = outward * F(2f, 6.5f) + Vector3.up * F(1.5f, 5.5f),
                        Spin = new Vector3(F(-1f, 1f), F(-1f, 1f), F(-1f, 1f)) * F(120f, 480f),
                        Life = F(2.2f, 3.2f),
                    });
                }
                // The cut pieces must no longer need the baked mesh once the loop ends, since it
                // is freed here.
                if (dispose) Destroy(mesh);
            }

            // Runs after the pieces are built, and the pieces live under _shapes, so they must not
            // be children of this object or they would be hidden too.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.enabled = false;   // particle renderers stay on
            if (_crystals != null) foreach (var c in _crystals) if (c != null) c.enabled = false;
            if (_light != null) _light.enabled = false;
            Switch(_mist, false);
            Switch(_motes, false);
            if (_handFrost != null) foreach (var ps in _handFrost) Switch(ps, false);
        }

        private void DrawPieces(float dt)
        {
            // The early return skips Time.time when there is nothing to move.
            if (_pieces.Count == 0) return;
            var age = Time.time - _shatteredAt;
            // Walks backwards so RemoveAt does not skip the next piece.
            for (var i = _pieces.Count - 1; i >= 0; i--)
            {
                var f = _pieces[i];
                if (f.T == null) { _pieces.RemoveAt(i); continue; }
                if (age >= f.Life)
                {
                    Destroy(f.T.gameObject);
                    // Piece meshes come from ForgeBreak.Cut for this piece alone, so they are
                    // destroyed with it.
                    if (f.Mesh != null) Destroy(f.Mesh);   // the owner made these, the owner ends them
                    _pieces.RemoveAt(i);
                    continue;
                }
                f.Velocity += Vector3.down * 16f * dt;
                var at = f.T.position + f.Velocity * dt;
                if (at.y < 0.15f)
                {
                    at.y = 0.15f;
                    // The first touch bounces at a quarter of the fall speed and keeps 0.4 of the
                    // sideways speed. After that it only slides, losing 15 % of its sideways speed
                    // per frame.
                    if (!f.Landed)
                    {
                        f.Velocity = new Vector3(f.Velocity.x * 0.4f, Mathf.Abs(f.Velocity.y) * 0.25f, f.Velocity.z * 0.4f);
                        f.Landed = true;
                    }
                    else f.Velocity = new Vector3(f.Velocity.x * 0.85f, 0, f.Velocity.z * 0.85f);
                }
                f.T.position = at;
                // Landed pieces spin at a fifth of their speed.
                f.T.Rotate(f.Spin * dt * (f.Landed ? 0.2f : 1f), Space.Self);
                var left = f.Life - age;
                // Scale holds at 1 until the last 0.6 s, then eases to 0. With 0.3 s left, that is
                // SmoothStep(0.5) = 0.5.
                f.T.localScale = Vector3.one * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(left / 0.6f));
            }
        }
        private sealed class Spike
        {
            public Transform T;
            public MeshRenderer Renderer;
            public float Born, Height, Life, Rise, Width, Flash;
            public bool Rooted;
            public Quaternion Turn;
        }

        /// <summary>Snapshot of one still-queued spike.</summary>
        private struct QueuedSpike
        {
            public Vec2 At;
            public Vector3 Lean;
            public float Height;
            public float Life;
            public float Due;
            public bool Rooted;
        }

        private sealed class Fragment
        {
            public Transform T;
            public MeshRenderer Renderer;
            public Vector3 Velocity, Spin;
            public float Born, Life, Size;
            public bool Landed;
        }

        private sealed class Piece
        {
            public Transform T;
            public Mesh Mesh;
            public Vector3 Velocity, Spin;
            public float Life;
            public bool Landed;
        }

        public static readonly float TraceLead =
            (float)(LichTrace.WaveRadius
                    + Tuning.LichTraceSpeed * SimScalar.FromRaw(1288490240L) * SimScalar.FromRaw(1073741824L));

        private static readonly int ShadowColourId = Shader.PropertyToID("_Color");
        private static readonly int DomeColorId = Shader.PropertyToID("_Color");
        private static readonly int DomeFlashId = Shader.PropertyToID("_Flash");
        private static readonly int DomeBaseId = Shader.PropertyToID("_Base");
        private static readonly int DomeSpecId = Shader.PropertyToID("_Spec");
        private static readonly int DomeCapId = Shader.PropertyToID("_Cap");
        private static readonly int DomeFresnelId = Shader.PropertyToID("_FresnelPower");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int IceMidId = Shader.PropertyToID("_Mid");
        private static readonly int IceDeepId = Shader.PropertyToID("_Deep");

        private static readonly float SinkSeconds = (float)Tuning.BossSinkSeconds;
        private static readonly float[] IntroBeatAt =
        {
            0f,
            (float)Tuning.BossEmergeSeconds,
            LichLook.IntroCastSince,
        };

        private sealed class Front
        {
            public int Tick;
            public float Prev, Cur, Spiked;
            public int Stations;
        }

        private sealed class WallSlot
        {
            public Transform Root;
            public Transform Body;
            public MeshRenderer Slab;
            public Vec2 Centre, Axis;
            public bool Standing, Sinking;
            public float SinkAt;
            public readonly List<MeshRenderer> Crystals = new List<MeshRenderer>();
            public float Seed;
        }
    }

    /// <summary>
    /// The encounter's lightning, drawn: jagged bolt paths, forks off them, clipping to a
    /// disc, the radial fade and the colour a bolt dies through.
    /// </summary>
    public static class Lightning
    {
        public const float RadialFullOut = 0.5f;
        public const float RadialRim = 0.06f;

        /// <summary>
        /// A strand dimming toward <see cref="Deep"/> over its life, alpha gone at the end.
        /// <param name="t">0..1 through the life.</param>
        /// </summary>
        public static Color Fading(Color live, float t)
        {
            t = Mathf.Clamp01(t);
            var c = Color.Lerp(live, Deep, Mathf.SmoothStep(0f, 1f, t));
            // Alpha falls with t²: about 0.75 of live alpha at t = 0.5 and 0 at t = 1, while the
            // hue reaches Deep.
            c.a = live.a * (1f - t * t);
            return c;
        }

        /// <summary>
        /// A jagged path from <paramref name="from"/> to <paramref name="to"/>, written into
        /// <paramref name="points"/>[0..count). <paramref name="count"/> − 1 must be a power of
        /// two. Midpoint displacement, halving the displacement at every level.
        /// Deterministic in UnityEngine.Random's state — the caller seeds it.
        /// </summary>
        /// <param name="bend">One arc over the whole bolt, perpendicular to its own run.</param>
        public static void Jag(Vector3[] points, int count, Vector3 from, Vector3 to,
            float amplitude, float bend = 0f)
        {
            points[0] = from;
            points[count - 1] = to;
            var run = to - from;
            // The jag displaces in the two directions perpendicular to the run (world-horizontal,
            // so a near-vertical run still has a spread).
            var spread = Vector3.Cross(run, Vector3.up);
            // A run straight up has no cross product with up, so it falls back to world right to
            // still get a spread.
            spread = spread.sqrMagnitude > 1e-6f ? spread.normalized : Vector3.right;
            var across = Vector3.Cross(spread, run).normalized;
            if (across.sqrMagnitude < 1e-6f) across = Vector3.up;

            var amp = amplitude;
            // Spans halve each level, so count − 1 must be a power of two to reach every vertex.
            // With count = 9, the spans are 8, 4 and 2, filling index 4, then 2 and 6, then the
            // odd indices. Each point is set from two neighbours already written.
            for (var span = count - 1; span > 1; span /= 2)
            {
                var half = span / 2;
                for (var i = half; i < count - 1; i += span)
                {
                    var mid = (points[i - half] + points[i + half]) * 0.5f;
                    points[i] = mid + spread * Random.Range(-amp, amp)
                                    // one side carries most of the wiggle
                                    + across * (Random.Range(-amp, amp) * 0.6f);
                }
                // Each level's wiggle is 0.55 of the last. With amplitude 1 and count = 9, the
                // levels use ±1, ±0.55 and ±0.3025.
                amp *= 0.55f;
            }
            if (bend != 0f)
                for (var i = 1; i < count - 1; i++)
                    points[i] += spread * (bend * Mathf.Sin(Mathf.PI * i / (count - 1)));
        }

        /// <summary>
        /// Forks one sub-bolt off <paramref name="path"/> into <paramref name="into"/>: rooted on
        /// the main bolt at 25–75 %, leaving it at 25–55 degrees to either side and slightly down,
        /// turned toward <paramref name="inward"/> when one is given. Returns the root's index.
        /// </summary>
        public static int Fork(Vector3[] path, int pathCount, Vector3[] into, int count,
            float length, float amplitude, Vector3 inward = default)
        {
            var k = Random.Range(pathCount / 4, pathCount * 3 / 4 + 1);
            // Clamped to pathCount − 2 so path[k + 1] below is always in range. pathCount must be
            // at least 2.
            k = Mathf.Clamp(k, 0, pathCount - 2);
            var root = path[k];

            var along = (path[k + 1] - root).normalized;
            if (along.sqrMagnitude < 1e-6f) along = Vector3.forward;
            var away = Quaternion.AngleAxis(Random.Range(25f, 55f)
                                            * (Random.value < 0.5f ? -1f : 1f), Vector3.up) * along
                       + Vector3.down * Random.Range(0f, 0.3f);
            if (inward.sqrMagnitude > 1e-6f)
            {
                var outward = inward.normalized;
                var inwardness = Vector3.Dot(away, outward);
                // If the fork points against inward, it is mirrored across the plane normal to it,
                // so its inward component is never negative.
                if (inwardness < 0f) away -= 2f * inwardness * outward;
            }

            Jag(into, count, root, root + away.normalized * length, amplitude);
            return k;
        }

        /// <summary>
        /// The part of <paramref name="path"/> that lies inside the horizontal disc around
        /// <paramref name="centre"/>, written into <paramref name="into"/> from its start and
        /// clipped at the radius. Returns the vertex count; 0 when the path does not start
        /// inside the disc.
        /// </summary>
        public static int Within(Vector3[] path, int count, Vector3 centre, float radius,
            Vector3[] into)
        {
            // Only x and z count, so a bolt is clipped to a vertical cylinder and its height is
            // ignored.
            if (count < 1 || radius <= 0f || Flat(path[0] - centre) > radius * radius) return 0;
            into[0] = path[0];
            for (var i = 1; i < count; i++)
            {
                if (Flat(path[i] - centre) <= radius * radius) { into[i] = path[i]; continue; }
                var a = path[i - 1];
                var d = path[i] - a;
                var o = a - centre;
                float qa = d.x * d.x + d.z * d.z;
                float qb = 2f * (o.x * d.x + o.z * d.z);
                float qc = o.x * o.x + o.z * o.z - radius * radius;
                // The larger root of the flat quadratic |o + d·t|² = r² is where the segment
                // leaves the disc, since a is inside and path[i] is outside. Example: a at the
                // centre, d = (4,·,0), r = 2 gives qa = 16, qb = 0, qc = −4, so t = 16 / 32 = 0.5.
                // The clamp and Max(0, …) keep rounding from pushing t off the segment or taking a
                // root of a negative.
                var t = qa > 1e-8f ? Mathf.Clamp01((-qb + Mathf.Sqrt(Mathf.Max(0f, qb * qb - 4f * qa * qc))) / (2f * qa)) : 0f;
                into[i] = a + d * t;
                // The path stops at the first vertex outside the disc, so a bolt that leaves and
                // comes back is cut short at its exit.
                return i + 1;
            }
            return count;
        }

        private static float Flat(Vector3 v) => v.x * v.x + v.z * v.z;

        /// <summary>
        /// A radial bolt's weighting: full up to <see cref="RadialFullOut"/> of the way out,
        /// then easing down to <see cref="RadialRim"/> at the far end.
        /// </summary>
        public static float RadialFade(float share)
        {
            // Example: share 0.75 gives InverseLerp 0.5, SmoothStep 0.5, weight about 0.53. A
            // share of 0.5 or less gives 1.
            return Mathf.Lerp(1f, RadialRim,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RadialFullOut, 1f, share)));
        }

        public static LineRenderer Line(Transform parent, string name, Material material, int points)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.positionCount = points;
            line.useWorldSpace = true;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 2;
            line.numCornerVertices = 1;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Starts hidden; the caller shows it once positions are written.
            line.enabled = false;
            return line;
        }

        public static readonly Color Core = new Color(1f, 0.97f, 1f, 1f);        // the flash
        public static readonly Color Glow = ElementPalette.Storm;                // storm's violet
        public static readonly Color PlainBeam = new Color(0.62f, 0.3f, 1f);     // storm-violet charge-beam
        public static readonly Color BlizzardBeam = new Color(0.20f, 0.62f, 1f); // blizzard's frost azure
        public static readonly Color Deep = new Color(0.26f, 0.14f, 0.62f, 1f);  // where a fading strand ends
        public static readonly Color Halo = new Color(0.10f, 0.04f, 0.28f, 0.6f);
    }
}
