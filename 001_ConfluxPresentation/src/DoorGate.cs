using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The door's iron gate: a tall form and a low form built from posts,
    /// spiked bars and rails, with the timing of its opening and closing.
    /// </summary>
    public static class DoorGate
    {
        const float BarSpacing = .34f;
        const float Bar = .09f;
        const float Post = .16f;
        const float Rail = .1f;
        const float RailDepth = .12f;
        // Texture coordinates of the iron strip.
        const float IronU = 0.44f;
        const float IronBottomV = 0.79f;
        const float IronTopV = 0.97f;
        // Texture coordinates of the dark stone used by the end posts.
        const float SlateU = 0.06f;
        const float SlateBottomV = 0.78f;
        const float SlateTopV = 0.95f;
        static Mesh _tall, _low;

        /// <summary>The gate's width, as the mesh is built.</summary>
        public static readonly float Width = (float)(SimScalar.Two * Tuning.DoorRecessHalfWidth
            + SimScalar.FromRaw(429496736L));
        public const float OpenSeconds = .4f;
        /// <summary>The share of the opening spent on the small lift.</summary>
        public const float LiftShare = .2f;
        /// <summary>The height of the upward lift.</summary>
        public const float Lift = .05f;
        public const float Inset = .3f;
        public const float TallHeight = 3f;
        public const float LowHeight = .95f;
        public const float TallTip = .28f;
        public const float LowTip = .14f;
        public const float ShutLandSeconds = .28f;
        public const float ShutSettleSeconds = .08f;
        public const float ShutSeconds = .36f;
        public const float ShutRecoil = .04f;

        /// <summary>
        /// The High side gets the low form, and any other side gets the tall one.
        /// </summary>
        public static float HeightFor(WallSide side) =>
            side == WallSide.South ? LowHeight + LowTip
                : TallHeight + TallTip;

        /// <summary>
        /// The gate's drop while opening: a lift by Lift over the first
        /// LiftShare, then an accelerating fall below the ground.
        /// </summary>
        public static float Offset(float open, float height)
        {
            // Open 0 is at rest. Below LiftShare the gate rises in a sine hump that peaks at Lift
            // when open is 0.1. After that it falls quadratically to -(height + Lift) at open 1.
            // For example, with a height of 3.28 and open 0.6, t is 0.5 and the offset is -0.8325.
            if (open <= 0f) return 0f;
            if (open < LiftShare)
                return Lift * Mathf.Sin(Mathf.PI * open / LiftShare);
            var t = (open - LiftShare) / (1f - LiftShare);
            return -(height + Lift) * t * t;
        }

        /// <summary>
        /// The gate's rise while closing: a decelerating climb out of the
        /// ground, then a small recoil before it settles at rest.
        /// </summary>
        public static float ShutOffset(float open, float height)
        {
            // As open goes from 1 to 0, lapsed runs from 0 to ShutSeconds. ShutLandSeconds plus
            // ShutSettleSeconds must equal ShutSeconds. The rise starts at -(height + Lift), where
            // Offset ends, and reaches 0 at the landing.
            var lapsed = Mathf.Clamp01(1f - open) * ShutSeconds;
            if (lapsed < ShutLandSeconds)
            {
                var t = lapsed / ShutLandSeconds;
                return -(height + Lift) * (1f - t * t);
            }
            // After landing, the gate dips by up to ShutRecoil and returns to 0.
            return -ShutRecoil * Mathf.Sin(Mathf.PI
                * Mathf.Clamp01((lapsed - ShutLandSeconds) / ShutSettleSeconds));
        }

        /// <summary>
        /// The gate's own clock: it plays the opening or closing motion on
        /// their edges and otherwise stands fully open or shut.
        /// </summary>
        public sealed class GateClock
        {
            public float Open { get; private set; } = 1f;

            enum Motion { None, Opening, Shutting }

            Motion _motion;
            float _age;
            object _room;

            public bool Shutting => _motion == Motion.Shutting;

            /// <summary>One frame: age the pending motion, answer its edges, and
            /// return how open the gate should stand. A room change underneath
            /// the clock carries no motion forward.</summary>
            public float Step(object room, bool sealedNow,
                bool startPending, bool roomStarted,
                bool doorsShown, bool doorsStarted,
                bool catchingUp, float dt)
            {
                // A room is compared by reference, and any new room drops the pending motion
                // without ageing it.
                if (room != _room)
                {
                    _room = room;
                    _motion = Motion.None;
                }
                else if (_motion != Motion.None && dt > 0f) _age += dt;

                if (sealedNow)
                {
                    // Shutting restarts only on the room's start edge. While catching up, the gate
                    // snaps shut instead.
                    if (roomStarted && !catchingUp)
                    {
                        _motion = Motion.Shutting;
                        _age = 0f;
                    }
                    else if (_motion == Motion.Opening) _motion = Motion.None;
                }
                else
                {
                    if (_motion == Motion.Shutting) _motion = Motion.None;
                    // While catching up the gate opens without playing the motion.
                    if (doorsStarted && !catchingUp)
                    {
                        _motion = Motion.Opening;
                        _age = 0f;
                    }
                }
                // A finished motion ends here, so the rest state below applies from this frame.
                if (_motion == Motion.Shutting && _age >= ShutSeconds) _motion = Motion.None;
                if (_motion == Motion.Opening && _age >= OpenSeconds) _motion = Motion.None;

                Open = _motion switch
                {
                    Motion.Opening => _age / OpenSeconds,
                    Motion.Shutting => 1f - _age / ShutSeconds,
                    _ => sealedNow ? (startPending ? 1f : 0f)
                        : (doorsShown ? 1f : 0f)
                };
                return Open;
            }
        }

        /// <summary>
        /// Each form is built once and shared by every gate.
        /// </summary>
        public static Mesh Tall => _tall != null ? _tall
            : _tall = Build("Door Gate", TallHeight, TallTip, new[] { RailDepth, .55f, .93f });

        public static Mesh Low => _low != null ? _low
            : _low = Build("Door Gate Low", LowHeight, LowTip, new[] { .18f, .82f });

        static Mesh Build(string name, float height, float tip, float[] rails)
        {
            var v = new System.Collections.Generic.List<Vector3>();
            var n = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            var half = Width * .5f;
            var top = height + tip;
            // A stone post with a spike at each end.
            foreach (var side in new[] { -1f, 1f })
            {
                // End posts are 0.16 wide, equal to Post, with their outer faces flush with the
                // gate's edge.
                var c = side * (half - .08f);
                Cuboid(v, n, uv, tris, new Vector3(c - .08f, 0f, -.08f),
                    new Vector3(c + .08f, height + .04f, .08f), top,
                    SlateU, SlateBottomV, SlateTopV);
                Point(v, n, uv, tris, c, height + .04f, Post, tip * .7f, top,
                    SlateU, SlateBottomV, SlateTopV);
            }
            // Whatever width the posts leave, in bars at close to BarSpacing.
            var inner = half - Post;
            // For example, inner 1 gives round(5.88) - 1 = 5 bars at a pitch of 0.333. At least
            // one bar is always built.
            var bars = Mathf.Max(1, Mathf.RoundToInt(2f * inner / BarSpacing) - 1);
            var pitch = 2f * inner / (bars + 1);
            for (var i = 1; i <= bars; i++)
            {
                var x = -inner + i * pitch;
                Cuboid(v, n, uv, tris, new Vector3(x - .045f, 0f, -.045f),
                    new Vector3(x + .045f, height, .045f), top,
                    IronU, IronBottomV, IronTopV);
                Point(v, n, uv, tris, x, height, Bar, tip, top,
                    IronU, IronBottomV, IronTopV);
            }
            foreach (var rail in rails)
            {
                var y = rail * height;
                // Rails are 2 × Lift thick, which is 0.1, matching Rail.
                Cuboid(v, n, uv, tris, new Vector3(-inner, y - Lift, -.06f),
                    new Vector3(inner, y + Lift, .06f), top,
                    IronU, IronBottomV, IronTopV);
            }
            var mesh = new Mesh
            {
                name = name, hideFlags = HideFlags.DontSave,
                vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray()
            };
            mesh.SetTriangles(tris.ToArray(), 0);
            mesh.RecalculateBounds();
            // Passing true frees the CPU copy, so the mesh can't be read or edited after this.
            mesh.UploadMeshData(true);
            return mesh;
        }

        static void Cuboid(System.Collections.Generic.List<Vector3> v,
            System.Collections.Generic.List<Vector3> n,
            System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<int> tris,
            Vector3 a, Vector3 b, float top,
            float u, float v0, float v1)
        {
            Face(v, n, uv, tris, top, u, v0, v1,
                new Vector3(a.x, a.y, a.z), new Vector3(a.x, b.y, a.z),
                new Vector3(b.x, b.y, a.z), new Vector3(b.x, a.y, a.z));
            Face(v, n, uv, tris, top, u, v0, v1,
                new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z),
                new Vector3(a.x, b.y, b.z), new Vector3(a.x, a.y, b.z));
            Face(v, n, uv, tris, top, u, v0, v1,
                new Vector3(a.x, a.y, b.z), new Vector3(a.x, b.y, b.z),
                new Vector3(a.x, b.y, a.z), new Vector3(a.x, a.y, a.z));
            Face(v, n, uv, tris, top, u, v0, v1,
                new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z),
                new Vector3(b.x, b.y, b.z), new Vector3(b.x, a.y, b.z));
            // Only four sides and the top are built. The bottom face is left out.
            Face(v, n, uv, tris, top, u, v0, v1,
                new Vector3(a.x, b.y, a.z), new Vector3(a.x, b.y, b.z),
                new Vector3(b.x, b.y, b.z), new Vector3(b.x, b.y, a.z));
        }

        static void Point(System.Collections.Generic.List<Vector3> v,
            System.Collections.Generic.List<Vector3> n,
            System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<int> tris,
            float x, float y, float size, float tip, float top,
            float u, float v0, float v1)
        {
            var h = size * .5f;
            var apex = new Vector3(x, y + tip, 0f);
            var corner = new[]
            {
                new Vector3(x - h, y, -h), new Vector3(x + h, y, -h),
                new Vector3(x + h, y, h), new Vector3(x - h, y, h)
            };
            for (var i = 0; i < 4; i++)
            {
                var p = corner[i];
                var q = corner[(i + 1) % 4];
                var first = v.Count;
                // Each side of the spike faces outward from its base centre.
                var normal = Vector3.Cross(apex - p, q - p).normalized;
                var centre = (p + q) * .5f;
                // The cross product's sign depends on the corner order, so the normal is flipped
                // to point away from the base centre.
                if (Vector3.Dot(normal, centre - new Vector3(x, y, 0f)) < 0f) normal = -normal;
                v.Add(p); v.Add(apex); v.Add(q);
                for (var j = 0; j < 3; j++) n.Add(normal);
                uv.Add(Texel(p.y, top, u, v0, v1));
                uv.Add(Texel(apex.y, top, u, v0, v1));
                uv.Add(Texel(q.y, top, u, v0, v1));
                // The winding is chosen to agree with the flipped normal so the face isn't culled.
                if (Vector3.Dot(Vector3.Cross(apex - p, q - p), normal) > 0f) { tris.Add(first); tris.Add(first + 1); tris.Add(first + 2); }
                else { tris.Add(first); tris.Add(first + 2); tris.Add(first + 1); }
            }
        }

        static void Face(System.Collections.Generic.List<Vector3> v,
            System.Collections.Generic.List<Vector3> n,
            System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<int> tris, float top,
            float u, float v0, float v1,
            Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            var first = v.Count;
            var normal = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
            for (var i = 0; i < 4; i++) n.Add(normal);
            uv.Add(Texel(p0.y, top, u, v0, v1));
            uv.Add(Texel(p1.y, top, u, v0, v1));
            uv.Add(Texel(p2.y, top, u, v0, v1));
            uv.Add(Texel(p3.y, top, u, v0, v1));
            tris.Add(first); tris.Add(first + 1); tris.Add(first + 2);
            tris.Add(first); tris.Add(first + 2); tris.Add(first + 3);
        }

        /// <summary>
        /// Height runs along the texture strip from v0 at the ground to v1 at
        /// the top; u stays fixed.
        /// </summary>
        static Vector2 Texel(float y, float top, float u, float v0, float v1) =>
            new Vector2(u, Mathf.Lerp(v0, v1, Mathf.Clamp01(y / top)));
    }
}
