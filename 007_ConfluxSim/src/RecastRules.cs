namespace Conflux.Sim;

/// <summary>The rules behind the Recast button - a second key for an ability already on screen.</summary>
/// <remarks><para>Held in the simulation, not in the client: the client only reports that the
/// button went down. A keyboard and a controller must raise the same Recast, and two adapters
/// calling into the same simulation step is how both reach it.</para>
/// <para>Recast only ever acts on something that player already owns, so the common case -
/// nothing to act on - changes nothing.</para></remarks>
public static class RecastRules
{
    /// <summary>The id a slot's Recast should name, or <c>0</c> when nothing it covers is on screen.</summary>
    public static int TargetId(SimWorld world, PlayerState player, int slot)
    {
        // Null inputs, a dead player or an out-of-range slot name nothing.
        if (world == null || player == null || !player.Alive || slot < 0 || slot >= PlayerState.SlotCount)
        {
            return 0;
        }
        // A live channelled beam from this slot wins before the other rules run.
        if (player.ChannelEffectId != 0 && player.ChannelSlot == slot)
        {
            EffectState? beamEffect = world.FindEffect(player.ChannelEffectId);
            if (beamEffect != null && !beamEffect.Dead && beamEffect.EndTick > world.Tick
                && beamEffect.OwnerId == player.Id && beamEffect.Source == player.Slots[slot]
                && beamEffect.Body == Body.Beam)
            {
                return beamEffect.Id;
            }
        }

        // After this, the slot's ability is one of those Available accepts.
        if (!Available(world, player, slot))
        {
            return 0;
        }

        if (player.Slots[slot] == AbilityId.IceEffigy)
        {
            EffigyState? effigy = EffigySystem.OwnedBy(world, player.Id);
            return effigy != null && effigy.Alive && effigy.EndTick > world.Tick ? effigy.Id : 0;
        }
        if (player.Slots[slot] == AbilityId.CinderOrbit)
        {
            OrbitState? orbit = OrbitSystem.OwnedBy(world, player.Id);
            return orbit != null && orbit.EndTick > world.Tick ? orbit.Id : 0;
        }
        if (player.Slots[slot] == AbilityId.GlacialField)
        {
            EffectState? field = OwnField(world, player.Id);
            return field != null && field.EndTick > world.Tick ? field.Id : 0;
        }
        if (player.Slots[slot] == AbilityId.LightningOrb)
        {
            EffectState? orb = OwnOrb(world, player.Id);
            return orb != null && orb.EndTick > world.Tick ? orb.Id : 0;
        }

        // Only FlameWall passes Available beyond the four cases above.
        EffectState? wall = OwnWall(world, player.Id);
        return wall != null && wall.EndTick > world.Tick ? wall.Id : 0;
    }

    /// <summary>True when this slot's ability acts by Recast while one of its own is on screen.</summary>
    public static bool Available(SimWorld world, PlayerState player, int slot)
    {
        if (player.Slots[slot] == AbilityId.IceEffigy)
        {
            return EffigySystem.OwnedBy(world, player.Id)?.Recastable ?? false;
        }
        if (player.Slots[slot] == AbilityId.CinderOrbit)
        {
            OrbitState? orbit = OrbitSystem.OwnedBy(world, player.Id);
            // Recastable while a slingshot orbit still has an orb not yet thrown; all bits set
            // means every orb is gone.
            return orbit != null && orbit.Slingshot && orbit.ThrownMask != (1 << orbit.OrbCount) - 1;
        }
        if (player.Slots[slot] == AbilityId.GlacialField)
        {
            return Builds.SheetFor(world, player.Id).Has(RuleId.FlashFreeze)
                && OwnField(world, player.Id) != null;
        }
        if (player.Slots[slot] == AbilityId.LightningOrb)
        {
            return Builds.SheetFor(world, player.Id).Has(RuleId.Detonation)
                && OwnOrb(world, player.Id) != null;
        }
        if (player.Slots[slot] != AbilityId.FlameWall)
        {
            return false;
        }
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        if (!sheet.Has(RuleId.Firesweep) && !sheet.Has(RuleId.Backdraft))
        {
            return false;
        }
        EffectState? wall = OwnWall(world, player.Id);
        // Backdraft allows a recast on any wall; Firesweep alone needs the wall to be moving.
        return wall != null && (sheet.Has(RuleId.Backdraft) || wall.Velocity != Vec2.Zero);
    }

    internal static EffectState? OwnWall(SimWorld world, int ownerId) =>
        Own(world, ownerId, AbilityId.FlameWall);

    internal static EffectState? OwnField(SimWorld world, int ownerId) =>
        Own(world, ownerId, AbilityId.GlacialField);

    /// <summary>The character's own orb effect, of any kind.</summary>
    internal static EffectState? OwnOrb(SimWorld world, int ownerId)
    {
        // Returns the first live orb found in effect order.
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState effect = world.Effects[i];
            if (!effect.Dead && effect.OwnerId == ownerId && effect.IsOrb)
            {
                return effect;
            }
        }
        return null;
    }

    private static EffectState? Own(SimWorld world, int ownerId, AbilityId source)
    {
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState effect = world.Effects[i];
            if (!effect.Dead && effect.OwnerId == ownerId && effect.Source == source)
            {
                return effect;
            }
        }
        return null;
    }
}
