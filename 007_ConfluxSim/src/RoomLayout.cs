using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>A completed room: an authored grid plus every body's placement on it.</summary>
public sealed class RoomLayout
{
    /// <summary>
    /// Seals, IdentityIndex, Offers and SealedShape are not set here; they are filled in afterwards
    /// through their internal setters.
    /// </summary>
    internal RoomLayout(
        int seed,
        bool fallback,
        RoomArchetype archetype,
        RoomSize size,
        RoomTheme theme,
        RoomReward reward,
        RoomGrid grid,
        RoomShape shape,
        Vec2 playerSpawn,
        IReadOnlyList<Vec2> enemySpawns,
        DoorSlot entry,
        IReadOnlyList<DoorSlot> doors,
        bool hasService,
        Box serviceBox,
        Vec2 servicePoint,
        Vec2 rewardPoint,
        IReadOnlyList<DressingSlot> dressing,
        IReadOnlyList<(StampKind Kind, int Column, int Row, bool Flush)> stamps)
    {
        Seed = seed;
        Fallback = fallback;
        Archetype = archetype;
        Size = size;
        Theme = theme;
        Reward = reward;
        Grid = grid;
        Shape = shape;
        PlayerSpawn = playerSpawn;
        EnemySpawns = enemySpawns;
        Entry = entry;
        Doors = doors;
        HasService = hasService;
        ServiceBox = serviceBox;
        ServicePoint = servicePoint;
        RewardPoint = rewardPoint;
        Dressing = dressing;
        Stamps = stamps;
    }

    /// <summary>The boxes that seal the room's openings.</summary>
    public IReadOnlyList<Box> Seals { get; internal set; } = Array.Empty<Box>();

    /// <summary>The seed this room was generated from.</summary>
    public int Seed { get; }

    /// <summary>True when generation fell back to the minimal room rather than the drawn one.</summary>
    public bool Fallback { get; }

    public RoomArchetype Archetype { get; }
    public RoomSize Size { get; }
    public RoomTheme Theme { get; }

    /// <summary>The identity dealt to this room.</summary>
    public int IdentityIndex { get; internal set; }
    /// <summary>
    /// Seals stays empty until set, while Offers and SealedShape stay null until assigned.
    /// </summary>
    public RoomReward Reward { get; }
    public RoomGrid Grid { get; }
    public RoomShape Shape { get; }
    public Vec2 PlayerSpawn { get; }
    public IReadOnlyList<Vec2> EnemySpawns { get; }

    /// <summary>The opening the player came through.</summary>
    public DoorSlot Entry { get; }

    /// <summary>Every opening.</summary>
    public IReadOnlyList<DoorSlot> Doors { get; }

    /// <summary>What the room offers the player, one <see cref="RoomSpec"/> per door.</summary>
    public IReadOnlyList<RoomSpec> Offers { get; internal set; }

    /// <summary>Whether the room carries a service room.</summary>
    public bool HasService { get; }

    /// <summary>The area of the service room.</summary>
    public Box ServiceBox { get; }

    public Vec2 ServicePoint { get; }
    public Vec2 RewardPoint { get; }

    /// <summary>Trim the room carries: candles, chains, rubble.</summary>
    public IReadOnlyList<DressingSlot> Dressing { get; }

    /// <summary>The stamps the room wears, for the renderer: each one's kind, the cell its own
    /// rect starts at, and whether it is flush.</summary>
    internal IReadOnlyList<(StampKind Kind, int Column, int Row, bool Flush)> Stamps { get; }

    /// <summary>The room's walls as sealed; <see cref="Shape"/> is the unsealed form.</summary>
    public RoomShape SealedShape { get; internal set; }

    /// <summary>
    /// Hands back only placements; grid, shape, dressing and stamps are left out.
    /// </summary>
    public RoomPoints ToPoints() => new(PlayerSpawn, EnemySpawns, Doors, ServicePoint, RewardPoint);
}
