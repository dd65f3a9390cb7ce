using System;

namespace Conflux.Sim;

/// <summary>One room modifier at a tier.</summary>
public readonly struct RoomMod : IEquatable<RoomMod>
{
    public readonly RoomModifier Kind;
    public readonly int Tier;

    public RoomMod(RoomModifier kind, int tier)
    {
        Kind = kind;
        Tier = tier;
    }

    public bool Equals(RoomMod other) => Kind == other.Kind && Tier == other.Tier;

    public override bool Equals(object? obj) => obj is RoomMod other && Equals(other);

    /// <summary>
    /// Kind*8 plus a tier of 1 to 5 keeps distinct mods apart without collisions.
    /// </summary>
    public override int GetHashCode() => (int)Kind * 8 + Tier;

    /// <summary><c>kind tier</c>, or <c>-</c> for an empty slot.</summary>
    public override string ToString() => Kind != RoomModifier.None ? $"{Kind} {Tier}" : "-";
}
