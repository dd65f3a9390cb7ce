using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>The spellbook's drop rules: which socket a grimoire may be dropped on, the equip action
    /// a drop sends, and why a drop is refused.</summary>
    public static class SpellbookModel
    {
        /// <summary>The equip action a drop sends, or null when the slot takes no drop or already holds
        /// that ability.</summary>
        public static PlayerAction? EquipAction(PlayerState player, AbilityId ability, int slot)
        {
            // Dropping the ability a slot already holds sends nothing, so no redundant equip is
            // made.
            if (!CanDrop(slot) || player.Slots[slot] == ability) return null;
            return PlayerAction.Equip(slot, ability);
        }

        /// <summary>Why a dropped grimoire cannot be seated, in words for the screen's caption, or null
        /// when the drop will seat.</summary>
        public static string EquipBlocked(SimWorld world, RunState run, PlayerState player,
            int slot, AbilityId ability)
        {
            // Run-wide refusals come first, so a downed player is told that before any
            // slot-specific reason.
            string who = EquipBlocked(run, player);
            if (who != null) return who;
            RefuseReason? blocked = EquipRules.Blocked(world, player, slot, ability);
            return blocked == null ? null : TreeScreenModel.RefuseText(blocked.Value);
        }

        /// <summary>Refusals that hold for every slot: the run is over or the player is down. Returns null
        /// otherwise.</summary>
        public static string EquipBlocked(RunState run, PlayerState player)
        {
            // A missing run counts as over.
            if (run is null || run.Over) return "The run is over";
            if (!player.Alive) return "You are down";
            return null;
        }

        /// <summary>Slots one through three hold grimoires; slot zero is the innate blow, which nothing
        /// may seat.</summary>
        public static bool CanDrop(int slot) => slot >= 1 && slot < 4;
    }
}
