using System;

namespace Conflux.Presentation
{
    /// <summary>
    /// The statuses an enemy or player shows, one bit each: more than 32 of them, so the
    /// flags are 64 bits wide. The icon order lives in <see cref="EnemyStatusLook.Order"/>.
    /// </summary>
    [Flags]
    public enum StatusVisual : long
    {
        None = 0,
        Burning = 1L << 0,
        Chilled = 1L << 1,
        Shocked = 1L << 2,
        Volatile = 1L << 3,
        Blind = 1L << 4,
        Frozen = 1L << 5,
        Rooted = 1L << 6,
        Brittle = 1L << 7,
        Stunned = 1L << 8,
        Marked = 1L << 9,
        Empowered = 1L << 10,
        Guarded = 1L << 11,
        Hastened = 1L << 12,
        Branded = 1L << 13,
        PlasmaCharge = 1L << 14,
        Rally = 1L << 15,
        Bastion = 1L << 16,
        Frostwind = 1L << 17,
        Unyielding = 1L << 18,
        Shielded = 1L << 19,
        Detonated = 1L << 20,
        Vulnerable = 1L << 21,
        Snared = 1L << 22,
        ShockSpread = 1L << 23,
        QuickenedIce = 1L << 24,
        QuickenedFire = 1L << 25,
        PurifyingFire = 1L << 26,
        Inspired = 1L << 27,
        Frostbite = 1L << 28,
        FlamewreathField = 1L << 29,
        Flame = 1L << 30,
        Erupting = 1L << 31,
        Electrified = 1L << 32,
        Channeling = 1L << 33,
        BlizzardField = 1L << 34,

        // The player's HUD names the same statuses by their short names.
        Burn = Burning,
        Chill = Chilled,
        Shock = Shocked,
        Brand = Branded
    }
}
