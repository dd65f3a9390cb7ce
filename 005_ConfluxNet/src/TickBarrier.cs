using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// The lockstep barrier: a tick is simulated only once every expected player's command for it is in hand.
    /// <para>
    /// The first roster a tick is asked about with <see cref="IsReady"/> is kept for that tick, and asking
    /// again with a different roster is refused. Once a tick is ready it stays ready until <see cref="Forget"/>
    /// retires it.
    /// </para>
    /// <para>
    /// The barrier records a tick the first time it is asked about, so its bookkeeping grows by one entry per
    /// tick unless each tick is retired with <see cref="Forget"/> once nothing will ask about it again.
    /// </para>
    /// </summary>
    public sealed class TickBarrier
    {
        /// <summary>How many ticks ahead a local command is scheduled.</summary>
        public int InputDelayTicks { get; }

        private readonly Dictionary<int, TickSlot> _ticks = new Dictionary<int, TickSlot>();

        public TickBarrier(int inputDelayTicks)
        {
            InputDelayTicks = inputDelayTicks;
        }

        /// <summary>
        /// Record <paramref name="command"/> as <paramref name="playerId"/>'s command for <paramref name="tick"/>.
        /// A later call for the same player and tick replaces the earlier one.
        /// </summary>
        /// <remarks>
        /// The list is kept ordered by ascending <see cref="PlayerCommand.PlayerId"/> - the order
        /// <see cref="Commands"/> promises - and commands arrive in arbitrary order, so the insertion point is
        /// found rather than appended to.
        /// </remarks>
        public void Submit(int playerId, int tick, in PlayerCommand command)
        {
            // Submitting creates the tick's slot, so a submitted tick also holds memory until
            // Forget.
            List<PlayerCommand> commands = GetOrCreateSlot(tick).Commands;

            // This scan keeps one entry per player and keeps the list ascending, so Commands comes
            // out in the same order on every machine.
            for (int index = 0; index < commands.Count; index++)
            {
                if (commands[index].PlayerId == playerId)
                {
                    // A replacement is stored even after the tick has been found ready. Commands
                    // then returns the newer command.
                    commands[index] = command;
                    return;
                }

                if (commands[index].PlayerId > playerId)
                {
                    commands.Insert(index, command);
                    return;
                }
            }

            commands.Add(command);
        }

        /// <summary>
        /// True once every player in <paramref name="playerIds"/> has a command for <paramref name="tick"/>.
        /// <para>
        /// Once true, a tick stays true until <see cref="Forget"/> is called for it. The first roster a tick is
        /// asked with is the roster it keeps; asking with a different roster afterwards throws. The roster is
        /// compared as a set of players, so the same members in a new list or another order are accepted.
        /// </para>
        /// </summary>
        /// <remarks>The first call for a tick stores a sorted copy of the roster; later calls compare against it
        /// without allocating.</remarks>
        public bool IsReady(int tick, IReadOnlyList<int> playerIds)
        {
            TickSlot slot = GetOrCreateSlot(tick);

            if (slot.ReadyRoster == null)
            {
                // The copy is stored instead of the caller's list, so later edits to that list
                // cannot change the roster this tick keeps.
                slot.ReadyRoster = SortedCopy(playerIds);
            }
            else if (!IsSameRoster(slot.ReadyRoster, playerIds))
            {
                throw new InvalidOperationException(
                    $"tick {tick} was already evaluated against a different roster; " +
                    $"IsReady must be called with a consistent roster for a given tick");
            }

            // Ready latches, so if a player drops later, a tick already found ready does not go
            // back to not ready.
            if (slot.Ready)
            {
                return true;
            }

            // Only the roster's members are checked. Commands from players outside it do not block
            // readiness, but they still appear in Commands.
            for (int i = 0; i < playerIds.Count; i++)
            {
                if (!Contains(slot.Commands, playerIds[i]))
                {
                    return false;
                }
            }

            slot.Ready = true;
            return true;
        }

        /// <summary>
        /// The commands recorded for <paramref name="tick"/>, in ascending order by
        /// <see cref="PlayerCommand.PlayerId"/>. Throws unless the tick has been found ready.
        /// </summary>
        public IReadOnlyList<PlayerCommand> Commands(int tick)
        {
            // A tick that was forgotten or never asked about throws here, even if commands were
            // submitted for it.
            if (!_ticks.TryGetValue(tick, out TickSlot slot) || !slot.Ready)
            {
                throw new InvalidOperationException(
                    $"tick {tick} is not ready: IsReady must find every expected player before Commands can be read");
            }

            return slot.Commands;
        }

        /// <summary>
        /// True when nothing has been recorded for <paramref name="playerId"/> on <paramref name="tick"/>.
        /// </summary>
        public bool IsMissing(int tick, int playerId)
        {
            // A tick never seen counts as missing for every player, and checking does not create a
            // slot.
            return !_ticks.TryGetValue(tick, out TickSlot slot) || !Contains(slot.Commands, playerId);
        }

        /// <summary>
        /// Discard everything recorded for <paramref name="tick"/>. Asking about a tick with nothing recorded
        /// is a harmless no-op.
        /// </summary>
        public void Forget(int tick) => _ticks.Remove(tick);

        internal int TrackedTickCount => _ticks.Count;

        private TickSlot GetOrCreateSlot(int tick)
        {
            if (!_ticks.TryGetValue(tick, out TickSlot slot))
            {
                slot = new TickSlot();
                _ticks[tick] = slot;
            }
            return slot;
        }

        /// <summary>
        /// Everything the barrier holds for one tick: the commands recorded so far, whether the tick has been
        /// found ready, and the roster its readiness was first asked with.
        /// </summary>
        private sealed class TickSlot
        {
            public readonly List<PlayerCommand> Commands = new List<PlayerCommand>();
            public bool Ready;
            public int[] ReadyRoster;
        }

        private static bool Contains(List<PlayerCommand> list, int playerId)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].PlayerId == playerId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when `readyRoster` (sorted ascending) and `playerIds` hold the same players, in any order.</summary>
        private static bool IsSameRoster(int[] readyRoster, IReadOnlyList<int> playerIds)
        {
            // Equal lengths plus every member found means the sets match only if playerIds has no
            // duplicates. For example, {1, 1} would match a kept roster of {1, 2}.
            if (readyRoster.Length != playerIds.Count)
            {
                return false;
            }
            for (int i = 0; i < playerIds.Count; i++)
            {
                if (Array.BinarySearch(readyRoster, playerIds[i]) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static int[] SortedCopy(IReadOnlyList<int> playerIds)
        {
            var sorted = new int[playerIds.Count];
            for (int i = 0; i < playerIds.Count; i++)
            {
                sorted[i] = playerIds[i];
            }
            Array.Sort(sorted);
            return sorted;
        }
    }
}
