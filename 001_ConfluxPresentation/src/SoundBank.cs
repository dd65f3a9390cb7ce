using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The clips behind the cue keys: one entry per key with its variants and the level, jitter
    /// and bar length they play at. <see cref="CueCatalog"/> says how a key is mixed; this says
    /// what it sounds like.
    /// </summary>
    public sealed class SoundBank : ScriptableObject
    {
        [System.Serializable]
        public sealed class Entry
        {
            public string Key;

            /// <summary>The variants; one is picked per play.</summary>
            public AudioClip[] Clips;

            public float VolumeDb;
            public float VolumeJitterDb;
            public float PitchJitter;

            /// <summary>A music track's bar, which a layer entering waits for.</summary>
            public float BarSeconds;
        }

        [SerializeField] private Entry[] _entries = System.Array.Empty<Entry>();

        private Dictionary<string, Entry> _byKey;

        public IReadOnlyList<Entry> Entries => _entries;

        /// <summary>
        /// The entry for a key. An entry with no clips, or with an empty clip slot, is not found,
        /// so its cue stays silent as an unknown key does; a later entry with the same key wins.
        /// </summary>
        public bool TryGet(string key, out Entry entry)
        {
            if (_byKey == null)
            {
                var map = new Dictionary<string, Entry>();
                foreach (var row in _entries)
                {
                    if (row?.Key != null && Playable(row.Clips)) map[row.Key] = row;
                }
                _byKey = map;
            }
            entry = null;
            return key != null && _byKey.TryGetValue(key, out entry);
        }

        private static bool Playable(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0) return false;
            foreach (var clip in clips)
            {
                if (clip == null) return false;
            }
            return true;
        }
    }
}
