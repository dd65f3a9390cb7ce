/*
 * Draws the visuals of a boss's tome phase: a domed shield around a centre, lightning from struck
 * tomes onto the dome, cracks that grow with each hit, sky bolts, sparks around charged tomes,
 * floor rings, and the dome bursting into shards. Moment turns simulation events into records in
 * small fixed pools (arc and bolt rings, four crack slots). Step is called every frame with the
 * boss state, and it replays those records against Time.time to draw or hide each piece. Hit and
 * Split aim at the _centre that the last Step stored, so Step should run before events land. Crack
 * paths and shard triangles are built once from fixed seeds, so they look the same every fight,
 * and Destroy releases the meshes and the root object.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// Everything the player sees of the Hound's tomes, in one place: the lightning
    /// each struck tome throws onto the shield, the cracks those blows leave across
    /// the shield, the sparks around charged tomes, and the shield breaking when the
    /// last tome falls.
    /// </summary>
    public sealed class HoundTomeView
    {
        /// <summary>
        /// Several channels go above 1, so these colours are over-bright on purpose for a glowing
        /// material. ShieldTone's alpha is the dome's full opacity before rise, thinning and burn
        /// are applied.
        /// </summary>
        private static readonly Color ShieldTone = new Color(0.62f, 0.30f, 1.50f, 0.50f);
        private static readonly Color CoreTone = new Color(1.10f, 0.62f, 2.40f, 1.00f);
        private static readonly Color HaloTone = new Color(0.50f, 0.18f, 1.30f, 0.32f);
        private static readonly Color TomePulse = new Color(1.30f, 0.80f, 2.60f, 0.90f);
        private static readonly Color ShockTone = new Color(1.20f, 0.60f, 2.80f, 1.00f);

        /// <summary>
        /// Cached shader property ids, used to write per-renderer overrides through _block.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int BaseId = Shader.PropertyToID("_Base");
        private static readonly int SpecId = Shader.PropertyToID("_Spec");
        private static readonly int CapId = Shader.PropertyToID("_Cap");
        private static readonly int FresnelId = Shader.PropertyToID("_FresnelPower");

        /// <summary>
        /// Width along a tapered line: full at the start and 15% at the end. Only crack lines use
        /// it.
        /// </summary>
        private static readonly AnimationCurve Taper = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.15f));

        /// <summary>Points along one spark.</summary>
        public const int SparkPoints = 5;

        /// <summary>
        /// Pool sizes. There are ArcPool arc lines and Bolts sky bolts, each reused round-robin.
        /// Sparks are kept per book, SparksPerBook of them for each of the Tomes slots, and there
        /// are Tomes crack slots.
        /// </summary>
        private const int ArcPoints = 14;
        private const int Tomes = 4;
        private const int ArcPool = 8;
        private const int Bolts = 4;
        private const int SparksPerBook = 6;

        /// <summary>Longest crack branch.</summary>
        private const int BranchPoints = 9;

        /// <summary>How long a snap of lightning stays up.</summary>
        public const float ArcSeconds = 0.30f;

        public const float BurnSeconds = 0.55f;
        public const float BookHeight = 2f;
        public const float BookBob = 0.12f;
        public const float ShatterSeconds = 0.7f;

        /// <summary>
        /// World radius of the dome. Arcs, cracks, the shock ring and the shards all scale from it.
        /// </summary>
        private const float ShieldRadius = 3.4f;
        private const float RiseSeconds = 0.3f;
        private const float FlashSeconds = 0.18f;
        private const float PulseSeconds = 0.25f;
        private const float ArcLeap = 0.4f;
        private const float LandElevation = 0.5f;
        private const float ShieldBase = 0.16f;
        private const float ShieldFresnel = 2.4f;
        private const float ShieldSpec = 0.9f;
        private const float ShieldCap = 0.25f;
        private const float FlashGain = 3f;
        private const float ShieldThinning = 0.17f;
        /// <summary>
        /// Each hit adds CrackStep to a crack's target, capped at 1 (three hits give 0.45, 0.9,
        /// 1.0). A destroyed tome sets the target to CrackBroken, and the 1.2 above 1 drives the
        /// rift branches open.
        /// </summary>
        private const float CrackStep = 0.45f;
        private const float CrackBroken = 2.2f;
        private const float CrackGrowRate = 6f;
        private const float CrackLift = 1.012f;
        private const float CrackCore = 0.05f;
        private const float HaloWidth = 4f;
        private const float SparkFrames = 2f;
        private const float SparkCore = 0.05f;
        private const float SparkHalo = 1.8f;
        private const float BoltSeconds = 0.5f;
        private const float BoltClimb = 0.12f;
        private const float SkyBoltWidth = 2.6f;
        private const float PulseEdge = 0.2f;
        private const float ShardSpeed = 4.5f;
        private const float ShardFall = 9f;
        private const float ShardSpin = 540f;
        private const float ShockSeconds = 0.5f;
        private const float ShockReach = 7f;
        private const float ShockWidth = 0.6f;

        /// <summary>
        /// Floor painter that draws the pulse rings, the shock ring and the flash disc.
        /// </summary>
        private readonly BossTelegraphs _floor;
        private readonly Transform _root;
        private readonly Mesh _shellMesh;
        private readonly Mesh _shardMesh;
        private readonly MeshRenderer _shell;
        private readonly MeshRenderer _shards;
        private readonly Shard[] _shardSet;
        /// <summary>
        /// Three world-space corners per shard, rewritten each frame while the shatter plays.
        /// </summary>
        private readonly Vector3[] _shardCorners;
        /// <summary>
        /// One property block shared by the shell and the shards. Each user reloads it from its own
        /// renderer before writing.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        /// <summary>
        /// Arc ring buffer. _arcFrom and _arcTo are the endpoints and _arcAt is the strike time.
        /// Slot i of each array belongs to _arcs[i].
        /// </summary>
        private readonly Glow[] _arcs = new Glow[ArcPool];
        private readonly Vector3[] _arcFrom = new Vector3[ArcPool];
        private readonly Vector3[] _arcTo = new Vector3[ArcPool];
        private readonly float[] _arcAt = new float[ArcPool];
        private readonly Glow[] _bolts = new Glow[Bolts];
        private readonly Vector3[] _boltFrom = new Vector3[Bolts];
        private readonly Vector3[] _boltTo = new Vector3[Bolts];
        private readonly float[] _boltAt = new float[Bolts];
        /// <summary>
        /// Flat array indexed book * SparksPerBook + i.
        /// </summary>
        private readonly Glow[] _sparks = new Glow[Tomes * SparksPerBook];
        private readonly Vector3[] _sparkPoints = new Vector3[SparkPoints];
        private readonly Crack[] _cracks = new Crack[Tomes];
        /// <summary>
        /// Scratch buffers filled before each Show call, so no per-frame allocation is needed.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[ArcPoints];
        private readonly Vector3[] _crackPoints = new Vector3[BranchPoints];

        /// <summary>
        /// Shield centre in sim space, set each Step and read by Hit and Split.
        /// </summary>
        private Vec2 _centre;
        private int _nextArc;
        private int _nextBolt;
        private bool _wasUp;
        /// <summary>
        /// Raise progress from 0 to 1. Any value above 0 means the dome is at least partly visible.
        /// </summary>
        private float _rise;
        /// <summary>
        /// Starting at negative infinity makes every age-based fade begin at zero, so nothing
        /// flashes or shatters before it is triggered.
        /// </summary>
        private float _flashAt = float.NegativeInfinity;
        private float _shatteredAt = float.NegativeInfinity;

        public HoundTomeView(Renderer prototype, Transform parent, Material arc)
        {
            // _root must exist before the crack loop, because Plan parents its crack lines under
            // it.
            _floor = new BossTelegraphs(prototype, parent, "HoundTomes");
            _root = new GameObject("Hound tomes").transform;
            _root.SetParent(parent, false);

            // Negative-infinity strike times give infinite ages, so every pooled arc and bolt
            // starts hidden.
            for (int i = 0; i < _arcAt.Length; i++)
            {
                _arcAt[i] = float.NegativeInfinity;
            }
            for (int i = 0; i < _boltAt.Length; i++)
            {
                _boltAt[i] = float.NegativeInfinity;
            }
            for (int i = 0; i < _cracks.Length; i++)
            {
                // The cracks are planned even when arc is null. Their branches then have no Line,
                // and DrawCrack skips them.
                _cracks[i] = new Crack { Branches = Plan(i, arc) };
            }

            // Without a line material, no arc, bolt or spark Glow is made. Step and Spark skip the
            // null slots.
            if (arc != null)
            {
                for (int i = 0; i < _arcs.Length; i++)
                {
                    _arcs[i] = new Glow(_root, "Hound tome arc", arc, ArcPoints, false);
                }
                for (int i = 0; i < _bolts.Length; i++)
                {
                    _bolts[i] = new Glow(_root, "Hound tome sky bolt", arc, ArcPoints, false);
                }
                for (int i = 0; i < _sparks.Length; i++)
                {
                    _sparks[i] = new Glow(_root, "Hound tome spark", arc, SparkPoints, false);
                }
            }

            // If the dome material is missing, the constructor stops here and leaves the shell,
            // shard set and shard mesh null. Shield, Shards and Destroy all allow for that.
            Material dome = Resources.Load<Material>("WardenNovaDome");
            if (dome == null)
            {
                return;
            }

            _shellMesh = ForgeVentShield.ShellMesh(180f);
            _shell = Renderer("Hound shield", _shellMesh, dome);

            _shardSet = ShardSet();
            // Every shard owns its own three vertices, with no sharing, so each can move and spin
            // on its own and gets flat normals.
            _shardCorners = new Vector3[_shardSet.Length * 3];
            _shardMesh = new Mesh { name = "Hound shield shards", hideFlags = HideFlags.DontSave };
            _shardMesh.MarkDynamic();
            _shardMesh.vertices = _shardCorners;
            int[] triangles = new int[_shardCorners.Length];
            // Triangle indices are simply 0..n-1, with corners i*3 to i*3+2 forming shard i.
            for (int i = 0; i < triangles.Length; i++)
            {
                triangles[i] = i;
            }
            _shardMesh.triangles = triangles;
            _shards = Renderer("Hound shield shards", _shardMesh, dome);
        }

        /// <summary>Whether the tome shield stands.</summary>
        public static bool ShieldUp(BossState s)
        {
            // A null state counts as shield down.
            return s != null && s.InTomeWindow;
        }

        /// <summary>Whether an arc struck this long ago is still drawn.</summary>
        public static bool ArcShows(float secondsSinceHit)
        {
            return secondsSinceHit < ArcSeconds;
        }

        public static float BookLift(float time, int index)
        {
            // Height of a floating book: 2 plus or minus 0.12, with the index shifting the sine
            // phase by one radian per book so they don't bob in step.
            return BookHeight + BookBob * Mathf.Sin(time * 2.8f + index);
        }

        public static bool TomesCharged(BossState s)
        {
            // Charged during the tome window, or while the AI winds up the PageHold attack. Spark
            // treats the second case as the squall.
            return s != null && (s.InTomeWindow || s.Ai.State == new StateId(AiAttack.PageHold, AiStage.WindUp));
        }

        /// <summary>
        /// Sparks per book. Outside the squall there are 3; in the squall the next book gets 6 and
        /// the others 4. The largest value equals SparksPerBook.
        /// </summary>
        public static int Sparks(bool squall, bool next)
        {
            if (!squall)
            {
                return 3;
            }
            return next ? 6 : 4;
        }

        /// <summary>
        /// The dome loses 17% opacity per destroyed tome, counting only up to three: 0 gives 1, 1
        /// gives 0.83, 2 gives 0.66, 3 or more gives 0.49.
        /// </summary>
        public static float ShieldOpacity(int destroyed)
        {
            return 1f - ShieldThinning * Mathf.Clamp(destroyed, 0, 3);
        }

        public static float ShardAlpha(float since)
        {
            // Eases out quadratically. At 0.35 s t is 0.5 and alpha 0.75, and from ShatterSeconds
            // on alpha is 0.
            float t = Mathf.Clamp01(since / ShatterSeconds);
            return 1f - t * t;
        }

        /// <summary>
        /// Returns point index of a spark in the book's local space, which is about 1.72 by 1.12
        /// around the origin. The same seed always gives the same spark. Index 0 lies on the rim at
        /// a hashed position. The last point either runs 8% to 20% further round the rim or, in
        /// about 35% of seeds, jumps to the spine at x = 0.
        /// </summary>
        public static Vector3 SparkPoint(float seed, int index)
        {
            float t = index / (SparkPoints - 1f);
            float along = Noise(seed);
            float span = 0.08f + 0.12f * Noise(seed + 1f);
            Vector3 start = Rim(along);
            Vector3 end = Noise(seed + 2f) < 0.35f
                ? new Vector3(0f, 0.06f, Mathf.Clamp(start.z, -0.5f, 0.5f))
                : Rim(along + span);
            Vector3 point = Vector3.Lerp(start, end, t);
            // The endpoints stay exact so the spark starts and ends on the book. Only the interior
            // points are jittered.
            if (index == 0 || index == SparkPoints - 1)
            {
                return point;
            }

            // Interior points wander up to 0.07 in x and z and arch up by a sine bulge, then are
            // clamped to stay over the book.
            float bulge = Mathf.Sin(t * Mathf.PI);
            point.x += (Noise(seed + 3f + index) - 0.5f) * 0.14f;
            point.z += (Noise(seed + 7f + index) - 0.5f) * 0.14f;
            point.y += bulge * (0.05f + 0.12f * Noise(seed + 11f + index));
            point.x = Mathf.Clamp(point.x, -0.95f, 0.95f);
            point.z = Mathf.Clamp(point.z, -0.65f, 0.65f);
            return point;
        }

        /// <summary>
        /// Maps the fractional part of along onto the perimeter of a 1.72 by 1.12 rectangle,
        /// walking the near edge, the right edge, the far edge and the left edge in turn. For
        /// example, along 0.25 gives d 1.42, so x is 0.56 and z is -0.56. The height rises with
        /// |x|, from 0.04 at the spine to about 0.30 at the outer edges, like open pages.
        /// </summary>
        private static Vector3 Rim(float along)
        {
            float d = (along - Mathf.Floor(along)) * 2f * (1.72f + 1.12f);
            float x;
            float z;
            if (d < 1.72f)
            {
                x = -0.86f + d;
                z = -0.56f;
            }
            else if ((d -= 1.72f) < 1.12f)
            {
                x = 0.86f;
                z = -0.56f + d;
            }
            else if ((d -= 1.12f) < 1.72f)
            {
                x = 0.86f - d;
                z = 0.56f;
            }
            else
            {
                d -= 1.72f;
                x = -0.86f;
                z = 0.56f - d;
            }
            return new Vector3(x, 0.04f + 0.3f * Mathf.Abs(x), z);
        }

        /// <summary>
        /// Makes an inactive child of _root that casts and receives no shadows. Shield and Shards
        /// switch it on when needed.
        /// </summary>
        private MeshRenderer Renderer(string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return renderer;
        }

        /// <summary>
        /// Builds the crack shape for one slot, seeded by its index so each slot keeps its own
        /// pattern. Paths are 2D offsets from the impact point: x is an azimuth offset and y an
        /// elevation offset, later wrapped onto the dome by DrawCrack.
        /// </summary>
        private Branch[] Plan(int index, Material material)
        {
            System.Random random = new System.Random(7919 * (index + 1));
            List<Branch> branches = new List<Branch>();

            float Next()
            {
                return (float)random.NextDouble();
            }

            // Random-walk branch: each step turns by up to plus or minus turn/2 radians and moves
            // step times 0.7 to 1.3. From is the fraction of its parent's growth at which it
            // starts to show.
            Branch Grow(Vector2 from, float heading, int count, float step, float turn, bool split, float start, float width)
            {
                Branch branch = new Branch { Count = count, Split = split, From = start, Width = width };
                branch.Path[0] = from;
                for (int i = 1; i < count; i++)
                {
                    heading += (Next() - 0.5f) * turn;
                    branch.Path[i] = branch.Path[i - 1] + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * step * (0.7f + 0.6f * Next());
                }
                branches.Add(branch);
                return branch;
            }

            // Three trunks spread about 120 degrees apart, each with a 4-point fork from point 2,
            // 3 or 4. The fork's From is fork/6, the trunk's 6 segments, so the fork appears when
            // the trunk tip reaches it.
            float spin = Next() * Mathf.PI * 2f;
            for (int i = 0; i < 3; i++)
            {
                float heading = spin + i * Mathf.PI * 2f / 3f + (Next() - 0.5f) * 0.6f;
                Branch trunk = Grow(Vector2.zero, heading, 7, 0.085f, 0.9f, false, 0f, 1f);
                int fork = 2 + random.Next(3);
                Grow(trunk.Path[fork], heading + (Next() < 0.5f ? -1f : 1f) * (0.6f + 0.5f * Next()), 4, 0.07f, 0.8f, false, fork / 6f, 0.6f);
            }
            // Two longer, wider rifts, roughly opposite each other, marked Split so they grow only
            // after a tome is destroyed. Their forks start at point 3 to 5 with From fork/8. Every
            // slot gets 10 branches, each within BranchPoints.
            for (int i = 0; i < 2; i++)
            {
                float heading = spin + Mathf.PI / 3f + i * Mathf.PI + (Next() - 0.5f) * 0.5f;
                Branch rift = Grow(Vector2.zero, heading, 9, 0.15f, 0.7f, true, 0f, 1.3f);
                int fork = 3 + random.Next(3);
                Grow(rift.Path[fork], heading + (Next() < 0.5f ? -1f : 1f) * (0.5f + 0.5f * Next()), 5, 0.1f, 0.8f, true, fork / 8f, 0.8f);
            }

            if (material != null)
            {
                foreach (Branch branch in branches)
                {
                    branch.Line = new Glow(_root, "Hound shield crack", material, BranchPoints, true);
                }
            }
            return branches.ToArray();
        }

        /// <summary>
        /// Cuts a unit hemisphere into four latitude bands of 16, 13, 10 and 6 quads, with each
        /// quad split into two triangles, 90 shards in all. A fixed seed makes the pieces the same
        /// every time.
        /// </summary>
        private static Shard[] ShardSet()
        {
            Vector3 On(float azimuth, float elevation)
            {
                return new Vector3(Mathf.Cos(elevation) * Mathf.Sin(azimuth), Mathf.Sin(elevation), Mathf.Cos(elevation) * Mathf.Cos(azimuth));
            }

            // Stores corners relative to the triangle's centre so they can be spun in place. The
            // spin axis is perpendicular to the centre, with a random tilt, and falls back to
            // right when degenerate. Speed ranges 0.6 to 1.4. Spin is -1.0 to -0.5 when the draw
            // is below 0.5 and 1.0 to 1.5 otherwise.
            Shard Make(Vector3 a, Vector3 b, Vector3 c, float speed, float spin)
            {
                Vector3 centre = (a + b + c) / 3f;
                Vector3 axis = Vector3.Cross(centre, Vector3.up + new Vector3(speed - 0.5f, 0f, spin - 0.5f));
                return new Shard
                {
                    Centre = centre,
                    A = a - centre,
                    B = b - centre,
                    C = c - centre,
                    Axis = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.right,
                    Speed = 0.6f + 0.8f * speed,
                    Spin = (0.5f + spin) * (spin < 0.5f ? -1f : 1f),
                };
            }

            System.Random random = new System.Random(4241);

            float Next()
            {
                return (float)random.NextDouble();
            }

            int[] rows = { 16, 13, 10, 6 };
            float[] heights = { 0f, 0.38f, 0.76f, 1.14f, 1.5708f };
            List<Shard> shards = new List<Shard>();
            for (int row = 0; row < rows.Length; row++)
            {
                float step = Mathf.PI * 2f / rows[row];
                // Each row is rotated 0.37 radians further, so the seams of the bands don't line
                // up.
                float offset = row * 0.37f;
                for (int i = 0; i < rows[row]; i++)
                {
                    float left = offset + i * step;
                    float right = left + step;
                    float low = heights[row];
                    float high = heights[row + 1];
                    float jitter = step * 0.18f;
                    Vector3 lowLeft = On(left + (Next() - 0.5f) * jitter, low);
                    Vector3 lowRight = On(right + (Next() - 0.5f) * jitter, low);
                    // Upper corners get a small elevation jitter except in the top row, whose top
                    // edge stays at the pole.
                    Vector3 highLeft = On(left + (Next() - 0.5f) * jitter, high - (row < 3 ? (Next() - 0.5f) * 0.1f : 0f));
                    Vector3 highRight = On(right + (Next() - 0.5f) * jitter, high - (row < 3 ? (Next() - 0.5f) * 0.1f : 0f));
                    shards.Add(Make(lowLeft, lowRight, highRight, Next(), Next()));
                    shards.Add(Make(lowLeft, highRight, highLeft, Next(), Next()));
                }
            }
            return shards.ToArray();
        }

        /// <summary>
        /// Flashes the dome only while it is raised or rising, because Shield reads _flashAt only
        /// when _rise is above 0.
        /// </summary>
        public void Struck()
        {
            if (_rise > 0f)
            {
                _flashAt = Time.time;
            }
        }

        public void Moment(in SimEvent e)
        {
            // Sim events carry the moment kind in Other. Any kind not listed is ignored.
            switch ((HoundZoneMoment)e.Other)
            {
                case HoundZoneMoment.TomeHit:
                    Hit(e.Position);
                    return;
                case HoundZoneMoment.TomeDestroyed:
                    Split(e.Position);
                    return;
                case HoundZoneMoment.SquallStruck:
                    SkyBolt(e.Position);
                    return;
            }
        }

        private static float AzimuthTo(Vec2 from, Vec2 to)
        {
            // The x difference comes first, so azimuth 0 points along sim +Y. This matches
            // OnShield's sin for x and cos for z.
            return Mathf.Atan2((float)(to.X - from.X), (float)(to.Y - from.Y));
        }

        /// <summary>
        /// Point on a sphere of ShieldRadius * lift around the centre, raised 0.04 like the shell.
        /// Lift just above 1 keeps lines outside the surface.
        /// </summary>
        private Vector3 OnShield(float azimuth, float elevation, float lift = 1f)
        {
            Vector3 direction = new Vector3(Mathf.Cos(elevation) * Mathf.Sin(azimuth), Mathf.Sin(elevation), Mathf.Cos(elevation) * Mathf.Cos(azimuth));
            return SimSpace.ToWorld(_centre, 0.04f) + direction * (ShieldRadius * lift);
        }

        private void Hit(Vec2 tome)
        {
            float azimuth = AzimuthTo(_centre, tome);
            // Round-robin slot. A ninth hit within the arc lifetime overwrites the oldest arc.
            int slot = _nextArc++ % ArcPool;
            _arcFrom[slot] = SimSpace.ToWorld(tome, BookHeight);
            _arcTo[slot] = OnShield(azimuth, LandElevation);
            _arcAt[slot] = Time.time;

            // A repeat hit on the same tome re-aims and deepens its existing crack. If all four
            // slots belong to other tomes, the hit draws an arc but no crack.
            Crack crack = CrackFor(tome);
            if (crack == null)
            {
                return;
            }
            crack.Azimuth = azimuth;
            crack.Target = Mathf.Min(1f, crack.Target + CrackStep);
        }

        /// <summary>
        /// Looks for the live crack keyed by this tome's exact position, otherwise claims the first
        /// free slot with its growth reset to zero, otherwise returns null.
        /// </summary>
        private Crack CrackFor(Vec2 tome)
        {
            Crack free = null;
            foreach (Crack crack in _cracks)
            {
                if (crack.Live && crack.Tome == tome)
                {
                    return crack;
                }
                if (!crack.Live && free == null)
                {
                    free = crack;
                }
            }
            if (free == null)
            {
                return null;
            }
            free.Live = true;
            free.Tome = tome;
            free.Target = free.Shown = 0f;
            return free;
        }

        private void Split(Vec2 tome)
        {
            // The broken target makes DrawCrack grow the rift branches, and Step counts the crack
            // as a destroyed tome.
            Crack crack = CrackFor(tome);
            if (crack != null)
            {
                crack.Azimuth = AzimuthTo(_centre, tome);
                crack.Target = CrackBroken;
            }
            if (_rise > 0f)
            {
                _flashAt = Time.time;
            }
        }

        private void SkyBolt(Vec2 tome)
        {
            // Same round-robin as the arcs, with four bolts.
            int slot = _nextBolt++ % Bolts;
            _boltFrom[slot] = SimSpace.ToWorld(tome, BookHeight);
            _boltTo[slot] = SimSpace.ToWorld(tome, 13.04f);
            _boltAt[slot] = Time.time;
        }

        /// <summary>
        /// The order matters here. Edge detection comes first, then the floor paint, the pooled
        /// lines, the destroyed count, and finally the shell, shards, cracks and sparks that depend
        /// on it.
        /// </summary>
        public void Step(BossState state, Vec2 centre, float tick, float dt)
        {
            bool up = ShieldUp(state);
            _centre = centre;
            // On the rising edge, the old cracks and any running shatter are cleared.
            if (up && !_wasUp)
            {
                Raise();
            }
            // The dome shatters only when it drops with no books left. Setting _rise to 0 removes
            // the shell at once in favour of the shards. If it drops with books remaining, it just
            // sinks away over RiseSeconds.
            if (!up && _wasUp && state != null && state.Hound.Books.Count == 0)
            {
                _shatteredAt = Time.time;
                _rise = 0f;
            }
            _wasUp = up;
            // Full raise or lower takes RiseSeconds (0.3 s). The smoothstepped copy eases both
            // ends.
            _rise = Mathf.MoveTowards(_rise, up ? 1f : 0f, dt / RiseSeconds);
            float rise = Mathf.SmoothStep(0f, 1f, _rise);
            float since = Time.time - _shatteredAt;

            _floor.BeginPaint();
            // For 0.25 s after a flash, a ring around each book grows from radius 1 to 2.2 as it
            // fades.
            float pulse = _rise > 0f ? Mathf.Clamp01(1f - (Time.time - _flashAt) / PulseSeconds) : 0f;
            if (pulse > 0f && state != null)
            {
                foreach (Vec2 book in state.Hound.Books)
                {
                    BossTelegraphs.Shape ring = BossTelegraphs.Ring(book, Mathf.Lerp(2.2f, 1f, pulse), PulseEdge);
                    _floor.Paint(in ring, TomePulse, 0f, pulse, false);
                }
            }
            // The shock ring eases out from the dome's edge to 7 beyond it (3.4 to 10.4) over 0.5
            // s, halving its width as it fades. A full disc also flashes for the first 0.2 s.
            if (since < ShockSeconds)
            {
                float t = since / ShockSeconds;
                float ease = 1f - (1f - t) * (1f - t);
                BossTelegraphs.Shape shock = BossTelegraphs.Ring(_centre, ShieldRadius + ShockReach * ease, ShockWidth * (1f - 0.5f * t));
                _floor.Paint(in shock, ShockTone, 0f, 1f - t, false);
                float glow = Mathf.Clamp01(1f - since / 0.2f);
                if (glow > 0f)
                {
                    BossTelegraphs.Shape disc = BossTelegraphs.Circle(_centre, ShieldRadius);
                    _floor.Paint(in disc, TomePulse, 0f, glow * 0.7f, false);
                }
            }
            _floor.EndPaint();

            for (int i = 0; i < ArcPool; i++)
            {
                if (_arcs[i] == null)
                {
                    continue;
                }
                float age = Time.time - _arcAt[i];
                if (ArcShows(age))
                {
                    DrawArc(_arcs[i], _arcFrom[i], _arcTo[i], tick, i, age);
                }
                else
                {
                    _arcs[i].Hide();
                }
            }

            for (int i = 0; i < Bolts; i++)
            {
                if (_bolts[i] == null)
                {
                    continue;
                }
                float age = Time.time - _boltAt[i];
                if (age < BoltSeconds)
                {
                    // The bolt tip climbs from the book to its top point in 0.12 s and then holds
                    // there while the bolt fades out over BoltSeconds.
                    Vector3 tip = Vector3.Lerp(_boltFrom[i], _boltTo[i], Mathf.Clamp01(age / BoltClimb));
                    DrawBolt(_bolts[i], _boltFrom[i], tip, tick, i, 1f - age / BoltSeconds);
                }
                else
                {
                    _bolts[i].Hide();
                }
            }

            // Only cracks set by Split reach CrackBroken, so this counts destroyed tomes that have
            // a crack slot.
            int destroyed = 0;
            foreach (Crack crack in _cracks)
            {
                if (crack.Live && crack.Target >= CrackBroken)
                {
                    destroyed++;
                }
            }

            Shield(rise, destroyed, tick);
            Shards(since);
            foreach (Crack crack in _cracks)
            {
                DrawCrack(crack, up, rise, dt, tick);
            }
            Spark(state, tick);
        }

        private void Spark(BossState state, float tick)
        {
            // Squall means charged outside the tome window, which is the PageHold wind-up. A null
            // state gives charged false, which short-circuits the dereference.
            bool charged = TomesCharged(state);
            bool squall = charged && !state.InTomeWindow;
            // The spark shapes reroll every SparkFrames ticks, not every frame, which gives a
            // stepped crackle.
            float frame = Mathf.Floor(tick / SparkFrames);
            float time = tick * (float)Tuning.TickSeconds;
            for (int book = 0; book < Tomes; book++)
            {
                // Book slots beyond the current count stay dark. In the squall, book 0 is the next
                // one and is drawn thicker and brighter.
                bool lit = charged && book < state.Hound.Books.Count;
                bool next = squall && book == 0;
                int count = lit ? Sparks(squall, next) : 0;
                Vector3 at = lit ? SimSpace.ToWorld(state.Hound.Books[book], BookLift(time, book)) : Vector3.zero;
                Quaternion turn = HoundOpenBook.Rotation(time, book);
                for (int i = 0; i < SparksPerBook; i++)
                {
                    Glow spark = _sparks[book * SparksPerBook + i];
                    if (spark == null)
                    {
                        continue;
                    }
                    float seed = frame * 7.31f + book * 13.7f + i * 3.13f;
                    // Beyond the count all sparks are hidden. About a quarter of the rest are also
                    // skipped each frame, so the sparks flicker.
                    if (i >= count || Noise(seed) < 0.25f)
                    {
                        spark.Hide();
                        continue;
                    }
                    for (int p = 0; p < SparkPoints; p++)
                    {
                        // Local spark points are scaled by 0.68 and turned by the book's rotation
                        // at this time, then placed at the book's bobbing height.
                        _sparkPoints[p] = at + turn * (SparkPoint(seed + 1f, p) * 0.68f);
                    }
                    float width = SparkCore * (next ? 1.4f : 1f) * (0.7f + 0.6f * Noise(seed + 9f));
                    spark.Show(_sparkPoints, SparkPoints, width, next ? 1f : 0.85f, SparkHalo);
                }
            }
        }

        /// <summary>
        /// Hash-like value in [0, 1): the fractional part of a scaled sine. The same seed always
        /// gives the same value.
        /// </summary>
        private static float Noise(float seed)
        {
            float v = Mathf.Sin(seed * 12.9898f) * 43758.547f;
            return v - Mathf.Floor(v);
        }

        /// <summary>
        /// Reset for a fresh raise: it cancels any shard burst and frees and hides every crack.
        /// </summary>
        private void Raise()
        {
            _shatteredAt = float.NegativeInfinity;
            foreach (Crack crack in _cracks)
            {
                crack.Live = false;
                foreach (Branch branch in crack.Branches)
                {
                    branch.Line?.Hide();
                }
            }
        }

        /// <summary>
        /// Sideways jitter is taken across the horizontal direction of the arc, falling back to
        /// forward when the arc is nearly vertical. The arc reaches its full length in 40% of
        /// ArcSeconds (0.12 s). Until then, points past reach stack on the tip. The line arches 0.5
        /// up, and its width shrinks from 0.08 to 0.03 as it fades.
        /// </summary>
        private void DrawArc(Glow line, Vector3 from, Vector3 to, float tick, int index, float since)
        {
            Vector3 flat = to - from;
            flat.y = 0f;
            Vector3 side = Vector3.Cross(flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward, Vector3.up);
            float frame = Mathf.Floor(tick / SparkFrames);
            float reach = Mathf.Clamp01(since / (ArcSeconds * 0.4f));
            for (int i = 0; i < ArcPoints; i++)
            {
                float t = Mathf.Min(i / (ArcPoints - 1f), reach);
                float jitter = i == 0 || i == ArcPoints - 1 ? 0f : Mathf.Sin(i * 11f + frame * 5f + index) * 0.32f;
                _points[i] = Vector3.Lerp(from, to, t) + side * jitter + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.5f + jitter * ArcLeap);
            }
            float fade = 1f - Mathf.Clamp01(since / ArcSeconds);
            line.Show(_points, ArcPoints, Mathf.Lerp(0.03f, 0.08f, fade), fade, 1f);
        }

        /// <summary>
        /// The bolt runs straight to the tip, with sideways jitter of up to 0.4 and vertical jitter
        /// of up to 0.16. Its width is scaled by SkyBoltWidth and its alpha follows the remaining
        /// life.
        /// </summary>
        private void DrawBolt(Glow line, Vector3 from, Vector3 to, float tick, int index, float life)
        {
            Vector3 flat = to - from;
            flat.y = 0f;
            Vector3 side = Vector3.Cross(flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward, Vector3.up);
            float frame = Mathf.Floor(tick / SparkFrames);
            for (int i = 0; i < ArcPoints; i++)
            {
                float jitter = i == 0 || i == ArcPoints - 1 ? 0f : Mathf.Sin(i * 9f + frame * 5f + index * 3f) * ArcLeap;
                _points[i] = Vector3.Lerp(from, to, i / (ArcPoints - 1f)) + side * jitter + Vector3.up * jitter * ArcLeap;
            }
            line.Show(_points, ArcPoints, Mathf.Lerp(0.03f, 0.1f, life) * SkyBoltWidth, life, 1f);
        }

        /// <summary>
        /// Cracks show only while their slot is live and the shield is up.
        /// </summary>
        private void DrawCrack(Crack crack, bool up, float rise, float dt, float tick)
        {
            if (!crack.Live || !up)
            {
                foreach (Branch branch in crack.Branches)
                {
                    branch.Line?.Hide();
                }
                return;
            }

            // Shown chases Target at 6 units per second. Grown (0 to 1) drives trunks and forks.
            // Split drives rifts and begins only once Shown passes 1, reaching 1 at 2.2.
            crack.Shown = Mathf.MoveTowards(crack.Shown, crack.Target, dt * CrackGrowRate);
            float grown = Mathf.Clamp01(crack.Shown);
            float split = Mathf.Clamp01((crack.Shown - 1f) / 1.2f);
            float flicker = 0.8f + 0.2f * Noise(Mathf.Floor(tick / SparkFrames) * 3.7f + crack.Azimuth);
            foreach (Branch branch in crack.Branches)
            {
                if (branch.Line == null)
                {
                    continue;
                }
                float progress = branch.Split ? split : grown;
                // Remaps parent progress from From..1 onto 0..1. For example, a fork with From 0.5
                // at progress 0.75 is half drawn.
                float shown = branch.From >= 1f ? 0f : Mathf.Clamp01((progress - branch.From) / (1f - branch.From));
                if (shown <= 0f)
                {
                    branch.Line.Hide();
                    continue;
                }
                // Draws whole points up to last, plus one interpolated tip. For Count 7 at shown
                // 0.5, along is 3, last is 3 and count is 5. At shown 1, last is clamped to 5 and
                // the tip lands exactly on point 6.
                float along = shown * (branch.Count - 1);
                int last = Mathf.Min(Mathf.FloorToInt(along), branch.Count - 2);
                int count = last + 2;
                for (int i = 0; i < count; i++)
                {
                    Vector2 p = i <= last ? branch.Path[i] : Vector2.Lerp(branch.Path[last], branch.Path[last + 1], along - last);
                    // Elevation is clamped between just above the floor and short of the pole.
                    // Dividing x by cos(elevation) widens the azimuth step higher up, so the crack
                    // keeps roughly its shape.
                    float elevation = Mathf.Clamp(LandElevation + p.y, 0.04f, 1.45f);
                    _crackPoints[i] = OnShield(crack.Azimuth + p.x / Mathf.Cos(elevation), elevation, CrackLift);
                }
                // Rifts thicken cracks by up to 1.5 times. Alpha follows the raise and flickers
                // between 0.8 and 1.
                branch.Line.Show(_crackPoints, count, CrackCore * branch.Width * (1f + 0.5f * split), rise * flicker, 1f);
            }
        }

        private void Shield(float rise, int destroyed, float tick)
        {
            if (_shell == null)
            {
                return;
            }
            // The shell is active exactly while _rise is above 0.
            _shell.gameObject.SetActive(_rise > 0f);
            if (_rise <= 0f)
            {
                return;
            }

            float flash = Mathf.Clamp01(1f - (Time.time - _flashAt) / FlashSeconds);
            float size = ShieldRadius * 2f;
            _shell.transform.position = SimSpace.ToWorld(_centre, 0.04f);
            // The dome grows upward by scaling its height with the eased rise, with a floor of
            // 0.01 so the scale never reaches zero.
            _shell.transform.localScale = new Vector3(size, size * Mathf.Max(rise, 0.01f), size);

            // Once any tome is destroyed, the dome dims to 0.55 in some three-tick windows, those
            // where the hash exceeds 0.82, which reads as an unstable shield.
            float burn = destroyed > 0 && Noise(Mathf.Floor(tick / 3f) * 1.91f) > 0.82f ? 0.55f : 1f;
            // A fresh flash multiplies the colour by up to 4 and raises base, spec and cap,
            // decaying over FlashSeconds.
            float boost = 1f + FlashGain * flash;
            float alpha = ShieldTone.a * rise * ShieldOpacity(destroyed) * burn;

            _shell.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(ShieldTone.r * boost, ShieldTone.g * boost, ShieldTone.b * boost, alpha));
            _block.SetFloat(FlashId, 0f);
            _block.SetFloat(BaseId, ShieldBase * ShieldOpacity(destroyed) + 0.45f * flash);
            _block.SetFloat(FresnelId, ShieldFresnel);
            _block.SetFloat(SpecId, ShieldSpec * (1f + flash));
            _block.SetFloat(CapId, ShieldCap + 0.3f * flash);
            _shell.SetPropertyBlock(_block);
        }

        private void Shards(float since)
        {
            if (_shards == null)
            {
                return;
            }
            // Since is +infinity when no shatter was triggered, so this also covers the idle case.
            // The burst lasts ShatterSeconds.
            bool live = since >= 0f && since < ShatterSeconds;
            _shards.gameObject.SetActive(live);
            if (!live)
            {
                return;
            }

            _shards.transform.position = SimSpace.ToWorld(_centre, 0.04f);
            float shrink = 1f - 0.35f * since / ShatterSeconds;
            for (int i = 0; i < _shardSet.Length; i++)
            {
                Shard shard = _shardSet[i];
                // Each shard flies out along its direction, biased upward, and falls under
                // gravity. At 0.5 s the drop is 0.5 * 9 * 0.25 = 1.125.
                Vector3 outward = (shard.Centre + Vector3.up * 0.35f).normalized;
                Vector3 centre = shard.Centre * ShieldRadius
                    + outward * (ShardSpeed * shard.Speed * since)
                    + Vector3.down * (0.5f * ShardFall * since * since);
                // Spin in degrees: 540 per second times the shard's Spin. The shards also shrink
                // to 65% of their size by the end.
                Quaternion turn = Quaternion.AngleAxis(ShardSpin * shard.Spin * since, shard.Axis);
                float scale = ShieldRadius * shrink;
                _shardCorners[i * 3] = centre + turn * shard.A * scale;
                _shardCorners[i * 3 + 1] = centre + turn * shard.B * scale;
                _shardCorners[i * 3 + 2] = centre + turn * shard.C * scale;
            }
            // The vertices change every frame, so normals and bounds are recomputed to keep the
            // lighting and culling right.
            _shardMesh.vertices = _shardCorners;
            _shardMesh.RecalculateNormals();
            _shardMesh.RecalculateBounds();

            float flash = Mathf.Clamp01(1f - since / 0.15f);
            float boost = 1f + 1.2f * flash;
            float alpha = ShardAlpha(since);

            _shards.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(ShieldTone.r * boost, ShieldTone.g * boost, ShieldTone.b * boost, ShieldTone.a * 1.1f * alpha));
            _block.SetFloat(FlashId, 0f);
            _block.SetFloat(BaseId, 0.25f + 0.25f * flash);
            _block.SetFloat(FresnelId, 1.2f);
            _block.SetFloat(SpecId, ShieldSpec);
            _block.SetFloat(CapId, ShieldCap);
            _shards.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Clears and removes the floor painter, then frees the generated meshes and the root with
        /// everything parented under it.
        /// </summary>
        public void Destroy()
        {
            _floor.Clear();
            _floor.Destroy();
            Release(_shellMesh);
            Release(_shardMesh);
            if (_root != null)
            {
                Release(_root.gameObject);
            }
        }

        /// <summary>
        /// Unity's null check also catches objects that are already destroyed. DestroyImmediate is
        /// used outside play mode, where the deferred Destroy is not allowed.
        /// </summary>
        private static void Release(UnityEngine.Object value)
        {
            if (value == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(value);
                return;
            }
            UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// A lightning line made of a core and a wider halo that always share the same points. The
        /// halo is created first.
        /// </summary>
        private sealed class Glow
        {
            public LineRenderer Core;
            public LineRenderer Halo;

            public Glow(Transform parent, string name, Material material, int points, bool taper)
            {
                Halo = Lightning.Line(parent, name + " halo", material, points);
                Core = Lightning.Line(parent, name, material, points);
                if (taper)
                {
                    Core.widthCurve = Halo.widthCurve = Taper;
                }
            }

            public void Hide()
            {
                Core.enabled = Halo.enabled = false;
            }

            /// <summary>
            /// The halo is HaloWidth (4) times wider than the core. Its alpha is HaloTone's 0.32
            /// times alpha times halo, capped at 1.
            /// </summary>
            public void Show(Vector3[] points, int count, float width, float alpha, float halo = 1f)
            {
                Core.enabled = Halo.enabled = true;
                Core.positionCount = Halo.positionCount = count;
                Core.SetPositions(points);
                Halo.SetPositions(points);
                Core.widthMultiplier = width;
                Halo.widthMultiplier = width * HaloWidth;
                Core.startColor = Core.endColor = new Color(CoreTone.r, CoreTone.g, CoreTone.b, alpha);
                Halo.startColor = Halo.endColor = new Color(HaloTone.r, HaloTone.g, HaloTone.b, Mathf.Min(1f, HaloTone.a * alpha * halo));
            }
        }

        /// <summary>
        /// One planned crack line. Count is the number of Path points used, Split marks rift
        /// branches, From is the parent-growth fraction at which it starts, and Width is a
        /// thickness multiplier.
        /// </summary>
        private sealed class Branch
        {
            public int Count;
            public bool Split;
            public float From;
            public float Width;
            public Glow Line;
            public readonly Vector2[] Path = new Vector2[BranchPoints];
        }

        /// <summary>
        /// One crack slot, claimed by a tome's position. Target is the growth to reach and Shown is
        /// the growth drawn so far. Values above 1 open the rifts.
        /// </summary>
        private sealed class Crack
        {
            public bool Live;
            public Vec2 Tome;
            public float Azimuth;
            public float Target;
            public float Shown;
            public Branch[] Branches;
        }

        /// <summary>
        /// Hemisphere triangle of unit radius. A, B and C are offsets from Centre, and Axis, Speed
        /// and Spin drive the burst.
        /// </summary>
        private struct Shard
        {
            public Vector3 Centre;
            public Vector3 A;
            public Vector3 B;
            public Vector3 C;
            public Vector3 Axis;
            public float Speed;
            public float Spin;
        }
    }
}
