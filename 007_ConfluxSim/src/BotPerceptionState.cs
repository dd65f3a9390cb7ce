/*
 * Snapshot containers for restoring bot history after a world rewind, plus the per-player opening
 * memory they carry. BotPerceptionState holds perception's first-seen table and, optionally, other
 * controller data. Its constructor copies each optional array it receives but stores Seen as
 * given. BotOpeningState.Clone makes deep copies so snapshots do not share state with live memory.
 * BotAimState keeps the arrays handed to it; BotAimMemory.Capture passes fresh copies.
 */
using System.Collections.Generic;

namespace Conflux.Sim
{
    public sealed class BotPerceptionState
    {
        internal readonly int Tick, Seed, Floor, Room;
        internal readonly KeyValuePair<long, int>[] Seen;
        internal readonly int[] FlankTargets, FlankSides;
        internal readonly int[] ApproachTargets;
        internal readonly Vec2[] ApproachDirections;
        internal readonly BotMovementState[] Movement;
        internal readonly BotOrder Order;
        internal readonly BotAimState Aim;

        /// <summary>
        /// Shorter form used by BotPerception.Capture, leaving approach, movement, order and aim
        /// empty.
        /// </summary>
        internal BotPerceptionState(int tick, int seed, int floor, int room,
            KeyValuePair<long, int>[] seen, int[] flankTargets = null,
            int[] flankSides = null)
            : this(tick, seed, floor, room, seen, flankTargets, flankSides, null,
                null, null, default, null) { }

        internal BotPerceptionState(int tick, int seed, int floor, int room,
            KeyValuePair<long, int>[] seen, int[] flankTargets, int[] flankSides,
            int[] approachTargets, Vec2[] approachDirections,
            BotMovementState[] movement = null, BotOrder order = default,
            BotAimState aim = null)
        {
            Order = order; Aim = aim;
            // A shallow array copy; the BotMovementState elements themselves are not cloned.
            Movement = movement == null ? null : (BotMovementState[])movement.Clone();
            Tick = tick; Seed = seed; Floor = floor; Room = room; Seen = seen;
            FlankTargets = flankTargets == null ? null : (int[])flankTargets.Clone();
            FlankSides = flankSides == null ? null : (int[])flankSides.Clone();
            ApproachTargets = approachTargets == null ? null :
                (int[])approachTargets.Clone();
            ApproachDirections = approachDirections == null ? null :
                (Vec2[])approachDirections.Clone();
        }
    }

    /// <summary>
    /// Opening-pacing memory for one player, written by BotAimMemory. int.MinValue or -1 marks
    /// unset ticks, and OpeningUsed is a bitmask with bits 0..3 for slots and bit 16 for the
    /// ultimate.
    /// </summary>
    internal sealed class BotOpeningState
    {
        internal AbilityId LastAbility;
        internal int LastCast = int.MinValue, LastSlot = -1, LastBasic = int.MinValue;
        internal int OfferedTarget, CastTarget;
        internal bool ObservingImpact;
        internal int AssessmentUntil;
        internal int Started = -1, OpeningUsed;
        internal bool FirstUse;
        /// <summary>
        /// ContactEffect 0 with ContactTick -1 means no zone is being tracked against the target.
        /// </summary>
        internal int ContactEffect, ContactTick = -1;
        internal int CleanupTarget, CleanupStarted;
        internal int CleanupUntil, CleanupCast = int.MinValue;
        internal int ReactionTarget, ReactionUntil;
        internal bool ReactionUsed;
        internal readonly AbilityId[] Slots = new AbilityId[4];
        internal readonly int[] Cooldowns = new int[4];
        /// <summary>
        /// Indexed by slot, with index 4 for the ultimate; -1 means not currently eligible.
        /// </summary>
        internal readonly int[] EligibleSince = new int[5];
        internal int ReactionSetup = -1, ReactionPayload = -1;
        internal AbilityId Ultimate;
        internal SimScalar Charge;
        internal bool Active;
        internal int EligibleTick = int.MinValue;
        internal BotOpeningState()
        {
            System.Array.Fill(EligibleSince, -1);
        }
        /// <summary>
        /// Copies each field, putting the arrays into new arrays so the clone shares no state.
        /// </summary>
        internal BotOpeningState Clone()
        {
            BotOpeningState clone = new BotOpeningState { Started = Started,
                LastCast = LastCast, Ultimate = Ultimate, Charge = Charge,
                Active = Active, EligibleTick = EligibleTick };
            clone.LastSlot = LastSlot; clone.LastAbility = LastAbility;
            clone.LastBasic = LastBasic; clone.OfferedTarget = OfferedTarget;
            clone.CastTarget = CastTarget; clone.ObservingImpact = ObservingImpact;
            clone.AssessmentUntil = AssessmentUntil; clone.OpeningUsed = OpeningUsed;
            clone.FirstUse = FirstUse; clone.ContactEffect = ContactEffect;
            clone.ContactTick = ContactTick; clone.CleanupTarget = CleanupTarget;
            clone.CleanupStarted = CleanupStarted; clone.CleanupUntil = CleanupUntil;
            clone.CleanupCast = CleanupCast; clone.ReactionSetup = ReactionSetup;
            clone.ReactionPayload = ReactionPayload; clone.ReactionTarget = ReactionTarget;
            clone.ReactionUntil = ReactionUntil; clone.ReactionUsed = ReactionUsed;
            System.Array.Copy(EligibleSince, clone.EligibleSince, EligibleSince.Length);
            System.Array.Copy(Slots, clone.Slots, Slots.Length);
            System.Array.Copy(Cooldowns, clone.Cooldowns, Cooldowns.Length);
            return clone;
        }
    }

    /// <summary>
    /// Saved BotAimMemory state. Ids, Positions, Velocities and Ticks are parallel arrays with one
    /// entry per tracked enemy.
    /// </summary>
    internal sealed class BotAimState
    {
        internal readonly int Tick, Seed, Floor, Room;
        internal readonly BotOpeningState[] Opening;
        internal readonly int[] Ids, Ticks, ReadySince, TrackedTick;
        internal readonly Vec2[] Positions, Velocities;
        internal BotAimState(int tick, int[] ids, Vec2[] positions,
            Vec2[] velocities, int[] ticks, int[] readySince, int[] trackedTick,
            int seed, int floor, int room, BotOpeningState[] opening)
        {
            Seed = seed; Floor = floor; Room = room; Opening = opening;
            Tick = tick; Ids = ids; Positions = positions; Velocities = velocities;
            Ticks = ticks; ReadySince = readySince; TrackedTick = trackedTick;
        }
    }
}
