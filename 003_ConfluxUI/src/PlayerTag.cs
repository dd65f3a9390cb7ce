using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>The class-colored pill over a player's head — "P<n>" in the
    /// class's color. One pooled element per player; the World view positions
    /// it and hands it the class each frame.</summary>
    public sealed class PlayerTag : Label
    {
        string _key;
        /// <summary>
        /// int.MinValue so the constructor's Set(0, ...) counts as an id change and always writes
        /// the tag text.
        /// </summary>
        int _playerId = int.MinValue;
        /// <summary>
        /// Starts true so the constructor's Set(..., false) crosses the boundary and hides the tag.
        /// </summary>
        bool _shown = true;

        public PlayerTag()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("player-tag");
            Set(0, ClassId.Pyromancer, false);
        }

        /// <summary>Which player this slot currently tags.</summary>
        public int PlayerId => _playerId;

        /// <summary>Rekey in place: the text only when the id changes, the color
        /// class swap only when the class does, display flipped only across the
        /// boundary.</summary>
        public void Set(int playerId, ClassId @class, bool shown)
        {
            if (shown != _shown)
            {
                _shown = shown;
                style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (playerId != _playerId)
            {
                _playerId = playerId;
                text = PingLook.Tag(playerId);
            }
            var key = PingLook.ClassKey(@class);
            if (key != _key)
            {
                // Null only on the first call, when no modifier class has been added yet;
                // afterwards exactly one "player-tag--" class is ever applied.
                if (_key != null) RemoveFromClassList("player-tag--" + _key);
                _key = key;
                AddToClassList("player-tag--" + key);
            }
        }
    }
}
