using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// One orbit cast: its owner and slot, its lifetime, its orbs and which of them have been
/// thrown, their damage and hit radius, and the marks placed on it.
/// </summary>
public sealed class OrbitState
{
    public int Id;

    public int OwnerId;

    public int CastSlot;

    public int StartTick;

    public int EndTick;

    public int OrbCount;

    /// <summary>Bit x: orb x has been thrown.</summary>
    public int ThrownMask;

    public SimScalar Damage;

    public SimScalar DamageIncreased;

    public SimScalar HitRadius;

    /// <summary>Whether the orbs are thrown in a slingshot arc.</summary>
    public bool Slingshot;

    /// <summary>The marks placed on the orbit.</summary>
    public readonly List<OrbitMark> Marks = new List<OrbitMark>();

    public readonly List<int> LabelledPartners = new List<int>();
}
