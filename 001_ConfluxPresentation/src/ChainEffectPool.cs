/*
 * Keeps one lazily created pool per active scene, plus optional staged pools that each claim a
 * square area of the ground, so chain arcs, ribbons and duration readouts are reused instead of
 * rebuilt. Callers look a pool up by point with At or by scene with Current, Take an object from
 * it, and hand it back with the matching Return and the same key values. Take and Return share
 * keyed stacks of idle objects, and Return deactivates each object and keeps it only while its
 * stack is under the cap.
 */
using System.Collections.Generic;
using Conflux.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Conflux.Presentation
{
    /// <summary>
    /// Per-scene pools for chain arcs, ribbons and duration readouts, so the pooled Unity objects
    /// are parented to, and destroyed with, the scene they were made in.
    /// </summary>
    public sealed class ChainEffectPool : MonoBehaviour
    {
        /// <summary>
        /// Arcs are only interchangeable when both materials and the fork count match, so each
        /// combination has its own idle stack.
        /// </summary>
        readonly Dictionary<(Material, Material, int), Stack<ArcHopView>> _arcs
            = new Dictionary<(Material, Material, int), Stack<ArcHopView>>();
        const int MaxIdleArcs = 640;
        readonly Dictionary<(int Rows, int Columns), Stack<EffectRibbon>> _ribbons
            = new Dictionary<(int Rows, int Columns), Stack<EffectRibbon>>();
        readonly Stack<CooldownReadout> _durationReadouts = new Stack<CooldownReadout>();
        static readonly Dictionary<Scene, ChainEffectPool> Scenes = new Dictionary<Scene, ChainEffectPool>();
        /// <summary>
        /// Searched in the order added, and the first stage whose area holds the point wins.
        /// </summary>
        static readonly List<(ChainEffectPool Pool, Vector3 Centre, float Reach)> Stages
            = new List<(ChainEffectPool Pool, Vector3 Centre, float Reach)>();
        Scene _scene;

        /// <summary>
        /// Clears both static registries at subsystem registration, so no pool from an earlier run
        /// is still listed when a new one starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Scenes.Clear();
            Stages.Clear();
        }

        /// <summary>Registers a pool as serving every point within reach of a centre, ahead of the
        /// active scene's own pool.</summary>
        internal static void AddStage(ChainEffectPool pool, Vector3 centre, float reach)
        {
            Stages.Add((pool, centre, reach));
        }

        internal static void RemoveStage(ChainEffectPool pool)
        {
            Stages.RemoveAll(s => s.Pool == pool);
        }

        internal static ChainEffectPool At(Vector3 point)
        {
            // The area is a square in x and z, and height is ignored: with centre (10, 0, 0) and
            // reach 5, the point (14, 99, -4) matches, but (15, 0, 0) does not, because the test
            // is strict. Destroyed pools compare equal to null and are passed over.
            foreach (var stage in Stages)
                if (stage.Pool != null && Mathf.Abs(point.x - stage.Centre.x) < stage.Reach
                    && Mathf.Abs(point.z - stage.Centre.z) < stage.Reach)
                    return stage.Pool;
            return Current;
        }

        internal static ChainEffectPool Current
        {
            get
            {
                var scene = SceneManager.GetActiveScene();
                // A registered pool whose object has since been destroyed fails the null check, so
                // a fresh pool replaces it here.
                if (Scenes.TryGetValue(scene, out var pool) && pool != null) return pool;

                var owner = new GameObject("Chain effects");
                pool = owner.AddComponent<ChainEffectPool>();
                pool._scene = scene;
                Scenes[scene] = pool;
                return pool;
            }
        }

        /// <summary>
        /// Unregisters only if the entry still points at this pool, so a newer pool for the same
        /// scene stays listed.
        /// </summary>
        void OnDestroy()
        {
            if (Scenes.TryGetValue(_scene, out var pool) && pool == this) Scenes.Remove(_scene);
        }

        internal ArcHopView Take(Material core, Material halo, int forks)
        {
            var key = (core, halo, forks);
            if (!_arcs.TryGetValue(key, out var stack)) _arcs.Add(key, stack = new Stack<ArcHopView>());
            // Idle entries may have been destroyed along with their objects, so they are popped
            // and dropped until a live one turns up.
            ArcHopView view = null;
            while (stack.Count > 0 && view == null) view = stack.Pop();
            if (view == null)
            {
                var owner = new GameObject("ArcHop");
                owner.transform.SetParent(transform, false);
                view = owner.AddComponent<ArcHopView>();
                view.Create(this, core, halo, forks);
            }
            return view;
        }

        internal void Return(ArcHopView view, Material core, Material halo, int forks)
        {
            view.gameObject.SetActive(false);
            // The indexer throws if no Take ever created this key, so Return must use the same key
            // values as the Take.
            var stack = _arcs[(core, halo, forks)];
            // At most 640 idle arcs are kept per key; a return past that destroys the object.
            if (stack.Count < MaxIdleArcs) stack.Push(view);
            else Object.Destroy(view.gameObject);
        }

        internal EffectRibbon TakeRibbon(string label, int rows, int columns)
        {
            var key = (rows, columns);
            if (!_ribbons.TryGetValue(key, out var stack)) _ribbons.Add(key, stack = new Stack<EffectRibbon>());
            EffectRibbon ribbon = null;
            while (stack.Count > 0 && ribbon == null) ribbon = stack.Pop();
            return ribbon != null ? ribbon : EffectRibbon.Create(transform, label, rows, columns);
        }

        internal void Return(EffectRibbon ribbon, int rows, int columns)
        {
            ribbon.gameObject.SetActive(false);
            var stack = _ribbons[(rows, columns)];
            if (stack.Count < 64) stack.Push(ribbon);
            else Object.Destroy(ribbon.gameObject);
        }

        internal CooldownReadout TakeDuration()
        {
            while (_durationReadouts.Count > 0)
            {
                var readout = _durationReadouts.Pop();
                if (readout != null) return readout;
            }
            return CooldownReadout.CreateDuration(this);
        }

        internal void Return(CooldownReadout readout)
        {
            readout.gameObject.SetActive(false);
            // Ribbons and readouts share a lower cap of 64 idle objects each.
            if (_durationReadouts.Count < 64) _durationReadouts.Push(readout);
            else Object.Destroy(readout.gameObject);
        }
    }
}
