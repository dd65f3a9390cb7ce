using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>
    /// Pairs barrier wards with the damage event that follows them: a strike
    /// on a warded subject whose damage the ward absorbed (zero or less) counts
    /// as blocked. Any damage event clears the subject's ward.
    /// </summary>
    public sealed class BlockedPairing
    {
        private readonly HashSet<int> _warded = new HashSet<int>();

        /// <summary>
        /// Returns true only for a damage event that lands on a warded subject with zero or
        /// negative damage; every other event returns false.
        /// </summary>
        public bool Take(in SimEvent e)
        {
            if (e.Type == SimEventType.PlayerWardHit)
            {
                _warded.Add(e.Subject);
                return false;
            }

            if (e.Type != SimEventType.PlayerHit)
            {
                return false;
            }

            // The ward must still be held and the damage absorbed to zero or below; a positive
            // amount on a warded subject is an ordinary hit.
            bool wasWarded = e.Amount <= SimScalar.Zero && _warded.Contains(e.Subject);
            // Removed even when the hit was not blocked, so one ward pairs with at most the next
            // damage event on that subject.
            _warded.Remove(e.Subject);
            return wasWarded;
        }

        public void Clear() => _warded.Clear();
    }
}
