using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>Recycles scratch lists. Single-threaded: the simulation is the only caller.</summary>
    internal sealed class ListPool<T>
    {
        internal List<T> Rent()
        {
            // Lists come back cleared, so a rented list is always empty; a list must not be used
            // after it is returned.
            return _free.Count > 0 ? _free.Pop() : new List<T>();
        }

        internal void Return(List<T> list)
        {
            list.Clear();
            _free.Push(list);
        }

        private readonly Stack<List<T>> _free = new Stack<List<T>>();
    }

    /// <summary>
    /// Per-query scratch buffers: a pool rents one list per query invocation, so a nested
    /// query uses a different list than the one being iterated, and steady state allocates
    /// nothing.
    /// </summary>
    internal sealed class QueryScratch
    {
        internal readonly ListPool<EnemyState> Enemies = new ListPool<EnemyState>();

        internal readonly ListPool<HitSystem.ProjectileContact> Contacts = new ListPool<HitSystem.ProjectileContact>();

        /// <summary>Targets a meteor reaches this tick.</summary>
        internal readonly List<(EnemyState Target, int Tick, SimScalar Distance)> MeteorTargets
            = new List<(EnemyState Target, int Tick, SimScalar Distance)>();

        /// <summary>Frost fields collected this tick.</summary>
        internal readonly List<EffectState> FrostFields = new List<EffectState>();

        /// <summary>Blocker and movement bodies, reused across calls.</summary>
        internal Collision.Body[] MeteorBlockers = System.Array.Empty<Collision.Body>();
        internal Collision.Body[] MoveBodies = new Collision.Body[8];
        internal Collision.Body[] MoveObstacles = new Collision.Body[4];

        /// <summary>Sub-step fractions.</summary>
        internal readonly SimScalar[] Fractions = new SimScalar[3];

        /// <summary>Recipient buffer.</summary>
        internal readonly int[] Recipients = new int[3];

        /// <summary>One shot's reaction marks, one per enemy.</summary>
        internal ReactedState[] Reacted = new ReactedState[16];
    }
}
