namespace Conflux.Sim;

/// <summary>The target of each slot's Recast button, named at key-down.</summary>
/// <remarks>The player owns this field rather than the world: the world is shared, and two
/// players' intents held there would be set and cleared in whichever order they arrived.</remarks>
public readonly struct RecastIntents
{
    public readonly int Primary;
    public readonly int Secondary;
    public readonly int SlotQ;
    public readonly int SlotE;

    public RecastIntents(int primary, int secondary, int slotQ, int slotE)
    {
        // Zero means no target, so every id must be zero or positive.
        if (primary < 0 || secondary < 0 || slotQ < 0 || slotE < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(primary), "Recast IDs cannot be negative.");
        }

        Primary = primary;
        Secondary = secondary;
        SlotQ = slotQ;
        SlotE = slotE;
    }

    /// <summary>
    /// Slot 0 to 3 map to Primary, Secondary, Q and E; any other slot throws.
    /// </summary>
    public int this[int slot]
    {
        get
        {
            return slot switch
            {
                0 => Primary,
                1 => Secondary,
                2 => SlotQ,
                3 => SlotE,
                _ => throw new System.ArgumentOutOfRangeException(nameof(slot)),
            };
        }
    }

    /// <summary>
    /// Returns a copy with one slot changed; this value is left as it was.
    /// </summary>
    public RecastIntents With(int slot, int id)
    {
        return slot switch
        {
            0 => new RecastIntents(id, Secondary, SlotQ, SlotE),
            1 => new RecastIntents(Primary, id, SlotQ, SlotE),
            2 => new RecastIntents(Primary, Secondary, id, SlotE),
            3 => new RecastIntents(Primary, Secondary, SlotQ, id),
            _ => throw new System.ArgumentOutOfRangeException(nameof(slot)),
        };
    }

    /// <summary>
    /// Takes every slot's target as seen now, for a command to carry.
    /// </summary>
    public static RecastIntents Capture(SimWorld world, PlayerState player)
    {
        return new RecastIntents(
            RecastRules.TargetId(world, player, 0),
            RecastRules.TargetId(world, player, 1),
            RecastRules.TargetId(world, player, 2),
            RecastRules.TargetId(world, player, 3));
    }
}
