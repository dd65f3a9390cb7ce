using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>What a simulation step needs from one player for one tick.</summary>
/// <remarks><para>The simulation never reads a controller or a keyboard. An adapter reads its own
/// device and fills one of these per occupied slot, and two adapters leave the simulation
/// identical.</para></remarks>
public readonly struct PlayerCommand
{
    public readonly int PlayerId;
    public readonly Vec2 Move;
    public readonly Vec2 AimPoint;
    public readonly Buttons Held;
    public readonly RecastIntents Recasts;
    /// <summary>The spatial actions for this tick; may be null.</summary>
    public readonly IReadOnlyList<PlayerAction> Actions;

    /// <summary>
    /// The recast intents default to all zero, which names no target in any slot.
    /// </summary>
    public PlayerCommand(int playerId, Vec2 move, Vec2 aimPoint, Buttons held,
        IReadOnlyList<PlayerAction>? actions = null, RecastIntents recasts = default)
    {
        PlayerId = playerId;
        Move = move;
        AimPoint = aimPoint;
        Held = held;
        Recasts = recasts;
        // Stored as given, so a caller may pass null for a tick with no spatial actions.
        Actions = actions;
    }
}
