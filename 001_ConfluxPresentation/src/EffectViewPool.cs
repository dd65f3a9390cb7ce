/*
 * Keeps one list of instantiated effect views, each paired with the prefab it came from, so a
 * later request for that prefab can reuse an idle copy. PrepareDischarge fills the list ahead of
 * time, Take hands out a ready copy or makes a new one, and Clear destroys every kept view. Clear
 * empties the list but leaves the counters as they are.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Long-lived <see cref="EffectView"/>s, recycled.
    /// At most <see cref="Capacity"/> pooled views per prefab, and at most
    /// the pool's total capacity across all prefabs; views asked for past
    /// either limit are made fresh and not kept.
    /// </summary>
    public sealed class EffectViewPool
    {
        private readonly int _totalCapacity;
        /// <summary>
        /// Views are matched to requests by prefab reference, and destroyed views are pruned only
        /// when Take scans the list.
        /// </summary>
        readonly List<(EffectView prefab, EffectView view)> _views =
            new List<(EffectView, EffectView)>(Capacity);

        public EffectViewPool(int totalCapacity = Capacity) =>
            _totalCapacity = totalCapacity;

        public const int Capacity = 8;

        public int Created { get; private set; }
        public int Reused { get; private set; }
        public int Overflow { get; private set; }
        public int Count => _views.Count;

        internal void PrepareDischarge(EffectView prefab, int count)
        {
            if (prefab == null) return;
            count = Mathf.Min(count, Mathf.Min(Capacity, _totalCapacity));
            // The loop starts from the number of views held for any prefab, not just this one:
            // with count 20 and total capacity 8, count becomes 8, and if 3 views are already
            // held, 5 more are made.
            for (var added = _views.Count; added < count; added++)
            {
                var view = Object.Instantiate(prefab);
                view.EnableReuse();
                view.PrepareDischarge();
                _views.Add((prefab, view));
                Created++;
            }
        }

        public EffectView Take(EffectView prefab)
        {
            var visibleCopies = 0;
            // Walks backward so RemoveAt does not skip the next entry, and so the newest copy is
            // tried first.
            for (var i = _views.Count - 1; i >= 0; i--)
            {
                var (vPrefab, view) = _views[i];
                if (view == null) { _views.RemoveAt(i); continue; }
                if (vPrefab != prefab) continue;

                visibleCopies++;
                if (!view.ReuseReady) continue;
                view.RestoreForReuse();
                Reused++;
                return view;
            }

            var made = Object.Instantiate(prefab);

            // No early return happened, so visibleCopies now counts every live copy of this
            // prefab.
            if (_views.Count < _totalCapacity && visibleCopies < Capacity)
            {
                made.EnableReuse();
                _views.Add((prefab, made));
                Created++;
            }
            else Overflow++;
            return made;
        }

        /// <summary>Destroy all views.</summary>
        public void Clear()
        {
            foreach (var (_, view) in _views)
            {
                if (view == null) continue;
                view.gameObject.SetActive(false);
                // Destroy cannot be used outside play mode, so DestroyImmediate is used there
                // instead.
                if (Application.isPlaying) Object.Destroy(view.gameObject);
                else Object.DestroyImmediate(view.gameObject);
            }
            _views.Clear();
        }
    }
}
