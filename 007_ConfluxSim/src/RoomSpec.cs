using System;

namespace Conflux.Sim;

/// <summary>
/// What a room is offered as: its reward plus up to <see cref="Slots"/> modifiers, at most one
/// of each kind, held sorted by kind so that equal sets compare equal.
/// </summary>
public readonly struct RoomSpec : IEquatable<RoomSpec>
{
    /// <summary>The number of modifier slots a spec carries.</summary>
    public const int Slots = 5;

    public readonly RoomReward Reward;
    private readonly RoomMod _m0;
    private readonly RoomMod _m1;
    private readonly RoomMod _m2;
    private readonly RoomMod _m3;
    private readonly RoomMod _m4;

    public RoomSpec(RoomReward reward) : this() => Reward = reward;

    /// <param name="mods">At most <see cref="Slots"/> modifiers, at most one of each kind, tiers
    /// 1–5; anything else throws. Unused slots hold the none sentinel (kind none, tier 0).</param>
    public RoomSpec(RoomReward reward, params RoomMod[]? mods)
    {
        Reward = reward;
        if (mods is null || mods.Length == 0) return;
        if (mods.Length > Slots)
            throw new ArgumentException($"a room holds at most {Slots} modifiers", nameof(mods));
        // Sorts a copy so the caller's array is left untouched.
        RoomMod[] sorted = (RoomMod[])mods.Clone();
        // Insertion sort keyed on the modifier kind.
        for (int i = 1; i < sorted.Length; i++)
            for (int j = i; j > 0 && (int)sorted[j - 1].Kind > (int)sorted[j].Kind; j--)
                (sorted[j - 1], sorted[j]) = (sorted[j], sorted[j - 1]);
        // Checks run after sorting so a repeated kind always lands next to its twin and the
        // neighbour check finds it.
        for (int i = 0; i < sorted.Length; i++)
        {
            RoomMod mod = sorted[i];
            if (mod.Kind == RoomModifier.None || !Enum.IsDefined(typeof(RoomModifier), mod.Kind))
                throw new ArgumentOutOfRangeException(nameof(mods), (int)mod.Kind, "not a room modifier");
            if (mod.Tier < 1 || mod.Tier > 5)
                throw new ArgumentOutOfRangeException(nameof(mods), mod.Tier,
                    $"a tier is 1 to {5}");
            if (i > 0 && sorted[i - 1].Kind == mod.Kind)
                throw new ArgumentException("a room holds at most one of each modifier", nameof(mods));
        }

        _m0 = sorted[0];
        // default is kind None with tier 0, the empty-slot sentinel that Count, Budget and Equals
        // rely on.
        _m1 = sorted.Length > 1 ? sorted[1] : default;
        _m2 = sorted.Length > 2 ? sorted[2] : default;
        _m3 = sorted.Length > 3 ? sorted[3] : default;
        _m4 = sorted.Length > 4 ? sorted[4] : default;
    }

    /// <summary>Slot <paramref name="slot"/>'s modifier, in kind order; the none sentinel fills
    /// the slots past <see cref="Count"/>.</summary>
    public RoomMod this[int slot] => slot switch
    {
        0 => _m0, 1 => _m1, 2 => _m2, 3 => _m3, 4 => _m4,
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    /// <summary>How many of the <see cref="Slots"/> slots hold a real modifier.</summary>
    public int Count
    {
        get
        {
            int count = 0;
            for (int i = 0; i < Slots; i++) if (this[i].Kind != RoomModifier.None) count++;
            return count;
        }
    }

    /// <summary>The sum of the modifiers' tiers.</summary>
    public int Budget
    {
        get
        {
            int budget = 0;
            // Empty slots add tier 0, so summing all slots equals summing the real ones.
            for (int i = 0; i < Slots; i++) budget += this[i].Tier;
            return budget;
        }
    }

    /// <summary>Whether a real modifier (not <see cref="RoomModifier.None"/>) of this kind
    /// appears in any slot.</summary>
    public bool Has(RoomModifier kind)
    {
        if (kind == RoomModifier.None) return false;
        for (int i = 0; i < Slots; i++) if (this[i].Kind == kind) return true;
        return false;
    }

    /// <summary>The tier of <paramref name="kind"/> in this spec, or 0 when it is absent.</summary>
    public int TierOf(RoomModifier kind)
    {
        if (kind == RoomModifier.None) return 0;
        for (int i = 0; i < Slots; i++) if (this[i].Kind == kind) return this[i].Tier;
        return 0;
    }

    /// <summary>
    /// Holds because the slots are sorted by kind: the same set given in any order compares equal.
    /// </summary>
    public bool Equals(RoomSpec other) =>
        Reward == other.Reward && _m0.Equals(other._m0) && _m1.Equals(other._m1)
        && _m2.Equals(other._m2) && _m3.Equals(other._m3) && _m4.Equals(other._m4);

    public override bool Equals(object? obj) => obj is RoomSpec other && Equals(other);

    public override int GetHashCode()
    {
        int hash = (int)Reward;
        for (int i = 0; i < Slots; i++) hash = hash * 31 + this[i].GetHashCode();
        return hash;
    }

    /// <summary><c>Reward [kind tier, kind tier]</c>, or the reward alone when there are no
    /// modifiers.</summary>
    public override string ToString()
    {
        if (Count == 0) return Reward.ToString();
        string[] parts = new string[Count];
        // Real modifiers fill the first Count slots, since sorting puts them ahead of the empty
        // ones.
        for (int i = 0; i < parts.Length; i++) parts[i] = this[i].ToString();
        return $"{Reward} [{string.Join(", ", parts)}]";
    }
}
