using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// <summary>
    /// A frame's summon marks, fed from the tick's Summoned events: the new
    /// placement's taunt ring opens at its visual, whichever view drew it.
    /// Cleared per frame, with EffectPlayer's other frame books.
    /// </summary>
    public sealed class EffigySummonMarks
    {
        /// <summary>
        /// Summons not claimed this frame are dropped and never carry into the next.
        /// </summary>
        public void BeginFrame() => _pending.Clear();

        /// <summary>
        /// Duplicates are kept: two summons by one owner in a frame can serve two pulses.
        /// </summary>
        public void Summoned(int ownerId) => _pending.Add(ownerId);

        /// <summary>
        /// Claims a summon the frame summoned for its owner, recording
        /// the pulse's hand-off. Each summon serves its own pulse.
        /// </summary>
        public bool Claim(EffectState? effect)
        {
            if (effect == null || !effect.EffigyPulse) return false;
            // Takes one entry per claim, so each summon hands off to one pulse only.
            var at = _pending.IndexOf(effect.OwnerId);
            if (at < 0) return false;
            _pending.RemoveAt(at);
            _hits.Add(effect.Id);
            return true;
        }

        /// <summary>Whether a pulse's ring has opened at its visual.</summary>
        public bool IsSummonHit(int effectId) => _hits.Contains(effectId);

        /// <summary>Full reset on a new match, so ids cannot arrive colliding.</summary>
        public void Reset()
        {
            _pending.Clear();
            _hits.Clear();
        }

        /// <summary>A placement's pulse ended: its id cannot come again.</summary>
        public void Forget(int effectId) => _hits.Remove(effectId);
        private readonly List<int> _pending = new List<int>();
        private readonly HashSet<int> _hits = new HashSet<int>();
    }
}
