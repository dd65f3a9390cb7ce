using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>The energy (points) badge with its pickup pop. The glow
    /// brightens and the badge swells while the reading is climbing.</summary>
    public sealed class PointsBadge : VisualElement
    {
        readonly VisualElement _glow;
        object _world;
        /// <summary>
        /// -1 means no reading yet, so the first reading after a reset or world change sets the
        /// baseline without popping.
        /// </summary>
        int _seen = -1;
        /// <summary>
        /// Negative infinity makes now - _rose infinite, so the badge starts with no pulse.
        /// </summary>
        float _rose = float.NegativeInfinity;

        public PointsBadge()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("points-badge-root");

            _glow = new VisualElement { pickingMode = PickingMode.Ignore };
            _glow.AddToClassList("points-glow");
            Add(_glow);
            var core = new VisualElement { pickingMode = PickingMode.Ignore };
            core.AddToClassList("points-glow-core");
            _glow.Add(core);

            Label = new Label { pickingMode = PickingMode.Ignore };
            Label.AddToClassList("points-badge");
            Add(Label);
        }

        public Label Label { get; }

        /// <summary>Feed the climb detector. A change of world resets the
        /// history, so a fresh sim is not an earn.</summary>
        public void Track(int points, object world, float now)
        {
            // Reference identity, not equality: any new world object restarts the history even if
            // it compares equal.
            if (!ReferenceEquals(world, _world)) { _world = world; _seen = -1; }
            // Only a strict rise against a known baseline pops; equal or falling readings keep the
            // old pop time.
            if (points > _seen && _seen >= 0) _rose = now;
            _seen = points;
            var p = HudModel.BadgePulse(now - _rose);
            // Scale grows by up to 0.14999998, e.g. p = 1 gives about 1.15 and p = 0 gives 1.
            style.scale = new Scale(Vector2.one * (1f + 0.14999998f * p));
            _glow.style.opacity = p;
        }

        /// <summary>Pop the badge once, now.</summary>
        public void PulseFrom(float now) => _rose = now;

        /// <summary>
        /// Clears the world too, so the next Track treats any world as new and cannot pop on its
        /// first reading.
        /// </summary>
        public void Reset()
        {
            _seen = -1;
            _world = null;
            _rose = float.NegativeInfinity;
        }
    }
}
