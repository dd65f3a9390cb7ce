/*
 * Builds a bookcase from code-generated boxes and animates it through standing, collapsing,
 * scattered and warning states. Create adds the component and calls Build. Build makes nine tinted
 * materials and uses Batch to merge boxes into multi-submesh meshes for a standing rack, a static
 * rubble heap and a set of separately moved falling pieces, and it adds a LineRenderer outline.
 * Show is called repeatedly with a running time. It notices the standing-to-fallen transition to
 * record a break time, then drives visibility, the tip-over tilt, per-piece scatter or reassembly
 * and the pulsing outline. Every generated mesh and material is tracked and released in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Runs in edit mode as well, which is why Release chooses between Destroy and
    /// DestroyImmediate.
    /// </summary>
    [ExecuteAlways]
    public sealed class LibraryRackModel : MonoBehaviour
    {
        private readonly List<Material> _materials = new List<Material>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// Holds 4 corners times 6 points plus one closing point, giving 25. Build sets
        /// positionCount from this length.
        /// </summary>
        private readonly Vector3[] _warningPoints = new Vector3[25];
        private Transform _standing;
        private Transform _rubble;
        private LineRenderer _warning;
        private MaterialPropertyBlock _warningBlock;
        private bool _shown;
        private bool _wasStanding;
        /// <summary>
        /// Sentinel meaning no break has been recorded. Show treats values below -1 as unbroken,
        /// and at -10 any realistic time gives an age far past the 1.3 s breaking window.
        /// </summary>
        private float _breakAt = -10f;

        /// <summary>
        /// One separately meshed piece of the collapse. From is its place in the intact rack, To
        /// its scattered rest spot and Turn its final rotation. Delay and Duration are seconds
        /// after the break, and Hop is the height of its arc.
        /// </summary>
        private struct FallingPart
        {
            public Transform Part;
            public Vector3 From;
            public Vector3 To;
            public Quaternion Turn;
            public float Delay;
            public float Duration;
            public float Hop;
        }

        private readonly List<FallingPart> _fallingParts = new List<FallingPart>();
        private Transform _falling;
        private Vector3 _impactDirection = Vector3.forward;

        /// <summary>
        /// Flattens the direction onto the rack's local horizontal plane. A near-vertical or zero
        /// input falls back to forward, so the tilt and scatter in Show always have a unit
        /// direction.
        /// </summary>
        public void ContactDirection(Vector3 worldDirection)
        {
            Vector3 local = transform.InverseTransformDirection(worldDirection);
            local.y = 0f;
            _impactDirection = local.sqrMagnitude > 0.001f ? local.normalized : Vector3.forward;
        }

        /// <summary>
        /// A null effects library makes the outline fall back to rack material 2. The initial
        /// Show(true, ...) sets _shown and _wasStanding, so a later non-standing call records a
        /// break.
        /// </summary>
        public static LibraryRackModel Create(Transform parent, EffectLibrary effects,
            Material surface = null)
        {
            var root = new GameObject("Archive bookcase");
            root.transform.SetParent(parent, false);
            var model = root.AddComponent<LibraryRackModel>();
            model.Build(surface, effects != null ? effects.ArcMaterial : null);
            model.Show(true, -1f, 0f);
            return model;
        }

        /// <summary>
        /// A negative warningProgress means no warning; values from 0 to 1 reassemble the pieces.
        /// time must be a steadily increasing clock, because ages are differences of it.
        /// </summary>
        public void Show(bool standing, float warningProgress, float time)
        {
            if (_standing == null) return;
            // A break is recorded only on a standing-to-fallen change after at least one earlier
            // call. A rack first shown already fallen keeps the sentinel and shows rubble instead.
            if (_shown && _wasStanding && !standing) _breakAt = time;
            float age = time - _breakAt;
            bool warning = !standing && warningProgress >= 0f;
            // The standing mesh stays for the first 0.035 s of the 1.3 s window and then gives way
            // to the falling pieces.
            bool breaking = !standing && age >= 0f && age < 1.3f;
            _standing.gameObject.SetActive(standing || (breaking && age < 0.035f));
            // Tilts 70 degrees per second toward the impact. Because the standing mesh hides after
            // 0.035 s, the visible tilt reaches only about 2.5 degrees.
            _standing.localRotation = !standing && breaking
                ? Quaternion.Euler(_impactDirection.z * age * 70f, 0f, -_impactDirection.x * age * 70f)
                : Quaternion.identity;
            _rubble.gameObject.SetActive(!standing && _breakAt < -1f && !warning);
            // Falling pieces stay active after the breaking window ends, so they rest at their
            // clamped final poses rather than switching to the rubble mesh.
            _falling.gameObject.SetActive(!standing && (warning || (_breakAt >= -1f && age >= 0.035f)));
            _warning.enabled = !standing && warningProgress >= 0f;
            if (!standing)
                foreach (FallingPart part in _fallingParts)
                {
                    // raw waits for Delay and reaches 1 at Delay + Duration; e is its smoothstep.
                    // For example, Delay 0.025, Duration 0.6 and age 0.325 give raw 0.5 and e 0.5.
                    float raw = Mathf.Clamp01((age - part.Delay) / part.Duration);
                    float e = raw * raw * (3f - 2f * raw);
                    // Pushes the rest spot along the impact direction in proportion to starting
                    // height. A piece from y 2.31 lands about 0.6 further along.
                    Vector3 streamed = part.To + _impactDirection * (part.From.y * 0.26f);
                    Vector3 position = Vector3.Lerp(part.From, streamed, e)
                        + Vector3.up * (Mathf.Sin(raw * Mathf.PI) * part.Hop);
                    Quaternion turn = Quaternion.Slerp(Quaternion.identity, part.Turn, e);
                    if (warning)
                    {
                        // Reverses the scatter from the streamed spot back to From, ignoring the
                        // hop. Each piece starts at twice its Delay and finishes at progress 1;
                        // for example, Delay 0.079 starts at 0.158.
                        float assemble = Mathf.Clamp01((warningProgress - part.Delay * 2f) / (1f - part.Delay * 2f));
                        float k = assemble * assemble * (3f - 2f * assemble);
                        position = Vector3.Lerp(streamed, part.From, k);
                        Vector3 beside = Vector3.Cross(Vector3.up, _impactDirection);
                        // Adds a lift of 0.13 and a sideways sway perpendicular to the impact that
                        // varies per piece. Both are zero at the start and end of assembly because
                        // of the sine.
                        position += (Vector3.up * 0.13f + beside * (part.Delay * 2f - 0.1f))
                            * Mathf.Sin(assemble * Mathf.PI);
                        turn = Quaternion.Slerp(part.Turn, Quaternion.identity, k);
                    }
                    // Finds the lowest of the eight rotated bounding-box corners. The piece is
                    // then raised so that corner stays at least 0.035 above the floor and rotated
                    // pieces never sink below it.
                    Bounds b = part.Part.GetComponent<MeshFilter>().sharedMesh.bounds;
                    float low = float.MaxValue;
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z, covering all eight
                    // corners.
                    for (int i = 0; i < 8; i++)
                        low = Mathf.Min(low, (turn * (b.center + Vector3.Scale(
                            b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                (i & 4) == 0 ? -1 : 1)))).y);
                    position.y = Mathf.Max(position.y, 0.035f - low);
                    part.Part.localPosition = position;
                    part.Part.localRotation = turn;
                }

            if (_warning.enabled)
            {
                // The pulse drives alpha between 0.4 and 0.9, and the width grows from 0.035 to
                // 0.06 as progress rises.
                float progress = Mathf.Clamp01(warningProgress);
                float pulse = 0.65f + 0.25f * Mathf.Sin(time * 15f);
                _warning.widthMultiplier = 0.035f + 0.025f * progress;
                Color ivory = new Color(0.78f, 0.58f, 1f,
                    pulse);
                // The same tint is written under three common color property names. Going through
                // a property block leaves the shared arc material untouched.
                _warningBlock.SetColor("_BaseColor", ivory);
                _warningBlock.SetColor("_Color", ivory);
                _warningBlock.SetColor("_TintColor", ivory);
                _warningBlock.SetFloat("_Intensity", 1.3f + progress);
                _warning.SetPropertyBlock(_warningBlock);
                // The vertical posts grow from 0.12 to 2.34 as progress goes from 0 to 1.
                float top = 0.12f + progress * 2.22f;
                int n = 0;
                // A single polyline draws each corner's post up and back down, the edge to the
                // next corner, then retraces to the midpoint and forward again. That is 6 points
                // per corner, and index 24 closes the loop.
                for (int i = 0; i < Corners.Length; i++)
                {
                    Vector3 a = Corners[i];
                    Vector3 second = Corners[(i + 1) % Corners.Length];
                    _warningPoints[n++] = a;
                    _warningPoints[n++] = new Vector3(a.x, top, a.z);
                    _warningPoints[n++] = a;
                    _warningPoints[n++] = second;
                    _warningPoints[n++] = Vector3.Lerp(a, second, 0.5f);
                    _warningPoints[n++] = second;
                }
                _warningPoints[n] = Corners[0];
                _warning.SetPositions(_warningPoints);
            }
            _wasStanding = standing;
            _shown = true;
        }

        /// <summary>
        /// Footprint sits slightly inside the 1.48 by 0.74 base, just above the floor.
        /// </summary>
        private static readonly Vector3[] Corners = {
            new Vector3(-0.73f, 0.04f, -0.36f), new Vector3(0.73f, 0.04f, -0.36f),
            new Vector3(0.73f, 0.04f, 0.36f), new Vector3(-0.73f, 0.04f, 0.36f) };

        /// <summary>
        /// Materials must exist before any Finish call, because each renderer copies the whole
        /// _materials list to match one submesh per material.
        /// </summary>
        private void Build(Material surface, Material arc)
        {
            _warningBlock = new MaterialPropertyBlock();
            // A given surface material is cloned per color; otherwise a fresh material uses the
            // shader found by name.
            Shader shader = surface != null ? surface.shader : Shader.Find("Conflux/Toon");
            // Geometry refers to colors by index: 0 for frame boxes, 1 for the back panel and
            // beads, 2 for trim, 3 for page blocks and labels, and 4 to 8 for book covers.
            var colors = new[] {
                new Color(0.25f, 0.145f, 0.11f), new Color(0.095f, 0.075f, 0.105f),
                new Color(0.66f, 0.47f, 0.23f), new Color(0.8f, 0.72f, 0.53f),
                new Color(0.34f, 0.15f, 0.36f), new Color(0.19f, 0.34f, 0.36f),
                new Color(0.51f, 0.22f, 0.15f), new Color(0.23f, 0.25f, 0.44f),
                new Color(0.34f, 0.39f, 0.22f) };
            for (int i = 0; i < colors.Length; i++)
            {
                Material material = surface != null ? new Material(surface) : new Material(shader);
                material.name = "Archive rack " + i;
                // DontSave keeps these runtime assets out of saved scenes, so OnDestroy must free
                // them.
                material.hideFlags = HideFlags.DontSave;
                material.SetColor("_BaseColor", colors[i]);
                if (material.HasProperty("_Color")) material.SetColor("_Color", colors[i]);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                // Trim material 2 gets a stronger rim than the rest.
                if (material.HasProperty("_RimStrength")) material.SetFloat("_RimStrength", i == 2 ? 0.2f : 0.035f);
                _materials.Add(material);
            }

            var standing = new Batch(colors.Length);
            standing.Box(1, new Vector3(0f, 1.23f, -0.26f), new Vector3(1.27f, 2.06f, 0.09f));
            foreach (float side in new[] { -1f, 1f })
            {
                standing.Box(0, new Vector3(side * 0.65f, 1.2f, 0f), new Vector3(0.14f, 2.3f, 0.64f));
                standing.Box(2, new Vector3(side * 0.65f, 0.21f, 0.328f), new Vector3(0.16f, 0.22f, 0.025f));
                standing.Box(2, new Vector3(side * 0.65f, 2.17f, 0.328f), new Vector3(0.16f, 0.20f, 0.025f));
                standing.Box(0, new Vector3(side * 0.63f, 0.075f, 0f), new Vector3(0.22f, 0.15f, 0.7f));
                standing.Box(2, new Vector3(side * 0.65f, 1.2f, 0.34f), new Vector3(0.025f, 1.72f, 0.025f));
            }
            standing.Box(0, new Vector3(0f, 0.16f, 0f), new Vector3(1.48f, 0.15f, 0.74f));
            standing.Box(0, new Vector3(0f, 2.31f, 0f), new Vector3(1.48f, 0.14f, 0.74f));
            standing.Box(2, new Vector3(0f, 2.395f, 0.07f), new Vector3(1.30f, 0.035f, 0.59f));
            // Shelves sit at y 0.27, 0.93 and 1.59.
            for (int shelf = 0; shelf < 3; shelf++)
            {
                float y = 0.27f + shelf * 0.66f;
                standing.Box(0, new Vector3(0f, y, 0.02f), new Vector3(1.27f, 0.09f, 0.64f));
                standing.Box(2, new Vector3(0f, y + 0.015f, 0.352f), new Vector3(1.27f, 0.025f, 0.018f));
                for (int i = 0; i < 6; i++)
                {
                    // Heights step through 0.43 to 0.55. For example, i 1 on shelf 0 gives 3 % 4 =
                    // 3, so 0.55. Cover colors cycle through indices 4 to 8.
                    float height = 0.43f + ((i * 3 + shelf * 2) % 4) * 0.04f;
                    // Only the last book on each shelf leans, at -7 degrees, plus the first book
                    // on the middle shelf at 5 degrees.
                    float lean = i == 5 ? -7f : i == 0 && shelf == 1 ? 5f : 0f;
                    AddBook(standing, 4 + ((i + shelf * 2) % 5),
                        new Vector3(-0.5f + i * 0.2f, y + 0.045f, 0.035f),
                        0.15f + (i % 2) * 0.02f, height, 0.47f, lean);
                }
            }
            standing.Box(2, new Vector3(0f, 2.29f, 0.385f), new Vector3(0.39f, 0.13f, 0.035f));
            standing.Box(3, new Vector3(0f, 2.29f, 0.407f), new Vector3(0.29f, 0.075f, 0.012f));
            for (int bead = 0; bead < 3; bead++)
                standing.Box(1, new Vector3(-0.075f + bead * 0.075f, 2.29f, 0.415f),
                    new Vector3(0.04f, 0.014f, 0.008f));
            standing.Box(2, new Vector3(0f, 2.445f, 0f), new Vector3(0.15f, 0.15f, 0.12f),
                Quaternion.Euler(0f, 0f, 45f));
            _standing = Finish("Standing archive", standing);

            var mesh = new Batch(colors.Length);
            mesh.Box(1, new Vector3(0f, 0.09f, 0f), new Vector3(1.1f, 0.13f, 0.55f), Quaternion.Euler(0f, -8f, 0f));
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 47f;
                // Eight planks fan out at 47 degree steps, their heights cycling in three levels.
                Vector3 at = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad) * 0.35f, 0.12f + i % 3 * 0.045f,
                    Mathf.Cos(angle * Mathf.Deg2Rad) * 0.3f);
                mesh.Box(i % 3 == 0 ? 1 : 0, at, new Vector3(0.09f, 0.075f, 0.52f + i % 3 * 0.12f),
                    Quaternion.Euler((i % 2) * 8, angle, (i % 3) * 5f));
            }
            for (int i = 0; i < 10; i++)
            {
                // A 137.5 degree step spreads the ten volumes around the heap without lining them
                // up.
                float angle = i * 137.5f;
                float radius = 0.15f + (i % 4) * 0.12f;
                Vector3 at = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad) * radius,
                    0.12f + (i % 3) * 0.055f, Mathf.Cos(angle * Mathf.Deg2Rad) * radius);
                Quaternion turn = Quaternion.Euler(0f, angle, (i % 2) * 8f);
                mesh.Box(4 + (i % 5), at, new Vector3(0.24f, 0.065f, 0.35f), turn);
                mesh.Box(3, at + Vector3.up * 0.037f, new Vector3(0.19f, 0.012f, 0.29f), turn);
            }
            mesh.Box(2, new Vector3(0.4f, 0.2f, 0.19f), new Vector3(0.25f, 0.035f, 0.14f), Quaternion.Euler(0f, 30f, 14f));
            _rubble = Finish("Broken timbers and volumes", mesh);
            BuildFallingPieces(colors.Length);

            var warning = new GameObject("Return warning");
            warning.transform.SetParent(transform, false);
            _warning = warning.AddComponent<LineRenderer>();
            _warning.sharedMaterial = arc != null ? arc : _materials[2];
            _warning.useWorldSpace = false;
            _warning.positionCount = _warningPoints.Length;
            _warning.numCapVertices = 2;
            _warning.numCornerVertices = 2;
            _warning.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _warning.receiveShadows = false;
            _warning.enabled = false;
        }

        /// <summary>
        /// Repeats the main boxes of the standing rack as separate objects: back panel, sides,
        /// feet, base, top, shelves and books, without the trim. Each mesh is centered on its own
        /// origin so rotations spin about the piece's middle.
        /// </summary>
        private void BuildFallingPieces(int materials)
        {
            _falling = new GameObject("Falling archive").transform;
            _falling.SetParent(transform, false);
            _falling.gameObject.SetActive(false);
            void Timber(Vector3 at, Vector3 size)
            {
                var m = new Batch(materials);
                m.Box(0, Vector3.zero, size);
                AddFalling(m, at, false);
            }
            Timber(new Vector3(0f, 1.23f, -0.26f), new Vector3(1.27f, 2.06f, 0.09f));
            foreach (float side in new[] { -1f, 1f })
            {
                Timber(new Vector3(side * 0.65f, 1.2f, 0f), new Vector3(0.14f, 2.3f, 0.64f));
                Timber(new Vector3(side * 0.63f, 0.075f, 0f), new Vector3(0.22f, 0.15f, 0.7f));
            }
            Timber(new Vector3(0f, 0.16f, 0f), new Vector3(1.48f, 0.15f, 0.74f));
            Timber(new Vector3(0f, 2.31f, 0f), new Vector3(1.48f, 0.14f, 0.74f));
            for (int shelf = 0; shelf < 3; shelf++)
            {
                float y = 0.27f + shelf * 0.66f;
                Timber(new Vector3(0f, y, 0.02f), new Vector3(1.27f, 0.09f, 0.64f));
                for (int i = 0; i < 6; i++)
                {
                    float height = 0.43f + ((i * 3 + shelf * 2) % 4) * 0.04f;
                    var volume = new Batch(materials);
                    AddBook(volume, 4 + ((i + shelf * 2) % 5), new Vector3(0f, -height * 0.5f, 0f),
                        0.15f + (i % 2) * 0.02f, height, 0.47f, 0f);
                    AddFalling(volume, new Vector3(-0.5f + i * 0.2f, y + 0.045f + height * 0.5f, 0.035f), true);
                }
            }
        }

        /// <summary>
        /// Every per-piece variation comes from index, the order pieces are added. Changing the
        /// call order in BuildFallingPieces therefore changes where each piece lands. For example,
        /// index 2, a timber, gets angle 275, radius 0.58, Delay 0.061 and Duration 0.62.
        /// </summary>
        private void AddFalling(Batch mesh, Vector3 from, bool book)
        {
            int index = _fallingParts.Count;
            // Finish parents the object to the root; it is then moved under _falling so one toggle
            // shows or hides all pieces.
            Transform part = Finish(book ? "Scattering volume " + index : "Falling timber " + index, mesh);
            part.SetParent(_falling, false);
            part.localPosition = from;
            float angle = index * 137.5f * Mathf.Deg2Rad;
            float radius = book ? 0.45f + (index % 5) * 0.17f : 0.18f + (index % 3) * 0.2f;
            _fallingParts.Add(new FallingPart {
                Part = part, From = from,
                To = new Vector3(Mathf.Sin(angle) * radius, 0.08f + (index % 3) * 0.035f, Mathf.Cos(angle) * radius),
                Turn = Quaternion.Euler(book ? 90 : (index % 2 == 0 ? 88 : -86), index * 47,
                    book ? (index % 3 - 1) * 8f : 0f),
                Delay = 0.025f + (index % 4) * 0.018f,
                Duration = book ? 0.6f + (index % 3) * 0.08f : 0.48f + (index % 3) * 0.07f,
                Hop = book ? 0.30f + (index % 3) * 0.12f : 0.08f
            });
        }

        /// <summary>
        /// Builds a book from seven boxes around a bottom-center foot point. Offsets and boxes are
        /// rotated by lean about Z, so the book pivots at its foot. The parts are a front spine
        /// panel, a page block, two covers, two bands and a label.
        /// </summary>
        private static void AddBook(Batch batch, int color, Vector3 foot, float width, float height, float depth, float lean)
        {
            Quaternion q = Quaternion.Euler(0f, 0f, lean);
            void Part(int material, Vector3 offset, Vector3 size) => batch.Box(material, foot + q * offset, size, q);
            Part(color, new Vector3(0f, height * .5f, depth * .5f), new Vector3(width, height, .045f));
            Part(3, new Vector3(0f, height * .5f, -.015f), new Vector3(width * .83f, height - .045f, depth - .035f));
            Part(color, new Vector3(-width * .5f, height * .5f, 0f), new Vector3(.018f, height, depth));
            Part(color, new Vector3(width * .5f, height * .5f, 0f), new Vector3(.018f, height, depth));
            Part(2, new Vector3(0f, height * .25f, depth * .5f + .025f), new Vector3(width * .95f, .018f, .008f));
            Part(2, new Vector3(0f, height * .79f, depth * .5f + .025f), new Vector3(width * .95f, .018f, .008f));
            Part(3, new Vector3(0f, height * .56f, depth * .5f + .026f), new Vector3(width * .55f, .085f, .009f));
        }

        /// <summary>
        /// Every renderer receives all nine materials, matching the submesh count of a Batch sized
        /// with colors.Length. The mesh is recorded for release.
        /// </summary>
        private Transform Finish(string name, Batch batch)
        {
            var item = new GameObject(name);
            item.transform.SetParent(transform, false);
            Mesh m = batch.Mesh(name);
            _meshes.Add(m);
            item.AddComponent<MeshFilter>().sharedMesh = m;
            Renderer renderer = item.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = _materials.ToArray();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return item.transform;
        }

        /// <summary>
        /// Accumulates boxes into shared vertex, normal and UV lists, with one index list per
        /// material, so Mesh produces one submesh per material.
        /// </summary>
        private sealed class Batch
        {
            private readonly List<int>[] _indices;
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            /// <summary>
            /// Entry i of Normals, Across and Up together give face i's normal and its two in-plane
            /// axes.
            /// </summary>
            private static readonly Vector3[] Normals = {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            private static readonly Vector3[] Across = {
                Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left };
            private static readonly Vector3[] Up = {
                Vector3.up, Vector3.up, Vector3.back, Vector3.forward, Vector3.up, Vector3.up };

            public Batch(int materials)
            {
                _indices = new List<int>[materials];
                for (int i = 0; i < materials; i++) _indices[i] = new List<int>();
            }

            /// <summary>
            /// Each box adds 24 unshared vertices, 4 per face so normals stay flat, and 12
            /// triangles.
            /// </summary>
            public void Box(int material, Vector3 center, Vector3 size, Quaternion rotation = default)
            {
                // A default Quaternion is all zeros rather than identity, so it is replaced before
                // use.
                if (rotation == default) rotation = Quaternion.identity;
                Vector3 half = size * .5f;
                for (int side = 0; side < 6; side++)
                {
                    int first = _vertices.Count;
                    Vector3 normal = Normals[side], across = Across[side], up = Up[side];
                    for (int i = 0; i < 4; i++)
                    {
                        // Corners go round the face as (-1,-1), (1,-1), (1,1), (-1,1), and the UVs
                        // map them onto 0 to 1.
                        float a = i == 0 || i == 3 ? -1 : 1;
                        float b = i < 2 ? -1 : 1;
                        // The sum is a cube corner in ±1 units scaled by half the size. On the
                        // right face, i 0 gives (1,-1,1) before scaling.
                        _vertices.Add(center + rotation * Vector3.Scale(normal + across * a + up * b, half));
                        _normals.Add(rotation * normal);
                        _uv.Add(new Vector2((a + 1f) * .5f, (b + 1f) * .5f));
                    }
                    _indices[material].Add(first); _indices[material].Add(first + 1); _indices[material].Add(first + 2);
                    _indices[material].Add(first); _indices[material].Add(first + 2); _indices[material].Add(first + 3);
                }
            }

            public Mesh Mesh(string name)
            {
                var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
                // Meshes default to 16-bit indices, so above 65535 vertices the format switches to
                // 32-bit.
                if (_vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(_vertices); mesh.SetNormals(_normals); mesh.SetUVs(0, _uv);
                // Materials with no boxes still get an empty submesh, keeping submesh i aligned
                // with material i.
                mesh.subMeshCount = _indices.Length;
                for (int i = 0; i < _indices.Length; i++) mesh.SetTriangles(_indices[i], i);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        private void OnDestroy()
        {
            foreach (Material material in _materials) Release(material);
            foreach (Mesh mesh in _meshes) Release(mesh);
            _materials.Clear();
            _meshes.Clear();
        }

        private static void Release(Object value)
        {
            if (value == null) return;
            // Edit mode does not allow deferred destruction, so it destroys immediately instead.
            if (Application.isPlaying) Destroy(value);
            else DestroyImmediate(value);
        }
    }
}
