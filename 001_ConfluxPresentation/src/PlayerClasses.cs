using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// <summary>
    /// The class each player is wearing, registered by whoever built the body.
    /// </summary>
    /// <remarks>
    /// A re-register overwrites; only the owner that registered a claim may clear it.
    /// </remarks>
    public static class PlayerClasses
    {
        /// <summary>
        /// Keyed by player id; holds the class plus the object that claimed it. A later Set for the
        /// same id replaces both, so the previous owner can no longer clear it.
        /// </summary>
        private static readonly Dictionary<int, (ClassId Id, object Owner)> Dressed = new(4);

        /// <summary>The class <paramref name="playerId"/> is wearing, or 0 when no body claims one.</summary>
        public static ClassId Of(int playerId) => Dressed.TryGetValue(playerId, out var d) ? d.Id : 0;

        /// <summary>From now until cleared, <paramref name="id"/> is on <paramref name="playerId"/>;
        /// <paramref name="owner"/> is whoever may clear it.</summary>
        public static void Set(int playerId, ClassId id, object owner) => Dressed[playerId] = (id, owner);

        /// <summary>Removes the claim — only when <paramref name="owner"/> is the one that made it.</summary>
        public static void Clear(int playerId, object owner)
        {
            // Reference comparison on object: a stale owner's Clear after another body
            // re-registered leaves the newer claim in place. Unknown ids do nothing.
            if (Dressed.TryGetValue(playerId, out var d) && d.Owner == owner)
                Dressed.Remove(playerId);
        }

        /// <summary>Drops every claim.</summary>
        public static void Reset() => Dressed.Clear();
    }
}
