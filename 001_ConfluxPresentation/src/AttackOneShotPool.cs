/*
 * Keeps instances of one prefab, parked inactive under a hidden child of the owner, and plays the
 * first idle one, creating another when none is idle. Play moves the instance to the scene root,
 * places, scales and replays it. PrepareOne adds at most one instance per call, so callers can
 * warm the set toward a target over several calls. Clear destroys every instance and empties the
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One configured one-shot effect played from a reusable set of instances.
    /// Idle instances wait under a hidden parent; a played one is detached,
    /// placed and replayed.
    /// </summary>
    public class AttackOneShotPool
    {
        private readonly OneShotEffect _prefab;
        private readonly Transform _hidden;
        private readonly List<OneShotEffect> _views = new List<OneShotEffect>();

        public AttackOneShotPool(OneShotEffect prefab, Transform owner)
        {
            _prefab = prefab;
            GameObject hidden = new GameObject("Attack effect reserve");
            hidden.transform.SetParent(owner, false);
            // An inactive parent keeps reserve instances from showing, whatever their own active
            // state.
            hidden.SetActive(false);
            _hidden = hidden.transform;
        }

        public IReadOnlyList<OneShotEffect> Views { get { return _views; } }

        private OneShotEffect Create()
        {
            OneShotEffect view = Object.Instantiate(_prefab, _hidden, false);
            view.gameObject.SetActive(false);
            view.PrepareForReuse();
            _views.Add(view);
            return view;
        }

        /// <summary>Creates one more instance while the pool holds fewer than <paramref name="target"/>.</summary>
        public void PrepareOne(int target)
        {
            if (_prefab == null) return;
            int active = 0;
            // Only non-null entries count, so instances destroyed elsewhere do not count toward
            // the target.
            foreach (OneShotEffect view in _views) if (view != null) active++;
            if (active < target) Create();
        }

        public OneShotEffect Play(Vector3 position, Quaternion rotation,
            Vector3? scale = null)
        {
            if (_prefab == null) return null;
            OneShotEffect view = null;
            foreach (OneShotEffect candidate in _views)
            {
                // An instance that is inactive itself counts as idle; one still playing stays
                // active and is skipped.
                if (candidate != null && !candidate.gameObject.activeSelf)
                {
                    view = candidate;
                    break;
                }
            }
            if (view == null) view = Create();
            // Detaching first means the instance no longer sits under the inactive reserve parent,
            // and SetPositionAndRotation then works in world space.
            view.transform.SetParent(null, false);
            view.transform.SetPositionAndRotation(position, rotation);
            // With no scale given, the instance is reset to unit scale, not left at its previous
            // scale.
            view.transform.localScale = scale ?? Vector3.one;
            view.Replay();
            return view;
        }

        public void Clear()
        {
            foreach (OneShotEffect view in _views)
            {
                if (view == null) continue;
                // Destroy is only allowed in play mode, so edit mode destroys immediately.
                if (Application.isPlaying) Object.Destroy(view.gameObject);
                else Object.DestroyImmediate(view.gameObject);
            }
            _views.Clear();
        }
    }

    /// <summary>The pool for attack puffs.</summary>
    public sealed class AttackPuffPool : AttackOneShotPool
    {
        public AttackPuffPool(OneShotEffect prefab, Transform owner) : base(prefab, owner) { }
    }
}
