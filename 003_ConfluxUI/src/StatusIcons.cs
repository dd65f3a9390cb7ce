using Conflux.Presentation;
using UnityEngine;

namespace Conflux.UI
{
    /// <summary>The status tray's icons: one sprite per status, plus the revive icon.</summary>
    public sealed class StatusIcons : ScriptableObject
    {
        [System.Serializable]
        public struct Entry
        {
            public StatusVisual Status;
            public Sprite Icon;
        }

        [SerializeField] Entry[] _entries = System.Array.Empty<Entry>();
        [SerializeField] Sprite _revive;

        public Sprite Revive => _revive;

        /// <summary>The icon for a status, or null when none is configured.</summary>
        public Sprite For(StatusVisual status)
        {
            // A linear scan; with duplicate entries for one status, the first one wins.
            for (int i = 0; i < _entries.Length; i++)
                if (_entries[i].Status == status) return _entries[i].Icon;
            return null;
        }

        public void Configure(Entry[] entries, Sprite revive = null)
        {
            // A null array becomes empty so For never has to check for null.
            _entries = entries ?? System.Array.Empty<Entry>();
            _revive = revive;
        }
    }
}
