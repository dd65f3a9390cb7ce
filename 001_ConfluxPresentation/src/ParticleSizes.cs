using UnityEngine;

namespace Conflux.Presentation
{
    /// Size curves for run-time-specialised particle systems, layered in C#
    /// per main system rather than forking the authored values.
    public static class ParticleSizes
    {
        public const float FlatShare = 0.70710677f;

        /// The share of the pulse at which the edge ring has reached its full
        /// size: a deliberate beat of growth, then a hold at full size, rather
        /// than a constant-rate expansion.
        public const float EdgeRingArrives = 0.6f;

        /// The share of the pulse at which the edge ring starts to fade out.
        public const float EdgeRingFadesFrom = 0.62f;
        public const float EdgeRingFadesIn = 0.02f;

        /// <summary>
        /// Built lazily on first use and shared by every `EdgeRingReach` call.
        /// </summary>
        private static AnimationCurve _edgeRing;

        /// <summary>
        /// Starts at 10% size with an out-tangent of 2.6, reaches full size at `EdgeRingArrives`
        /// (0.6), then holds flat to the end.
        /// </summary>
        public static AnimationCurve EdgeRingCurve() => new(
            new Keyframe(0f, 0.1f, 0f, 2.6f),
            new Keyframe(EdgeRingArrives, 1f, 0f, 0f),
            new Keyframe(1f, 1f, 0f, 0f));

        /// The size fraction the edge ring has reached `share` of the way
        /// through its pulse.
        public static float EdgeRingReach(float share)
            => (_edgeRing ?? (_edgeRing = EdgeRingCurve())).Evaluate(Mathf.Clamp01(share));

        /// `size` multiplied by `scale`: a `TwoConstants` size keeps its spread
        /// rather than collapsing it to a single number; every other mode is
        /// scaled as a plain constant.
        public static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve size, float scale)
            => size.mode == ParticleSystemCurveMode.TwoConstants
                ? new ParticleSystem.MinMaxCurve(size.constantMin * scale, size.constantMax * scale)
                : new ParticleSystem.MinMaxCurve(size.constant * scale);

        /// An "arrive, hold, fade" timeline in seconds: the size grows until
        /// `Arrives`, holds flat from there, and the alpha fades out between
        /// `FadesFrom` and `Gone`.
        public readonly struct PulseTimeline
        {
            public readonly float Arrives;
            public readonly float FadesFrom;
            public readonly float Gone;

            public PulseTimeline(float arrives, float fadesFrom, float gone)
            {
                // Clamps keep 0.005 ≤ Arrives ≤ FadesFrom ≤ Gone, with Gone at least 0.01. This
                // way `Reach` never divides by zero and the fade never starts before arrival.
                Gone = Mathf.Max(0.01f, gone);
                Arrives = Mathf.Clamp(arrives, 0.005f, Gone);
                FadesFrom = Mathf.Clamp(fadesFrom, Arrives, Gone);
            }

            /// <summary>
            /// Scales the authored shares to a length in seconds. For 2 s this gives arrives 1.2,
            /// fades from 1.24 and gone at 2.
            /// </summary>
            public static PulseTimeline Authored(float seconds)
                => new(seconds * EdgeRingArrives, seconds * EdgeRingFadesFrom, seconds);

            /// <summary>
            /// Maps the age onto the authored curve so that reaching `Arrives` lands on the curve's
            /// 0.6 key whatever the timeline's length. After that the size holds at 1.
            /// </summary>
            public float Reach(float age)
                => EdgeRingReach(Mathf.Clamp01(age / Arrives) * EdgeRingArrives);

            /// <summary>
            /// Returns 0 before `FadesFrom` and 1 at or after `Gone`.
            /// </summary>
            public float Fading(float age) => Mathf.InverseLerp(FadesFrom, Gone, age);

            public AnimationCurve SizeCurve()
            {
                // `Arrives` as a share of the whole pulse. The start tangent is scaled by 0.6 /
                // share so the growth keeps its authored shape when compressed or stretched. For
                // Arrives 0.5 and Gone 2, the share is 0.25 and the tangent is 2.6 × 0.6 / 0.25 =
                // 6.24.
                float arrives = Arrives / Gone;
                return new AnimationCurve(
                    new Keyframe(0f, 0.1f, 0f, 2.6f * EdgeRingArrives / arrives),
                    new Keyframe(arrives, 1f, 0f, 0f),
                    new Keyframe(1f, 1f, 0f, 0f));
            }

            public Gradient Alpha()
            {
                var gradient = new Gradient();
                // Alpha fades in over the first 2% of the pulse, holds at 1 until `FadesFrom`,
                // then falls to 0 at `Gone`.
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, EdgeRingFadesIn),
                        new GradientAlphaKey(1f, FadesFrom / Gone),
                        new GradientAlphaKey(0f, 1f),
                    });
                return gradient;
            }
        }
    }

    public sealed class PhantomAfterimage
    {
        public const float Seconds = 0.3f;
        public const float DriftMetres = 0.3f;
        public const int PoolSize = 3;
        public const float RingFrom = 0.4f;
        public const float RingTo = 1f;

        public static float Progress(float age) => Mathf.Clamp01(age / Seconds);

        public static float Drift(float age)
        {
            float p = Progress(age);
            // Ease-out over the pulse: p(2 - p) starts at slope 2 and flattens to 0 at p = 1. At
            // age 0.15 s, p = 0.5 and the drift is 0.3 × 0.75 = 0.225 m.
            return DriftMetres * p * (2f - p);
        }

        public static float Opacity(float age)
        {
            float p = Progress(age);
            // Opacity goes from 1 at p = 0 to 0 at p = 1 and falls faster than linear. At p = 0.5
            // it is 0.5 × 0.85 = 0.425.
            return (1f - p) * (1f - p * 0.3f);
        }

        private readonly Ghost[] _pool = new Ghost[PoolSize];
        private readonly MaterialPropertyBlock _block = new();
        private int _next;
        private Mesh _ringMesh;

        /// The default tint of an afterimage: a single brightened hue, chosen
        /// once when it is played and held for its whole lifetime.
        public static readonly Color Tint = new(0.74f, 0.66f, 1f, 0.9f);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseId = Shader.PropertyToID("_Base");

        public PhantomAfterimage(Renderer[] body, Material shell)
        {
            if (shell == null || body == null) return;
            var ring = _ringMesh = BuildRing();
            for (int p = 0; p < PoolSize; p++)
            {
                var ghost = new Ghost
                {
                    Root = new GameObject("PhantomAfterimage").transform,
                };
                ghost.Root.gameObject.hideFlags = HideFlags.DontSave;
                var kept = new System.Collections.Generic.List<Renderer>();
                // Only skinned renderers and mesh renderers that have a MeshFilter can be copied
                // into a MeshRenderer part; everything else is skipped. `Parts`, `Filters`,
                // `Renderers` and `Baked` are index-parallel to `Sources`.
                foreach (Renderer r in body)
                    if (r is SkinnedMeshRenderer || (r is MeshRenderer && r.TryGetComponent(out MeshFilter _)))
                        kept.Add(r);
                ghost.Sources = kept.ToArray();
                int n = ghost.Sources.Length;
                ghost.Parts = new Transform[n];
                ghost.Filters = new MeshFilter[n];
                ghost.Renderers = new MeshRenderer[n];
                ghost.Baked = new Mesh[n];
                for (int i = 0; i < n; i++)
                {
                    var child = new GameObject("Part");
                    child.transform.SetParent(ghost.Root, false);
                    ghost.Parts[i] = child.transform;
                    ghost.Filters[i] = child.AddComponent<MeshFilter>();
                    var mr = child.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = shell;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    ghost.Renderers[i] = mr;
                    ghost.Baked[i] = new Mesh { name = "PhantomBaked", hideFlags = HideFlags.DontSave };
                    // The baked mesh is rewritten on every `Play` of a skinned source.
                    ghost.Baked[i].MarkDynamic();
                }
                var ringChild = new GameObject("Ring");
                ringChild.transform.SetParent(ghost.Root, false);
                ringChild.AddComponent<MeshFilter>().sharedMesh = ring;
                ghost.RingRenderer = ringChild.AddComponent<MeshRenderer>();
                ghost.RingRenderer.sharedMaterial = shell;
                ghost.RingRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ghost.RingRenderer.receiveShadows = false;
                ghost.Ring = ringChild.transform;
                ghost.Root.gameObject.SetActive(false);
                _pool[p] = ghost;
            }
        }

        public void Play(Vector3 feet, Vector3 facing, float now, Color? tint = null)
        {
            var g = _pool[_next];
            // The slot is null when the constructor returned early on a null `body` or `shell`, or
            // after `Dispose`. Playing then does nothing.
            if (g == null) return;
            // Round-robin over `PoolSize` ghosts. A fourth play within `Seconds` reuses the oldest
            // ghost and cuts its fade short.
            _next = (_next + 1) % PoolSize;
            facing.y = 0f;
            // Only the horizontal facing counts. A facing that is nearly vertical or zero falls
            // back to `Vector3.back`, which avoids normalizing a zero vector.
            g.Back = facing.sqrMagnitude > 0.0001f ? -facing.normalized : Vector3.back;
            g.Feet = feet;
            g.Tint = tint ?? Tint;
            g.Born = now;
            // The root is reset to the origin with identity rotation so that each part can be
            // placed at its source's world pose. After that, `Paint` moves the root only by the
            // drift offset, which carries every part backwards together.
            g.Root.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            g.Root.localScale = Vector3.one;
            g.Root.gameObject.SetActive(true);
            for (int i = 0; i < g.Sources.Length; i++)
            {
                var src = g.Sources[i];
                // Sources that are destroyed, disabled or inactive get their part hidden for this
                // play instead of showing a stale mesh.
                bool live = src != null && src.enabled && src.gameObject.activeInHierarchy;
                g.Renderers[i].enabled = live;
                if (!live) continue;
                var part = g.Parts[i];
                if (src is SkinnedMeshRenderer skinned)
                {
                    // `BakeMesh` with `useScale` true already includes the renderer's scale, so
                    // the part keeps unit scale. A plain mesh instead copies `lossyScale`.
                    skinned.BakeMesh(g.Baked[i], true);
                    g.Filters[i].sharedMesh = g.Baked[i];
                    part.SetPositionAndRotation(src.transform.position, src.transform.rotation);
                    part.localScale = Vector3.one;
                }
                else
                {
                    // A plain mesh renderer: its own MeshFilter already carries
                    // the mesh, which is all the ghost needs.
                    g.Filters[i].sharedMesh = src.GetComponent<MeshFilter>().sharedMesh;
                    part.SetPositionAndRotation(src.transform.position, src.transform.rotation);
                    part.localScale = src.transform.lossyScale;
                }
            }
            g.Ring.position = feet + Vector3.up * 0.06f;
            // Painting at age 0 right away means the ghost shows its full colour on the frame it
            // is played, before the next `Update`.
            Paint(g, 0f);
        }

        public void Update(float now)
        {
            for (int i = 0; i < PoolSize; i++)
            {
                var g = _pool[i];
                if (g == null || !g.Root.gameObject.activeSelf) continue;
                float age = now - g.Born;
                // Ghosts are hidden once `age` reaches `Seconds`. `Update` skips inactive ghosts,
                // so each one fades only once per play.
                if (age >= Seconds) { g.Root.gameObject.SetActive(false); continue; }
                Paint(g, age);
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < PoolSize; i++)
            {
                var g = _pool[i];
                if (g == null) continue;
                foreach (Mesh baked in g.Baked)
                    if (baked != null) Object.Destroy(baked);
                if (g.Root != null) Object.Destroy(g.Root.gameObject);
                _pool[i] = null;
            }
            if (_ringMesh != null) Object.Destroy(_ringMesh);
            _ringMesh = null;
        }

        private sealed class Ghost
        {
            public Transform Root;
            public Renderer[] Sources;
            public Transform[] Parts;
            public MeshFilter[] Filters;
            public MeshRenderer[] Renderers;
            public Mesh[] Baked;
            public Transform Ring;
            public MeshRenderer RingRenderer;
            public Vector3 Back;
            public Vector3 Feet;
            public Color Tint = PhantomAfterimage.Tint;
            public float Born = float.NegativeInfinity;
        }

        private void Paint(Ghost ghost, float age)
        {
            // The root position is the drift offset itself, not the feet, because the parts
            // already hold world positions relative to an origin-placed root.
            ghost.Root.position = ghost.Back * Drift(age);
            var c = ghost.Tint;
            c.a *= Opacity(age);
            // `_block` is shared between the body parts and the ring, so it is cleared before each
            // use. Otherwise the ring's `_Base` would leak onto the body parts on the next paint.
            _block.Clear();
            _block.SetColor(ColorId, c);
            for (int i = 0; i < ghost.Renderers.Length; i++)
                if (ghost.Renderers[i].enabled) ghost.Renderers[i].SetPropertyBlock(_block);
            // The ring snaps out from `RingFrom` to `RingTo` while it fades.
            float p = Progress(age);
            float ringScale = Mathf.Lerp(RingFrom, RingTo, p * (2f - p));
            ghost.Ring.localScale = new Vector3(ringScale, 1f, ringScale);
            // The ring is re-placed in world space after the root moves, so it stays at the feet
            // and does not drift with the body.
            ghost.Ring.position = ghost.Feet + Vector3.up * 0.06f;
            var rc = ghost.Tint;
            // The ring fades linearly to 0 at `Seconds` and starts at 80% of the tint's alpha.
            rc.a *= 0.8f * (1f - p);
            _block.Clear();
            _block.SetColor(ColorId, rc);
            _block.SetFloat(BaseId, 1f);
            ghost.RingRenderer.SetPropertyBlock(_block);
        }

        private static Mesh BuildRing()
        {
            // A flat 32-segment annulus spanning 0.82..1 of its radius.
            const int segments = 32;
            var vertices = new Vector3[segments * 2];
            var normals = new Vector3[segments * 2];
            var triangles = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Even indices are the inner edge at 0.82 and odd indices the outer edge at 1.
                // Each segment is two triangles joining this edge pair to the next, wrapping from
                // the last back to the first.
                vertices[i * 2] = dir * 0.82f;
                vertices[i * 2 + 1] = dir;
                normals[i * 2] = normals[i * 2 + 1] = Vector3.up;
                int next = (i + 1) % segments;
                int t = i * 6;
                triangles[t] = i * 2;
                triangles[t + 1] = i * 2 + 1;
                triangles[t + 2] = next * 2;
                triangles[t + 3] = next * 2;
                triangles[t + 4] = i * 2 + 1;
                triangles[t + 5] = next * 2 + 1;
            }
            return new Mesh
            {
                name = "PhantomRing",
                vertices = vertices,
                normals = normals,
                triangles = triangles,
                hideFlags = HideFlags.DontSave,
            };
        }
    }

    /// A callout's one kind of live object: it sits where it was placed, carries
    /// its player's colour, and leaves after a few seconds.
    public readonly struct LivePing
    {
        public readonly int PlayerId;
        public readonly Conflux.Sim.ClassId Class;
        public readonly Vector3 World;
        public readonly Conflux.Sim.Callout Callout;
        public readonly float Born;
        /// The one enemy an attacking ping is on, dropped the moment it stops
        /// being one (`PingBoard.EndAttack` and `ReconcileAttackTargets`).
        public readonly int FollowEnemy;
        /// The teammate a ping follows instead of an enemy.
        public readonly int FollowPlayer;
        public readonly int FollowBarrel;

        /// The glyph height above the ground and the ground ring's radius.
        public readonly float Height;
        public readonly float Ring;

        public LivePing(int playerId, Conflux.Sim.ClassId @class, Vector3 world,
                        Conflux.Sim.Callout callout, float born,
                        int followEnemy = 0, int followPlayer = 0,
                        float height = 3f, float ring = 0.55f, int followBarrel = 0)
        {
            PlayerId = playerId; Class = @class; World = world;
            Callout = callout; Born = born; FollowEnemy = followEnemy;
            FollowPlayer = followPlayer; FollowBarrel = followBarrel;
            Height = height; Ring = ring;
        }

        /// <summary>
        /// True when the ping tracks an enemy, a teammate or a barrel. A zero id means "none".
        /// </summary>
        public bool Follows => FollowEnemy != 0 || FollowPlayer != 0 || FollowBarrel != 0;

        public LivePing At(Vector3 world)
            => new(PlayerId, Class, world, Callout, Born, FollowEnemy, FollowPlayer, Height, Ring, FollowBarrel);

        /// Fully opaque until the last `PingBoard.FadeSeconds` of its
        /// `Lifetime`, then fading out.
        public float Alpha(float now) => Mathf.Clamp01((PingBoard.Lifetime - (now - Born)) / PingBoard.FadeSeconds);
    }

    /// The callouts currently on the ground: one per player, a fresh one
    /// replacing the old, and each one expiring after `Lifetime`.
    public sealed class PingBoard
    {
        public const float FadeSeconds = 0.5f;

        public static readonly float Lifetime = 4f;

        public static float Now => UnityEngine.Time.unscaledTime;

        private readonly System.Collections.Generic.List<LivePing> _live = new(4);

        /// Raised once for every callout that lands.
        public event System.Action<LivePing> Placed;

        /// `followEnemy`/`followPlayer` make a landed attack callout track a
        /// live target rather than staying where the callout was placed
        /// (`Follow`/`ReconcileAttackTargets`). At most one entry per
        /// `playerId`, so a new callout replaces the player's earlier one.
        public void Place(
            int playerId,
            Conflux.Sim.ClassId @class,
            Vector3 world,
            Conflux.Sim.Callout callout,
            float now,
            int followEnemy = 0,
            int followPlayer = 0,
            float height = 3f,
            float ring = 0.55f,
            int followBarrel = 0)
        {
            // Walks backwards so that `RemoveAt` doesn't skip entries. This keeps at most one ping
            // per player.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i].PlayerId == playerId) _live.RemoveAt(i);
            var ping = new LivePing(playerId, @class, world, callout, now,
                followEnemy, followPlayer, height, ring, followBarrel);
            _live.Add(ping);
            // Raised after the ping is already in the list, so handlers see it as live.
            Placed?.Invoke(ping);
        }

        /// Drops the pings that have outlived `Lifetime` and returns the rest.
        public System.Collections.Generic.IReadOnlyList<LivePing> Live(float now)
        {
            // Expiry happens here and not on a timer. The returned list is the board's own and
            // changes on later calls.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (now - _live[i].Born >= Lifetime) _live.RemoveAt(i);
            return _live;
        }

        /// Re-projects every live ping that follows an enemy or a player onto
        /// its target's current position; a null location leaves it in place.
        public void Follow(System.Func<LivePing, Vector3?> locate)
        {
            for (int i = 0; i < _live.Count; i++)
            {
                // Barrel followers are not re-projected here; they keep their placed point.
                if (_live[i].FollowEnemy == 0 && _live[i].FollowPlayer == 0) continue;
                Vector3? at = locate(_live[i]);
                // `LivePing` is readonly, so the entry is replaced by a copy at the new point.
                if (at != null) _live[i] = _live[i].At(at.Value);
            }
        }

        /// Removes every ping that follows `target`, as an enemy or as a
        /// barrel. `0` no-ops: it names no specific target at all.
        public void EndAttack(int target)
        {
            // Zero would match every ping that follows nothing.
            if (target == 0) return;
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i].FollowEnemy == target || _live[i].FollowBarrel == target) _live.RemoveAt(i);
        }

        public void EndBarrelAttacks()
        {
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i].FollowBarrel != 0) _live.RemoveAt(i);
        }

        /// Removes every ping whose followed enemy is no longer alive or whose
        /// followed barrel is no longer a target.
        internal void ReconcileAttackTargets(Conflux.Sim.SimWorld world)
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var ping = _live[i];
                // A lookup that finds no enemy counts as gone, as does one that finds a dead
                // enemy.
                bool playerGone = ping.FollowEnemy != 0 && world.FindEnemy(ping.FollowEnemy)?.Alive != true;
                bool barrelGone = ping.FollowBarrel != 0
                    && !Conflux.Sim.Demolition.TryGetTarget(world, ping.FollowBarrel, out _);
                if (playerGone || barrelGone) _live.RemoveAt(i);
            }
        }

        public void Clear() => _live.Clear();
    }

    /// The ground layer of the callout presentation - one ring, one stem and one
    /// ground halo per placing player, each a pooled renderer under one root.
    ///
    /// The `Ring` is an annulus rebuilt only when the ping's radius changes,
    /// landing slightly bigger and easing back to nominal. The `Stem` is a
    /// vertical strip from the ping's point up to just under its glyph, turned
    /// to face along the camera's horizontal view direction. The `Foot` halo is
    /// drawn only for pings that do not follow a target.
    public sealed class PingGrounds
    {
        public const float RingBand = 0.5f;
        public const float RingLine = 0.09f;

        // The ground ring's own rise - just enough to clear the floor.
        public const float Raise = 0.02f;

        // The stem's width and the soft-edge width of its line.
        public const float StemBand = 0.2f;
        public const float StemLine = 0.05f;
        // The gap left between the stem's top and the glyph.
        public const float StemGap = 0.25f;

        // The `Foot` halo, drawn only for pings that do not follow a target.
        public const float FootRadius = 0.05f;
        public const float FootBand = 0.3f;
        public const float FootLine = 0.12f;

        // Landing: the ring lands bigger (+0.6) and eases back to nominal over
        // 0.3 s.
        public const float LandSeconds = 0.3f;
        public const float LandGrowth = 0.6f;

        private readonly Transform _root;
        private readonly Material _material;
        private Mesh _stemMesh;
        // The shared `Foot` annulus (`FootRadius`, `FootBand` wide).
        private Mesh _footMesh;
        // One frame-stamp per pooled placer, so `Show` can hide the ones a frame
        // didn't draw.
        private int _frame;
        private readonly System.Collections.Generic.Dictionary<int, Props> _props = new(4);
        private readonly MaterialPropertyBlock _block = new();
        private static readonly int CoreId = Shader.PropertyToID("_Core");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int CrustId = Shader.PropertyToID("_Crust");
        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int BandWidthId = Shader.PropertyToID("_BandWidth");
        private static readonly int LineWidthId = Shader.PropertyToID("_LineWidth");
        private static readonly int FlickerId = Shader.PropertyToID("_Flicker");

        public PingGrounds(Transform parent, Material material)
        {
            _material = material;
            _root = new GameObject("Callout grounds").transform;
            _root.SetParent(parent, false);
        }

        /// The colours the ground elements are painted with for a placer's
        /// `colour`, all scaled by `alpha`: the ring core, the stem colour, the
        /// crust and the glow.
        public static (Color ring, Color stem, Color crust, Color glow) Look(Color colour, float alpha)
        {
            // The ring core is the player colour pushed 55% toward white and brightened 2.2×. The
            // stem is 1.5×, the glow 0.7× at alpha 0.45, and the crust is a fixed colour. All four
            // are scaled by `alpha`, which fades them out together.
            var ring = Color.Lerp(colour, Color.white, 0.55f) * 2.2f;
            ring.a = 1f;
            var stem = colour * 1.5f;
            stem.a = 1f;
            var crust = new Color(Raise, Raise, 0.03f, 0.75f);
            var glow = colour * 0.7f;
            glow.a = 0.45f;
            return (ring * alpha, stem * alpha, crust * alpha, glow * alpha);
        }

        /// This placer's own `Foot` renderer, or null if it has no visible
        /// `Foot`.
        public MeshRenderer FootOf(int playerId)
            => Shown(playerId, out var p) && p.Foot.gameObject.activeSelf ? p.Foot : null;

        /// This placer's own `Stem` renderer, or null if it has none shown.
        public MeshRenderer StemOf(int playerId) => Shown(playerId, out var p) ? p.Stem : null;

        /// This placer's own `Ring` renderer, or null if it has none shown.
        public MeshRenderer RingOf(int playerId)
            => Shown(playerId, out var p) ? p.Ring : null;

        private bool Shown(int playerId, out Props p)
            => _props.TryGetValue(playerId, out p) && p.Ring.gameObject.activeSelf;

        public void Show(System.Collections.Generic.IReadOnlyList<LivePing> live, float now, Camera camera)
        {
            // A new frame stamp. Any placer that `Draw` does not stamp this call gets hidden
            // below.
            _frame++;
            if (live != null)
                for (int i = 0; i < live.Count; i++)
                {
                    var ping = live[i];
                    Draw(in ping, now, camera);
                }

            foreach (var p in _props.Values)
                if (p.Shown != _frame && p.Ring.gameObject.activeSelf) Active(p, false, false);
        }

        /// Rebuilds one placer's own ground elements from the ping's recorded
        /// point and radius, coloured by the placer's class.
        private void Draw(in LivePing ping, float now, Camera camera)
        {
            var p = PropsFor(ping.PlayerId);
            p.Shown = _frame;
            // The foot is shown only for pings that follow nothing.
            Active(p, true, !ping.Follows);
            // The ring mesh is rebuilt only on an actual radius change, never
            // per frame.
            if (Mathf.Abs(p.Radius - ping.Ring) > 0.005f)
            {
                Drop(p.RingMesh);
                p.RingMesh = PracticeRings.Annulus(ping.Ring, RingBand,
                    Mathf.Clamp(Mathf.RoundToInt(ping.Ring * 60f), 32, 160), false);
                p.RingMesh.name = "Callout Ring";
                p.Ring.GetComponent<MeshFilter>().sharedMesh = p.RingMesh;
                p.Radius = ping.Ring;
            }
            float age = now - ping.Born;
            float alpha = ping.Alpha(now);
            var c = Look(PingLook.PlayerColour(ping.Class), alpha);
            var point = ping.World + Vector3.up * Raise;
            p.Ring.transform.position = point;
            float landing = Mathf.Clamp01(age / LandSeconds);
            // The ring lands at 1.6× and eases quadratically back to 1× over `LandSeconds`. At
            // 0.15 s the scale is 1 + 0.6 × 0.25 = 1.15.
            float grow = 1f + LandGrowth * (1f - landing) * (1f - landing);
            p.Ring.transform.localScale = new Vector3(grow, 1f, grow);
            Paint(p.Ring, c, RingBand, RingLine);
            // The stem follows the glyph's bob so the gap to it stays constant.
            float vertical = Mathf.Max(0.05f, ping.Height + PingLook.Bob(age) - StemGap);
            // The stem rises from the ping's point itself, without the ring's `Raise`.
            p.Stem.transform.position = ping.World;
            p.Stem.transform.localScale = new Vector3(1f, vertical, 1f);
            // The stem faces along the camera's horizontal view direction;
            // skipped (keeping last frame's orientation) when there is no
            // camera or it looks straight down.
            if (camera != null)
            {
                var ahead = camera.transform.forward;
                ahead.y = 0f;
                if (ahead.sqrMagnitude > 1e-6f)
                    p.Stem.transform.rotation = Quaternion.LookRotation(ahead);
            }
            Paint(p.Stem, c, StemBand, StemLine);

            // Foot halo: just above the ring, only for pings that do not follow
            // a target.
            if (!ping.Follows)
            {
                p.Foot.transform.position = point + Vector3.up * 0.005f;
                Paint(p.Foot, c, FootBand, FootLine);
            }
        }

        private void Paint(MeshRenderer renderer, (Color ring, Color stem, Color crust, Color glow) look,
            float band, float line)
        {
            // Reading the renderer's block first keeps any properties set elsewhere on it.
            renderer.GetPropertyBlock(_block);
            _block.SetColor(CoreId, look.ring);
            _block.SetColor(ColorId, look.stem);
            _block.SetColor(CrustId, look.crust);
            _block.SetColor(GlowId, look.glow);
            _block.SetFloat(BandWidthId, band);
            _block.SetFloat(LineWidthId, line);
            _block.SetFloat(FlickerId, 0f);
            renderer.SetPropertyBlock(_block);
        }

        private static void Active(Props p, bool shown, bool foot)
        {
            if (p.Ring.gameObject.activeSelf != shown) p.Ring.gameObject.SetActive(shown);
            if (p.Stem.gameObject.activeSelf != shown) p.Stem.gameObject.SetActive(shown);
            bool footShown = shown && foot;
            if (p.Foot.gameObject.activeSelf != footShown) p.Foot.gameObject.SetActive(footShown);
        }

        private Props PropsFor(int playerId)
        {
            if (_props.TryGetValue(playerId, out var p)) return p;
            if (_stemMesh == null) _stemMesh = StemMesh();
            // Stem and foot meshes are built on first need and shared by every placer. Ring meshes
            // are per placer because their radius differs.
            if (_footMesh == null) _footMesh = PracticeRings.Annulus(FootRadius, FootBand, 24, false);
            p = new Props
            {
                Ring = Part($"P{playerId} ring", null),
                Stem = Part($"P{playerId} stem", _stemMesh),
                Foot = Part($"P{playerId} foot", _footMesh),
            };
            _props[playerId] = p;
            return p;
        }

        private MeshRenderer Part(string name, Mesh mesh)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // New parts start hidden until `Draw` activates them.
            go.SetActive(false);
            return renderer;
        }

        /// A unit-height vertical quad, `StemBand` wide, scaled per ping to the
        /// stem's height.
        public static Mesh StemMesh()
        {
            const float r = StemBand * 0.5f;
            var m = new Mesh { name = "Callout Stem" };
            m.vertices = new[]
            {
                new Vector3(r, 0f, 0f), new Vector3(-r, 0f, 0f),
                new Vector3(r, 1f, 0f), new Vector3(-r, 1f, 0f),
            };
            m.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 0f), new Vector2(1f, 1f),
            };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            m.RecalculateNormals();
            // Explicit bounds cover the full unit height and width.
            m.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(StemBand, 1f, StemBand));
            return m;
        }

        /// Destroys the meshes and objects this instance owns: every placer's
        /// ring mesh, the shared stem and foot meshes, and the root.
        public void Dispose()
        {
            foreach (var p in _props.Values) Drop(p.RingMesh);
            Drop(_stemMesh);
            Drop(_footMesh);
            // Destroying the root also removes every placer's ring, stem and foot objects.
            if (_root != null) Drop(_root.gameObject);
            _props.Clear();
        }

        private static void Drop(UnityEngine.Object thing)
        {
            if (thing == null) return;
            // `Destroy` is deferred and works only in play mode. Edit mode needs
            // `DestroyImmediate`.
            if (Application.isPlaying) Object.Destroy(thing);
            else Object.DestroyImmediate(thing);
        }

        private sealed class Props
        {
            public MeshRenderer Ring;
            public MeshRenderer Stem;
            public MeshRenderer Foot;
            public Mesh RingMesh;
            public int Shown;
            public float Radius = -1f;
        }
    }
}
