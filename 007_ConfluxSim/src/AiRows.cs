/*
 * Value types that the enemy state machines are written in. A StateId pairs an attack with a stage
 * and keys the state rows, and AiState holds a body's current StateId with its tick stamps.
 * AiAttacks translates the regular, warden and boss attack enums to and from the shared AiAttack
 * names through tables whose positions are the source enum values.
 */
namespace Conflux.Sim;

/// <summary>
/// A machine state: the attack it belongs to and the stage within it.
/// </summary>
public readonly struct StateId : System.IEquatable<StateId>
{
    /// <summary>The attack this stage belongs to; None for the walk states.</summary>
    public readonly AiAttack Attack;
    public readonly AiStage Stage;

    public StateId(AiAttack attack, AiStage stage) { Attack = attack; Stage = stage; }
    public StateId(AiStage stage) : this(AiAttack.None, stage) { }

    public static StateId Idle => new StateId(AiStage.Idle);

    public bool Equals(StateId other) => Attack == other.Attack && Stage == other.Stage;
    public override bool Equals(object? obj) => obj is StateId s && Equals(s);
    /// <summary>
    /// Puts the attack above the low 8 bits and the stage in them; equal ids always give equal
    /// hashes, which the StateId-keyed dictionaries need.
    /// </summary>
    public override int GetHashCode() => ((int)Attack << 8) | (int)Stage;
    public static bool operator ==(StateId a, StateId b) => a.Equals(b);
    public static bool operator !=(StateId a, StateId b) => !a.Equals(b);
    /// <summary>
    /// Walk states print as the bare stage, and attack stages as attack and stage joined by a dot,
    /// such as Lunge.WindUp.
    /// </summary>
    public override string ToString() => Attack == AiAttack.None ? Stage.ToString() : $"{Attack}.{Stage}";
}

/// <summary>A body's current place and when it got there.</summary>
public struct AiState : System.IEquatable<AiState>
{
    public StateId State;
    public int StateStartTick;
    /// <summary>0 while the row has no timed exit.</summary>
    public int StateEndTick;

    public bool Equals(AiState other) =>
        State == other.State && StateStartTick == other.StateStartTick && StateEndTick == other.StateEndTick;
    public override bool Equals(object? obj) => obj is AiState s && Equals(s);
    public override int GetHashCode() =>
        State.GetHashCode() ^ StateStartTick * 397 ^ StateEndTick * 31;
}

/// <summary>Every attack as the language names it.</summary>
public static class AiAttacks
{
    /// <summary>
    /// Each overload indexes its table by the source enum's numeric value, and Lookup throws when
    /// that value falls outside the table.
    /// </summary>
    public static AiAttack Of(AttackKind kind) => Lookup(FromKind, (int)kind, nameof(kind));

    public static AiAttack Of(WardenAttack attack) => Lookup(FromWarden, (int)attack, nameof(attack));

    public static AiAttack Of(BossAttack attack) => Lookup(FromBoss, (int)attack, nameof(attack));

    /// <summary>The regular attack kind a language name stands for.</summary>
    public static AttackKind ToAttackKind(AiAttack a)
    {
        // The position found is the AttackKind value: Spit sits at index 2, so it comes back as
        // (AttackKind)2. A name missing from the table gives -1 and throws.
        var k = System.Array.IndexOf(FromKind, a);
        if (k < 0)
            throw new System.ArgumentOutOfRangeException(nameof(a), a, "not a regular attack");
        return (AttackKind)k;
    }

    public static WardenAttack ToWarden(AiAttack a)
    {
        // Unlike ToAttackKind, None and any name absent from the table come back as
        // WardenAttack.None instead of throwing; ToBoss does the same.
        var k = a == AiAttack.None ? -1 : System.Array.IndexOf(FromWarden, a);
        return k >= 0 ? (WardenAttack)k : WardenAttack.None;
    }

    public static BossAttack ToBoss(AiAttack a)
    {
        var k = a == AiAttack.None ? -1 : System.Array.IndexOf(FromBoss, a);
        return k >= 0 ? (BossAttack)k : BossAttack.None;
    }

    private static AiAttack Lookup(AiAttack[] table, int index, string what)
    {
        if (index < 0 || index >= table.Length)
            throw new System.ArgumentOutOfRangeException(what, index, "the source enum grew without AiAttack growing");
        return table[index];
    }

    /// <summary>
    /// Positions must follow the source enum's order, because both directions use the index as the
    /// enum value; this table has no None slot, so value 0 is Lunge.
    /// </summary>
    private static readonly AiAttack[] FromKind =
    {
        AiAttack.Lunge, AiAttack.Slam, AiAttack.Spit, AiAttack.Swing,
        AiAttack.Leap, AiAttack.Charge, AiAttack.Bombard, AiAttack.Mend,
    };

    /// <summary>
    /// Slot 0 holds AiAttack.None, so source value 0 translates to None; FromBoss has the same
    /// leading slot.
    /// </summary>
    private static readonly AiAttack[] FromWarden =
    {
        AiAttack.None, AiAttack.EmberRain, AiAttack.FlameSweep, AiAttack.ShardVolley,
        AiAttack.GlacialRing, AiAttack.ThunderCall, AiAttack.ArcLines, AiAttack.RiftSlam,
        AiAttack.ConfluxNova, AiAttack.RimLash,
    };

    private static readonly AiAttack[] FromBoss =
    {
        AiAttack.None, AiAttack.HammerSlam, AiAttack.Stomp, AiAttack.ForgeSweep,
        AiAttack.SlagPour, AiAttack.RivetShot, AiAttack.BellowsBlast, AiAttack.GreatForging,
        AiAttack.IceSpearVolley, AiAttack.ShardRing, AiAttack.FrostCreep, AiAttack.GraveSpikes,
        AiAttack.Shatter, AiAttack.GraveWail, AiAttack.AbsoluteWinter, AiAttack.ThunderCharge,
        AiAttack.DoubleBack, AiAttack.BoltLines, AiAttack.PageStorm, AiAttack.ThunderHowl,
        AiAttack.ChainLash, AiAttack.StormCircuit, AiAttack.AnvilToss, AiAttack.FurnaceVent,
        AiAttack.RimeSpiral, AiAttack.FrostTornado, AiAttack.RimeTrace, AiAttack.PillarWeb,
        AiAttack.RimeWall, AiAttack.HoundBite, AiAttack.ChargedSwipe, AiAttack.Cutoff,
    };
}

/// <summary>How long a state lasts.</summary>
public readonly struct StateDuration
{
    /// <summary>
    /// Seconds is read for the Seconds and Scaled kinds, Tier for the Tier kind, and neither for
    /// Open or Caller.
    /// </summary>
    public readonly DurationKind Kind;
    /// <summary>Seconds, or scaled(floor-1 seconds): floor 1 keeps the row number.</summary>
    public readonly SimScalar Seconds;
    /// <summary>
    /// Set only by OfTier and null for every other kind; DefaultTicks reads it with the machine's
    /// tier.
    /// </summary>
    public readonly System.Collections.ObjectModel.ReadOnlyCollection<SimScalar>? Tier;

    private StateDuration(DurationKind kind, SimScalar seconds,
        System.Collections.ObjectModel.ReadOnlyCollection<SimScalar>? tier)
    { Kind = kind; Seconds = seconds; Tier = tier; }

    /// <summary>Waits for out-of-band resolution.</summary>
    public static StateDuration Open => new StateDuration(DurationKind.Open, SimScalar.Zero, null);
    public static StateDuration Of(SimScalar seconds) => new StateDuration(DurationKind.Seconds, seconds, null);
    public static StateDuration OfTier(System.Collections.ObjectModel.ReadOnlyCollection<SimScalar> t) =>
        new StateDuration(DurationKind.Tier, SimScalar.Zero, t);
    /// <summary>Resolved by whoever entered the state.</summary>
    public static StateDuration Caller => new StateDuration(DurationKind.Caller, SimScalar.Zero, null);
    /// <summary>
    /// The seconds given are the floor-one length; DefaultTicks passes them with the body's floor
    /// to BossLadder.Ticks.
    /// </summary>
    public static StateDuration OfScaled(SimScalar floorOneSeconds) =>
        new StateDuration(DurationKind.Scaled, floorOneSeconds, null);
}

/// <summary>One row of a machine's interrupt table.</summary>
public readonly struct Interrupt
{
    public readonly AiTrigger On;
    /// <summary>
    /// TryInterrupt moves here when a trigger equal to On arrives, checking state rows before group
    /// rows.
    /// </summary>
    public readonly StateId To;

    public Interrupt(AiTrigger on, StateId to) { On = on; To = to; }
}
