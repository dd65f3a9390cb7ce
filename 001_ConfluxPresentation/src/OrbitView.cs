using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// The cinder orbit's orbs: each is a copy of the library's cinder orb. Parented under the given
    /// transform, and placed around the owner's centre every frame.
    public sealed class OrbitView : MonoBehaviour
    {
        /// <summary>
        /// Orbs are drawn on a flat plane at this world height, whatever the owner's own height.
        /// </summary>
        public const float OrbHeight = 1f;

        /// How long a released orb's core glows out and its fizzle spits on before the object is destroyed.
        public const float LingerSeconds = 0.6f;

        /// The child particle system that plays only when an orb fizzles out.
        public const string FizzleName = "Fizzle";

        /// How long a released orb takes to draw to its goal.
        public const float DrawInSeconds = 0.15f;

        /// <summary>
        /// A thrown orb's size relative to a cinder orb: the slingshot orb's radius over the cinder
        /// orb's hit radius.
        /// </summary>
        public static readonly float ThrownScale = (float)(Tuning.SlingshotOrbRadius / Tuning.CinderOrbHitRadius);

        /// <summary>
        /// Returns null when the library has no cinder orb or there is no orbit. Orbs already
        /// thrown get no copy, so their slot stays null and is skipped everywhere after.
        /// </summary>
        public static OrbitView Create(EffectLibrary library, Transform parent, OrbitState orbit, float renderTick, Vector3 centre, float alpha)
        {
            if (library == null || library.CinderOrb == null || orbit == null)
            {
                return null;
            }
            GameObject root = new GameObject($"Orbit {orbit.Id}");
            root.transform.SetParent(parent, false);
            OrbitView view = root.AddComponent<OrbitView>();
            view.OrbitId = orbit.Id;
            // All four arrays are sized by the orb count and indexed by orb number, so slot k
            // always refers to orb k.
            view._orbs = new GameObject[orbit.OrbCount];
            view._looks = new CinderOrbLook[orbit.OrbCount];
            view._holds = new OrbLookHold[orbit.OrbCount];
            view._pending = new BeamSample[orbit.OrbCount];
            for (int k = 0; k < orbit.OrbCount; k++)
            {
                if (OrbitSystem.Thrown(orbit, k))
                {
                    continue;
                }
                GameObject orb = Instantiate(library.CinderOrb, At(orbit, k, renderTick, centre), Quaternion.identity, root.transform);
                // Sizing comes before dimming so the particle settings are changed on the copy
                // already at its final scale.
                Size(orb, OrbScale(orbit));
                OneShotEffect.DimParticles(orb, alpha);
                view._orbs[k] = orb;
                CinderOrbLook look = orb.GetComponent<CinderOrbLook>();
                if (look != null)
                {
                    look.Init(alpha);
                }
                view._looks[k] = look;
            }
            return view;
        }

        public int OrbitId { get; private set; }

        private Vector3 _centre;
        private GameObject[] _orbs = Array.Empty<GameObject>();
        private CinderOrbLook[] _looks = Array.Empty<CinderOrbLook>();
        private OrbLookHold[] _holds = Array.Empty<OrbLookHold>();
        /// One sample held back per orb: what Classify saw last tick, stepped in on the next.
        private BeamSample[] _pending = Array.Empty<BeamSample>();
        /// <summary>
        /// Starts below any real tick so the first Place always reacts.
        /// </summary>
        private int _sampledTick = int.MinValue;
        private readonly List<DrawIn> _drawIn = new List<DrawIn>();

        /// Where orb `orb` stands at the render tick, around `centre` at orb height.
        public static Vector3 At(OrbitState orbit, int orb, float renderTick, Vector3 centre)
        {
            // The offset is taken around zero and the centre added here, so the orb follows the
            // owner's rendered centre rather than its sim position.
            Vec2 local = OrbitSystem.OrbPosition(orbit, orb, SimScalar.FromSingle(renderTick), Vec2.Zero);
            return new Vector3(centre.x + (float)local.X, OrbHeight, centre.z + (float)local.Y);
        }

        /// The orb's size relative to the cinder orb's hit radius: 1 where the orbit has no radius.
        public static float OrbScale(OrbitState orbit)
        {
            // A zero or negative hit radius falls back to 1 rather than shrinking the orb to
            // nothing or flipping it.
            return orbit != null && orbit.HitRadius > SimScalar.Zero
                ? (float)(orbit.HitRadius / Tuning.CinderOrbHitRadius)
                : 1f;
        }

        /// The scale of a thrown orb while it draws out, eased from its own towards the thrown orb's.
        public static float DrawInScale(float fromScale, float eased)
        {
            return Mathf.Lerp(fromScale, ThrownScale, eased);
        }

        /// The whole copy, particles and all, scales with the orb.
        private static void Size(GameObject orb, float scale)
        {
            // At scale 1 nothing is touched, leaving the prefab's own particle scaling mode in
            // place.
            if (Mathf.Approximately(scale, 1f))
            {
                return;
            }
            orb.transform.localScale = Vector3.one * scale;
            foreach (ParticleSystem particles in orb.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                // Hierarchy mode makes particles follow the transform's scale; without it only the
                // object would grow and the particles would keep their size.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }

        /// The first orb still held is thrown from the ring toward `spawn`, heading outward from the
        /// centre at slingshot speed.
        public void Throw(Vector3 spawn)
        {
            // Throws at most one orb per call; with no orbs held it does nothing.
            for (int k = 0; k < _orbs.Length; k++)
            {
                if (_orbs[k] == null)
                {
                    continue;
                }
                Vector3 to = new Vector3(spawn.x, OrbHeight, spawn.z);
                Vector3 radial = new Vector3(to.x - _centre.x, 0f, to.z - _centre.z);
                // When spawn sits on the centre there is no outward direction, so the orb stays
                // put instead of normalizing a zero vector.
                Vector3 heading = radial.sqrMagnitude > 0.000001f
                    ? radial.normalized * (float)Tuning.SlingshotSpeed
                    : Vector3.zero;
                _drawIn.Add(new DrawIn { Orb = _orbs[k], From = _orbs[k].transform.position, To = to, Heading = heading, FromScale = _orbs[k].transform.localScale.x, Thrown = true });
                LetGo(k);
                return;
            }
        }

        /// Where a thrown orb has reached `elapsed` seconds after being thrown: it waits one tick at
        /// `spawn`, then keeps the heading it was thrown with.
        public static Vector3 ThrownTarget(Vector3 spawn, Vector3 heading, float elapsed)
        {
            // The first tick of elapsed time adds nothing; e.g. with 0.05 s ticks, 0.15 s in it
            // has travelled 0.1 s at its heading.
            return spawn + (heading * Mathf.Max(0f, elapsed - (float)Tuning.TickSeconds));
        }

        /// <summary>
        /// Reacts at most once per sim tick however many frames render it. Orbs the sim reports
        /// thrown are drawn in toward the centre, not thrown outward.
        /// </summary>
        public void Place(SimWorld world, OrbitState orbit, float renderTick, Vector3 centre)
        {
            _centre = centre;
            if (world != null && world.Tick != _sampledTick)
            {
                // React runs before placing so it still sees the orbs the loop below lets go.
                React(world, orbit);
            }
            for (int k = 0; k < _orbs.Length; k++)
            {
                if (_orbs[k] == null)
                {
                    continue;
                }
                if (OrbitSystem.Thrown(orbit, k))
                {
                    _drawIn.Add(new DrawIn { Orb = _orbs[k], From = _orbs[k].transform.position });
                    LetGo(k);
                    continue;
                }
                _orbs[k].transform.position = At(orbit, k, renderTick, centre);
            }
        }

        /// Once per new sim tick: a rewound tick clears the holds, then each live orb steps what was
        /// sampled last tick and samples this one.
        private void React(SimWorld world, OrbitState orbit)
        {
            // The tick going backwards means stale holds and samples would replay the wrong tick,
            // so they are dropped.
            if (world.Tick < _sampledTick)
            {
                for (int i = 0; i < _holds.Length; i++)
                {
                    _holds[i] = default;
                    _pending[i] = default;
                }
            }
            _sampledTick = world.Tick;
            for (int k = 0; k < _looks.Length; k++)
            {
                if (_looks[k] == null || _orbs[k] == null)
                {
                    continue;
                }
                // The step uses last tick's sample, so an orb's look always lags the sim by one
                // tick.
                if (_holds[k].Step(_pending[k], world.Tick))
                {
                    _looks[k].Show(_holds[k].Shown);
                }
                _pending[k] = OrbReactions.Classify(world, orbit, k);
            }
        }

        private void Update()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _drawIn.Count - 1; i >= 0; i--)
            {
                DrawIn entry = _drawIn[i];
                if (entry.Orb == null)
                {
                    _drawIn.RemoveAt(i);
                    continue;
                }
                entry.Elapsed += Time.deltaTime;
                // k runs 0 to 1 over DrawInSeconds; squaring it below starts the move slowly and
                // speeds it up at the end.
                float k = Mathf.Clamp01(entry.Elapsed / DrawInSeconds);
                Vector3 goal = entry.Thrown
                    ? ThrownTarget(entry.To, entry.Heading, entry.Elapsed)
                    : new Vector3(_centre.x, OrbHeight, _centre.z);
                entry.Orb.transform.position = Vector3.Lerp(entry.From, goal, k * k);
                // Thrown orbs ease from their own scale to the thrown orb's as they draw out.
                if (entry.Thrown)
                {
                    entry.Orb.transform.localScale = Vector3.one * DrawInScale(entry.FromScale, k * k);
                }
                if (k >= 1f)
                {
                    Release(entry.Orb, false);
                    _drawIn.RemoveAt(i);
                    continue;
                }
                // DrawIn is a struct, so the updated copy has to be written back or Elapsed would
                // never grow.
                _drawIn[i] = entry;
            }
        }

        /// <summary>
        /// Every remaining orb fizzles out; the root is destroyed after the same linger so released
        /// orbs, being unparented, live on their own timer.
        /// </summary>
        public void End()
        {
            for (int k = 0; k < _orbs.Length; k++)
            {
                GameObject orb = _orbs[k];
                // The slot is cleared before the null check so empty slots are also reset.
                LetGo(k);
                if (orb == null)
                {
                    continue;
                }
                Release(orb, true);
            }
            Destroy(gameObject, LingerSeconds);
        }

        /// One orb leaves the ring: its look is cleared and its slot emptied.
        private void LetGo(int k)
        {
            if (k < _looks.Length && _looks[k] != null)
            {
                _looks[k].Show(default);
            }
            if (k < _looks.Length)
            {
                _looks[k] = null;
            }
            if (k < _holds.Length)
            {
                _holds[k] = default;
            }
            if (k < _pending.Length)
            {
                _pending[k] = default;
            }
            _orbs[k] = null;
        }

        /// Detached and left to burn out: every particle system stops but the Fizzle child, which
        /// plays only when `fizzle` is set.
        private static void Release(GameObject orb, bool fizzle)
        {
            // Unparenting keeps the world position so the orb stays put when its view is
            // destroyed.
            orb.transform.SetParent(null, true);
            foreach (ParticleSystem particles in orb.GetComponentsInChildren<ParticleSystem>())
            {
                if (particles.gameObject.name == FizzleName)
                {
                    if (fizzle)
                    {
                        particles.Play(false);
                    }
                    continue;
                }
                // Local-space particles would jump with the moving orb, so they are cleared;
                // world-space ones are left to finish where they are.
                particles.Stop(false, particles.main.simulationSpace == ParticleSystemSimulationSpace.Local
                    ? ParticleSystemStopBehavior.StopEmittingAndClear
                    : ParticleSystemStopBehavior.StopEmitting);
            }
            // A detached orb's lights go out at once.
            foreach (Light orbLight in orb.GetComponentsInChildren<Light>())
            {
                orbLight.enabled = false;
            }
            Destroy(orb, LingerSeconds);
        }

        /// Ends views whose orbit is gone, places the live ones and creates views for new orbits
        /// whose owner has a centre.
        public static void Sync(Dictionary<int, OrbitView> views, EffectLibrary library, Transform parent, SimWorld world, float renderTick, Func<int, Vector3?> centreOf, Func<int, float> alphaOf, List<int> scratch)
        {
            // Views whose orbit no longer exists are gathered into scratch first, since a
            // dictionary cannot be changed while it is enumerated.
            List<OrbitState> orbits = world.Orbits;
            scratch.Clear();
            foreach (KeyValuePair<int, OrbitView> entry in views)
            {
                bool live = false;
                for (int i = 0; i < orbits.Count && !live; i++)
                {
                    live = orbits[i].Id == entry.Key;
                }
                if (!live)
                {
                    scratch.Add(entry.Key);
                }
            }
            foreach (int id in scratch)
            {
                if (views[id] != null)
                {
                    views[id].End();
                }
                views.Remove(id);
            }
            for (int i = 0; i < orbits.Count; i++)
            {
                OrbitState orbit = orbits[i];
                // An orbit whose owner has no centre gets no view and is not placed this time; an
                // existing view just holds its last pose.
                Vector3? centre = centreOf(orbit.OwnerId);
                if (!centre.HasValue)
                {
                    continue;
                }
                if (views.TryGetValue(orbit.Id, out OrbitView view) && view != null)
                {
                    view.Place(world, orbit, renderTick, centre.Value);
                }
                else
                {
                    view = Create(library, parent, orbit, renderTick, centre.Value, alphaOf(orbit.OwnerId));
                    if (view != null)
                    {
                        views[orbit.Id] = view;
                    }
                }
            }
        }

        public static void Clear(Dictionary<int, OrbitView> views)
        {
            foreach (OrbitView view in views.Values)
            {
                if (view != null)
                {
                    view.End();
                }
            }
            views.Clear();
        }

        private struct DrawIn
        {
            public GameObject Orb;
            public Vector3 From;
            public float Elapsed;
            public bool Thrown;
            public Vector3 To;
            public Vector3 Heading;
            public float FromScale;
        }
    }
}
