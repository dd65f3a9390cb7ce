/*
 * Draws flickering electric lines that hug a Hound's body and follow its animated bones. On the
 * first Tick that finds the Spine, Head and Tail bones and a usable material, Initialize projects
 * hand-placed points onto the bone meshes and builds one Route per contour, each with a core and a
 * halo LineRenderer under one pool object. Every Tick then refreshes each route's knots from the
 * live bones, builds a jittered 17-point line for the current flicker frame and decides whether
 * the route shows. Branch routes start on the back route, which sits at index 0 so it is always
 * updated first.
 */
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Flat electric contours on a Hound's own shell.</summary>
    [DisallowMultipleComponent]
    public sealed class HoundBodyElectricity : MonoBehaviour
    {
        /// <summary>
        /// A point held in a bone's local space with its outward direction; Position and Outward
        /// convert to world space on every read, so they track bone animation.
        /// </summary>
        private readonly struct Anchor
        {
            public readonly Transform Bone;
            public readonly Vector3 Offset;
            public readonly Vector3 Normal;
            public Anchor(Transform bone, Vector3 offset, Vector3 normal)
            { Bone = bone; Offset = offset; Normal = normal; }
            public Vector3 Position => Bone.TransformPoint(Offset);
            public Vector3 Outward => Bone.TransformDirection(Normal).normalized;
        }
        /// <summary>
        /// Anchors are bone-local, Knots and Normals are their world copies refreshed each Tick,
        /// and Points is the jittered line given to both renderers. Join, used only on branches,
        /// indexes the back route's Points.
        /// </summary>
        private sealed class Route
        {
            public Anchor[] Anchors;
            public Vector3[] Knots;
            public Vector3[] Normals;
            public readonly Vector3[] Points = new Vector3[17];
            public LineRenderer Core, Halo;
            public bool Branch;
            public int Join;
        }
        private static readonly Color Arc = new Color(1.5f, 1.05f, 2.6f, 1f);

        [SerializeField] private Material _material;
        private Material _fallback;
        private GameObject _pool;
        private Route[] _routes;
        private int _routeCount;
        /// <summary>
        /// The divisor 16 used in Tick and Add is Points - 1.
        /// </summary>
        private const int Points = 17;
        /// <summary>
        /// Initialize sets this to the route count before the back route is added, which is 0.
        /// </summary>
        private int _back;
        /// <summary>
        /// Has no effect once the pool exists, because the lines are created with the material read
        /// during Initialize.
        /// </summary>
        public void Configure(Material material)
        {
            if (_pool != null) return;
            _material = material;
        }

        /// <summary>
        /// After this, Tick returns at once until the component is enabled again.
        /// </summary>
        public void Stop()
        {
            if (_pool != null) _pool.SetActive(false);
            enabled = false;
        }

        /// <summary>
        /// energy is clamped to 0..1 and opacity scales line alpha; time drives a 14-per-second
        /// flicker, phase-shifted by 0.137 per route index.
        /// </summary>
        public void Tick(float time, float energy, float opacity = 1)
        {
            if (!isActiveAndEnabled) return;
            // Initialize leaves the pool unbuilt when bones or shader are missing, so the second
            // check skips drawing and a later call retries.
            if (_pool == null) Initialize();
            if (_pool == null) return;
            _pool.SetActive(true);
            energy = Mathf.Clamp01(energy);
            for (int a = 0; a < _routeCount; a++)
            {
                Route route = _routes[a];
                for (int i = 0; i < route.Anchors.Length; i++)
                { route.Knots[i] = route.Anchors[i].Position; route.Normals[i] = route.Anchors[i].Outward; }
                // For time 1.0 and route 2, 14.274 gives frame 14 and stroke 0.274; frame seeds
                // every noise call, so a route's shape holds still within a frame and jumps at the
                // next.
                int frame = Mathf.FloorToInt(time * 14 + a * 0.137f);
                float stroke = Mathf.Repeat(time * 14 + a * 0.137f, 1f);
                // A branch starts at its joint on the back route.
                if (route.Branch) route.Knots[0] = _routes[_back].Points[route.Join];
                // Main routes draw only part of their length: strike covers 0.78 to 0.96 of it and
                // start falls in the leftover, so finish never passes 1. With strike 0.9 and a
                // middling roll, start is 0.05 and finish 0.95.
                float strike = route.Branch ? 1 : 0.78f + 0.18f * (Noise(frame, a * 31) * 0.5f + 0.5f);
                float start = route.Branch ? 0 : (1 - strike) * (Noise(frame, a * Points) * 0.5f + 0.5f);
                float finish = start + strike;
                for (int i = 0; i < Points; i++)
                {
                    float alongRoute = i / 16f;
                    float t = Mathf.Lerp(start, finish, alongRoute);
                    Vector3 p = Sample(route, t);
                    // A difference over ±0.01 of the route, clamped at its ends, gives the
                    // direction along it; crossing that with the outward normal gives the sideways
                    // axis, with transform.right used when the cross product collapses.
                    Vector3 lateralTangent = Sample(route, Mathf.Min(1, t + 0.01f)) - Sample(route, Mathf.Max(0, t - 0.01f));
                    Vector3 normal = SampleVector(route.Normals, t).normalized;
                    Vector3 across = Vector3.Cross(lateralTangent, normal).normalized;
                    if (across.sqrMagnitude < 0.001f) across = transform.right;
                    // Endpoints stay on their anchors; interior points wander
                    // sideways and outward.
                    float end = (i == 0 || i == Points - 1) ? 0 : 1;
                    // Sideways wander is up to ±0.14 and the outward lift 0 to 0.035, both scaled
                    // to zero at the endpoints.
                    float offset = Noise(frame, i + a * 19) * 0.14f;
                    p += across * (offset * end);
                    p += normal * ((Noise(frame + 71, i + a * 23) * 0.5f + 0.5f) * 0.035f * end);
                    route.Points[i] = p;
                }
                // decay falls from 1 at the start of a frame to about 0.35 at stroke 0.76, dimming
                // and thinning the line within each frame.
                float decay = Mathf.Clamp01(1 - stroke * 0.85f);
                // Other routes must beat a noise threshold that falls as energy rises: above 0.05
                // at energy 0, above -0.6 at energy 1, so more routes light up with more energy.
                bool live = a == _back
                    ? stroke < 0.86f
                    : stroke < 0.76f && Noise(frame, a * 43) > 0.05f - energy * 0.65f;
                // The back route's visibility for this tick is already set, since it is processed
                // first.
                if (route.Branch) live &= _routes[_back].Core.enabled;
                // At energy 1, stroke 0 and opacity 1, intensity is 0.55 + 0.4 + 0.1 = 1.05, or
                // 0.7875 on a branch.
                float intensity = (0.55f + decay * 0.4f + energy * 0.1f)
                    * (route.Branch ? 0.75f : 1) * Mathf.Clamp01(opacity);
                float width = (0.06f + energy * 0.012f + decay * 0.01f)
                    * (a == _back ? 1.6f : route.Branch ? 1.25f : 1);
                Paint(route.Core, route.Points, width, Arc, intensity);
                Paint(route.Halo, route.Points, width * 3, Arc, intensity * 0.5f);
                // Paint enables both lines, so visibility must be assigned after it.
                route.Core.enabled = route.Halo.enabled = live;
            }
        }

        private void Initialize()
        {
            Transform spine = transform.Find("Spine");
            // The rig may not be built yet. Retry on later frames.
            if (spine == null) return;
            Transform head = spine.Find("Head");
            Transform tail = spine.Find("Tail");
            if (head == null || tail == null) return;
            // A material built here from the Conflux/Beam shader is kept in _fallback so OnDestroy
            // frees it.
            if (_material == null)
            {
                Shader shader = Shader.Find("Conflux/Beam");
                if (shader == null) return;
                _fallback = new Material(shader) { name = "Hound electricity fallback" };
                _material = _fallback;
            }
            // Must exist before any Add, which parents the line renderers under it.
            _pool = new GameObject("BodyElectricity");
            _pool.transform.SetParent(transform, false);
            _routes = new Route[14];
            _back = _routeCount;

            // Places an anchor on the bone's mesh along its up axis, or its forward axis for leg
            // points, with extra clearance on the spine.
            Anchor er(Transform bone, float x, float y, float z, bool forward = false)
                => SurfaceAnchor(bone, new Vector3(x, y, z), forward ? Vector3.forward : Vector3.up,
                    bone == spine ? 0.22f : 0.055f);
            Add("Back", false, er(spine, -0.05f, 3.1f, 0.9f), er(spine, 0.05f, 3f, 0.4f),
                er(spine, -0.05f, 2.9f, -0.1f), er(spine, 0.05f, 2.8f, -0.65f),
                er(spine, -0.05f, 2.6f, -1.2f), er(spine, 0.05f, 2.5f, -1.8f));
            // Left and right copies mirror the x offsets with side -1 then 1.
            for (int side = -1; side <= 1; side += 2)
            {
                string name = side < 0 ? "Left" : "Right";
                Add("Head" + name, false, er(head, side * 0.18f, 0.5f, -0.1f),
                    er(head, side * 0.25f, 0.4f, 0.25f), er(head, side * 0.2f, 0.3f, 0.65f));
                Add("Flank" + name, false, er(spine, side * 0.5f, 2.7f, 0.95f),
                    er(spine, side * 0.72f, 2.6f, 0.55f), er(spine, side * 0.6f, 2.5f, 0.1f),
                    er(spine, side * 0.4f, 2.4f, -0.5f), er(spine, side * 0.35f, 2.3f, -1.1f),
                    er(spine, side * 0.4f, 2.2f, -1.9f));
                Transform mid = tail.Find("Mid");
                Transform tip = mid != null ? mid.Find("Tip") : null;
                // Missing Mid or Tip bones fall back to the tail bone, and without Tip the last
                // point moves to z -1.5.
                Add("Tail" + name, false,
                    er(tail, side * 0.09f, 0.3f, -0.08f), er(tail, side * 0.1f, 0.3f, -0.44f),
                    er(mid != null ? mid : tail, side * 0.08f, 0.3f, -0.15f),
                    er(tip != null ? tip : tail, side * 0.045f, 0.2f, tip != null ? -0.4f : -1.5f));
                // Shoulder branch, joined to a point on the back route.
                Add("ShoulderBranch" + name, true, er(spine, side * 0.12f, 3f, 0.7f),
                    er(spine, side * 0.4f, 2.9f, 0.5f), er(spine, side * 0.68f, 2.6f, 0.3f),
                    er(spine, side * 0.8f, 2.4f, 0.05f));
                // Left shoulder joins back point 3, right joins point 5.
                _routes[_routeCount - 1].Join = side < 0 ? 3 : 5;
            }
            for (int i = 0; i < 4; i++)
            {
                Transform thigh = spine.Find("Leg" + i);
                Transform shin = thigh != null ? thigh.Find("Shin") : null;
                Transform foot = shin != null ? shin.Find("Paw") : null;
                // A leg missing any bone is skipped, so fewer than 14 routes may exist; even leg
                // indices are on the left.
                if (foot == null) continue;
                float side = i % 2 == 0 ? -1 : 1;
                // One knot list spans thigh, shin and paw. It is rebuilt from
                // the live bones every tick, so the path follows the animation.
                Add("Leg" + i, false,
                    er(thigh, side * 0.08f, -0.1f, 0.3f, true),
                    er(thigh, side * 0.08f, -0.5f, 0.25f, true),
                    er(shin, side * 0.06f, -0.15f, 0.25f, true),
                    er(shin, side * 0.06f, -0.5f, 0.3f, true),
                    er(foot, side * 0.1f, 0.28f, 0.1f));
            }
            Add("RumpBranch", true, er(spine, -0.4f, 2.4f, -1.45f),
                er(spine, 0f, 2.5f, -1.7f), er(spine, 0.4f, 2.4f, -1.95f));
            _routes[_routeCount - 1].Join = 12;
        }

        /// <summary>
        /// Casts a ray from 6 units out along outward back toward the candidate, in the bone's
        /// local space, and anchors at the nearest hit plus clearance; with no hit the candidate is
        /// kept.
        /// </summary>
        private static Anchor SurfaceAnchor(Transform bone, Vector3 candidate,
            Vector3 outward, float clearance = 0.055f)
        {
            Vector3 origin = candidate + outward * 6f, direction = -outward;
            float nearest = float.PositiveInfinity; Vector3 surface = candidate;
            foreach (MeshFilter filter in bone.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh == null) continue;
                // Only meshes on the bone itself or its direct children.
                if (filter.transform != bone && filter.transform.parent != bone) continue;
                Vector3[] vertices = filter.sharedMesh.vertices;
                int[] triangles = filter.sharedMesh.triangles;
                // Brings child vertices into bone space so the hit and the stored offset share
                // that space.
                Matrix4x4 toBone = bone.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    Vector3 a = toBone.MultiplyPoint3x4(vertices[triangles[i]]);
                    Vector3 b = toBone.MultiplyPoint3x4(vertices[triangles[i + 1]]);
                    Vector3 c = toBone.MultiplyPoint3x4(vertices[triangles[i + 2]]);
                    // Barycentric ray-triangle test: near-parallel triangles are skipped, u and v
                    // must fall inside the triangle, and only hits ahead of the origin count.
                    // Keeping the smallest distance picks the outermost surface.
                    Vector3 edgeB = b - a, edgeC = c - a;
                    Vector3 h = Vector3.Cross(direction, edgeC);
                    float determinant = Vector3.Dot(edgeB, h);
                    if (Mathf.Abs(determinant) < 0.000001f) continue;
                    Vector3 offset = origin - a;
                    float u = Vector3.Dot(offset, h) / determinant;
                    if (u < 0 || u > 1) continue;
                    Vector3 q = Vector3.Cross(offset, edgeB);
                    float v = Vector3.Dot(direction, q) / determinant;
                    if (v < 0 || u + v > 1) continue;
                    float distance = Vector3.Dot(edgeC, q) / determinant;
                    if (distance < 0 || distance >= nearest) continue;
                    nearest = distance;
                    surface = origin + direction * distance;
                }
            }
            // Keep every line on the surface, offset only outward by clearance.
            return new Anchor(bone, surface + outward * clearance, outward);
        }

        private void Add(string name, bool branch, params Anchor[] anchors)
        {
            // Tested on the first anchor's bone name, so shoulder and rump branches are resampled
            // too.
            if (anchors[0].Bone.name == "Spine")
            {
                // Spine contours are resampled onto the body surface at every
                // point so they hug the shell between their anchors.
                Anchor[] projected = new Anchor[Points];
                for (int sample = 0; sample < projected.Length; sample++)
                {
                    // With 6 anchors, sample 8 gives 2.5 and blends anchors 2 and 3 equally;
                    // sample 16 gives 5, the index is capped at 4 and fraction 1 yields anchor 5.
                    float anchorPath = sample / 16f * (anchors.Length - 1);
                    int index = Mathf.Min(Mathf.FloorToInt(anchorPath), anchors.Length - 2);
                    Anchor a = anchors[index], b = anchors[index + 1];
                    projected[sample] = SurfaceAnchor(a.Bone,
                        Vector3.Lerp(a.Offset, b.Offset, anchorPath - index),
                        Vector3.Lerp(a.Normal, b.Normal, anchorPath - index).normalized, 0.22f);
                }
                anchors = projected;
            }
            Route route = new() { Anchors = anchors, Knots = new Vector3[anchors.Length],
                Normals = new Vector3[anchors.Length], Branch = branch };
            route.Core = Lightning.Line(_pool.transform, "Electric" + name + "Core",
                _material, Points);
            route.Halo = Lightning.Line(_pool.transform, "Electric" + name + "Halo",
                _material, Points);
            // One block is filled for the core, then partly overwritten for the halo.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_Color", Color.white);
            block.SetFloat("_Speed", 0);
            block.SetFloat("_Frequency", 0);
            block.SetFloat("_Intensity", 1.6f);
            block.SetFloat("_Core", 1.2f);
            route.Core.SetPropertyBlock(block);
            block.SetFloat("_Intensity", 1.3f);
            block.SetFloat("_Core", 0);
            block.SetFloat("_Tightness", 3);
            route.Halo.SetPropertyBlock(block);
            _routes[_routeCount++] = route;
        }

        private static Vector3 Sample(Route route, float t) => SampleVector(route.Knots, t);
        /// <summary>
        /// Needs at least two values. With 5 values and t 0.6, path is 2.4 and the result lies 40%
        /// from value 2 to value 3.
        /// </summary>
        private static Vector3 SampleVector(Vector3[] values, float t)
        {
            float path = Mathf.Clamp01(t) * (values.Length - 1);
            int a = Mathf.Min(Mathf.FloorToInt(path), values.Length - 2);
            return Vector3.Lerp(values[a], values[a + 1], path - a);
        }
        /// <summary>
        /// Repeatable integer hash mapped to -1..1; equal inputs give equal output, which freezes
        /// each flicker frame.
        /// </summary>
        private static float Noise(int frame, int point)
        {
            int n = frame * 374761393 + point * 668265263;
            n = (n ^ (n >>> 13)) * 1274126177;
            return ((uint)((n ^ (n >>> 16)) & 65535) / 32767.5f) - 1f;
        }

        private static void Paint(LineRenderer line, Vector3[] points, float width,
            Color colour, float alpha)
        {
            line.enabled = true;
            line.widthMultiplier = width;
            colour.a = alpha;
            line.startColor = colour; line.endColor = colour;
            line.SetPositions(points);
        }

        private void OnDisable() { if (_pool != null) _pool.SetActive(false); }

        private void OnDestroy()
        {
            Release(_pool);
            if (_fallback != null) Release(_fallback);
        }

        private static void Release(Object owned)
        {
            if (owned == null) return;
            // DestroyImmediate is used outside play mode.
            if (Application.isPlaying) Destroy(owned);
            else DestroyImmediate(owned);
        }
    }
}
