namespace Conflux.Sim;

/// <summary>
/// Deals each room on a floor one of three identities. Rooms come in cycles of three, each
/// cycle a seeded shuffle of the three, and a cycle never opens with the identity the previous
/// one closed on.
/// </summary>
public static class RoomIdentity
{
    private const int Salt = 1229210958;

    public static int For(int runSeed, int floor, int room)
    {
        // Rooms count from 1; room 0 or below is treated as room 1.
        int index = SimMath.Max(1, room) - 1;
        int cycle = index / 3;
        int[] deal = Deal(runSeed, floor, cycle);
        // If this cycle would open on the identity the last one closed on, the first two swap, so
        // no identity comes twice running across cycles.
        if (cycle > 0 && deal[0] == Deal(runSeed, floor, cycle - 1)[2])
            (deal[0], deal[1]) = (deal[1], deal[0]);
        return deal[index % 3];
    }

    /// <summary>
    /// Same hash as floor 0, cycle 0, but without the cycle check.
    /// </summary>
    public static int ForSeed(int seed) => Deal(seed, 0, 0)[0];

    private static int[] Deal(int runSeed, int floor, int cycle)
    {
        // Standard FNV-1a offset basis; the salt goes in first, then seed, floor and cycle byte by
        // byte, low byte first.
        uint hash = 2166136261u;
        Mix(ref hash, Salt);
        Mix(ref hash, runSeed);
        Mix(ref hash, floor);
        Mix(ref hash, cycle);
        var random = new SimRandom((int)hash);
        int[] order = { 0, 1, 2 };
        // Fisher–Yates shuffle driven by the seeded generator, so the same inputs always deal the
        // same order.
        for (int i = order.Length - 1; i > 0; i--)
        {
            int j = (int)(random.NextUInt() % (uint)(i + 1));
            (order[i], order[j]) = (order[j], order[i]);
        }
        return order;
    }

    /// <summary>Folds the four bytes of <paramref name="value"/> into an FNV-1a hash.</summary>
    private static void Mix(ref uint hash, int value)
    {
        for (int i = 0; i < 4; i++)
        {
            hash ^= (uint)((value >> (8 * i)) & 0xFF);
            hash *= 16777619u;
        }
    }
}
