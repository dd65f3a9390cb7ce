using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// Draws the Warden's attacks: falling meteors, thunder bolts, storm lanes, flame bands, the glacial
    /// ring's spears and the nova's embers.
    /// </summary>
    public sealed partial class WardenStrikes
    {
        // ------------------------------------------------------------------ sizing

        private const float RockScale = 0.72f;

        /// <summary>
        /// Size multiplier applied to a meteor's blast particles when the meteor is built; its
        /// named children are scaled again on top of this.
        /// </summary>
        private const float BlastScale = 0.8f;

        private const float CraterScale = 0.62f;

        /// <summary>How long a boulder takes to fall.</summary>
        private const float FallSeconds = 0.62f;

        /// <summary>How long a bolt is drawn: a strike, not a pose.</summary>
        private const float BoltSeconds = 0.42f;

        /// <summary>Roof of the sky: the spear drops from this high above its mark.</summary>
        private const float BoltHeight = 13f;

        /// <summary>
        /// Base width of a thunder bolt's line; the drawn width tapers from EmberLife times this
        /// down to 0.6 times this over the strike.
        /// </summary>
        private const float BoltWidth = 0.8f;

        /// <summary>How long a storm lane's bolt is drawn.</summary>
        private const float LanceSeconds = 0.42f;

        /// <summary>
        /// Default bolt width a storm lane is drawn with from this class; the static LanceLane has
        /// its own narrower default.
        /// </summary>
        private const float LanceWidth = 0.75f;

        /// <summary>
        /// Height above the ground the lane's bolt runs at; the impact flash is dropped back down
        /// by this less 0.3, so it sits just above the floor.
        /// </summary>
        private const float LanceHeight = 1.05f;

        /// <summary>Delay between one flame band lighting and the next.</summary>
        private const float BandSeconds = 0.08f;

        /// <summary>Size multiplier for each flame flare.</summary>
        private const float FlareScale = 1.15f;

        /// <summary>How far inside the line's angular edge the outermost flare stands.</summary>
        private const float FlareInset = 0.4f;

        /// <summary>How long the slam sweep takes to lay all its columns.</summary>
        private const float SweepSeconds = 0.2f;

        /// <summary>
        /// Number of columns the slam sweep lays across its arc, edge to edge; the angle step
        /// divides by one less than this, so it must stay at least 2.
        /// </summary>
        private const int SweepColumns = 9;

        /// <summary>Spacing between ice spears along a row.</summary>
        private const float SpikeSpacing = 0.5f;

        /// <summary>How far a fresh spear leans back toward the ring's centre.</summary>
        private const float SpikeLeanIn = 0.12f;

        /// <summary>Spear girth relative to its height.</summary>
        private const float SpikeWidth = 0.55f;

        /// <summary>Puff interval as the frost charge starts and at full charge.</summary>
        private const float ChargePuffStart = 0.16f;

        /// <summary>
        /// Puff interval at full charge; the interval is lerped from ChargePuffStart by charge
        /// progress, then jittered by 0.7 to 1.3.
        /// </summary>
        private const float ChargePuffEnd = 0.05f;

        /// <summary>Base lifetime of a nova ember, in seconds.</summary>
        private const float EmberLife = 1.1f;

        // -------------------------------------------------------------- meteors

        private readonly EffectLibrary _fx;

        /// <summary>One falling boulder and the ground circle that warns of it.</summary>
        private sealed class Meteor
        {
            /// <summary>The inert prefab instance this meteor is drawn with.</summary>
            public GameObject Root;

            /// <summary>
            /// Rock is moved along the fall; Stone is spun and sized inside it. Either may be
            /// absent in the prefab.
            /// </summary>
            public Transform Rock, Stone;       // the boulder itself and its spinning mesh

            public Renderer Shadow;             // the ground circle -- the telegraph

            public ParticleSystem Blast;        // dust, shockwave and char

            public Light Light;

            // How long this boulder's fall lasts, staggered per meteor.
            public float Fall;

            /// <summary>
            /// Set the first frame the fall begins, so the rock's renderers and flames are switched
            /// on once rather than restarted every frame.
            /// </summary>
            public bool Shown;

            /// <summary>
            /// Reused every frame to set the shadow's colour and size without making a new material
            /// instance.
            /// </summary>
            public MaterialPropertyBlock Block;
        }

        // ---------------------------------------------------------------- spikes

        /// <summary>
        /// One spear. Rows are laid as the ring sweeps by, not all at once.
        /// </summary>
        private struct Spike
        {
            /// <summary>
            /// World ground point the spear stands on; it is lowered below this as the spear sinks.
            /// </summary>
            public Vector3 Base;

            public Quaternion Rotation;

            /// <summary>
            /// Born is set back by the age the row already had when laid, so a row laid late
            /// appears mid-rise rather than starting over.
            /// </summary>
            public float Size, Born;
        }

        /// <summary>
        /// Taken from the ice beam's shard; when it or the ice material is absent, no spears are
        /// laid or drawn.
        /// </summary>
        private readonly UnityEngine.Mesh _spikeMesh;

        private readonly Material _ice;

        // ------------------------------------------------------------- visuals

        /// <summary>Runtime particle systems and arc renderers created for attacks.</summary>
        private readonly BossAttackVfx _visuals = new();

        // --------------------------------------------------------------- state

        /// <summary>Raised with the point and tier of each strike's camera shake.</summary>
        public System.Action<Vec2, FeedbackRules.ShakeTier> Shake;

        /// <summary>Total flame flares laid.</summary>
        public static int FlaresLaid;

        /// <summary>
        /// The attack whose wind-up is being drawn; reset to None once it resolves or is cancelled.
        /// </summary>
        private WardenAttack _attack;

        /// <summary>
        /// End tick of the wind-up being drawn; a change here with the same attack still counts as
        /// a new wind-up.
        /// </summary>
        private int _windEnd;

        private Vec2 _at;

        private float _radius;

        private Vec2 _wallCentre;

        /// <summary>
        /// Until Wall or Winding supplies one, the wall is the arena radius around the default
        /// centre.
        /// </summary>
        private float _wallRadius = (float)Tuning.BossArenaRadius;

        /// <summary>
        /// Last radius the glacial ring reported while running; after it stops, the drawn edge
        /// keeps growing from here.
        /// </summary>
        private float _ringLast;

        /// <summary>
        /// Time.time before which no frost puff is made; paces the charge puffs independently of
        /// frame rate.
        /// </summary>
        private float _puffAt;

        private int _encounter = 1;

        /// <summary>
        /// The current attack's marks, copied each wind-up frame so the list handed in is not held.
        /// </summary>
        private readonly List<Vec2> _marks = new List<Vec2>();

        private readonly List<Meteor> _meteors = new List<Meteor>();

        private readonly List<Spike> _spikes = new List<Spike>();

        /// <summary>
        /// Radius of the next spear row to lay; negative while no ring is being drawn.
        /// </summary>
        private float _nextRow = -1f;

        /// <summary>
        /// Time.time the ring stopped running, or negative while it runs or none was drawn.
        /// </summary>
        private float _ringEndedAt = -1f;

        /// <summary>
        /// Wind-up start tick of the thunder cast being drawn, or -1 when none is.
        /// </summary>
        private int _thunderStart = -1;

        /// <summary>
        /// Bit i set once bolt i has been drawn; an int holds only 32 bolts.
        /// </summary>
        private int _thunderFired;

        /// <summary>
        /// One tick past the last bolt's landing tick; a cast that ends at or after this still has
        /// its undrawn bolts fired.
        /// </summary>
        private int _thunderEnd;

        private readonly List<Vec2> _thunderMarks = new List<Vec2>();

        /// <summary>
        /// Landing tick of each bolt, parallel to _thunderMarks by index.
        /// </summary>
        private readonly List<int> _thunderLand = new List<int>();

        // -------------------------------------------------------------- meteors

        /// <summary>Takes the spear mesh and ice material from the ice beam's shatter shard.</summary>
        public WardenStrikes(EffectLibrary fx)
        {
            // May be null; every method that needs an effect checks before use.
            _fx = fx;

            // The spear is the same mesh the ice beam's shatter shards use.
            var beam = fx != null ? fx.ElementalView(Element.Frost, EffectLook.ElementView.Piercing) : null;
            // Any missing link along beam, shard, mesh filter or renderer leaves the spear mesh or
            // material null.
            var shard = beam != null ? beam.transform.Find("Shard") : null;
            if (shard != null)
            {
                _spikeMesh = shard.GetComponent<MeshFilter>()?.sharedMesh;
                _ice = shard.GetComponent<MeshRenderer>()?.sharedMaterial;
            }
        }

        // -------------------------------------------------------------- helpers

        /// <summary>This projectile's own prefab, made inert: every behaviour is disabled and every
        /// light turned off.
        /// </summary>
        /// <returns>the new instance, owned by the caller</returns>
        public static GameObject Inert(Component prefab, Vector3 at, Quaternion rotation)
        {
            // Instantiated from the prefab's whole game object, children included; the caller owns
            // and must release it.
            var shape = Object.Instantiate(prefab.gameObject, at, rotation);
            // Inactive children are included, so nothing on them can wake later and act on its
            // own.
            foreach (var behaviour in shape.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.enabled = false;
            }

            foreach (var light in shape.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }

            return shape;
        }

        /// <summary>Scale a finished effect's SIZE. A particle keeps its shape; what it does NOT
        /// scale is how fast it goes.</summary>
        public static void ScaleParticles(GameObject root, float scale)
        {
            // Inactive child systems are scaled too, so parts enabled later match the rest.
            foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                // A system with per-axis size has its three axes scaled; otherwise only its single
                // size, since the other fields would be ignored.
                if (main.startSize3D)
                {
                    main.startSizeX = ParticleSizes.Scaled(main.startSizeX, scale);
                    main.startSizeY = ParticleSizes.Scaled(main.startSizeY, scale);
                    main.startSizeZ = ParticleSizes.Scaled(main.startSizeZ, scale);
                }
                else
                {
                    main.startSize = ParticleSizes.Scaled(main.startSize, scale);
                }

                // The emitter shape's radius is scaled along with size, so the spread matches;
                // speeds are left as they were.
                var shape = system.shape;
                shape.radius *= scale;
            }
        }

        /// <summary>
        /// Rotates a sim direction counter-clockwise by degrees, in float, and converts back into
        /// sim scalars.
        /// </summary>
        private static Vec2 Rotate(Vec2 direction, float degrees)
        {
            float angle = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            return new Vec2(
                SimScalar.FromSingle((float)direction.X * cos - (float)direction.Y * sin),
                SimScalar.FromSingle((float)direction.X * sin + (float)direction.Y * cos));
        }

        /// <summary>
        /// Spawns a one-shot effect owned by the attack visuals; a null prefab draws nothing.
        /// </summary>
        private void Flash(OneShotEffect prefab, Vector3 at, float scale, Color? tint = null)
        {
            if (prefab == null)
            {
                return;
            }

            var shot = Object.Instantiate(prefab, at, Quaternion.identity);
            _visuals.Own(shot.gameObject);
            if (tint.HasValue)
            {
                shot.Tint(tint.Value);
            }

            // Particles are rescaled only when the scale differs from 1, avoiding a walk over
            // every child system for the usual case.
            if (!Mathf.Approximately(scale, 1f))
            {
                ScaleParticles(shot.gameObject, scale);
            }
        }
    }
}
