/*
 * Draws one barrel per entry in the simulation's barrel spot list on each call to Show. The first
 * call that finds any spot builds the shared meshes and materials, and CreateSpot relies on them.
 * Pooled Spot objects are matched to the list by index and remember the last cue and fuse ticks
 * they saw, so a change in those ticks starts a retraction or a blast warning. Spots beyond the
 * list are hidden and kept for reuse, and OnDestroy releases the built assets.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Draws the match's powder-barrel objective: each barrel rises out of
    /// its marked spot, and a fused barrel shows its blast warning.
    /// </summary>
    public sealed class DemolitionView : MonoBehaviour
    {
        /// <summary>
        /// Grows to the largest spot count seen and never shrinks; entry i always draws
        /// world.BarrelSpots[i].
        /// </summary>
        readonly List<Spot> _spots = new List<Spot>();
        /// <summary>
        /// One block is reused for every marker and lamp, so each writer sets its values just
        /// before applying them.
        /// </summary>
        MaterialPropertyBlock _block;
        /// <summary>
        /// Built on the first Show that has a spot, with _paint left null until then; OnDestroy
        /// destroys them.
        /// </summary>
        Material _paint, _iron, _ground, _outline, _lidOutline;
        // The barrel meshes are built once.
        Mesh _staves, _outlineHull;
        static readonly Color OutlineRed = new Color(1f, 0.035f, 0.025f);

        /// <summary>
        /// Shared by the lid cylinder and the rim line, so the rim sits on the lid's top face at
        /// 1.16 + 0.05 = 1.21.
        /// </summary>
        const float LidCenter = 1.16f;
        const float LidHeight = 0.1f;
        const float LidDiameter = 0.77f;
        /// <summary>
        /// The same width is given to the silhouette shader and to the lid rim line, so the two
        /// strokes match.
        /// </summary>
        const float OutlineWidth = 0.045f;

        /// <summary>
        /// Ready also tints the blast dome in PlayBlast.
        /// </summary>
        static readonly Color Ready = new Color(1f, 0.68f, 0.24f);
        static readonly Color Armed = new Color(1f, 0.24f, 0.08f);

        /// <summary>
        /// Per-index view state: FuseTick and CueTick hold the values seen on the previous Show,
        /// which is how changes are found.
        /// </summary>
        private sealed class Spot
        {
            public GameObject Root, Barrel;
            public Renderer Marker, Lamp;
            public HazardView Fuse;
            public int FuseTick, CueTick;
            /// <summary>
            /// Rise is the last drawn height from 0 to 1; RetractFrom and RetractTick are the
            /// height and MotionTick at which a sink began.
            /// </summary>
            public float Rise, RetractFrom, RetractTick;
        }

        /// <summary>Draw every barrel spot from the simulation.</summary>
        public void Show(GameLoop loop, EffectLibrary effects)
        {
            var world = loop.World;
            if (world.BarrelSpots.Count > 0 && _paint == null)
            {
                _block = new MaterialPropertyBlock();
                _paint = MaterialFor(new Color(0.71f, 0.34f, 0.13f));
                _paint.EnableKeyword("_EMISSION");
                _iron = MaterialFor(new Color(0.59f, 0.61f, 0.63f), 0.28f);
                _staves = BuildStaves();
                _outlineHull = BuildStaves(hull: true);
                _outline = new Material(Shader.Find("Conflux/Outline"));
                _outline.SetColor("_OutlineColor", OutlineRed);
                _outline.SetFloat("_OutlineWidth", OutlineWidth);
                _outline.SetFloat("_Smooth", 1f);
                _outline.SetFloat("_ScreenAligned", 1f);
                _lidOutline = new Material(Shader.Find("Conflux/DangerLine"));
                _lidOutline.SetColor("_Color", OutlineRed);
                _ground = new Material(Shader.Find("Conflux/GroundFx"));
            }
            for (var i = 0; i < world.BarrelSpots.Count; i++)
            {
                // i goes up by one, so appending when i reaches the count keeps the pool aligned
                // with the index.
                if (i == _spots.Count) _spots.Add(CreateSpot());
                var source = world.BarrelSpots[i];
                var spot = _spots[i];
                spot.Root.SetActive(true);
                spot.Root.transform.position =
                    SimSpace.ToWorld(source.Position, 0f);
                var cued = source.CueTick > 0;
                // A cue the view remembered has vanished without the barrel going solid, so the
                // barrel starts sinking from its current height.
                if (!cued && !source.Solid && spot.CueTick > 0)
                {
                    spot.RetractFrom = spot.Rise;
                    spot.RetractTick = loop.MotionTick;
                }
                // RetractFrom fades to 0 over half of CueDuration; Unity's SmoothStep clamps, so
                // later frames give 0. Example: from 0.8, halfway through the window gives 0.8 *
                // 0.5 = 0.4.
                var lingering = spot.RetractFrom
                    * (1f - Mathf.SmoothStep(0f, 1f,
                        (loop.MotionTick - spot.RetractTick)
                        / (Demolition.CueDuration * 0.5f)));
                // Solid stands full. Cued rises as WarningTick nears CueTick: a quarter of
                // CueDuration away gives 1 - 0.25 = 0.75; the Max keeps a re-cue mid-sink from
                // dropping the barrel.
                var target = source.Solid ? 1f : cued
                    ? Mathf.Max(lingering,
                        1f - Mathf.Clamp01((source.CueTick - loop.WarningTick)
                            / Demolition.CueDuration))
                    : lingering;
                // Clearing RetractFrom ends the sink for good, so later frames see a lingering
                // value of 0.
                if (source.Solid || lingering <= 0f) spot.RetractFrom = 0f;
                spot.CueTick = source.CueTick;
                spot.Rise = target;
                spot.Barrel.SetActive(source.Solid || cued || target > 0f);
                // At target 0 the barrel is 1.35 below the spot and at target 1 it sits on it;
                // target 0.5 puts it 0.675 down.
                spot.Barrel.transform.localPosition = Vector3.down
                    * (1.35f * (1f - target));
                // The fuse drives the blast warning and runs on the same timer.
                var fused = source.FuseTick > 0;
                // The warning is only shown or ended when FuseTick changes, so a running warning
                // is not restarted every frame.
                if (source.FuseTick != spot.FuseTick)
                {
                    spot.FuseTick = source.FuseTick;
                    if (fused)
                    {
                        // The warning object is made once per spot and reused for later fuses.
                        if (spot.Fuse == null)
                        {
                            var warning = new GameObject("Barrel blast warning");
                            warning.transform.SetParent(spot.Root.transform, false);
                            spot.Fuse = warning.AddComponent<HazardView>();
                        }
                        // The warning runs for one simulation second of ticks ending at FuseTick,
                        // the same span FuseProgress measures.
                        var fuse = Tuning.Ticks(SimScalar.One);
                        spot.Fuse.Show(effects, loop, 0, HazardKind.DeathBlast,
                            source.Position, 3f,
                            source.FuseTick - fuse, source.FuseTick,
                            FloorHeights.At(spot.Root.transform.position));
                    }
                    else
                        spot.Fuse?.End();
                }
                // The ground marker shows only while no part of the barrel is up or rising.
                spot.Marker.enabled = !source.Solid && !cued && target <= 0f;
                if (spot.Marker.enabled)
                    GroundOutline.Paint(spot.Marker, _block,
                        0.46f, LidHeight,
                        new Color(0.62f, 0.4f, 0.18f, 0.6f));
                // The lamp is only rewritten while a barrel stands or rises.
                if (source.Solid || cued)
                {
                    // The lid lamp is the bomb's clock: a fused keg pulses
                    // hot and fast, a ready keg holds a steady glow.
                    var pulse = fused
                        ? FusePulse(FuseProgress(source.FuseTick, loop.WarningTick))
                        : 0f;
                    _block.Clear();
                    _block.SetColor("_BaseColor", fused ? Armed : Ready);
                    // A fused lamp's emission swings from 1 to 4 times Armed with the pulse; a
                    // ready one glows at 0.18 of Ready.
                    _block.SetColor("_EmissionColor",
                        fused ? Armed * (1f + 3f * pulse) : Ready * 0.18f);
                    spot.Lamp.SetPropertyBlock(_block);
                    // A fused lamp swells by up to 30% at the peak of each pulse.
                    spot.Lamp.transform.localScale = new Vector3(.26f, .05f, .26f)
                        * (fused ? 1f + 0.3f * pulse : 1f);
                }
            }
            // Surplus spots are hidden, not destroyed, so a later larger list reuses them.
            for (var i = world.BarrelSpots.Count; i < _spots.Count; i++)
                Hide(_spots[i]);
        }

        /// <summary>
        /// Hides every pooled spot but keeps the objects for the next Show.
        /// </summary>
        internal void Clear()
        {
            foreach (var spot in _spots) Hide(spot);
        }

        /// <summary>
        /// Zeroing the cached ticks means the next Show treats any nonzero fuse as new and shows
        /// its warning again; zero Rise and RetractFrom leave no sink.
        /// </summary>
        static void Hide(Spot spot)
        {
            spot.Fuse?.End();
            spot.FuseTick = spot.CueTick = 0;
            spot.Rise = spot.RetractFrom = 0f;
            spot.Root.SetActive(false);
        }

        /// <summary>
        /// How far the fuse has burnt: 0 the moment it lights, 1 at the blast.
        /// </summary>
        internal static float FuseProgress(int fuseTick, float warningTick)
        {
            // With L ticks in a second: L ticks left gives 0, L/2 left gives 0.5, 0 left gives 1;
            // values outside the second are clamped.
            return 1f - Mathf.Clamp01((fuseTick - warningTick) / Tuning.Ticks(SimScalar.One));
        }

        /// <summary>
        /// The lid lamp's beat, quickening as the fuse nears its end and
        /// kept between 0 and 1.
        /// </summary>
        internal static float FusePulse(float progress)
        {
            // The phase is 2p + 3p² cycles, so the beat quickens from 2 to 8 per fuse and gives 5
            // cycles in all, starting and ending at 1. At p = 0.5 the phase is 1.75 cycles, so the
            // cosine is 0 and the result 0.5.
            return .5f + .5f * Mathf.Cos(2f * Mathf.PI
                * (2f * progress + 3f * progress * progress));
        }

        /// <summary>
        /// A blast at the given point: a scorch on the ground and, when the
        /// effect is available, a dome at the blast's radius.
        /// </summary>
        public static void PlayBlast(EffectLibrary effects, GroundMarks marks,
            Vec2 position, float radius)
        {
            // The blast is drawn at ground level (height 0).
            var point = SimSpace.ToWorld(position, 0f);
            if (marks != null)
                marks.Place(point, GroundMarkKind.Scorch, radius * 3f, 1f, 6f);
            // marks may be null and is then skipped, but effects is read without a check.
            if (effects.DeathBlast == null) return;
            Object.Instantiate(effects.DeathBlast, point, Quaternion.identity)
                .Play(radius, Ready);
        }

        /// <summary>
        /// Uses _staves, _paint, _iron, _outline, _lidOutline and _ground, so it must run after
        /// Show has built them.
        /// </summary>
        Spot CreateSpot()
        {
            var root = new GameObject("Demolition spawn spot");
            root.transform.SetParent(transform, false);
            var barrel = new GameObject("Powder barrel");
            barrel.transform.SetParent(root.transform, false);
            var wood = new GameObject("Wooden staves");
            wood.transform.SetParent(barrel.transform, false);
            wood.AddComponent<MeshFilter>().sharedMesh = _staves;
            wood.AddComponent<MeshRenderer>().sharedMaterial = _paint;
            Cylinder(barrel.transform, "Lower iron hoop", .25f, .095f, .87f, _iron);
            Cylinder(barrel.transform, "Upper iron hoop", .97f, .095f, .88f, _iron);
            Cylinder(barrel.transform, "Wooden lid", LidCenter, LidHeight, LidDiameter, _paint);
            // The bung and the fuse cap it houses.
            Cylinder(barrel.transform, "Iron bung", 1.23f, .09f, .35f, _iron);
            // This renderer is the lamp that Show recolours and rescales each frame.
            var lamp = Cylinder(barrel.transform, "Fuse cap", 1.3f,
                .1f, .26f, _paint);
            // The keg's outline: its hull is the same shell pushed out.
            var silhouette = new GameObject("Barrel silhouette");
            silhouette.transform.SetParent(barrel.transform, false);
            silhouette.AddComponent<MeshFilter>().sharedMesh = _outlineHull;
            var stroke = silhouette.AddComponent<MeshRenderer>();
            stroke.sharedMaterial = _outline;
            stroke.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            stroke.receiveShadows = false;
            AddLidOutline(barrel.transform);
            return new Spot
            {
                Root = root,
                Barrel = barrel,
                Lamp = lamp,
                Marker = Quad(root.transform, "Spawn marker", .04f)
            };
        }

        /// <summary>
        /// A circle outline fitted to the barrel's top disc.
        /// </summary>
        void AddLidOutline(Transform barrel)
        {
            var line = ElementalGroundSurface.NewOutline(barrel, "Barrel lid rim", _lidOutline);
            // 1.16 + 0.05 + 0.004 puts the ring just above the lid's top face, at 1.214.
            line.transform.localPosition = Vector3.up * (LidCenter + LidHeight * .5f + .004f);
            line.alignment = LineAlignment.View;
            line.widthMultiplier = OutlineWidth;
            // Forty points on a circle of radius 0.385, 9 degrees apart, built in the line's local
            // XY plane.
            const int Points = 40;
            var points = new Vector3[Points];
            for (var i = 0; i < Points; i++)
            {
                var angle = i * 2f * Mathf.PI / Points;
                points[i] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f)
                    * (LidDiameter * .5f);
            }
            line.positionCount = Points;
            line.SetPositions(points);
        }

        /// <summary>
        /// The keg's wooden staves as one mesh, or with <paramref name="hull"/>
        /// the closed shell its outline is drawn from.
        /// </summary>
        static Mesh BuildStaves(bool hull = false)
        {
            // Each ring's stave radius and its height.
            var radii = new[] { .37f, .43f, .47f, .43f, .37f };
            // Five rings give a bulge from 0.37 at the ends to 0.47 at mid height.
            var levels = new[] { .05f, .26f, .61f, .96f, 1.17f };
            if (hull)
            {
                // The hull adds zero-radius rings at the bottom and at the rim height to close
                // both ends; its 0.385 radius at the top matches the lid's radius.
                const float rim = 1.21f;
                radii = new[] { 0f, .37f, .43f, .47f, .43f, .385f, .385f, 0f };
                levels = new[] { .05f, .05f, .26f, .61f, .96f, 1.11f, rim, rim };
            }
            var vertices = new List<Vector3>();
            // The hull's outward direction per vertex, with an up or down
            // push at the closed ends.
            var tangents = new List<Vector4>();
            var triangles = new List<int>();
            // Each of the 12 staves gets its own vertices, so RecalculateNormals takes each
            // stave's normals from its own triangles only.
            for (var j = 0; j < 12; j++)
            {
                var first = vertices.Count;
                // The wood leaves a small gap between staves; the hull is closed.
                var inset = hull ? 0f : .025f;
                // With the inset, 0.025 of a stave's arc is trimmed from each side, leaving 5% of
                // every stave as a gap.
                var a = 2f * Mathf.PI * (j + inset) / 12f;
                var b = 2f * Mathf.PI * (j + 1f - inset) / 12f;
                for (var i = 0; i < radii.Length; i++)
                {
                    vertices.Add(new Vector3(Mathf.Cos(a) * radii[i],
                        levels[i], Mathf.Sin(a) * radii[i]));
                    vertices.Add(new Vector3(Mathf.Cos(b) * radii[i],
                        levels[i], Mathf.Sin(b) * radii[i]));
                    if (hull)
                    {
                        // The first two rings push down by 0.5, the last two up by 0.5, and the
                        // rest push straight out.
                        var cap = i <= 1 ? -.5f : i >= radii.Length - 2 ? .5f : 0f;
                        tangents.Add(new Vector4(Mathf.Cos(a), cap, Mathf.Sin(a), 1f));
                        tangents.Add(new Vector4(Mathf.Cos(b), cap, Mathf.Sin(b), 1f));
                    }
                    if (i == 0) continue;
                    // Ring i of this stave holds vertices o and o + 1, and ring i - 1 holds o - 2
                    // and o - 1; the two triangles join them into a quad.
                    var o = first + i * 2;
                    triangles.Add(o - 2); triangles.Add(o); triangles.Add(o - 1);
                    triangles.Add(o - 1); triangles.Add(o); triangles.Add(o + 1);
                }
            }
            var mesh = new Mesh { name = hull ? "Powder keg outline hull" : "Powder keg staves" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            // Tangents are only filled for the hull, with two per ring per stave to match the
            // vertices.
            if (hull) mesh.SetTangents(tangents);
            return mesh;
        }

        static Material MaterialFor(Color colour, float metal = 0f)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = colour };
            material.SetFloat("_Metallic", metal);
            return material;
        }

        static Renderer Cylinder(Transform parent, string name, float y, float height, float width, Material material)
        {
            var item = Primitive(parent, PrimitiveType.Cylinder, name, material);
            item.transform.localPosition = new Vector3(0f, y, 0f);
            // Unity's cylinder primitive is 2 units tall, so halving the height gives a real
            // height of height.
            item.transform.localScale = new Vector3(width, height * .5f, width);
            return item.GetComponent<Renderer>();
        }

        Renderer Quad(Transform parent, string name, float height)
        {
            var item = Primitive(parent, PrimitiveType.Quad, name, _ground);
            item.transform.localPosition = new Vector3(0f, height, 0f);
            // Turning the quad 90 degrees about X lays it flat on the ground.
            item.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            return item.GetComponent<Renderer>();
        }

        static GameObject Primitive(Transform parent, PrimitiveType type, string name, Material material)
        {
            var item = GameObject.CreatePrimitive(type);
            item.name = name;
            item.transform.SetParent(parent, false);
            // The collider that primitives come with is removed.
            DisposeOwned(item.GetComponent<Collider>());
            item.GetComponent<Renderer>().sharedMaterial = material;
            return item;
        }

        static void DisposeOwned(Object owned)
        {
            if (owned == null) return;
            // Play mode uses deferred Destroy; in the editor DestroyImmediate is used instead.
            if (Application.isPlaying) Destroy(owned);
            else DestroyImmediate(owned);
        }

        /// <summary>
        /// Releases the meshes and materials built in Show; any left null because Show never built
        /// them are skipped.
        /// </summary>
        void OnDestroy()
        {
            DisposeOwned(_paint);
            DisposeOwned(_iron);
            DisposeOwned(_ground);
            DisposeOwned(_staves);
            DisposeOwned(_outline);
            DisposeOwned(_lidOutline);
            DisposeOwned(_outlineHull);
        }
    }
}
