using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;
using Preferences = Conflux.Game.Preferences;
using SimSpace = Conflux.Game.SimSpace;

namespace Conflux.Presentation
{
    /// <summary>
    /// A boss's open-vocabulary attack warnings: one pooled quad per shape, drawn flat on
    /// the ground through <c>BossShape.shader</c>, which fills the quad's whole bounds and
    /// leaves everything else clear. The caller describes the geometry (<see cref="Circle"/>,
    /// <see cref="Lane"/>, <see cref="Sector"/>, <see cref="Ring"/>, a wall-clipped
    /// <see cref="LaneClip"/>/<see cref="SectorClip"/>, or a <see cref="Polyline"/>); this
    /// class owns placement, colour, fill, the timing flash and the end animations.
    /// </summary>
    /// <remarks>
    /// Edge-true: the shader works out the coverage of each pixel from where it sits inside
    /// the shape, so rotating or antialiasing the quad cannot offset the drawn edge from the
    /// simulation's hitbox by a single pixel.
    /// </remarks>
    public sealed class BossTelegraphs
    {
        /// <summary>Truncation of a polyline, kept in step with <c>BossShape.shader</c>'s uniform array.</summary>
        public const int PolyMax = 32;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SizeId = Shader.PropertyToID("_Size");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int BodyId = Shader.PropertyToID("_Body");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int FillModeId = Shader.PropertyToID("_FillMode");
        private static readonly int BeadId = Shader.PropertyToID("_Bead");
        private static readonly int PartId = Shader.PropertyToID("_Part");
        private static readonly int StripeId = Shader.PropertyToID("_Stripe");
        private static readonly int BodyLevelId = Shader.PropertyToID("_BodyLevel");
        private static readonly int RingId = Shader.PropertyToID("_Ring");
        private static readonly int RimLevelId = Shader.PropertyToID("_RimLevel");
        private static readonly int ShapeId = Shader.PropertyToID("_Shape");
        private static readonly int ArcCosId = Shader.PropertyToID("_ArcCos");
        private static readonly int CornerId = Shader.PropertyToID("_Corner");
        private static readonly int RadiiId = Shader.PropertyToID("_Radii");
        private static readonly int WallClipId = Shader.PropertyToID("_WallClip");
        private static readonly int CapsuleAId = Shader.PropertyToID("_CapsuleA");
        private static readonly int CapsuleBId = Shader.PropertyToID("_CapsuleB");
        private static readonly int CapsuleCId = Shader.PropertyToID("_CapsuleC");
        private static readonly int PolyPtsId = Shader.PropertyToID("_PolyPts");
        private static readonly int PolyInfoId = Shader.PropertyToID("_PolyInfo");
        private static readonly int FrontId = Shader.PropertyToID("_Front");

        private enum Ending { None, Pop, Shatter }

        /// <summary>
        /// What finished its wind-up between the two most recent frames, mid-animation.
        /// </summary>
        private Color _outColour;
        private float _outStart;

        private readonly Renderer _prototype;
        private readonly Transform _parent;
        private readonly string _name;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private readonly List<Quad> _telegraph = new List<Quad>();
        private readonly List<Quad> _painted = new List<Quad>();
        private readonly List<Quad> _shadows = new List<Quad>();
        private readonly List<Shape> _last = new List<Shape>();
        private readonly List<Quad> _outgoing = new List<Quad>();
        private readonly List<Shape> _outShapes = new List<Shape>();

        private int _key;
        private bool _hadLive;
        private Ending _ending = Ending.None;
        private float _endingStart;
        private Color _lastColour;
        private float _lastProgress;

        private int _paintedUsed;

        /// <summary>
        /// The fraction of a filled band that is the body: 0.55 for a single layer, and
        /// <c>1 - 0.45^(1 / L)</c> for a ring of <c>L</c> layers.
        /// </summary>
        public static float BodyOf(in Shape shape)
        {
            // Example: a single layer gives 0.55; a ring of 3 layers gives 1 - 0.45^(1/3), about
            // 0.233 per band.
            return shape.Layers > 1 ? 1f - Mathf.Pow(0.45f, 1f / shape.Layers) : 0.55f;
        }

        /// <summary>A disc of the given radius around <paramref name="centre"/>.</summary>
        public static Shape Circle(Vec2 centre, float radius)
        {
            return new Shape
            {
                Centre = centre,
                Size = new Vec2(SimScalar.FromSingle(radius * 2f), SimScalar.FromSingle(radius * 2f)),
                Kind = 0f,
                FillMode = 0f,
            };
        }

        /// <summary>
        /// An elongated quad for a lane, rotated to the lane's direction. The quad is derived
        /// from the capsule by <see cref="TelegraphView.Layout"/>'s own rule, which is why these
        /// cannot drift apart.
        /// </summary>
        public static Shape Lane(Vec2 from, Vec2 to, float halfWidth)
        {
            Capsule capsule = new Capsule(from, to, SimScalar.FromSingle(halfWidth));
            TelegraphView.Layout(in capsule, out Vec2 centre, out Vec2 size, out float yaw);
            return new Shape { Centre = centre, Size = size, Yaw = yaw, Kind = 0f, FillMode = 1f };
        }

        /// <summary>A sector's quad, aimed at <paramref name="direction"/>, covering the arc and the head.</summary>
        public static Shape Sector(Vec2 centre, Vec2 direction, float reach, float halfArcDegrees)
        {
            return new Shape
            {
                Centre = centre,
                Size = new Vec2(SimScalar.FromSingle(reach * 2f), SimScalar.FromSingle(reach * 2f)),
                Yaw = EffectView.FootprintYaw(direction),
                Kind = 3f,
                ArcCos = Mathf.Cos(halfArcDegrees * Mathf.Deg2Rad),
                Corner = 0f,
                FillMode = 0f,
            };
        }

        /// <summary>A ring's own quad, unrotated, since a ring has no single yaw.</summary>
        public static Shape Ring(Vec2 centre, float radius, float thickness)
        {
            // The thickness is centred on the radius, so the quad spans the outer edge: radius 4
            // and thickness 1 give a 9 by 9 quad.
            float half = thickness * 0.5f;
            float outer = radius + half;
            return new Shape
            {
                Centre = centre,
                Size = new Vec2(SimScalar.FromSingle(outer * 2f), SimScalar.FromSingle(outer * 2f)),
                Kind = 4f,
                ArcCos = 1f,
                Corner = Mathf.Min(thickness, outer * 2f),
                FillMode = 0f,
            };
        }

        /// <summary>
        /// <see cref="Ring"/>, with everything past the wall at <paramref name="wallCentre"/> /
        /// <paramref name="wallRadius"/> left out of it.
        /// </summary>
        public static Shape RingWalled(Vec2 centre, float radius, float thickness, Vec2 wallCentre, float wallRadius)
        {
            Shape shape = Ring(centre, radius, thickness);
            // The wall centre is stored relative to the ring's centre, because the shader works in
            // the quad's own frame.
            shape.Wall = new Vector4((float)(wallCentre.X - centre.X), (float)(wallCentre.Y - centre.Y), wallRadius, 0f);
            return shape;
        }

        /// <summary>
        /// <see cref="Lane"/> with the reach stopped at the arena wall: one wall circle at
        /// <paramref name="wallCentre"/> / <paramref name="wallRadius"/>.
        /// </summary>
        public static Shape LaneClip(Vec2 from, Vec2 to, float halfWidth, Vec2 wallCentre, float wallRadius)
        {
            Shape shape = Lane(from, to, halfWidth);
            // A lane shorter than the tiny raw threshold has no usable direction, so it falls back
            // to the x axis instead of normalising a near-zero vector.
            Vec2 along = (to - from).LengthSquared > SimScalar.FromRaw(42L) ? (to - from).Normalized() : new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f));
            Vec2 rel = wallCentre - shape.Centre;
            shape.Kind = 8f;
            shape.Corner = halfWidth;
            shape.Radii = new Vector4(wallRadius, 0f, 0f, 0f);
            // The wall centre is turned into the lane's frame: x is along the lane (dot product)
            // and y is across it (the perpendicular), matching the quad's yaw.
            shape.A = new Vector4((float)(rel.X * along.X + rel.Y * along.Y), (float)(-rel.X * along.Y + rel.Y * along.X), 0f, 0f);
            return shape;
        }

        /// <summary>
        /// <see cref="Sector"/> under a wall circle of <paramref name="radius"/> at
        /// <paramref name="seat"/>: the reach is grown to cover the whole wall, and the shader
        /// clips the fan against it.
        /// </summary>
        public static Shape SectorClip(Vec2 origin, Vec2 aim, float halfArc, float halfWidth, Vec2 seat, float radius)
        {
            Vec2 along = aim.LengthSquared > SimScalar.FromRaw(42L) ? aim.Normalized() : new Vec2((SimScalar)1, (SimScalar)0);
            // The reach covers the distance to the wall seat plus the wall's radius plus the half
            // width, so the fan always extends past the far side of the wall and the shader's
            // clip, not the reach, sets the visible end.
            float reach = radius + (float)Vec2.Distance(origin, seat) + halfWidth;
            Shape shape = Sector(origin, along, reach, halfArc);
            Vec2 rel = seat - origin;
            shape.Kind = 11f;
            shape.Corner = halfWidth;
            shape.Radii = new Vector4(radius, 0f, 0f, 0f);
            // Same frame change as LaneClip: the seat relative to the origin, projected along and
            // across the aim.
            shape.A = new Vector4((float)(rel.X * along.X + rel.Y * along.Y), (float)(-rel.X * along.Y + rel.Y * along.X), 0f, 0f);
            return shape;
        }

        /// <summary>
        /// A polyline's warning: up to <see cref="PolyMax"/> points from <paramref name="first"/>,
        /// each with its <paramref name="at"/> value, written into <paramref name="buffer"/>
        /// relative to a padded bounding quad; <paramref name="origin"/> and
        /// <paramref name="reach"/> go to the shader with the point count.
        /// </summary>
        public static Shape Polyline(IList<Vec2> points, IList<float> at, int first, float halfWidth, float origin, float reach, Vector4[] buffer)
        {
            // Points past PolyMax are dropped. If first is at or beyond points.Count, count is
            // zero or negative, the loops add nothing, and the bounds stay at their float
            // sentinels.
            int count = Mathf.Min(points.Count - first, PolyMax);
            float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                Vec2 p = points[first + i];
                minx = Mathf.Min(minx, (float)p.X);
                maxx = Mathf.Max(maxx, (float)p.X);
                miny = Mathf.Min(miny, (float)p.Y);
                maxy = Mathf.Max(maxy, (float)p.Y);
            }
            Vec2 centre = new Vec2(SimScalar.FromSingle((minx + maxx) * 0.5f), SimScalar.FromSingle((miny + maxy) * 0.5f));
            // The bounding box is padded by the half width plus 0.1 m on every side, so the stroke
            // and its antialiased edge stay inside the quad.
            float pad = halfWidth + 0.1f;

            // Every one of the PolyMax slots is written, and unused ones are zeroed, because the
            // shader reads the whole array and the buffer is reused between calls.
            for (int i = 0; i < PolyMax; i++)
            {
                buffer[i] = i < count ? new Vector4((float)(points[first + i].X - centre.X), (float)(points[first + i].Y - centre.Y), at[first + i], 0f) : Vector4.zero;
            }
            return new Shape
            {
                Centre = centre,
                Size = new Vec2(SimScalar.FromSingle(maxx - minx + 2f * pad), SimScalar.FromSingle(maxy - miny + 2f * pad)),
                Yaw = 0f,
                Kind = 10f,
                FillMode = 1f,
                Corner = halfWidth,
                Poly = buffer,
                PolyInfo = new Vector4(count, origin, Mathf.Max(reach, 0.001f), 0f),
            };
        }

        /// <summary>
        /// The arena's shadow throw: up to six pillars (missing ones are left far off, where
        /// they cast nothing), and the light and how far the throw reaches past each.
        /// </summary>
        public static Shape ArenaShadows(Vec2 centre, float radius, Vec2[] pillars, Vec2 light, float length, float halfWidth)
        {
            // A missing pillar is placed 10000 m away, relative to the arena centre, so its shadow
            // falls far outside the quad.
            Vec2 BoltAt(int i) => pillars == null || i >= pillars.Length ? new Vec2(SimScalar.FromSingle(10000f), SimScalar.FromSingle(10000f)) : pillars[i] - centre;
            return new Shape
            {
                Centre = centre,
                Size = new Vec2(SimScalar.FromSingle(radius * 2f), SimScalar.FromSingle(radius * 2f)),
                Kind = 9f,
                FillMode = 0f,
                A = new Vector4((float)BoltAt(0).X, (float)BoltAt(0).Y, (float)BoltAt(1).X, (float)BoltAt(1).Y),
                B = new Vector4((float)BoltAt(2).X, (float)BoltAt(2).Y, (float)BoltAt(3).X, (float)BoltAt(3).Y),
                C = new Vector4((float)BoltAt(4).X, (float)BoltAt(4).Y, (float)BoltAt(5).X, (float)BoltAt(5).Y),
                Radii = new Vector4((float)(light.X - centre.X), (float)(light.Y - centre.Y), length, halfWidth),
            };
        }

        /// <summary>
        /// How strongly what is on screen this frame is answering the just-committed attack,
        /// for the avatar to fold into its colour. Zero while no attack is telegraphing.
        /// </summary>
        public float Flash { get; private set; }

        /// <summary>Whether any telegraph drawn (or finishing its end animation) is on screen.</summary>
        public bool Showing => _hadLive || _ending != Ending.None;

        /// <param name="prototype">The ring/telegraph prototype renderer, kept inactive.</param>
        /// <param name="parent">What the pooled quads parent to.</param>
        /// <param name="name">The pooled quads' name stem, told apart from the avatar's rings.</param>
        public BossTelegraphs(Renderer prototype, Transform parent, string name = "BossShape")
        {
            _prototype = prototype;
            _parent = parent;
            _name = name;
        }

        /// <summary>
        /// Starts a frame of directly painted shapes. The pool grows on first use and is
        /// reused, positions rewritten every frame.
        /// </summary>
        public void BeginPaint()
        {
            _paintedUsed = 0;
        }

        /// <summary>One shape of it between <see cref="BeginPaint"/> and <see cref="EndPaint"/>.</summary>
        public void Paint(in Shape shape, Color colour, float sweep, float strength, bool noCrossfade = true)
        {
            if (_prototype == null)
            {
                return;
            }
            // The pool only grows and is never trimmed, so quads from busier frames stay allocated
            // and are hidden by EndPaint.
            while (_painted.Count <= _paintedUsed)
            {
                _painted.Add(new Quad(_prototype, _parent, _name + "Live"));
            }
            Quad quad = _painted[_paintedUsed++];
            quad.Root.SetActive(true);
            // Painted shapes sit 0.08 m above the ground; shadows sit lower, at 0.04 m, so painted
            // shapes draw over them.
            Place(quad, in shape, 0.08f);
            colour.a *= strength;
            // The hostile rim is derived from the already faded alpha, so the rim fades with the
            // fill.
            PaintQuad(quad, in shape, colour, 1f, sweep, noCrossfade ? DangerLook.HostileRimAt(colour.a, 0f) : colour);
        }

        public void EndPaint()
        {
            // Any quads left over from the previous frame's higher count are hidden here, so
            // EndPaint must follow every BeginPaint.
            Hide(_painted, _paintedUsed);
        }

        /// <summary>
        /// One shadow throw in pool <paramref name="slot"/>, hidden while its alpha is negligible.
        /// </summary>
        public void Shadow(int slot, in Shape shape, float alpha)
        {
            if (_prototype == null)
            {
                return;
            }
            while (_shadows.Count <= slot)
            {
                _shadows.Add(new Quad(_prototype, _parent, _name + "Shadow"));
            }
            Quad quad = _shadows[slot];
            // Below an alpha of 0.002 the quad is deactivated and no properties are written, so
            // the block keeps its older values until the quad shows again.
            quad.Root.SetActive(alpha > 0.002f);
            if (alpha <= 0.002f)
            {
                return;
            }
            Place(quad, in shape, 0.04f);
            // The block is read back first so properties this method does not set, such as the
            // polyline arrays, keep the renderer's last values.
            quad.Fill.GetPropertyBlock(_block);
            SetShape(in shape, new Color(0f, 0f, 0f, alpha), 0f);
            _block.SetFloat(ProgressId, 0f);
            _block.SetFloat(FillId, 0f);
            _block.SetFloat(BodyId, alpha);
            _block.SetFloat(BodyLevelId, 0f);
            _block.SetFloat(StripeId, 0f);
            _block.SetFloat(PartId, 1f);
            quad.Fill.SetPropertyBlock(_block);
            // Shadows draw only the fill; the rim is turned off because a quad that earlier served
            // a different shape may have left it on.
            quad.Rim.enabled = false;
        }

        /// <summary>Stop showing anything, now or mid-animation.</summary>
        public void Clear()
        {
            _hadLive = false;
            _ending = Ending.None;
            _last.Clear();
            _outShapes.Clear();
            Flash = 0f;
            Hide(_telegraph, 0);
            Hide(_outgoing, 0);
            Hide(_painted, 0);
            Hide(_shadows, 0);
        }

        /// <summary>Destroy the pooled quads.</summary>
        public void Destroy()
        {
            foreach (Quad quad in _telegraph)
            {
                if (quad.Root != null)
                {
                    UnityEngine.Object.Destroy(quad.Root);
                }
            }
            foreach (Quad quad in _outgoing)
            {
                if (quad.Root != null)
                {
                    UnityEngine.Object.Destroy(quad.Root);
                }
            }
            foreach (Quad quad in _painted)
            {
                if (quad.Root != null)
                {
                    UnityEngine.Object.Destroy(quad.Root);
                }
            }
            foreach (Quad quad in _shadows)
            {
                if (quad.Root != null)
                {
                    UnityEngine.Object.Destroy(quad.Root);
                }
            }
            _telegraph.Clear();
            _outgoing.Clear();
            _painted.Clear();
            _shadows.Clear();
        }

        /// <summary>
        /// One frame of what the enemy layer reports: the shapes being wound up, or none,
        /// which starts the end animation. <paramref name="cancelled"/> names which end the
        /// wind-up came to.
        /// </summary>
        /// <remarks>
        /// Everything follows the world: a shape's centre is sim metres within the arena and
        /// <see cref="SimSpace.ToWorld(Vec2)"/> places it on the ground plane, so the drawn
        /// edge can never disagree with the simulation's hitbox.
        /// </remarks>
        public void Telegraph(List<Shape> shapes, Color colour, float progress, float secondsLeft, bool cancelled)
        {
            Telegraph(shapes, colour, progress, secondsLeft, cancelled, 0);
        }

        /// <summary>
        /// As the other overload; a change of <paramref name="key"/> while shapes are live
        /// sends the previous attack's shapes to fade out on their own.
        /// </summary>
        public void Telegraph(List<Shape> shapes, Color colour, float progress, float secondsLeft, bool cancelled, int key)
        {
            Live(shapes, colour, progress, secondsLeft, cancelled, key);
            Outgoing();
        }

        private void Live(List<Shape> shapes, Color colour, float progress, float secondsLeft, bool cancelled, int key)
        {
            Flash = 0f;
            if (_prototype == null)
            {
                return;
            }

            if (shapes.Count > 0)
            {
                // A new key only starts a fade-out of the previous shapes when some of them are
                // not boss-owned. Owned shapes carry their own Fade and animate themselves.
                if (_hadLive && key != _key && _last.Count > 0 && !AllOwn(_last))
                {
                    _outShapes.Clear();
                    _outShapes.AddRange(_last);
                    _outColour = _lastColour;
                    _outStart = Time.time;
                }
                _key = key;
                _hadLive = true;
                _ending = Ending.None;
                _last.Clear();
                _last.AddRange(shapes);
                _lastColour = colour;
                _lastProgress = progress;
                // The commit flash is raised to the strongest flash among the owned shapes, so one
                // nearly committed owned shape makes the whole frame flash.
                Flash = DangerLook.Flash(TelegraphView.CommitFlash(secondsLeft), Preferences.FlashScale);
                for (int i = 0; i < shapes.Count; i++)
                {
                    if (shapes[i].Own)
                    {
                        Shape own = shapes[i];
                        Flash = Mathf.Max(Flash, OwnFlash(in own));
                    }
                }
                // The live set always uses fade 1; fading out is left to the ending and outgoing
                // paths.
                Draw(_telegraph, shapes, colour, progress, Flash, 1f);
                return;
            }

            if (_hadLive)
            {
                _hadLive = false;
                // The end is chosen only on the first empty frame after live shapes; later empty
                // frames keep animating the same ending.
                _ending = cancelled ? Ending.Shatter : Ending.Pop;
                _endingStart = Time.time;
            }

            switch (_ending)
            {
                case Ending.Pop:
                {
                    // Boss-owned shapes are cleared at once on Pop, since they already faded by
                    // their own Fade.
                    if (AllOwn(_last))
                    {
                        Clear();
                        return;
                    }
                    // Pop lasts 0.15 s: at 0.075 s, for example, fade and flash are both 0.5.
                    float t = (Time.time - _endingStart) / 0.15f;
                    if (t >= 1f)
                    {
                        Clear();
                        return;
                    }
                    // a fade, not a zoom
                    Draw(_telegraph, _last, _lastColour, 1f, DangerLook.Flash(1f - t, Preferences.FlashScale), 1f - t);
                    break;
                }

                case Ending.Shatter:
                {
                    // Shatter lasts 0.2 s, and the tint reaches the cancel colour a third of the
                    // way through (t*3 clamps at 1).
                    float t = (Time.time - _endingStart) / 0.2f;
                    if (t >= 1f)
                    {
                        Clear();
                        return;
                    }
                    Color c = Color.Lerp(_lastColour, EnemyLook.CancelColour, Mathf.Clamp01(t * 3f));
                    for (int i = 0; i < _last.Count; i++)
                    {
                        Shape shape = _last[i];
                        // Left is set to 1 so that OwnFlash on owned shapes reads a full wind-up
                        // remaining, and the commit flash cannot fire while the warning is
                        // cancelling.
                        shape.Left = 1f;
                        _last[i] = shape;
                    }
                    // The fill freezes at the progress it had when cancelled, rather than running
                    // on to full.
                    Draw(_telegraph, _last, c, _lastProgress, 0f, (1f - t), Mathf.Clamp01(t * 3f));
                    break;
                }

                default:
                    Hide(_telegraph, 0);
                    break;
            }
        }

        /// <summary>
        /// What finished its wind-up between the two most recent frames, faded out over
        /// 0.15s beside whatever is live now.
        /// </summary>
        private void Outgoing()
        {
            if (_outShapes.Count == 0)
            {
                return;
            }
            float t = (Time.time - _outStart) / 0.15f;
            // Without a prototype nothing can be drawn, so the fade-out is dropped at once instead
            // of lingering.
            if (_prototype == null || t >= 1f)
            {
                _outShapes.Clear();
                Hide(_outgoing, 0);
                return;
            }
            Draw(_outgoing, _outShapes, _outColour, 1f, DangerLook.Flash(1f - t, Preferences.FlashScale), 1f - t);
        }

        /// <summary>One pooled set per shape: the telegraph underneath (fill, then rim on top).</summary>
        private void Draw(List<Quad> pool, List<Shape> shapes, Color colour, float progress, float flash, float fade, float cancel = 0f)
        {
            for (int i = 0; i < shapes.Count; i++)
            {
                while (pool.Count <= i)
                {
                    pool.Add(new Quad(_prototype, _parent, _name));
                }
                Quad quad = pool[i];
                quad.Root.SetActive(true);

                Shape d = shapes[i];
                // Accented shapes sit 3 mm higher, so they draw over unaccented neighbours and do
                // not z-fight with them.
                Place(quad, in d, 0.08f + (d.Accent.a > 0f ? 0.003f : 0f));
                Color tint = d.Accent.a > 0f ? d.Accent : colour;
                tint.a *= fade * (d.Own ? d.Fade : 1f);
                // Owned shapes use their own progress and fade; the shared flash is scaled by
                // their fade but never drops below their own flash.
                PaintQuad(quad, in d, tint, d.Own ? d.Progress : progress, d.Own ? Mathf.Max(flash * d.Fade, OwnFlash(in d)) : flash, DangerLook.HostileRimAt(tint.a, cancel));
            }
            // Hiding from shapes.Count hides only the pool's surplus quads.
            Hide(pool, shapes.Count);
        }

        /// <summary>
        /// The flash of a shape the boss owns: its own fade while fading out, otherwise the
        /// commit flash of its own remaining wind-up.
        /// </summary>
        private static float OwnFlash(in Shape d)
        {
            // A Fade below 1 means the shape is fading out, so the flash follows the fade.
            // Otherwise it is timed from the shape's own Left.
            return d.Fade < 1f ? DangerLook.Flash(d.Fade, Preferences.FlashScale) : DangerLook.Flash(TelegraphView.CommitFlash(d.Left), Preferences.FlashScale);
        }

        private static bool AllOwn(List<Shape> shapes)
        {
            if (shapes.Count == 0)
            {
                // An empty list counts as not all owned, so the empty-shape paths in Live still
                // run their fade.
                return false;
            }
            for (int i = 0; i < shapes.Count; i++)
            {
                if (!shapes[i].Own)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Hide(List<Quad> pool, int from)
        {
            for (int i = from; i < pool.Count; i++)
            {
                if (pool[i].Root != null)
                {
                    pool[i].Root.SetActive(false);
                }
            }
        }

        private static void Place(Quad quad, in Shape d, float height = 0.08f)
        {
            quad.Root.transform.SetPositionAndRotation(SimSpace.ToWorld(d.Centre, height), Quaternion.Euler(0f, d.Yaw, 0f));
            Vector3 scale = new Vector3((float)d.Size.X, (float)d.Size.Y, 1f);
            quad.Fill.transform.localScale = scale;
            quad.Rim.transform.localScale = scale;
            quad.Front.transform.localScale = scale;
        }

        private void SetShape(in Shape d, Color colour, float flash)
        {
            _block.SetColor(ColorId, colour);
            _block.SetVector(SizeId, new Vector4((float)d.Size.X, (float)d.Size.Y, 0f, 0f));
            _block.SetFloat(FlashId, flash);
            // A bead value of -1 is written on every draw so that no bead left by an earlier use
            // of the same block is shown.
            _block.SetFloat(BeadId, -1f);
            _block.SetFloat(ShapeId, d.Kind);
            _block.SetFloat(ArcCosId, d.ArcCos);
            _block.SetFloat(CornerId, d.Corner);
            _block.SetFloat(FillModeId, d.FillMode);
            _block.SetVector(RadiiId, d.Radii);
            _block.SetVector(WallClipId, d.Wall);
            _block.SetVector(CapsuleAId, d.A);
            _block.SetVector(CapsuleBId, d.B);
            _block.SetVector(CapsuleCId, d.C);
            // The polyline arrays are set only when present; other kinds leave whatever the block
            // read back from the renderer.
            if (d.Poly != null)
            {
                _block.SetVectorArray(PolyPtsId, d.Poly);
                _block.SetVector(PolyInfoId, d.PolyInfo);
            }
        }

        /// <summary>
        /// One quad's three parts: the fill the progress rises through, the front band when
        /// the shape has one, and the rim in its own colour on top.
        /// </summary>
        private void PaintQuad(Quad quad, in Shape d, Color colour, float progress, float flash, Color rim)
        {
            quad.Fill.GetPropertyBlock(_block);
            SetShape(in d, colour, flash);
            _block.SetFloat(ProgressId, progress);
            _block.SetFloat(FillId, 0.9f);
            _block.SetFloat(BodyId, BodyOf(in d));
            _block.SetFloat(BodyLevelId, 0.55f);
            _block.SetFloat(StripeId, 0f);
            _block.SetFloat(FrontId, 0f);
            _block.SetFloat(PartId, 1f);
            quad.Fill.SetPropertyBlock(_block);

            // The front quad is enabled and written only when Front is positive; otherwise its
            // renderer is simply turned off.
            quad.Front.enabled = d.Front > 0f;
            if (d.Front > 0f)
            {
                quad.Front.GetPropertyBlock(_block);
                SetShape(in d, colour, 0f);
                _block.SetFloat(ProgressId, progress);
                _block.SetFloat(FillId, 0f);
                _block.SetFloat(BodyId, 0f);
                _block.SetFloat(BodyLevelId, 0.55f);
                _block.SetFloat(StripeId, 0f);
                _block.SetFloat(FrontId, d.Front);
                _block.SetFloat(PartId, 1f);
                quad.Front.SetPropertyBlock(_block);
            }

            quad.Rim.enabled = true;
            quad.Rim.GetPropertyBlock(_block);
            // The rim is drawn with the same shape parameters as the fill but with its own colour,
            // with Part set to 2 to select the rim pass.
            SetShape(in d, rim, flash);
            _block.SetFloat(PartId, 2f);
            _block.SetFloat(RingId, 0.1f);
            _block.SetFloat(RimLevelId, 1.3f);
            quad.Rim.SetPropertyBlock(_block);
        }

        private sealed class Quad
        {
            public readonly GameObject Root;
            public readonly Renderer Fill;
            public readonly Renderer Rim;
            public readonly Renderer Front;

            public Quad(Renderer prototype, Transform parent, string name)
            {
                Root = new GameObject(name);
                Root.transform.SetParent(parent, false);
                Fill = Make(prototype, "Fill", prototype.sharedMaterial);
                // rim and front draw in a later queue, over the fill
                Rim = Make(prototype, "Rim", DangerLook.Queued(prototype.sharedMaterial, 3010));
                Front = Make(prototype, "Front", DangerLook.Queued(prototype.sharedMaterial, 3010));
                // A new quad starts hidden with its front off, until PaintQuad decides whether the
                // shape has a front band.
                Front.enabled = false;
                Root.SetActive(false);
            }

            private Renderer Make(Renderer prototype, string name, Material material)
            {
                // Each part is a copy of the prototype under Root, so Root's position and rotation
                // carry all three parts together.
                GameObject child = UnityEngine.Object.Instantiate(prototype.gameObject, Root.transform, false);
                child.name = name;
                Renderer renderer = child.GetComponent<Renderer>();
                renderer.sharedMaterial = material;
                return renderer;
            }
        }

        /// <summary>What one quad is drawing, in the shader's own units.</summary>
        public struct Shape
        {
            /// <summary>Sim metres within the arena, as sim scalars: the place pixel and shape agree on exactly.</summary>
            public Vec2 Centre;

            /// <summary>x by z in metres: the quad's bounds, which the shader fills fully.</summary>
            public Vec2 Size;

            public float Yaw;

            /// <summary>Which shape the shader draws in the quad -- see the shader.</summary>
            public float Kind;

            /// <summary>Cosine of a sector's half arc.</summary>
            public float ArcCos;

            public float Corner;
            public float FillMode;
            public Color Accent;
            public bool Own;
            public float Fade;
            public float Progress;

            /// <summary>How much of the wind-up is left: the fill runs out as this reaches zero.</summary>
            public float Left;

            /// <summary>
            /// Whatever the kind reads into its extra vectors: e.g. a clipped shape's wall or
            /// seat in its own frame, or a shadow throw's pillars.
            /// </summary>
            public Vector4 A;
            public Vector4 B;
            public Vector4 C;

            /// <summary>Whatever the kind reads whole (a wall's radius, a shadow throw's light and reach).</summary>
            public Vector4 Radii;

            /// <summary>A wall circle this quad's drawing is clipped against.</summary>
            public Vector4 Wall;

            /// <summary>A polyline's points relative to its quad's centre.</summary>
            public Vector4[] Poly;

            public Vector4 PolyInfo;

            /// <summary>1 or less for the uniform body fraction, otherwise the ring's depth in bands.</summary>
            public int Layers;

            /// <summary>A constant fraction of the front band's own alpha, for its distinct tint.</summary>
            public float Front;
        }
    }
}
