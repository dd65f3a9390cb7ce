using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    public static class ViewMotion
    {
        /// <summary>
        /// Above this speed a presented move is a teleport, not a step.
        /// </summary>
        public const float TeleportSpeed = 30f;

        /// <summary>
        /// The presented ground speed of a Body between two frames, as a float readout for an
        /// Animator. A zero or negative deltaTime, or a teleport, reports a stop.
        /// </summary>
        public static float Speed(Vector3 from, Vector3 to, float deltaTime)
        {
            if (deltaTime <= 0f)
                return 0f;
            // Horizontal speed only, so jumps and falls do not feed the Animator's ground speed.
            var speed = new Vector2(to.x - from.x, to.z - from.z).magnitude / deltaTime;
            // A presented jump faster than this is a relocation, reported as a stop so no run
            // animation plays through it.
            return speed > TeleportSpeed ? 0f : speed;
        }

        /// <summary>
        /// A rotation facing a simulation direction, or <paramref name="fallback"/> when the
        /// direction is too short to have one.
        /// </summary>
        public static Quaternion Facing(Vec2 direction, Quaternion fallback) =>
            direction.LengthSquared >= SimScalar.FromRaw(4294L)
                ? Quaternion.LookRotation(SimSpace.ToWorld(direction.Normalized(), 0f), Vector3.up)
                : fallback;

        /// <summary>
        /// A facing rotation turned toward a target at an exponential rate.
        /// </summary>
        /// <param name="sharpness">Turning rate, per second, against what is still unturned.</param>
        /// <param name="deltaTime">Seconds since the last turn.</param>
        public static Quaternion Turn(Quaternion current, Quaternion target, float sharpness, float deltaTime) =>
            Quaternion.Slerp(current, target, 1f - Mathf.Exp(-sharpness * deltaTime));

        /// <summary>
        /// The presented velocity after one frame. Zero seconds pass the sample through unchanged.
        /// </summary>
        public static Vector2 SmoothVelocity(Vector2 current, Vector2 sample, float seconds, float deltaTime) =>
            seconds > 0f
                ? Vector2.Lerp(current, sample, 1f - Mathf.Exp(-deltaTime / seconds))
                : sample;

        /// <summary>
        /// Interpolates between two simulation facings across one tick. A finished facing has
        /// unit length, with the degenerate middle collapsing to the target rather than to the
        /// zero vector.
        /// </summary>
        public static Vec2 Between(Vec2 from, Vec2 to, float alpha)
        {
            var t = from + (to - from) * SimScalar.FromSingle(Mathf.Clamp01(alpha));
            // Opposite facings pass through near zero midway; falling back to the target there
            // avoids normalizing a vanishing vector.
            return t.LengthSquared <= SimScalar.FromRaw(42L) ? to : t.Normalized();
        }
    }

    /// <summary>
    /// One simulation tick's worth of presented heading, so a display routine that runs several
    /// times within a tick reads one answer instead of creeping toward the simulated direction
    /// once per call. <see cref="At"/> turns between the facing this instance last saw and the one
    /// now given for the tick the caller names.
    /// </summary>
    public sealed class TickTurn
    {
        private Vec2 _from;
        private Vec2 _to;
        private int _tick;
        private bool _seen;

        /// <summary>
        /// The presented facing at <paramref name="alpha"/> through the turn for
        /// <paramref name="tick"/> toward <paramref name="current"/>.
        /// </summary>
        public Vec2 At(Vec2 current, int tick, float alpha)
        {
            // The first call has nothing to turn from, so it starts settled on the current facing.
            if (!_seen)
            {
                _seen = true;
                _from = _to = current;
                _tick = tick;
            }
            else if (tick != _tick)
            {
                // The previous target has been on screen for a whole tick by now, so it starts
                // the new turn untouched.
                _from = _to;
                _to = current;
                _tick = tick;
            }
            else
            {
                // A repeated call within the same tick only refreshes the target; the start stays
                // put so alpha alone moves the result.
                _to = current;
            }
            return ViewMotion.Between(_from, _to, alpha);
        }

        /// <summary>
        /// The next At starts settled again, with no turn from a stale facing.
        /// </summary>
        public void Reset() => _seen = false;
    }

    /// <summary>
    /// A tiny object pool around a prefab. Call <see cref="PrepareOne"/> for each slot that must
    /// be warm before the first gameplay frame. <see cref="Take"/> hands out an inactive view and
    /// instantiates only when none is free.
    /// </summary>
    public sealed class ViewPool<T> where T : Component
    {
        private readonly T _prefab;
        private readonly List<T> _views = new List<T>();

        public ViewPool(T prefab)
        {
            _prefab = prefab;
        }

        public IReadOnlyList<T> Views => _views;

        public void PrepareOne(int target, System.Action<T> prepare = null)
        {
            if (_prefab == null)
                return;

            // Destroyed views no longer count, so preparing again replaces them.
            var alive = 0;
            foreach (var view in _views)
                if (view != null)
                    alive++;
            // Each call adds at most one view, so reaching the target takes one call per slot.
            if (alive >= target)
                return;

            var take = Object.Instantiate(_prefab);
            // Deactivated before prepare so the instance stays free for Take.
            take.gameObject.SetActive(false);
            prepare?.Invoke(take);
            _views.Add(take);
        }

        public T Take()
        {
            foreach (var view in _views)
            {
                // An active view is in use, and a destroyed entry is skipped but stays in the
                // list.
                if (view == null || view.gameObject.activeSelf)
                    continue;
                view.gameObject.SetActive(true);
                return view;
            }

            // Created active, and the pool grows; views are never removed, so a returned view must
            // be deactivated to be reused.
            var extra = Object.Instantiate(_prefab);
            _views.Add(extra);
            return extra;
        }
    }

    /// <summary>
    /// Mesh builders for flat rings on the ground: a circular band that sweeps with a fill
    /// fraction, and a rounded-rectangle band around an arena.
    /// </summary>
    public static class VoteRing
    {
        /// <summary>
        /// The circular band's centre-line radius, metres.
        /// </summary>
        public const float Radius = 1.3f;

        public const float Width = 0.1f;

        public const float Lift = 0.02f;

        private const int Segments = 72;

        public const float Track = 0.22f;

        /// <summary>
        /// Shared scratch lists keep rebuilds free of allocation, so the builders must run on one
        /// thread and not re-enter.
        /// </summary>
        private static readonly List<Vector3> Vertices = new List<Vector3>();
        private static readonly List<Vector2> Uvs = new List<Vector2>();
        private static readonly List<int> Triangles = new List<int>();
        private static readonly List<Color> Colours = new List<Color>();

        /// <summary>
        /// Rebuilds <paramref name="mesh"/> as a band of <paramref name="fill"/> of the full
        /// circle, <see cref="Width"/> wide around <see cref="Radius"/>, swept from the back.
        /// </summary>
        public static void Arc(Mesh mesh, float fill)
        {
            // At least one step so a zero fill still builds a valid strip. Example: fill 0.5 gives
            // ceil(36) = 36 steps of 5°.
            var steps = Mathf.Max(1, Mathf.CeilToInt(Segments * fill));
            const float outer = Radius + Width * 0.5f;
            const float inner = Radius - Width * 0.5f;
            Vertices.Clear();
            Uvs.Clear();
            Colours.Clear();
            Triangles.Clear();
            for (var step = 0; step <= steps; step++)
            {
                var angle = 2f * Mathf.PI * fill * step / steps;
                // Angle zero points toward −z, the back, and the sweep turns through −x.
                var direction = new Vector3(-Mathf.Sin(angle), 0f, -Mathf.Cos(angle));
                Vertices.Add(direction * outer);
                Vertices.Add(direction * inner);
                Uvs.Add(new Vector2(0.5f, 0f));
                Uvs.Add(new Vector2(0.5f, 1f));
                Colours.Add(Color.white);
                Colours.Add(Color.white);
                // The final pair closes the strip and starts no quad of its own.
                if (step == steps)
                    break;
                var first = step * 2;
                Triangles.Add(first);
                Triangles.Add(first + 2);
                Triangles.Add(first + 1);
                Triangles.Add(first + 1);
                Triangles.Add(first + 2);
                Triangles.Add(first + 3);
            }

            mesh.Clear();
            mesh.SetVertices(Vertices);
            mesh.SetUVs(0, Uvs);
            mesh.SetColors(Colours);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Builds the arena ring: centred on its parent, closed and seamless, with a quarter
        /// circle of the given corner radius at each corner. <paramref name="width"/> is ten
        /// centimetres by default.
        /// </summary>
        public static void Loop(Mesh mesh, float halfX, float halfZ, float corner, float width = Width)
        {
            // The corner cannot exceed the shorter half-side, so the straight runs never turn
            // negative.
            corner = Mathf.Clamp(corner, 0f, Mathf.Min(halfX, halfZ));
            var clearance = width * 0.5f;
            Vertices.Clear();
            Uvs.Clear();
            Colours.Clear();
            Triangles.Clear();
            const int per = 12;
            // Four quarters of per + 1 pairs each; the straight sides are the quads joining one
            // quarter's last pair to the next quarter's first.
            const int count = per * 4 + 4;
            for (var quarter = 0; quarter < 4; quarter++)
            {
                for (var step = 0; step <= per; step++)
                {
                    var angle = (quarter + step / (float)per) * Mathf.PI * 0.5f;
                    var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    var centre = new Vector3((quarter == 0 || quarter == 3 ? 1f : -1f) * (halfX - corner),
                        0f, (quarter < 2 ? 1f : -1f) * (halfZ - corner));
                    // The band straddles the corner radius, half its width on either side.
                    Vertices.Add(centre + direction * (corner + clearance));
                    // The inner edge stops at the corner centre, so a corner smaller than half the
                    // width comes to a point instead of folding over.
                    Vertices.Add(centre + direction * Mathf.Max(0f, corner - clearance));
                    Uvs.Add(new Vector2(0.5f, 0f));
                    Uvs.Add(new Vector2(0.5f, 1f));
                    Colours.Add(Color.white);
                    Colours.Add(Color.white);
                }
            }

            for (var step = 0; step < count; step++)
            {
                var first = step * 2;
                // Wrapping the last pair back to the first closes the loop without a duplicate
                // seam vertex.
                var second = ((step + 1) % count) * 2;
                Triangles.Add(first);
                Triangles.Add(first + 1);
                Triangles.Add(second);
                Triangles.Add(second);
                Triangles.Add(first + 1);
                Triangles.Add(second + 1);
            }

            mesh.Clear();
            mesh.SetVertices(Vertices);
            mesh.SetUVs(0, Uvs);
            mesh.SetColors(Colours);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// A flat ring renderer without shadows, so the one material serves every player's colour
        /// through its property block, and disabled until something shows it.
        /// </summary>
        public static MeshRenderer Flat(Transform parent, string name, Mesh mesh, Material material, Vector3 at)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Hidden until a caller enables it.
            renderer.enabled = false;
            return renderer;
        }
    }
}
