using Conflux.Sim;
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One <see cref="EnemyView"/> per kind: the prefab an encounter packages its
    /// <see cref="SimEnemySpawn"/>s against. Configured in code by the install that
    /// also builds the kind's prefab, so the mapping has one source and the shipped
    /// asset and a <c>CreateInstance</c>d test asset stay one path.
    /// </summary>
    public sealed class EnemyPrefabs : ScriptableObject
    {
        [System.Serializable]
        public struct Entry
        {
            public EnemyKind Kind;
            public EnemyView Prefab;
        }

        /// <summary>
        /// Defaults to empty so an asset made by CreateInstance answers lookups before Configure
        /// runs.
        /// </summary>
        [SerializeField] private Entry[] _entries = System.Array.Empty<Entry>();

        public IReadOnlyList<Entry> Entries => _entries;

        /// <summary>The prefab for <paramref name="kind"/>, or null when none is mapped.</summary>
        public EnemyView For(EnemyKind kind)
        {
            // A linear scan that returns the first entry for a kind, so a duplicate kind later in
            // the array is never reached.
            foreach (var entry in _entries)
            {
                if (entry.Kind == kind)
                {
                    return entry.Prefab;
                }
            }
            return null;
        }

        /// <summary>Installs the kind-to-prefab mapping; the install that builds the prefab calls it once over the shipped asset.</summary>
        public void Configure(Entry[] entries)
        {
            // A null array is stored as empty, so Entries and For never hit a null array.
            _entries = entries ?? System.Array.Empty<Entry>();
        }
    }
}
