/*
 * Swaps ceremonial floor materials on a holder's renderers for per-component copies and pushes one
 * shared origin and data vector into them. Begin sets that frame and updates copies already made;
 * Apply replaces flagged slots, making at most one copy per source material; OnDestroy destroys
 * every copy.
 */
namespace Conflux.Presentation
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Gives every current room floor instance its own ceremonial mask, then clears it on exit.</summary>
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class RoomFloorMaterials : MonoBehaviour
    {
        /// <summary>
        /// Maps each source material to its copy, so renderers sharing a source also share one
        /// copy.
        /// </summary>
        private readonly Dictionary<Material, Material> _copies = new Dictionary<Material, Material>();
        /// <summary>
        /// The copies themselves, used to skip slots Apply already swapped and to update or destroy
        /// them.
        /// </summary>
        private readonly HashSet<Material> _owned = new HashSet<Material>();
        private readonly List<Material> _materials = new List<Material>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private Vector3 _origin;
        private Vector4 _data;

        public int OwnedCount => _owned.Count;

        public void Begin(Vector3 origin, float radius = 7.4f, int pattern = 0, Vector2 axis = default)
        {
            _origin = origin;
            // An axis shorter than about 0.71, including the default zero vector, falls back to
            // up.
            if (axis.sqrMagnitude < 0.5f)
            {
                axis = Vector2.up;
            }
            axis.Normalize();
            // Packs radius, pattern and the normalized axis; the defaults give (7.4, 0, 0, 1).
            _data = new Vector4(radius, pattern, axis.x, axis.y);
            foreach (var material in _owned)
            {
                SetFrame(material);
            }
        }

        private void SetFrame(Material material)
        {
            material.SetVector("_CeremonyOrigin", _origin);
            material.SetVector("_CeremonyData", _data);
        }

        public void Apply(Transform holder)
        {
            // Includes inactive children, so hidden floors get copies too.
            holder.GetComponentsInChildren(true, _renderers);
            foreach (var renderer in _renderers)
            {
                renderer.GetSharedMaterials(_materials);
                var changed = false;
                for (var slot = 0; slot < _materials.Count; slot++)
                {
                    var source = _materials[slot];
                    // Only slots whose _CeremonialFloor is at least 0.5 are swapped; slots already
                    // holding a copy are left alone on repeat calls.
                    if (source == null || _owned.Contains(source)
                        || !source.HasProperty("_CeremonialFloor") || source.GetFloat("_CeremonialFloor") < 0.5f)
                    {
                        continue;
                    }
                    if (!_copies.TryGetValue(source, out var copy))
                    {
                        copy = new Material(source) { name = source.name + " (room)", hideFlags = HideFlags.HideAndDontSave };
                        SetFrame(copy);
                        _copies.Add(source, copy);
                        _owned.Add(copy);
                    }
                    _materials[slot] = copy;
                    changed = true;
                }
                // Renderers with nothing swapped keep their material arrays untouched.
                if (changed)
                {
                    renderer.SetSharedMaterials(_materials);
                }
            }
        }

        private void OnDestroy()
        {
            foreach (var material in _owned)
            {
                if (Application.isPlaying)
                {
                    Destroy(material);
                }
                else
                {
                    DestroyImmediate(material);
                }
            }
            _owned.Clear();
            _copies.Clear();
        }
    }
}
