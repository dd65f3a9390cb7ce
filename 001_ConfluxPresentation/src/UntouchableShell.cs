using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A shell drawn around an Untouchable body while its protective window holds.
    /// A boss's shell is sized from its own footprint; a player's is a dome fitted from the feet
    /// to the crown. Both are presentation off the replicated world only.
    /// </summary>
    [DefaultExecutionOrder(110)]
    public sealed class UntouchableShell : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int StrengthId = Shader.PropertyToID("_Strength");
        private static readonly int PulseId = Shader.PropertyToID("_Pulse");
        private static readonly int SweepId = Shader.PropertyToID("_Sweep");

        private static Mesh _sphere;

        private GameLoop _loop;
        private IShellSource _source;
        private Transform _shell;
        private Renderer _renderer;
        private MaterialPropertyBlock _block;
        private float _shown;
        private bool _seeded;

        /// <summary>
        /// How much of the shell is showing right now, zero to one.
        /// </summary>
        public float Shown => _shown;

        /// <summary>
        /// Attaches a shell to a spawned boss, or does nothing when it carries no Untouchable.
        /// The shell is built and hidden; the per-frame read is in <see cref="LateUpdate"/>.
        /// </summary>
        public static UntouchableShell Attach(EnemyView view, GameLoop loop, Material material)
        {
            if (view == null || loop == null || material == null || !BossLook.HasShell(view.Kind))
                return null;
            var shell = view.gameObject.AddComponent<UntouchableShell>();
            shell.Init(new BossSource(view), loop, material);
            return shell;
        }

        /// <summary>
        /// The player's shell: the protective window read from the player's own roster fields.
        /// It stands only while the body is alive and protected, and fades through the rise.
        /// </summary>
        public static UntouchableShell Attach(PlayerView view, GameLoop loop, Material material)
        {
            if (view == null || loop == null || material == null)
                return null;
            var shell = view.gameObject.AddComponent<UntouchableShell>();
            shell.Init(new PlayerSource(view), loop, material);
            return shell;
        }

        private void Init(IShellSource source, GameLoop loop, Material material)
        {
            _source = source;
            _loop = loop;
            _block = new MaterialPropertyBlock();

            var go = new GameObject("UntouchableShell");
            go.transform.SetParent(transform, false);
            // One sphere mesh is shared by every shell and built on first use.
            go.AddComponent<MeshFilter>().sharedMesh = _sphere ?? (_sphere = Sphere(24, 36));
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Hidden until the first LateUpdate finds a visible alpha, so a shell never draws at
            // its default unit size.
            r.enabled = false;

            _shell = go.transform;
            _renderer = r;

            // Measured after the shell's renderer exists so Measure can exclude it from the boss's
            // bounds.
            if (source is BossSource boss)
                boss.Measure(r);
        }

        private void LateUpdate()
        {
            if (_loop == null || _renderer == null || _source == null)
                return;

            var world = _loop.World;
            // Visual time comes from the loop's presented tick, so pulse, sweep and the player's
            // window follow the presented timeline rather than Time.time.
            var time = _loop.VisualTick * (float)Tuning.TickSeconds;
            var shielded = _source.Shielded(world, time);

            // Eased both ways over about a quarter second. The protective window and every element
            // can end on the same tick, so an eased disappearance reads better than a hard cut.
            var target = shielded ? 1f : 0f;
            // The first frame jumps straight to the target so a body spawning mid-window shows the
            // shell at once instead of fading in. A rate of deltaTime / 0.25 covers the full 0 to
            // 1 range in a quarter second.
            _shown = _seeded ? Mathf.MoveTowards(_shown, target, Time.deltaTime / 0.25f) : target;
            _seeded = true;

            var alpha = Mathf.Clamp01(_source.Presence) * Mathf.SmoothStep(0f, 1f, _shown)
                        * Mathf.Clamp01(_source.Strength(world, time));
            // A dying or disabled body drops the shell instantly and resets the ease, so it fades
            // in from zero if it returns.
            if (_source.Gone)
            {
                _shown = 0f;
                alpha = 0f;
            }
            // Below this alpha the renderer is switched off rather than drawn nearly invisible;
            // enabled is only written when it changes.
            if (alpha <= 0.002f)
            {
                if (_renderer.enabled)
                    _renderer.enabled = false;
                return;
            }

            // The shell settles in from a little larger than its size as it appears.
            var shellScale = Mathf.Lerp(1.12f, 1f, Mathf.SmoothStep(0f, 1f, _shown));
            var size = _source.Size;
            var centre = _source.Root.position + Vector3.up * _source.Centre;
            var rotation = Quaternion.identity;

            // A body may carry its own pose; otherwise the shell stands on the root at its
            // centre height.
            if (_source.Pose(out var poseCentre, out var poseRotation, out var poseSize))
            {
                centre = poseCentre;
                rotation = poseRotation;
                size = poseSize;
            }
            // The appear-settle factor applies to posed sizes too, so a hound or lying player also
            // settles in from 12% larger.
            size *= shellScale;

            // localScale is multiplied by our own world scale, and the target size is in world
            // space, so divide it out.
            var parent = transform.lossyScale;
            // The floor on parent scale keeps a collapsed parent from dividing by zero.
            _shell.localScale = new Vector3(size.x / Mathf.Max(parent.x, 0.0001f),
                size.y / Mathf.Max(parent.y, 0.0001f),
                size.z / Mathf.Max(parent.z, 0.0001f));
            _shell.SetPositionAndRotation(centre, rotation);

            // Reading the block first keeps any other properties set on this renderer; only the
            // four shell properties are overwritten.
            _renderer.GetPropertyBlock(_block);
            _block.SetColor(ColorId, BossLook.UntouchableColour);
            _block.SetFloat(StrengthId, alpha);
            _block.SetFloat(PulseId, BossLook.UntouchablePulse(time));
            _block.SetFloat(SweepId, BossLook.UntouchableSweep(time));
            _renderer.SetPropertyBlock(_block);

            if (!_renderer.enabled)
                _renderer.enabled = true;
        }

        private static Mesh Sphere(int rings, int segments)
        {
            // Each ring repeats its first vertex at the end (segments + 1) so the texture seam has
            // its own u coordinates. Example: 24 rings and 36 segments give 25 × 37 = 925
            // vertices.
            var vertices = new Vector3[(rings + 1) * (segments + 1)];
            var normals = new Vector3[vertices.Length];
            var i = 0;
            for (var ring = 0; ring <= rings; ring++)
            {
                var phi = Mathf.PI * ring / rings;
                for (var seg = 0; seg <= segments; seg++, i++)
                {
                    var theta = 2f * Mathf.PI * seg / segments;
                    var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi),
                        Mathf.Sin(phi) * Mathf.Sin(theta));
                    normals[i] = n;
                    vertices[i] = n * 0.5f; // unit diameter, scaled per frame
                }
            }

            var triangles = new int[rings * segments * 6];
            var t = 0;
            for (var ring = 0; ring < rings; ring++)
            for (var seg = 0; seg < segments; seg++)
            {
                var a = ring * (segments + 1) + seg;
                // b is the same segment on the next ring down; each quad becomes two triangles.
                var b = a + segments + 1;
                triangles[t++] = a; triangles[t++] = a + 1; triangles[t++] = b;
                triangles[t++] = b; triangles[t++] = a + 1; triangles[t++] = b + 1;
            }

            var mesh = new Mesh { name = "UntouchableShell" };
            // DontSave keeps the shared runtime mesh out of saved scenes and assets.
            mesh.hideFlags = HideFlags.DontSave;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        private sealed class BossSource : IShellSource
        {
            private readonly EnemyView _view;
            private readonly IBossPresence _presence;

            private float _height;
            private float _across;
            private Bounds _houndBounds;
            private bool _houndMeasured;

            public BossSource(EnemyView view)
            {
                _view = view;
                _presence = view.GetComponent<IBossPresence>();
                _height = BossLook.ShellHeight(view.Kind);
            }

            /// <summary>
            /// Grows the shell to the boss's own footprint so a taller body is enclosed
            /// rather than clipping through it. A body that has its own look is skipped.
            /// </summary>
            public void Measure(Renderer shell)
            {
                // Bodies with their own look keep the kind's shell height and only the view radius
                // drives the width.
                if (BossLook.HasOwnLook(_view.Kind))
                    return;

                // Hounds: measure the rig's meshes in the root's own frame so the sphere encloses
                // the body, leaving out the tail and everything under it.
                var havePositive = false;
                var bounds = default(Bounds);
                if (_view.Kind == EnemyKind.LibraryBoss)
                {
                    var rig = _view.GetComponentInChildren<HoundRig>(includeInactive: true);
                    if (rig == null)
                        return;
                    // The tail and everything under it are skipped so a long tail does not inflate
                    // the sphere.
                    var tail = rig.transform.Find("Spine/Tail");
                    foreach (var mf in rig.GetComponentsInChildren<MeshFilter>(includeInactive: true))
                    {
                        if (mf.sharedMesh == null)
                            continue;
                        if (tail != null && mf.transform.IsChildOf(tail))
                            continue;
                        var b = mf.sharedMesh.bounds;
                        for (var i = 0; i < 8; i++)
                        {
                            // The eight corners of each mesh box are taken through the mesh's own
                            // transform into the root's frame, so rotated parts are enclosed
                            // correctly; a world-space bounds would not follow the root's
                            // rotation.
                            var corner = b.center + Vector3.Scale(b.extents,
                                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                    (i & 4) == 0 ? -1 : 1));
                            var point = _view.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                            if (!havePositive) { bounds = new Bounds(point, Vector3.zero); havePositive = true; }
                            else bounds.Encapsulate(point);
                        }
                    }
                    // With no mesh measured the hound falls back to the plain kind-based size.
                    if (havePositive)
                    {
                        _houndBounds = bounds;
                        _houndMeasured = true;
                    }
                    return;
                }

                // The shell itself is skipped, and particles, trails and lines are effect cues
                // rather than the body.
                foreach (var r in _view.GetComponentsInChildren<Renderer>(includeInactive: true))
                {
                    if (r == shell || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                        continue;
                    if (!havePositive) { bounds = r.bounds; havePositive = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                if (!havePositive)
                    return;
                // Height only grows from the kind's default, measured from the root's feet up to
                // the top of the body's renderers.
                _height = Mathf.Max(_height, bounds.max.y - _view.transform.position.y);
                // Widest horizontal half-extent plus 30% margin, used as a floor on the shell
                // radius.
                _across = Mathf.Max(bounds.extents.x, bounds.extents.z) * 1.3f;
            }

            public Transform Root => _view.transform;

            public bool Shielded(SimWorld world, float time) => BossLook.Untouchable(world, _view.EnemyId, world.Tick);
            public bool Gone => _view.IsDying || !_view.isActiveAndEnabled;

            public float Presence => _presence == null ? 1f : _presence.Presence;
            public float Strength(SimWorld world, float time) => 1f;

            public float Centre => _height * 0.55f;
            public Vector3 Size
            {
                get
                {
                    // The radius is the largest of the padded body radius, 42% of height and the
                    // measured width. Example: radius 1, height 3 and no width give max(1.3, 1.26,
                    // 0) = 1.3, so a 2.6-wide, 3.9-tall shell.
                    var radius = Mathf.Max(Mathf.Max(_view.Radius * 1.3f, _height * 0.42f), _across);
                    return new Vector3(radius * 2f, _height * 1.3f, radius * 2f);
                }
            }

            public bool Pose(out Vector3 centre, out Quaternion rotation, out Vector3 size)
            {
                centre = default;
                rotation = Quaternion.identity;
                size = default;
                // A measured hound is held as a sphere around its measured box, taken to world scale.
                if (_houndMeasured)
                {
                    centre = Root.TransformPoint(_houndBounds.center);
                    var whole = Vector3.Scale(_houndBounds.size, Root.lossyScale);
                    // A sphere must cover the longest side, so all axes take the largest
                    // world-space dimension plus 12%.
                    var max = Mathf.Max(whole.x, Mathf.Max(whole.y, whole.z)) * 1.12f;
                    size = Vector3.one * max;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The player's pose. Standing near upright the shell keeps a fixed upright size; as the
        /// body lies down it blends to a dome fitted along the line from the feet to the crown.
        /// </summary>
        private sealed class PlayerSource : IShellSource
        {
            private readonly PlayerView _view;
            private Transform _footL;
            private Transform _footR;
            private Transform _head;
            private bool _looked;

            public PlayerSource(PlayerView view) { _view = view; }

            public Transform Root => _view.transform;

            public bool Shielded(SimWorld world, float time)
            {
                var p = world.FindPlayer(_view.PlayerId);
                var run = world.Run?.For(_view.PlayerId);
                if (p == null || run == null || !p.Alive)
                    return false;
                var immuneEnd = ReviveRules.ImmunityEndTick(run, p);
                // At or past the immunity end there is no shell, whichever start is used.
                if (world.Tick >= immuneEnd)
                    return false;
                // Without a recorded immunity end the window opens from the Unyielding end less its
                // invulnerable seconds; it lets go a quarter second before immunity ends.
                var gated = run.ImmuneEndTick != 0 ? ReviveRules.ShieldFromTick(run) : p.UnyieldingEndTick - Tuning.Ticks(Tuning.UnyieldingInvulnerableSeconds);
                // The raw value is the fixed-point quarter second subtracted from the end so the
                // shell lets go early.
                return time >= (float)((SimScalar)gated * Tuning.TickSeconds) && time < (float)((SimScalar)immuneEnd * Tuning.TickSeconds - SimScalar.FromRaw(1073741824L));
            }

            public float Strength(SimWorld world, float time)
            {
                // Without a recorded immunity window the shell holds at a steady strength.
                var run = world.Run?.For(_view.PlayerId);
                if (run == null || run.ImmuneEndTick == 0)
                    return 0.6f * _view.EffectOpacity;
                // Over the last 0.2s before the rise ends the shell strengthens from 0.3 to 0.6.
                var rise = (float)((SimScalar)ReviveRules.RiseEndTick(run) * Tuning.TickSeconds);
                // through is 0 until 0.2s before the rise end and 1 from the rise end on, clamped
                // either side.
                var through = Mathf.Clamp01((time - rise + 0.2f) / 0.2f);
                return Mathf.Lerp(0.3f, 0.6f, Mathf.SmoothStep(0f, 1f, through)) * _view.EffectOpacity;
            }

            public bool Gone => !_view.isActiveAndEnabled;
            public float Presence => 1f;

            public Vector3 Size => new Vector3(2.24f, 2.75f, 2.24f);
            public float Centre => 1.32f;

            /// <summary>
            /// The dome from the player's two foot bones, the head's crown, and its scale. The
            /// bones are looked up once. Missing bones keep the upright shell rather than guessing.
            /// </summary>
            public bool Pose(out Vector3 centre, out Quaternion rotation, out Vector3 size)
            {
                // The upright shell is the default answer; each early return below keeps it.
                centre = _view.transform.position + Vector3.up * Centre;
                rotation = Quaternion.identity;
                size = Size;

                // Bones are searched only once, so bones added later are never found.
                if (!_looked)
                {
                    _looked = true;
                    _footL = Find(_view.transform, "foot.l");
                    _footR = Find(_view.transform, "foot.r");
                    _head = Find(_view.transform, "head");
                }
                if (_footL == null || _footR == null || _head == null)
                    return true;

                var feet = (_footL.position + _footR.position) * 0.5f;

                var crown = _head.TransformPoint(ReviveLook.ShellCrownInHead);
                var toCrown = crown - feet;
                // Feet and crown in the same place give no direction to fit along.
                if (toCrown.sqrMagnitude < 0.0001f)
                    return true;

                var up = toCrown.normalized;

                // How upright the body stands: fully upright keeps the plain shell.
                var upright = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 0.985f, Vector3.Dot(up, Vector3.up)));
                if (upright >= 1f)
                    return true;

                // The dome's two ends, a little beyond the feet and the crown.
                var lowEnd = feet - up * 0.2f;
                var highEnd = crown + up * 0.15f;

                // Widened where the head sits off the middle of the dome, so it stays inside.
                var apex = (lowEnd + highEnd) * 0.5f;
                var half = Vector3.Distance(lowEnd, highEnd) * 0.5f;
                // How far the point 0.4 head-heights above the head sits along the dome, as a
                // fraction of its half-length, from −1 to 1.
                var along = Vector3.Dot(_head.position + _head.up * (0.4f * _head.lossyScale.y) - apex, up) / half;
                along = Mathf.Clamp(along, -0.9f, 0.9f);
                // An ellipse's half-width at fraction along is sqrt(1 − along²), so dividing
                // widens it until that point is inside. The clamp to ±0.9 caps this near 2.5;
                // example: along 0.6 gives 1.1 / 0.8 = 1.375.
                var lateral = Mathf.Max(1.12f, 1.1f / Mathf.Sqrt(1f - along * along));
                var fitted = new Vector3(lateral * 2f, half * 2f, lateral * 2f);

                // The sphere swung from its top pole onto the dome's own up.
                var toUp = Quaternion.FromToRotation(Vector3.up, up);

                // Upright 1 keeps the plain shell; 0 uses the fitted dome.
                centre = Vector3.Lerp(apex, centre, upright);
                rotation = Quaternion.Slerp(toUp, rotation, upright);
                size = Vector3.Lerp(fitted, size, upright);
                return true;
            }

            /// <summary>
            /// Depth-first by exact name; the first match wins, including the root itself.
            /// </summary>
            private static Transform Find(Transform root, string name)
            {
                if (root.name == name)
                    return root;
                foreach (Transform child in root)
                {
                    var found = Find(child, name);
                    if (found != null)
                        return found;
                }
                return null;
            }
        }
    }
}
