namespace Conflux.Sim;

/// <summary>
/// Why a spell cannot be stored in a slot right now. A slot that is channelling, held or cooling down is refused.
/// </summary>
public static class EquipRules
{
    /// <summary>null when the slot is free.</summary>
    public static RefuseReason? Blocked(SimWorld world, PlayerState player, int slot, AbilityId ability)
    {
        // Slot 0 is never accepted here; only slots 1 to 3 can take a spell.
        if (slot < 1 || slot >= 4)
        {
            return RefuseReason.BadSlot;
        }

        // Both the target slot and any other slot already holding the same spell must be idle.
        for (int other = 1; other < 4; other++)
        {
            // With no spell given, only the target slot is checked; otherwise every slot already
            // holding that spell is checked as well.
            if (other != slot && (ability == AbilityId.None || player.Slots[other] != ability))
            {
                continue;
            }

            if (player.ChannelEffectId != 0 && player.ChannelSlot == other)
            {
                return RefuseReason.Channelling;
            }

            if (HoldRules.SlotHeld(world, player.Id, other))
            {
                return RefuseReason.SlotActive;
            }
        }

        // Neither may still be cooling down.
        for (int other = 1; other < 4; other++)
        {
            if (other != slot && (ability == AbilityId.None || player.Slots[other] != ability))
            {
                continue;
            }

            // An empty slot never blocks on cooldown, even with a ready tick still in the future.
            if (player.Slots[other] != AbilityId.None && player.CooldownReadyTick[other] > world.Tick)
            {
                return RefuseReason.Cooldown;
            }
        }
        return null;
    }
}
