/*
 * Keeps display state per enemy id in lazily created Entry objects. Get, Hit, Applied and Stunned
 * create an entry when missing, TryGet only looks one up, and Forget removes it. Each entry caches
 * the health fill and holds one status start tick per EnemyStatusLook.Order slot. Track reconciles
 * those ticks against the current status set.
 */
using System;
using System.Collections.Generic;
using Conflux.Presentation;
using Conflux.Sim;

namespace Conflux.UI
{
    // Per-enemy display memory for the overlays: last hit time, cached health fill and status start ticks.
    // _startTicks is parallel to EnemyStatusLook.Order.
    public sealed class OverlayTracker
    {
        /// <summary>
        /// An entry lives until Forget removes it.
        /// </summary>
        private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();

        public Entry Get(int enemyId)
        {
            if (!_entries.TryGetValue(enemyId, out var entry))
            {
                entry = new Entry(enemyId);
                _entries[enemyId] = entry;
            }
            return entry;
        }

        /// <summary>
        /// Unlike Get, a miss here creates no entry.
        /// </summary>
        public bool TryGet(int enemyId, out Entry entry) => _entries.TryGetValue(enemyId, out entry);

        public void Hit(int enemyId, float now) => Get(enemyId).LastHit = now;

        public void Applied(int enemyId, StatusVisual status, int tick)
        {
            // The status must be a single value listed in EnemyStatusLook.Order. Any other value
            // gives index -1 in IndexOf.
            if (status == StatusVisual.None) return;
            Get(enemyId).SetStart(status, tick);
        }

        // Records a stun only when it ends later than the known one and was already applied by this tick.
        public void Stunned(int enemyId, int tick, int end, int duration)
        {
            var entry = Get(enemyId);
            // With end 120 and duration 30, applied is 90. At tick 80 the stun is skipped because
            // it has not started yet. At tick 100 it is recorded if 120 is past StunEnd, which
            // starts at 0.
            int applied = end - duration;
            if (end <= entry.StunEnd || applied > tick) return;
            entry.StunEnd = end;
            entry.SetStart(StatusVisual.Stunned, applied);
        }

        // Starts a status's clock when it appears in the active state and clears it when it is gone.
        public void Track(Entry entry, StatusVisual active, int tick)
        {
            var order = EnemyStatusLook.Order;
            for (int i = 0; i < order.Length; i++)
            {
                // active is a flag set, so each Order entry is tested as a bit.
                bool has = (active & order[i]) != 0;
                int start = entry.StartTickAt(i);
                // An existing start is kept, so a status's clock is not reset on each tick it
                // stays active.
                if (has && start < 0) entry.SetStartAt(i, tick);
                else if (!has && start >= 0) entry.SetStartAt(i, -1);
            }
        }

        public void Forget(int enemyId) => _entries.Remove(enemyId);

        public sealed class Entry
        {
            public EnemyKind Kind;
            public bool KindKnown;
            /// <summary>
            /// Negative infinity marks an enemy never hit, so any elapsed time computed from it is
            /// infinite.
            /// </summary>
            public float LastHit = float.NegativeInfinity;
            public float Trail = 1f;
            SimScalar _health;
            SimScalar _maxHealth;
            float _fill;
            internal int StunEnd;
            /// <summary>
            /// -1 marks an inactive status slot. The constructor sets every slot to it.
            /// </summary>
            readonly int[] _startTicks = new int[EnemyStatusLook.Order.Length];

            public Entry(int enemyId)
            {
                EnemyId = enemyId;
                for (int i = 0; i < _startTicks.Length; i++) _startTicks[i] = -1;
            }

            public int EnemyId { get; }

            internal float HealthFill(EnemyState enemy)
            {
                // The fill is recomputed only when health or max health changed since the last
                // call.
                if (_health != enemy.Health || _maxHealth != enemy.MaxHealth)
                {
                    _health = enemy.Health;
                    _maxHealth = enemy.MaxHealth;
                    _fill = HealthBarModel.Fill(enemy);
                }
                return _fill;
            }

            public int StartTick(StatusVisual status) => _startTicks[IndexOf(status)];
            internal void SetStart(StatusVisual status, int tick) => _startTicks[IndexOf(status)] = tick;
            internal int StartTickAt(int index) => _startTicks[index];
            internal void SetStartAt(int index, int tick) => _startTicks[index] = tick;

            static int IndexOf(StatusVisual status) => Array.IndexOf(EnemyStatusLook.Order, status);
        }
    }
}
