/*
 * Picks up to four point-light positions from candidate points and places pooled child lights on
 * them. Begin resets state and sets kit, seed and focus; Add gathers candidates; Commit scores
 * them and greedily selects the best ones that keep apart, creating lights on demand and reusing
 * them in later rounds. Nothing is added or committed while the kit is null or has cluster
 * lighting off, and enable and disable switch only the lights in use.
 */
namespace Conflux.Presentation
{
    using System.Collections.Generic;
    using UnityEngine;

    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class RoomClusterLighting : MonoBehaviour
    {
        private struct Source
        {
            public Vector3 Position;
            public int Priority;
            public float Score;
        }

        private readonly List<Source> _sources = new List<Source>(64);
        private readonly List<Light> _lights = new List<Light>(4);
        private readonly List<Vector3> _selected = new List<Vector3>(4);
        private ThemeKit _kit;
        /// <summary>
        /// Number of lights in use; lights at or past this index stay off.
        /// </summary>
        private int _count;
        private int _seed;
        private Vector3 _focus;
        public IReadOnlyList<Vector3> SelectedPositions => _selected;

        public void Begin(ThemeKit kit, int seed, Vector3 focus)
        {
            Clear();
            _kit = kit;
            _seed = seed;
            _focus = focus;
        }

        public void Clear()
        {
            _count = 0;
            _sources.Clear();
            _selected.Clear();
            SetEnabled(false);
        }

        public void Add(Vector3 localPosition, int priority)
        {
            if (_kit == null || !_kit.ClusterLighting || priority <= 0)
            {
                return;
            }
            _sources.Add(new Source { Position = localPosition, Priority = priority });
            // A priority-3 point replaces the focus, so the last one added sets the point others
            // are scored against.
            if (priority == 3)
            {
                _focus = localPosition;
            }
        }

        public void Commit(int budget)
        {
            if (_kit == null || !_kit.ClusterLighting)
            {
                return;
            }
            for (var i = 0; i < _sources.Count; i++)
            {
                var source = _sources[i];
                // Hashes the seed with the position rounded to centimetres, so the same seed and
                // points always give the same scores.
                var hash = unchecked((uint)(_seed ^ Mathf.RoundToInt(source.Position.x * 100f) * 73856093 ^ Mathf.RoundToInt(source.Position.z * 100f) * 19349663));
                hash ^= hash >> 13;
                hash *= 1274126177u;
                hash ^= hash >> 16;
                // Priority outweighs distance, and hash % 251 adds 0 to 250 to split near-ties:
                // priority 2 at 5 units from focus scores 200000 − 25 + that remainder.
                source.Score = source.Priority * 100000f - (source.Position - _focus).sqrMagnitude + hash % 251;
                _sources[i] = source;
            }
            budget = Mathf.Clamp(budget, 0, 4);
            // _count is not reset here, so a second Commit without Begin only adds lights up to
            // the new budget.
            while (_count < budget)
            {
                var index = -1;
                var bestScore = float.NegativeInfinity;
                for (var i = 0; i < _sources.Count; i++)
                {
                    var source = _sources[i];
                    // Equal scores keep the earlier candidate; points within 4 units of a chosen
                    // one, measured flat on X and Z, are skipped.
                    if (source.Score <= bestScore || NearSelected(source.Position))
                    {
                        continue;
                    }
                    index = i;
                    bestScore = source.Score;
                }
                // Stops early when every remaining candidate is too close to a chosen one.
                if (index < 0)
                {
                    break;
                }
                var position = _sources[index].Position;
                _selected.Add(position);
                if (_count == _lights.Count)
                {
                    var child = new GameObject("Sanctum Cluster Light");
                    child.hideFlags = HideFlags.DontSave;
                    child.transform.SetParent(transform, false);
                    _lights.Add(child.AddComponent<Light>());
                }
                var light = _lights[_count++];
                light.type = LightType.Point;
                light.transform.localPosition = position;
                light.color = _kit.ClusterColor;
                light.intensity = _kit.ClusterIntensity;
                light.range = _kit.ClusterRange;
                light.shadows = LightShadows.None;
                // Lights committed while the component is disabled stay off until OnEnable.
                light.enabled = isActiveAndEnabled;
            }
        }

        private bool NearSelected(Vector3 point)
        {
            foreach (var selected in _selected)
            {
                var delta = point - selected;
                delta.y = 0f;
                if (delta.sqrMagnitude < 16f)
                {
                    return true;
                }
            }
            return false;
        }

        private void SetEnabled(bool active)
        {
            for (var i = 0; i < _lights.Count; i++)
            {
                if (_lights[i] != null)
                {
                    _lights[i].enabled = active && i < _count;
                }
            }
        }

        private void OnEnable() { SetEnabled(true); }
        private void OnDisable() { SetEnabled(false); }
    }
}
