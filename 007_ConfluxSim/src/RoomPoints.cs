using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The plain placement a generator hands back: where the world's bodies should stand
/// on the room's ground, and where its openings open onto it.
/// </summary>
/// <param name="doors">Openings on the arena's own walls, oriented away from the room.</param>
/// <param name="servicePoint">The service room's point.</param>
/// <param name="rewardPoint">The reward's drop point.</param>
public sealed class RoomPoints(
    Vec2 playerSpawn,
    IReadOnlyList<Vec2>? enemySpawns,
    IReadOnlyList<DoorSlot>? doors,
    Vec2 servicePoint,
    Vec2 rewardPoint)
{
    /// <summary>
    /// Short form with a single north-wall exit facing -Y; service and reward points both fall on
    /// the player spawn.
    /// </summary>
    public RoomPoints(Vec2 playerSpawn, IReadOnlyList<Vec2>? enemySpawns, Vec2 exit)
        : this(playerSpawn, enemySpawns,
            [new DoorSlot(exit, new Vec2(SimScalar.Zero, -SimScalar.One), WallSide.North)],
            playerSpawn, playerSpawn) { }

    public Vec2 PlayerSpawn { get; } = playerSpawn;

    /// <summary>Where each of the room's enemies stands at room entry.</summary>
    public IReadOnlyList<Vec2> EnemySpawns { get; } = enemySpawns is null ? [] : [.. enemySpawns];

    /// <summary>The room's openings.</summary>
    public IReadOnlyList<DoorSlot> Doors { get; } = doors is null ? [] : [.. doors];

    /// <summary>The service room's point.</summary>
    public Vec2 ServicePoint { get; } = servicePoint;

    /// <summary>The reward's drop point.</summary>
    public Vec2 RewardPoint { get; } = rewardPoint;
}
