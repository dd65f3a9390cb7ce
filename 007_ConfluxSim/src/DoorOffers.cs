using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The rooms offered on the <em>next</em> step along the roguelike path, derived from the run seed alone, so
/// every client computes the same offers and every accept can be recomputed instead of trusting the client.
/// An offer shows its <b>modifiers</b> and its <b>reward</b>.
/// </summary>
public static class DoorOffers
{
    private const int Salt = 0x44_4F_4F_52; // 'DOOR'

    private const int ModifierKinds = 12;

    /// <summary>FNV-1a over the salt and each input, byte by byte, low byte first.</summary>
    public static int SubSeed(int runSeed, int floor, int clearedRoom)
    {
        uint h = 2166136261;
        Mix(ref h, Salt);
        Mix(ref h, runSeed);
        Mix(ref h, floor);
        Mix(ref h, clearedRoom);
        return (int)h;
    }

    /// <summary>
    /// Offers after clearing <paramref name="clearedRoom"/> on <paramref name="floor"/>. Past the last room:
    /// one offer opening the next floor. After room five: one offer for the closing cell, rewarded according to
    /// whether the floor has a boss, and on a boss floor without the modifiers a boss fight cannot take. On
    /// floor 1: one plain offer. Otherwise three modified offers, kept distinct from each other.
    /// </summary>
    public static RoomSpec[] Roll(int runSeed, int floor, int clearedRoom)
    {
        // Past room 6 the offer opens the next floor, with its budget taken from that floor's
        // first room.
        if (clearedRoom >= 6)
            return new[]
            {
                RollMods(new SimRandom(SubSeed(runSeed, floor, clearedRoom)),
                    RoomReward.None, floor + 1, RoomModifiers.Budget(floor + 1, 1))
            };

        // One stream covers all three offers and their retries, so changing the draw order changes
        // every later offer.
        SimRandom rng = new(SubSeed(runSeed, floor, clearedRoom));
        if (clearedRoom == 5)
        {
            bool bossRoom = RoomGen.BossFor(runSeed, floor).HasValue;
            RoomReward reward = bossRoom ? RoomReward.Boss : RoomReward.Finale;
            // On floor 1 the closing cell carries no modifiers. On boss floors, encounters below 2
            // exclude the larger modifier set.
            RoomSpec common = floor < 2
                ? new RoomSpec(reward)
                : RollMods(rng, reward, floor,
                    RoomModifiers.Budget(floor, 6),
                    bossRoom ? RoomGen.Encounter(runSeed, floor) < 2 ? FirstBossExcluded : BossExcluded : null);
            return new[] { common };
        }
        if (floor < 2)
            return new[] { new RoomSpec(RoomReward.None) };

        int budget = RoomModifiers.Budget(floor, clearedRoom + 1);
        RoomSpec[] routes = new RoomSpec[3];
        for (int v = 0; v < routes.Length; v++)
        {
            RoomSpec modified = RollMods(rng, RoomReward.None, floor, budget);
            // Up to four redraws are tried; after that a single-kind swap is forced, and if even
            // that fails a duplicate may remain.
            for (int attempt = 0; attempt < 4 && Repeats(routes, v, modified); attempt++)
                modified = RollMods(rng, RoomReward.None, floor, budget);
            routes[v] = Repeats(routes, v, modified) ? Distinct(routes, v, modified) : modified;
        }
        return routes;
    }

    /// <summary>
    /// Pick a modifier count within the floor's band, shuffle the allowed modifiers, start each at tier 1, then
    /// spend the rest of the budget raising random tiers below the floor's cap.
    /// </summary>
    private static RoomSpec RollMods(SimRandom rng, RoomReward reward, int floor, int budget,
        RoomModifier[] excluded = null)
    {
        int cap = RoomModifiers.TierCap(floor);
        (int min, int max) count = RoomModifiers.CountBand(floor);
        // At least ceil(budget / cap) modifiers are needed to spend the budget. For example,
        // budget 7 with cap 3 needs 3.
        int floorMin = System.Math.Max(count.min, (budget + cap - 1) / cap);
        int floorMax = System.Math.Min(count.max, budget);
        // This assumes floorMin <= floorMax and that the pool holds at least modCount kinds.
        // Otherwise the modulo or the shuffle fails.
        int modCount = floorMin + (int)(rng.NextUInt() % (uint)(floorMax - floorMin + 1));

        List<RoomModifier> pool = new();
        for (int k = 0; k < ModifierKinds; k++)
            if (excluded == null || System.Array.IndexOf(excluded, (RoomModifier)(k + 1)) < 0)
                pool.Add((RoomModifier)(k + 1));
        RoomModifier[] chosen = pool.ToArray();
        // This is a partial Fisher-Yates shuffle: only the first modCount entries are chosen.
        for (int i = 0; i < modCount; i++)
        {
            int j = i + (int)(rng.NextUInt() % (uint)(chosen.Length - i));
            (chosen[i], chosen[j]) = (chosen[j], chosen[i]);
        }

        int[] tiers = new int[modCount];
        for (int i = 0; i < modCount; i++)
            tiers[i] = 1;
        // Each modifier already cost 1 at tier 1. The remaining budget raises random uncapped
        // tiers, and any budget left once all are capped is dropped.
        for (int spent = budget - modCount; spent > 0; spent--)
        {
            int open = 0;
            for (int i = 0; i < modCount; i++)
                if (tiers[i] < cap)
                    open++;
            if (open == 0)
                break;
            int pick = (int)(rng.NextUInt() % (uint)open);
            for (int i = 0; i < modCount; i++)
                if (tiers[i] < cap && pick-- == 0)
                {
                    tiers[i]++;
                    break;
                }
        }
        RoomMod[] mods = new RoomMod[modCount];
        for (int i = 0; i < modCount; i++)
            mods[i] = new RoomMod(chosen[i], tiers[i]);
        return new RoomSpec(reward, mods);
    }

    private static readonly RoomModifier[] BossExcluded = { RoomModifier.Demolition, RoomModifier.OrbitalDrop };
    private static readonly RoomModifier[] FirstBossExcluded =
    {
        RoomModifier.Horde, RoomModifier.Escort, RoomModifier.Shrouded,
        RoomModifier.Demolition, RoomModifier.OrbitalDrop,
    };

    /// <summary>
    /// Swap one modifier kind, trying slots from the last backwards, so the offer differs from every offer
    /// before <paramref name="upTo"/>; the original is returned when no single swap does.
    /// </summary>
    private static RoomSpec Distinct(RoomSpec[] offers, int upTo, RoomSpec spec)
    {
        int count = spec.Count;
        RoomMod[] mods = new RoomMod[count];
        for (int slot = count - 1; slot >= 0; slot--)
        {
            for (int i = 0; i < count; i++)
                mods[i] = spec[i];
            int original = (int)spec[slot].Kind;
            // The candidate kind steps forward cyclically through kinds 1 to 12, skipping kinds
            // already in the offer. Excluded kinds are not checked.
            for (int step = 1; step < ModifierKinds; step++)
            {
                RoomModifier candidate = (RoomModifier)((original - 1 + step) % ModifierKinds + 1);
                if (spec.Has(candidate))
                    continue;
                mods[slot] = new RoomMod(candidate, spec[slot].Tier);
                // mods is reused across attempts. This relies on RoomSpec not keeping a reference
                // to the array it is given.
                RoomSpec alternate = new(spec.Reward, mods);
                if (!Repeats(offers, upTo, alternate))
                    return alternate;
            }
        }
        return spec;
    }

    private static bool Repeats(RoomSpec[] offers, int upTo, RoomSpec spec)
    {
        for (int i = 0; i < upTo; i++)
            if (offers[i].Equals(spec))
                return true;
        return false;
    }

    private static void Mix(ref uint h, int value)
    {
        uint u = unchecked((uint)value);
        for (int i = 0; i < 4; i++)
        {
            h = (h ^ ((u >> (8 * i)) & 0xff)) * 16777619;
        }
    }
}
